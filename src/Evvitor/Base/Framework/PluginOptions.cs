/*
 * Bundles the event log and report log handed to a plugin; both are stored as given and can be
 * replaced later.
 */
namespace Evvitor.Base.Framework
{
    public class PluginOptions
    {
        public PluginOptions(IEventLog eventLog, IReportLog reportLog)
        {
            EventLog = eventLog;
            ReportLog = reportLog;
        }

        public IEventLog EventLog { get; set; }

        public IReportLog ReportLog { get; set; }
    }
}
