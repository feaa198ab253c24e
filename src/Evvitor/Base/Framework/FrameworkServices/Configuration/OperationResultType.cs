namespace Evvitor.Base.Framework.FrameworkServices.Configuration
{
	/// <summary>
	/// Explicit values; Critical is 0 and so is the default. Keep the existing numbers unchanged.
	/// </summary>
	public enum OperationResultType
	{
		Critical = 0,
		Error = 1,
		Warning = 2,
		Success = 3,
		UnAuthorized = 10,
		Defer = 20,
		Recommended = 30,
		NoChanges = 40,


		Aborted = 100,
		// The client refreshes the facet view.
		FacetViewRefresh = 110,
		// The client selects the returned elements again.
		Reselect = 120,
		// The data goes one way, to the client, without a change.
		OneWay = 130,
		// CanExecute was not evaluated, as it would run too long.
		SkippedCanExecuteTooLongRunningAction = 140
    }
}
