/*
 * Holds one report log entry whose type, group, text and properties are set once in the
 * constructor and cannot be changed afterwards, since every setter is private.
 */
using System.Collections.Generic;

namespace Evvitor.Base.Framework.FrameworkServices.Logging
{
	/// <summary>
	/// One message of a <see cref="ReportLog"/>: its type, group, text and extra properties.
	/// </summary>
	public class ReportLogMessage : IReportLogMessage
    {
        public ReportLogMessage(ReportLogType type, string group, string message, IEnumerable<ReportLogMessageProperty> properties)
        {
            Type = type;
            Group = group;
            Message = message;
            // A null property list becomes an empty array, so Properties never returns null.
            Properties = properties ?? new ReportLogMessageProperty[0];
        }

        public string Group { get; private set; }

        public string Message { get; private set; }

        public IEnumerable<ReportLogMessageProperty> Properties { get; private set; }

        public ReportLogType Type { get; private set; }
    }
}
