/*
 * Exposes an integer ZIndex for stacking order.
 */
namespace Evvitor.Base.Framework.FrameworkServices.Configuration.LayoutConfiguration
{
	public interface IZIndexed
	{
		int ZIndex { get; }
	}
}
