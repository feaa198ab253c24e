/*
 * Converts word-processing documents to other formats and to PDF using the Syncfusion DocIO and
 * DocToPDF libraries. Instances come only from CreateWdApplication, and the static constructor
 * registers the library licence before the first instance exists. Both ConvertFormat overloads map
 * file extensions to a DocIO format through GetFormatType and reject unknown input types. They can
 * then refresh the table of contents, and finally either render a PDF or save in the target
 * format. If the refresh fails, each overload logs the error, runs itself again with that step
 * switched off, and returns false. ConvertToPdfFormat, which PdfGenerationService calls, hands the
 * input stream straight to the PDF converter with no extension mapping.
 */
using System;
using System.IO;
using Evvitor.Base.Framework.FrameworkServices.Services;
using Evvitor.Base.OfficeUtilities.Services;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Services;
using System.Diagnostics;
using Syncfusion.DocIO.DLS;
using Syncfusion.DocToPDFConverter;
using Syncfusion.Pdf;
using Syncfusion.Licensing;
using Syncfusion.DocIO;

namespace Evvitor.Base.OfficeUtilities.WdFacade
{
	/// <summary>
	/// Represents, a word application object for accessing special office functions.
	/// </summary>
    public sealed class WdApplication
	{
        /// <summary>
        /// The runtime runs this once, before the type is first used, so the licence is registered
        /// before any document is opened or converted.
        /// </summary>
        static WdApplication()
        {
            SyncfusionLicenseProvider.RegisterLicense("YOUR-SYNCFUSION-LICENSE-KEY");

		}

		/// <summary>
		/// The constructor is private, so instances can only be created through
		/// CreateWdApplication.
		/// </summary>
		private WdApplication()
		{

		}
		/// <summary>
		/// Creates a new WdApplication instance.
		/// </summary>
		/// <returns></returns>
		public static WdApplication CreateWdApplication()
		{
			return new WdApplication();
		}

        private static FormatType GetFormatType(string fileExtension)
        {
            // Matching ignores case, so ".DOCX" lowers to ".docx" and yields Docx. Any unlisted
            // extension, ".pdf" included, falls through to Automatic, which the callers treat as
            // unsupported.
            switch (fileExtension.ToLower())
            {
                case ".doc":
                    return FormatType.Doc;
                case ".docx":
                    return FormatType.Docx;
                case ".dot":
                    return FormatType.Dot;
                case ".html":
                    return FormatType.Html;
                case ".rtf":
                    return FormatType.Rtf;
                default:
                    return FormatType.Automatic;
            }
        }

        public bool ConvertFormat(string inputFilePath, string outputFilePath, bool updateTableOfContents=true)
        {
            if (inputFilePath == null)
            {
                throw new ArgumentNullException("inputFilePath");
            }
            if (outputFilePath == null)
            {
                throw new ArgumentNullException("outputFilePath");
            }

            string inputExtension = Path.GetExtension(inputFilePath);
            string outputExtension = Path.GetExtension(outputFilePath);

            // This is true when the output path ends in ".pdf", ignoring case. It lets a PDF
            // target pass the check below even though GetFormatType maps it to Automatic, and it
            // selects the PDF rendering branch.
            bool isInputPdf = String.Equals(outputExtension, ".pdf", StringComparison.OrdinalIgnoreCase);

            FormatType inputType = GetFormatType(inputExtension);
            FormatType outputType = GetFormatType(outputExtension);

            if (inputType == FormatType.Automatic)
            {
                throw new NotSupportedException();
            }

            if (outputType == FormatType.Automatic && !isInputPdf)
            {
                throw new NotSupportedException();
            }

            // The using block disposes the document even when saving throws, in addition to the
            // explicit Close calls.
            using (WordDocument document = new WordDocument(inputFilePath,inputType))
            {
                if (updateTableOfContents)
                {
                    try
                    {
                        document.UpdateTableOfContents();
                    }
                    catch (Exception ex)
                    {
                        Evvitor.Base.Framework.FrameworkServices.ExternalServices.SystemEventLog.LogEvent(this, TraceEventType.Error, 0, "The table of contents could not be updated: {0}", ex.Message);
                        document.Close();
                        // The retry skips the table-of-contents step. This call still returns
                        // false, whatever the retry produces, which tells the caller the contents
                        // were not refreshed.
                        this.ConvertFormat(inputFilePath, outputFilePath, false);
                        return false;
                    }
                }

                if (isInputPdf)
                {
                    using (DocToPDFConverter converter = new DocToPDFConverter())
                    {
                        // The converter renders the in-memory document directly, so no temporary
                        // file is needed on this path.
                        using (PdfDocument pdfDocument = converter.ConvertToPDF(document))
                        {
                            pdfDocument.Save(outputFilePath);
                            pdfDocument.Close();
                        }
                    }
                }
                else
                {
                    document.Save(outputFilePath, outputType);
                    document.Close();
                }
                

            }

            return true;
        }

        public bool ConvertFormat(Stream inputFileStream, Stream outputFileStream, string inputExtension, string outputExtension,
            bool updateTableOfContents = true)
		{
			if (inputFileStream == null) 
			{
				throw new ArgumentNullException("inputFileStream");
			}
			if (outputFileStream == null) 
			{
				throw new ArgumentNullException("outputFileStream");
			}
            
            // Unlike the path overload, this comparison lowers the extension first. A null
            // outputExtension throws here rather than being rejected as unsupported.
            bool isInputPdf = outputExtension.ToLower() == ".pdf";

            FormatType inputType = GetFormatType(inputExtension);
            FormatType outputType = GetFormatType(outputExtension);

            if (inputType == FormatType.Automatic)
            {
                throw new NotSupportedException();
            }

            if (outputType == FormatType.Automatic && !isInputPdf)
            {
                throw new NotSupportedException();
            }

            // A retry must read the input again, so a stream that cannot seek is first copied into
            // a seekable MemoryStream. When the table of contents is not refreshed, the stream is
            // read once and needs no buffer.
            if (updateTableOfContents && !inputFileStream.CanSeek)
            {
                MemoryStream bufferedInput = new MemoryStream();
                inputFileStream.CopyTo(bufferedInput);
                bufferedInput.Position = 0;
                inputFileStream = bufferedInput;
            }
            // The starting offset is kept so the retry reads from the same point, for example 0
            // for a freshly buffered stream. Without a refresh, no retry happens and the value is
            // unused.
            long inputStartPosition = updateTableOfContents ? inputFileStream.Position : 0;

            WordDocument document = new WordDocument(inputFileStream, inputType);
            if (updateTableOfContents)
            {
                try
                {
                    document.UpdateTableOfContents();
                }
                catch (Exception ex)
                {
                    Evvitor.Base.Framework.FrameworkServices.ExternalServices.SystemEventLog.LogEvent(this, TraceEventType.Error, 0, "The table of contents could not be updated: {0}", ex.Message);
                    document.Close();
                    // The retry reads the same input stream again from the position where the first
                    // read started.
                    inputFileStream.Position = inputStartPosition;
                    this.ConvertFormat(inputFileStream, outputFileStream, inputExtension, outputExtension, false);
                    return false;
                }
            }
            if (isInputPdf)
            {
                // GetTempFileName creates an empty file. It is renamed with a ".doc" ending, and
                // the document is written there in Doc format so the converter can load it by
                // path.
                string tempFilePath = Path.GetTempFileName();

                File.Move(tempFilePath, tempFilePath + ".doc");
                tempFilePath += ".doc";
                document.Save(tempFilePath, FormatType.Doc);
                document.Close();

                var converter = new DocToPDFConverter();
                var outDoc = converter.ConvertToPDF(tempFilePath);
                outDoc.Save(outputFileStream);
                outDoc.Close();

                // The temporary ".doc" file is removed only after the PDF has been written to the
                // output stream.
                File.Delete(tempFilePath);
            }
            else
            {
                document.Save(outputFileStream, outputType);
                document.Close();
            }


			
            return true;
		}

        /// <summary>
        /// Converts a word file into a pdf.
        /// </summary>
        /// <param name="inputFileStream">The input file stream, which should contain the word document.</param>
        /// <param name="outputFileStream">The output file stream.</param>
        /// <returns>Returns true, if the conversion was successful.</returns>
        public Boolean ConvertToPdfFormat(Stream inputFileStream, Stream outputFileStream)
        {
            if (inputFileStream == null)
            {
                throw new ArgumentNullException("inputFileStream");
            }
            if (outputFileStream == null)
            {
                throw new ArgumentNullException("outputFileStream");
            }

            // No extension check or table-of-contents refresh happens here. The converter reads
            // the stream as given, and the method returns true unless a call throws.
            var converter = new DocToPDFConverter();
            var outDoc = converter.ConvertToPDF(inputFileStream);
            outDoc.Save(outputFileStream);
            outDoc.Close();
            return true;
        }
            
	}
}
