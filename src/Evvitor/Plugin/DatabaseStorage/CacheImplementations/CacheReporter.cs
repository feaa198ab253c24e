/*
 * Logs a cache's state on a timer. A thread-pool timer calls LogCacheState, which asks the
 * IStateReporter for ReportState and writes the result to the event log, tagged with a
 * per-instance number.
 */
namespace Evvitor.Plugin.DatabaseStorage.CacheImplementations
{
    using System;
    using System.Diagnostics;
    using Evvitor.Base.Framework;
    using Evvitor.Base.Framework.FrameworkServices.Utilities;

    internal sealed class CacheReporter : IDisposable
    {
        private static int _instanceCounter;

        private readonly int _id;

        private readonly IEventLog _log;

        private readonly IStateReporter _stateReporter;

        private readonly System.Threading.Timer _timer;

        public CacheReporter(IStateReporter stateReporter, IEventLog log, int intervalSeconds)
        {
            this._stateReporter = stateReporter;
            this._log = log;
            // The first report comes after one second, then every intervalSeconds. Dispose stops
            // further reports.
            this._timer = new System.Threading.Timer(this.LogCacheState, null, 1000, intervalSeconds * 1000);
            // Interlocked gives each reporter a distinct number, even when several are built at
            // once.
            this._id = System.Threading.Interlocked.Increment(ref _instanceCounter);
        }

        public void Dispose()
        {
            this._timer?.Dispose();
        }

        private void LogCacheState(object state)
        {
            // Reporters that are not loaded are skipped on each tick, but the timer keeps running.
            if (!this._stateReporter.IsLoaded)
            {
                // only report when loaded
                return;
            }

            try
            {
                this._log.LogEvent(this._stateReporter, TraceEventType.Information, 0, "CacheReport for Instance no {Id}: {ReportState}",
                    this._id, this._stateReporter.ReportState());
            }
            catch (Exception ex)
            {
                // A failure while logging the first failure is swallowed, so the timer callback
                // never throws.
                try
                {
                    LoggingUtility.LogException(ex);
                }
                catch (Exception)
                {
                    // ignore
                }
            }
        }
    }
}
