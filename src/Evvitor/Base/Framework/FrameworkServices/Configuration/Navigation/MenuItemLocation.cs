/*
 * Inherit is zero, so an unset location reads Inherit.
 */
namespace Evvitor.Base.Framework.FrameworkServices.Configuration.Navigation
{
	public enum MenuItemLocation
	{
		Inherit,
		Toolbar,
		Footer,
		Navigation,
		Details,
		UserDialog,
		Header,
		StartPage,
		SidebarMenu
	}
}
