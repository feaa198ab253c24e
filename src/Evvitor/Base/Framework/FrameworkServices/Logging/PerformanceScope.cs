/*
 * Times a block from construction to disposal and, on disposal, logs a Serilog warning only when
 * the elapsed milliseconds reach the threshold; otherwise nothing is logged. The constructor only
 * stores the values that the warning reports.
 */
using System;
using System.Diagnostics;
using Serilog;

namespace Evvitor.Base.Framework.FrameworkServices.Logging
{
    /// <summary>
    /// Measures the time a block takes and logs a warning when it takes longer than the threshold
    /// in milliseconds (0 logs every run).
    /// </summary>
    public class PerformanceScope : IDisposable
    {
        public const int DefaultWarningThreshold = 1000;

        private readonly Stopwatch _stopwatch = Stopwatch.StartNew();
        private readonly int _warningThreshold;
        private readonly string _description;
        private readonly bool _isInEditingMode;
        private readonly string _origin;
        private readonly string _methodName;

        public PerformanceScope(int warningThreshold = DefaultWarningThreshold, string description = null, bool isInEditingMode = false, string origin = null, string methodName = null)
        {
            _warningThreshold = warningThreshold;
            _description = description;
            _isInEditingMode = isInEditingMode;
            _origin = origin;
            _methodName = methodName;
        }

        public void Dispose()
        {
            _stopwatch.Stop();
            // Because the test is >=, a threshold of 0 warns on every run, a negative threshold
            // does too, and a run of exactly 1000 ms warns at the default threshold.
            if (_stopwatch.ElapsedMilliseconds >= _warningThreshold)
            {
                // Without a description, the method name fills the Description property.
                Log.Warning("{Description} took {ElapsedMilliseconds} ms (threshold {Threshold} ms; method {MethodName}, origin {Origin}, editing {IsInEditingMode})",
                    _description ?? _methodName, _stopwatch.ElapsedMilliseconds, _warningThreshold, _methodName, _origin, _isInEditingMode);
            }
        }
    }
}
