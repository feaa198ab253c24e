using System.Collections.Generic;
using System.Linq;

namespace Evvitor.Base.Framework.FrameworkServices.Logging
{
	/// <summary>
	/// Collects the report messages of one plugin or automation run in the order they are
	/// logged; readers get them grouped by message group and filtered by log type.
	/// </summary>
	public class ReportLog : IReportLog
    {
        private readonly List<IReportLogMessage> _messages = new List<IReportLogMessage>();

        public IDictionary<string, IEnumerable<IReportLogMessage>> GetMessages(params ReportLogType[] types)
        {
            lock (_messages)
            {
                return Filter(types).GroupBy(m => m.Group)
                    .ToDictionary(g => g.Key, g => (IEnumerable<IReportLogMessage>)g.ToList());
            }
        }

        public IDictionary<string, IDictionary<ReportLogType, int>> GetSummary(params ReportLogType[] types)
        {
            lock (_messages)
            {
                return Filter(types).GroupBy(m => m.Group)
                    .ToDictionary(g => g.Key, g => (IDictionary<ReportLogType, int>)g.GroupBy(m => m.Type).ToDictionary(t => t.Key, t => t.Count()));
            }
        }

        public bool IsEmpty()
        {
            lock (_messages)
            {
                return _messages.Count == 0;
            }
        }

        public void Log(ReportLogType type, string group, string message, params ReportLogMessageProperty[] properties)
        {
            lock (_messages)
            {
                _messages.Add(new ReportLogMessage(type, group ?? string.Empty, message, properties));
            }
        }

        // No type given means every type.
        private IEnumerable<IReportLogMessage> Filter(ReportLogType[] types)
        {
            return types == null || types.Length == 0 ? _messages : _messages.Where(m => types.Contains(m.Type));
        }
    }
}
