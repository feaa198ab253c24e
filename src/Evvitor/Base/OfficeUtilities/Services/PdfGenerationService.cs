using System;
using System.IO;
using Evvitor.Base.Framework.FrameworkServices.Services;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Services;
using Evvitor.Base.OfficeUtilities.WdFacade;

namespace Evvitor.Base.OfficeUtilities.Services
{

    /// <summary>
    /// A service, that can generate a pdf file from a given word file.
    /// </summary>
    public class PdfGenerationService : IPdfGenerationService
    {
        private const String PDF_EXTENSION = ".pdf";

        /// <summary>
        /// Tries to generatea a pdf file from a given word file.
        /// </summary>
        /// <param name="sourceFile">The source file, which should contain the word document.</param>
        /// <param name="protocol">The storage protocol used to read the source file and store the pdf file.</param>
        /// <param name="pdfFile">The generated pdf file, or the source file if the generation failed.</param>
        /// <returns>Returns true, if the pdf file was generated.</returns>
        public bool TryGeneratePdfFile(IFileProtocolFile sourceFile, StorageFileProtocol protocol, out IFileProtocolFile pdfFile)
        {
            // The out value starts as the source file, so callers receive the original file
            // whenever generation fails.
            pdfFile = sourceFile;
            try
            {
                Stream sourceStream = protocol.GetAsStream(sourceFile.Key);
                WdApplication wdConverter = WdApplication.CreateWdApplication();
                MemoryStream pdfStream = new MemoryStream();
                wdConverter.ConvertToPdfFormat(sourceStream, pdfStream);

                // Keeps the source base name, so "report.docx" becomes "report.pdf".
                String pdfName = Path.GetFileNameWithoutExtension(sourceFile.Name) + PDF_EXTENSION;
                // The PDF stream is rewound before it is handed to the protocol.
                pdfStream.Position = 0;
                pdfFile = protocol.Add(pdfName, MimeTypeUtility.GetMIMEType(PDF_EXTENSION), pdfStream);
                return true;
            }
            catch (Exception e)
            {
                // Every failure, from reading, conversion or storage, is logged and reported as
                // false, never thrown.
                LoggingUtility.LogException(e);
                return false;
            }
        }
    }
}
