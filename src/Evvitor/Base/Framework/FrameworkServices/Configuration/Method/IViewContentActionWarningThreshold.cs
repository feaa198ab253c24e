/*
 * Adds two integer thresholds to IViewContentAction, one for CanExecute and one for Execute.
 */
namespace Evvitor.Base.Framework.FrameworkServices.Configuration.Method
{
	public interface IViewContentActionWarningThreshold : IViewContentAction
	{
		int CanExecuteWarningThreshold { get; }
		int ExecuteWarningThreshold { get; }
	}
}
