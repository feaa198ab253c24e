namespace Evvitor.Base.Framework.FrameworkServices.Configuration.Method
{
	/// <summary>
	/// Marks a view content action that may run long: its CanExecute is skipped unless deferred,
	/// and a run is warned about only after a longer time than for other actions.
	/// </summary>
	public interface ILongRunningAction
	{
	}
}
