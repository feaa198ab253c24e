// Stands in for ExcelEngine, IApplication and IWorkbooks of Syncfusion.XlsIO (commercial, not served): the entry
// points that hand out workbooks, read from and written to Open XML files by XlsxFile (DocumentFormat.OpenXml).
// Syncfusion's I-types are interfaces; here each is the one class that the code gets from the engine.
using System;
using System.Globalization;

namespace Syncfusion.XlsIO
{
    public enum ExcelOpenType
    {
        Automatic = 0
    }

    public enum ExcelSaveType
    {
        SaveAsXLS = 0,
        SaveAsTemplate = 1
    }

    [Flags]
    public enum ExcelSheetProtection
    {
        None = 0,
        Objects = 1,
        Scenarios = 2,
        FormattingCells = 4,
        FormattingColumns = 8,
        FormattingRows = 16,
        InsertingColumns = 32,
        InsertingRows = 64,
        InsertingHyperlinks = 128,
        DeletingColumns = 256,
        DeletingRows = 512,
        LockedCells = 1024,
        Sorting = 2048,
        Filtering = 4096,
        UsingPivotTables = 8192,
        UnLockedCells = 16384,
        Content = 32768
    }

    public enum WorksheetVisibility
    {
        Visible = 0,
        Hidden = 1,
        StrongHidden = 2
    }

    public class ExcelEngine : IDisposable
    {
        public IApplication Excel { get; } = new IApplication();

        public void Dispose()
        {
        }
    }

    public class IApplication
    {
        internal IApplication()
        {
            Workbooks = new IWorkbooks(this);
        }

        public IWorkbooks Workbooks { get; }

        public bool UseSystemSeparators { get; set; } = true;

        public string DecimalSeparator { get; set; } = CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator;

        public string ThousandsSeparator { get; set; } = CultureInfo.CurrentCulture.NumberFormat.NumberGroupSeparator;
    }

    public class IWorkbooks
    {
        private readonly IApplication _application;

        internal IWorkbooks(IApplication application)
        {
            _application = application;
        }

        /// <summary>A new workbook with three empty sheets, as XlsIO creates it.</summary>
        public IWorkbook Create()
        {
            var workbook = new IWorkbook(_application);
            for (var i = 1; i <= 3; i++)
                workbook.Worksheets.Create("Sheet" + i);
            return workbook;
        }

        public IWorkbook Open(string fileName) => XlsxFile.Read(_application, fileName);

        public IWorkbook Open(string fileName, ExcelOpenType openType) => Open(fileName);
    }
}
