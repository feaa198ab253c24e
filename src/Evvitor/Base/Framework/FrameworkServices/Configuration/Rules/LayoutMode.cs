/*
 * Update, which is zero and the default, or Complete.
 */
namespace Evvitor.Base.Framework.FrameworkServices.Configuration.Rules
{
	public enum LayoutMode
	{
		Update,
		Complete
	}
}
