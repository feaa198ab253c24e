/*
 * Vertical is zero, so it is the default orientation value.
 */
namespace Evvitor.Base.Framework.FrameworkServices.Configuration.LayoutConfiguration
{
	public enum Orientation
	{
		Vertical,
		Horizontal
	}
}
