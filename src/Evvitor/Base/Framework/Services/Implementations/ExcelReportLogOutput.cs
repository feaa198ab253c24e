/*
 * Builds an in-memory .xlsx workbook from a report log, with one sheet called "Report", and wraps
 * its bytes as a downloadable ReportLogFile. GetReport hands the log and the optional type filter
 * to CreateInMemoryXlsx. That method creates the workbook and worksheet parts, lets WriteRows fill
 * the sheet data, and registers the sheet before saving. WriteRows flattens all message groups
 * into one list and writes a header row followed by one row per message.
 */
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Evvitor.Base.Framework.Services.Implementations
{
	///// <summary>
	///// The Excel report output implementation.
	///// </summary>
	public class ExcelReportLogOutput : IReportLogOutput
	{
		///// <summary>
		///// The default constructor.
		///// </summary>
		public ExcelReportLogOutput()
		{
			IsDeactivated = false;
		}

		#region IReportLogOutput

		/////<summary>
		///// Deactivates writing any output.
		///// </summary>
		public bool IsDeactivated { get; set; }

		/// <summary>
		/// Gets a formatted report log file.
		/// </summary>
		/// <param name="reportLog">The report log.</param>
		/// <param name="types">An optional filter by message type.</param>
		/// <returns>The formatted report log file or <c>null</c>.</returns>
		public ReportLogFile GetReport(IReportLog reportLog, ReportLogType[] types)
		{
			// A null log yields the default ReportLogFile value and no workbook is built.
			if (reportLog == null)
			{
				return default;
			}

			var bytes = CreateInMemoryXlsx(reportLog, types);

			return new ReportLogFile
			{
				Data = bytes,
				MimeType = "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet",
				FilenameWithExtension = "Report.xlsx"
			};
		}

		#endregion IReportLogOutput

		#region Backend

		private byte[] CreateInMemoryXlsx(IReportLog reportLog, ReportLogType[] types)
		{
			var groupedMessages = reportLog.GetMessages(types);

			using (var stream = new MemoryStream())
			{
				// The package is written into the memory stream, so the stream must stay open
				// until Close has flushed it and its bytes have been copied out.
				var spreadsheetDocument = SpreadsheetDocument.Create(stream, SpreadsheetDocumentType.Workbook);
				var workbookPart = spreadsheetDocument.AddWorkbookPart();
				workbookPart.Workbook = new Workbook();

				var worksheetPart = workbookPart.AddNewPart<WorksheetPart>();
				// The worksheet is created with an empty SheetData so that GetFirstChild finds it
				// and WriteRows has a container to append rows to.
				worksheetPart.Worksheet = new Worksheet(new SheetData().YieldThis());

				var sheetData = worksheetPart.Worksheet.GetFirstChild<SheetData>();

				WriteRows(sheetData, groupedMessages);

				var sheets = workbookPart.Workbook.AppendChild(new Sheets());
				// The Sheet is tied to the worksheet part through its relationship id, so the part
				// must already exist before this line runs.
				var sheet = new Sheet { Id = workbookPart.GetIdOfPart(worksheetPart), SheetId = 1, Name = "Report" };
				sheets.Append(sheet.YieldThis());

				worksheetPart.Worksheet.Save();
				workbookPart.Workbook.Save();

				// Closing the document completes the package in the stream, so the bytes are read
				// only after this call.
				spreadsheetDocument.Close();

				stream.Position = 0;
				return stream.ToArray();
			}
		}

		/// <summary>
		/// Writes the header cells Type, Group and Message, then one column for each distinct
		/// property key found across all messages; the dictionary's grouping keys themselves are
		/// not written.
		/// </summary>
		private void WriteRows(SheetData sheetData, IDictionary<string, IEnumerable<IReportLogMessage>> groupedMessages)
		{
			var messages = groupedMessages.SelectMany(m => m.Value).ToList();

			// Header keys keep the order in which they first appear. For example, messages with
			// keys {a, b} and {b, c} give the columns a, b, c.
			var headerKeys = messages.SelectMany(v => v.Properties).Select(p => p.Key).Distinct().ToList();

			// Row indexes start at 1 for the header, and every message row takes the next index.
			uint rowIndex = 1;

			var row = sheetData.AppendChild(
				new Row
				{
					RowIndex = rowIndex++
				});

			row.AppendChild(new Cell { DataType = CellValues.String, CellValue = new CellValue("Type") });
			row.AppendChild(new Cell { DataType = CellValues.String, CellValue = new CellValue("Group") });
			row.AppendChild(new Cell { DataType = CellValues.String, CellValue = new CellValue("Message") });

			foreach (var headerKey in headerKeys)
			{
				row.AppendChild(new Cell { DataType = CellValues.String, CellValue = new CellValue(headerKey) });
			}

			foreach (var v in messages)
			{
				row = sheetData.AppendChild(
					new Row
					{
						RowIndex = rowIndex++
					});

				row.AppendChild(new Cell { DataType = CellValues.String, CellValue = new CellValue(v.Type.ToString()) });
				row.AppendChild(new Cell { DataType = CellValues.String, CellValue = new CellValue(v.Group) });
				row.AppendChild(new Cell { DataType = CellValues.String, CellValue = new CellValue(v.Message) });

				foreach (var key in headerKeys)
				{
					// Each message fills every header column, so rows line up. With columns a, b,
					// c, a message that has only b and c writes an empty string under a. If a key
					// repeats within one message, the first value is used.
					row.AppendChild(new Cell { DataType = CellValues.String, CellValue = new CellValue(v.Properties.FirstOrDefault(p => p.Key == key)?.Value ?? string.Empty) });
				}
			}
		}

		#endregion Backend
	}
}
