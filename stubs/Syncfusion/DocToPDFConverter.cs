// Stands in for DocToPDFConverter of Syncfusion.DocToPDFConverter and PdfDocument of Syncfusion.Pdf (commercial,
// not served). Plain stand-in: turning a Word document into PDF needs a layout engine that no served package has,
// so ConvertToPDF throws NotSupportedException.
using System;
using System.IO;
using Syncfusion.DocIO.DLS;
using Syncfusion.Pdf;

namespace Syncfusion.DocToPDFConverter
{
    public class DocToPDFConverter : IDisposable
    {
        public PdfDocument ConvertToPDF(WordDocument document) => throw NotSupported();

        public PdfDocument ConvertToPDF(string fileName) => throw NotSupported();

        public PdfDocument ConvertToPDF(Stream stream) => throw NotSupported();

        public void Dispose()
        {
        }

        private static NotSupportedException NotSupported() => new NotSupportedException("Converting a Word document to PDF needs a layout engine, which this machine does not have.");
    }
}

namespace Syncfusion.Pdf
{
    public class PdfDocument : IDisposable
    {
        private readonly byte[] _content;

        public PdfDocument(byte[] content)
        {
            _content = content;
        }

        public void Save(string fileName) => File.WriteAllBytes(fileName, _content);

        public void Save(Stream stream) => stream.Write(_content, 0, _content.Length);

        public void Close()
        {
        }

        public void Dispose() => Close();
    }
}
