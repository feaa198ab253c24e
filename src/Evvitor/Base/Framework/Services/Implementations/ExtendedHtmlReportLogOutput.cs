/*
 * Produces a standalone HTML report by wrapping the log's own HTML rendering in a fixed page
 * header and footer. The header loads a stylesheet, and the page is returned as UTF-8 bytes in a
 * ReportLogFile named Report.html. GetReport passes the optional type filter on to the log's
 * rendering, and a null log yields the default ReportLogFile value.
 */
using System.Text;
using Evvitor;
using Evvitor.Base.Framework.Utilities;

namespace Evvitor.Base.Framework.Services.Implementations
{
	public class ExtendedHtmlReportLogOutput : IReportLogOutput
	{
		private const string CSS = @"<link href=""https://stackpath.bootstrapcdn.com/bootstrap/4.1.0/css/bootstrap.min.css"" rel=""stylesheet"" integrity=""sha384-9gVQ4dYFwwWSjIDZnLEWnxCjeSWFphJiwGPXr1jddIhOegiu1FwO5qRGvFXOdJZ4"" crossorigin=""anonymous"">";

		/// <summary>
		/// The page head declares a UTF-8 charset, which matches the encoding used when the page is
		/// turned into bytes.
		/// </summary>
		private const string HtmlIntro = @"<html><head><meta charset=""utf-8"" /><meta http-equiv=""X-UA-Compatible"" content=""IE=edge""><title>Report</title><meta name=""viewport"" content=""width=device-width, initial-scale=1""><link href=""https://stackpath.bootstrapcdn.com/bootstrap/4.1.0/css/bootstrap.min.css"" rel=""stylesheet"" integrity=""sha384-9gVQ4dYFwwWSjIDZnLEWnxCjeSWFphJiwGPXr1jddIhOegiu1FwO5qRGvFXOdJZ4"" crossorigin=""anonymous""></head><body>";

		private const string HtmlOutro = @"</body></html>";

		public ExtendedHtmlReportLogOutput()
		{
			IsDeactivated = false;
		}

		#region IReportLogOutput

		/// <summary>
		/// Deactivates writing any output.
		/// </summary>
		public bool IsDeactivated { get; set; }

		/// <summary>
		/// Gets a formatted report log file.
		/// </summary>
		/// <param name="reportLog">The report log.</param>
		/// <param name="types">An optional filter by message type.</param>
		/// <returns>The formatted report log file or <c>null</c>.</returns>
		public ReportLogFile GetReport(IReportLog reportLog, ReportLogType[] types)
		{
			if (reportLog == null)
			{
				return default;
			}

			var sb = new StringBuilder();

			sb.Append(HtmlIntro);

			sb.Append(reportLog?.GetAsHtml(true, types));

			sb.Append(HtmlOutro);

			// The bytes are UTF-8 so they agree with the meta charset in HtmlIntro.
			var bytes = Encoding.UTF8.GetBytes(sb.ToString());

			return new ReportLogFile
			{
				Data = bytes,
				MimeType = "text/html",
				FilenameWithExtension = "Report.html"
			};
		}

		#endregion IReportLogOutput
	}
}
