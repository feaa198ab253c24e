/*
 * Collects the names of document content flags used in a template. Templates that are not RTF are
 * first converted into a temporary .rtf file through the word-processor facade. RTF templates get
 * a local temporary copy through the storage's file-system behaviour. The temporary file is
 * parsed, and every function call inside ExecTag code that passes the field predicate adds its
 * first parameter name to the list. Parse failures are turned into an exception that quotes the
 * offending source lines. Temporary files are deleted on every path, including failures.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using Evvitor.Base.Framework;
using Evvitor.Base.Framework.FrameworkServices.Storage.ApplicationLayer;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Services;
using Evvitor.Base.OfficeUtilities.WdFacade;
using Evvitor.Plugin.Document.Scapi;

namespace Evvitor.Plugin.Document.Utilities
{
    public static class ParserUtility
    {
        public static ICollection<string> ParseDocumentContentFlags(IStorage storage, string templateFilePath,
            CultureInfo culture)
        {
            //Work on a copy of the file, as the optional conversion cannot be done in place.
            string tempFilePath;
            string optionalConvertedTempFilePath = null;
            string templateFileNameExtension = Path.GetExtension(templateFilePath);

            // This stays null when the storage is not an application-layer storage or has no
            // context or behaviours. In that case RTF templates get no temporary copy and an empty
            // list is returned.
            var fileSystemBehaviour = storage.TryCast<ApplicationLayerStorage>(null)?.Context?.Behaviours?.FileSystemBehaviour;
            if (!String.IsNullOrEmpty(templateFileNameExtension) &&
                !templateFileNameExtension.Equals(".rtf", StringComparison.InvariantCultureIgnoreCase))
            {
                optionalConvertedTempFilePath = Path.GetTempFileName();
                // Renaming the file gives it an .rtf extension for the conversion target. The name
                // that is then used is the renamed one.
                File.Move(optionalConvertedTempFilePath, optionalConvertedTempFilePath + ".rtf");

                tempFilePath = optionalConvertedTempFilePath + ".rtf";

                var wdApplication = WdApplication.CreateWdApplication();
                wdApplication.ConvertFormat(templateFilePath, tempFilePath, false);
            }
            else
            {
                tempFilePath = fileSystemBehaviour?.CreateLocalTempCopy(templateFilePath);
            }

            List<string> documentContentFlags = new List<string>();

            // With no temporary file there is nothing to parse, so the result is an empty list
            // rather than an error.
            if (String.IsNullOrEmpty(tempFilePath))
            {
                return documentContentFlags;
            }

            try
            {
                List<Scapi.Generated.ErrorHandler.Error> errors;

                Scapi.Parser.ParsedTemplate parsedTemplate;
                using (var rtfStream = fileSystemBehaviour?.Open(tempFilePath))
                {
                    parsedTemplate = Scapi.Parser.ParseTemplate(rtfStream, tempFilePath, culture, out errors);
                }
                if (parsedTemplate == null)
                {
                    using (
                        var rtfStream = fileSystemBehaviour?.Open(tempFilePath))
                    using (PreParsedRtfStream preParsedRtfStream = new PreParsedRtfStream(rtfStream))
                    {
                        // The source stream is never rewound between errors, so each error's line
                        // is searched for after the previous one. A later error can only show its
                        // source text if its line is at or after the earlier error's line.
                        int currLine = 0;
                        StringBuilder errorMessages = new StringBuilder();
                        errorMessages.Append("No parsed document created.\n");
                        foreach (var error in errors)
                        {
                            int currChar = preParsedRtfStream.ReadByte();
                            // The loop stops at end of stream (-1) and also at a zero byte. After
                            // it, currChar is the first character of the wanted line.
                            while (currChar > 0 && currLine < error.Line - 1)
                            {
                                if (currChar == '\n')
                                {
                                    currLine++;
                                }
                                currChar = preParsedRtfStream.ReadByte();
                            }

                            StringBuilder errorInLine = new StringBuilder();
                            while (currChar > 0 && currChar != '\n')
                            {
                                errorInLine.Append((char) currChar);
                                currChar = preParsedRtfStream.ReadByte();
                            }
                            errorMessages.AppendFormat("Line = {0}", error.Line.ToString());
                            errorMessages.AppendFormat("; Column = {0}", error.Column.ToString());
                            errorMessages.AppendFormat("; Error = {0}", error.Message);
                            errorMessages.AppendFormat("; Source = {0}", errorInLine.ToString());
                        }
                        // Parsing produced no template, so the accumulated per-error line, column,
                        // message and source text are raised here. The finally block still removes
                        // the temporary files.
                        throw new InvalidOperationException(errorMessages.ToString());
                    }
                }

                parsedTemplate.OriginalFilePath = templateFilePath;

                // The predicate is built from the field name "Name" and the value
                // "documentcontentflag". It selects which function calls count as content-flag
                // declarations.
                Scapi.Parser.FieldPredicateProvider predicateProvider = new Scapi.Parser.FieldPredicateProvider(
                    "Name", "documentcontentflag");

                foreach (var functionCall in
                    Scapi.Parser.ParsedTemplate.FilterElementContent(parsedTemplate.Elements, "ExecTag",
                        "Code", "FunctionCall", predicateProvider.Predicate))
                {
                    // Only parameter 1 of each matching call is taken as the flag name. Empty or
                    // null names are skipped, but duplicates are kept in the order they are found.
                    var name = Scapi.Parser.ExtractFunctionCallParamName(functionCall, 1);
                    if (!String.IsNullOrEmpty(name))
                    {
                        documentContentFlags.Add(name);
                    }
                }
            }
            finally
            {
                // Both paths are cleaned up. After the rename only the tempFilePath file actually
                // exists, and File.Delete does nothing for a missing file.
                if (!String.IsNullOrEmpty(optionalConvertedTempFilePath))
                {
                    File.Delete(optionalConvertedTempFilePath);
                }
                if (!String.IsNullOrEmpty(tempFilePath))
                {
                    File.Delete(tempFilePath);
                }
            }

            return documentContentFlags;
        }
    }
}
