/*
 * Holds a report log file's bytes, its file name and its MIME type.
 */
namespace Evvitor.Base.Framework.Services
{
	public class ReportLogFile
	{
		public byte[] Data { get; set; }
		public string FilenameWithExtension { get; set; }
		public string MimeType { get; set; }
	}
}
