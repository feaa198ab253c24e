/*
 * Bundles the event log, optional report log and optional named string parameters handed to
 * converter steps' Run methods.
 */
using System.Collections.Generic;

namespace Evvitor.Base.Framework.FrameworkServices.Configuration.StorageConverter
{
    /// <summary>
    /// Global options for (complex) conversion.
    /// </summary>
    public class ConverterOptions
    {
        /// <summary>
        /// Nothing is validated; ProgressLogConverterEntry copes with a null EventLog, and
        /// Parameters stays null unless given.
        /// </summary>
        public ConverterOptions(IEventLog eventLog, IReportLog reportLog = null, Dictionary<string, string> parameters = null)
        {
            EventLog = eventLog;
            ReportLog = reportLog;
            Parameters = parameters;
        }

        public IEventLog EventLog { get; private set; }

        public Dictionary<string, string> Parameters { get; }

        public IReportLog ReportLog { get; private set; }
    }
}
