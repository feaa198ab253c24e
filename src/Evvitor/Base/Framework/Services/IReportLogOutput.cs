/*
 * Builds a report file from a report log, limited to the given log types, and has a settable
 * deactivation flag.
 */
namespace Evvitor.Base.Framework.Services
{
	public interface IReportLogOutput
	{
		bool IsDeactivated { get; set; }

		ReportLogFile GetReport(IReportLog reportLog, ReportLogType[] types);
	}
}
