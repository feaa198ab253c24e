/*
 * Brackets an operation in the Serilog log: construction logs its start, and disposal logs its
 * finish with the milliseconds elapsed, both under the same MonitoredOperation property.
 */
using System;
using System.Diagnostics;
using Serilog;

namespace Evvitor.Base.Framework.FrameworkServices.Logging
{
    /// <summary>
    /// Logs the start and the duration of a monitored operation.
    /// </summary>
    public class MonitoringScope : IDisposable
    {
        /// <summary>
        /// Runs from field initialization, so the measured time includes the start log call.
        /// </summary>
        private readonly Stopwatch _stopwatch = Stopwatch.StartNew();
        private readonly string _name;

        public MonitoringScope(string name)
        {
            _name = name;
            Log.Information("{MonitoredOperation} started", _name);
        }

        public void Dispose()
        {
            _stopwatch.Stop();
            Log.Information("{MonitoredOperation} finished after {ElapsedMilliseconds} ms", _name, _stopwatch.ElapsedMilliseconds);
        }
    }
}
