namespace Evvitor.Plugin.DatabaseStorage.CacheImplementations
{
    /// <summary>
    /// Something whose state a CacheReporter writes to the event log now and then, once it is loaded.
    /// </summary>
    public interface IStateReporter
    {
        bool IsLoaded { get; }

        string ReportState();
    }
}
