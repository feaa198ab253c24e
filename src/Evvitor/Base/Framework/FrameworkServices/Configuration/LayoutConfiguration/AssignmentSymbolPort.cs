/*
 * Two port positions for assignment symbols: East, which is zero and the default, and SouthEast.
 */
namespace Evvitor.Base.Framework.FrameworkServices.Configuration.LayoutConfiguration
{
	public enum AssignmentSymbolPort
	{
		East,
		SouthEast
	}
}
