// Stands in for WordDocument and FormatType of Syncfusion.DocIO (commercial, not served). What it does without a
// Word layout engine: keeps the document as read; saves it unchanged in its own format, and an RTF or HTML
// document as DOCX that carries it as an imported chunk (altChunk, built with DocumentFormat.OpenXml; Word lays it
// out on opening). Other conversions and the table-of-contents update need a layout engine: they throw
// NotSupportedException, which WdApplication already handles (it converts again without the update).
using System;
using System.IO;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;

namespace Syncfusion.DocIO
{
    public enum FormatType
    {
        Automatic = 0,
        Doc = 1,
        Dot = 2,
        Docx = 3,
        Html = 4,
        Rtf = 5
    }
}

namespace Syncfusion.DocIO.DLS
{
    using Syncfusion.DocIO;

    public class WordDocument : IDisposable
    {
        public WordDocument(string fileName, FormatType formatType)
            : this(File.ReadAllBytes(fileName), formatType)
        {
        }

        public WordDocument(Stream stream, FormatType formatType)
            : this(ReadAll(stream), formatType)
        {
        }

        private WordDocument(byte[] content, FormatType formatType)
        {
            Content = content;
            FormatType = formatType;
        }

        internal byte[] Content { get; }

        internal FormatType FormatType { get; }

        public void UpdateTableOfContents()
        {
            throw new NotSupportedException("Updating the table of contents needs a Word layout engine.");
        }

        public void Save(string fileName, FormatType formatType)
        {
            using (var stream = File.Create(fileName))
                Save(stream, formatType);
        }

        public void Save(Stream stream, FormatType formatType)
        {
            if (formatType == FormatType || (FormatType == FormatType.Docx && formatType == FormatType.Dot))
            {
                stream.Write(Content, 0, Content.Length);
                return;
            }
            if (formatType == FormatType.Docx && (FormatType == FormatType.Rtf || FormatType == FormatType.Html))
            {
                WriteDocxWithImportedChunk(stream);
                return;
            }
            throw new NotSupportedException("Converting " + FormatType + " to " + formatType + " needs a Word layout engine.");
        }

        public void Close()
        {
        }

        public void Dispose() => Close();

        private void WriteDocxWithImportedChunk(Stream output)
        {
            using (var buffer = new MemoryStream())
            {
                using (var document = WordprocessingDocument.Create(buffer, DocumentFormat.OpenXml.WordprocessingDocumentType.Document))
                {
                    var mainPart = document.AddMainDocumentPart();
                    var chunkType = FormatType == FormatType.Rtf ? AlternativeFormatImportPartType.Rtf : AlternativeFormatImportPartType.Html;
                    var chunk = mainPart.AddAlternativeFormatImportPart(chunkType, "chunk1");
                    using (var chunkStream = new MemoryStream(Content))
                        chunk.FeedData(chunkStream);
                    mainPart.Document = new Document(new Body(new AltChunk { Id = "chunk1" }));
                    mainPart.Document.Save();
                }
                buffer.Position = 0;
                buffer.CopyTo(output);
            }
        }

        private static byte[] ReadAll(Stream stream)
        {
            using (var memory = new MemoryStream())
            {
                stream.CopyTo(memory);
                return memory.ToArray();
            }
        }
    }
}
