/*
 * Renders a report log as HTML and stores it on a task object. GetAsHtml builds a summary table of
 * per-group counts by message type. When extended is set, it also adds a collapsible block per
 * group that lists each message with its properties; a failure while rendering a group heading or
 * a message is logged and the loop moves on. WriteReport saves the non-extended HTML in an
 * attribute of the task proxy. It then asks each active IReportLogOutput for a report file, adds
 * each file through the "Storage" file protocol and saves links to the files in a second
 * attribute. Each storage write runs in its own committed TransactionScope.
 */
namespace Evvitor.Base.Framework.Utilities
{
    #region Using Directives

    using System;
    using System.IO;
    using System.Linq;
    using System.Web.UI;

    using Evvitor.Base.Framework.BusinessObjects;
    using Evvitor.Base.Framework.FrameworkServices;
    using Evvitor.Base.Framework.FrameworkServices.Services;
    using Evvitor.Base.Framework.FrameworkServices.Utilities;
    using Evvitor.Base.Framework.Services;

    #endregion

    public static class ReportLogExtensions
    {
        #region Constants

        internal const string KEY_GROUP = "Group";

        internal const string KEY_MESSAGE = "Message";

        internal const string KEY_TYPE = "Type";

        /// <summary>
        /// Attribute that receives the summary HTML written by WriteReport.
        /// </summary>
        private const string REPORT_LOG_ATTRIBUTE = "ATX_REPORTLOG";

        /// <summary>
        /// Attribute that receives the LinksValue of the stored report files, or null when no file
        /// was stored.
        /// </summary>
        private const string REPORT_LOG_LINKS_ATTRIBUTE = "ATX_REPORTLOG_LINKS";

        #endregion

        #region Public Methods and Operators

        public static string GetAsHtml(this IReportLog reportLog, bool extended, params ReportLogType[] types)
        {
            var results = new StringWriter();
            // With a null reportLog, summaryData is null and messageData is null when extended is
            // set.
            var summaryData = reportLog?.GetSummary(types);
            // When extended is false, an empty dictionary is used, so the message loop further
            // down has nothing to iterate.
            var messageData = extended ? reportLog?.GetMessages(types) : new System.Collections.Generic.Dictionary<string, System.Collections.Generic.IEnumerable<IReportLogMessage>>();

            using (var writer = new HtmlTextWriter(results))
            {

                if (summaryData.IsNotEmpty())
                {
                    writer.RenderBeginTag(HtmlTextWriterTag.H3);
                    writer.Write(Resources.ReportLogExtensionGetHtml_Summary_Header.EscapeXmlText());
                    writer.RenderEndTag();
                    // HtmlTextWriter applies pending AddAttribute calls to the next
                    // RenderBeginTag, so each AddAttribute must come just before the tag it
                    // styles.
                    writer.AddAttribute(
                        HtmlTextWriterAttribute.Class,
                        "DetailsHtmlTableCell");
                    writer.RenderBeginTag(HtmlTextWriterTag.Table);
                    writer.RenderBeginTag(HtmlTextWriterTag.Tr);
                    writer.AddAttribute(
                        HtmlTextWriterAttribute.Class,
                        "DetailsHtmlTableCell");
                    writer.RenderBeginTag(HtmlTextWriterTag.Th);
                    writer.Write(Resources.ReportLogExtensionGetHtml_Group.EscapeXmlText());
                    writer.RenderEndTag();
                    writer.AddAttribute(
                        HtmlTextWriterAttribute.Class,
                        "DetailsHtmlTableCell");
                    writer.RenderBeginTag(HtmlTextWriterTag.Th);
                    // The enum is written through Write(object), so the header shows the member
                    // name such as "Success" and not a resource text.
                    writer.Write(ReportLogType.Success);
                    writer.RenderEndTag();
                    writer.AddAttribute(
                        HtmlTextWriterAttribute.Class,
                        "DetailsHtmlTableCell");
                    writer.RenderBeginTag(HtmlTextWriterTag.Th);
                    writer.Write(ReportLogType.Error);
                    writer.RenderEndTag();
                    writer.AddAttribute(
                        HtmlTextWriterAttribute.Class,
                        "DetailsHtmlTableCell");
                    writer.RenderBeginTag(HtmlTextWriterTag.Th);
                    writer.Write(ReportLogType.Warning);
                    writer.RenderEndTag();
                    writer.AddAttribute(
                        HtmlTextWriterAttribute.Class,
                        "DetailsHtmlTableCell");
                    writer.RenderBeginTag(HtmlTextWriterTag.Th);
                    writer.Write(ReportLogType.Information);
                    writer.RenderEndTag();
                    writer.RenderEndTag();

                    foreach (var row in summaryData)
                    {
                        writer.RenderBeginTag(HtmlTextWriterTag.Tr);
                        writer.AddAttribute(
                            HtmlTextWriterAttribute.Class,
                            "DetailsHtmlTableCell");
                        writer.RenderBeginTag(HtmlTextWriterTag.Td);
                        writer.Write(row.Key.EscapeXmlText());
                        writer.RenderEndTag();

                        // Columns follow the same fixed order as the header row, and a type
                        // missing from the group's counts shows 0. For example, a group "Import"
                        // with only {Error: 2} renders Import | 0 | 2 | 0 | 0.
                        foreach (var nType in new[] { ReportLogType.Success, ReportLogType.Error, ReportLogType.Warning, ReportLogType.Information })
                        {
                            var nCount = row.Value.ContainsKey(nType) ? row.Value[nType] : 0;
                            writer.AddAttribute(
                            HtmlTextWriterAttribute.Class,
                            "DetailsHtmlTableCell");
                            writer.RenderBeginTag(HtmlTextWriterTag.Td);
                            writer.Write(nCount);
                            writer.RenderEndTag();
                        }

                        writer.RenderEndTag();
                    }

                    writer.RenderEndTag();

                    writer.WriteBreak();
                }

                if (messageData.IsNotEmpty())
                {
                    writer.RenderBeginTag(HtmlTextWriterTag.H3);
                    writer.Write(Resources.ReportLogExtensionGetHtml_Messages_Header.EscapeXmlText());
                    writer.RenderEndTag();

                    writer.WriteBreak();

                    writer.RenderBeginTag(HtmlTextWriterTag.P);

                    foreach (var row in messageData)
                    {
                        writer.RenderBeginTag("BLOCKQUOTE");
                        writer.RenderBeginTag("details");
                        writer.RenderBeginTag("summary");

                        // Uses the summary counts of the same group key to build the heading line
                        // inside the details summary.
                        foreach (var type in summaryData.Where(i => i.Key == row.Key))
                        {
                            try
                            {
                                writer.RenderBeginTag(HtmlTextWriterTag.H5);
                                var message = "";
                                // Parts are joined with " / " in the order the group's count
                                // dictionary enumerates. For example, {Success: 3, Error: 1} gives
                                // the Successful text for 3, then " / ", then the Not_Successful
                                // text for 1. Any type other than Error, Success or Warning uses
                                // the Information text.
                                foreach (var pair in type.Value)
                                {
                                    if (pair.Key == ReportLogType.Error)
                                    {
                                        message += (string.IsNullOrWhiteSpace(message) ? "" : " / ") +
                                                   string.Format(Resources.ReportLogExtensionGetHtml_Not_Successful, pair.Value);
                                    }
                                    else if (pair.Key == ReportLogType.Success)
                                    {
                                        message += (string.IsNullOrWhiteSpace(message) ? "" : " / ") +
                                                   string.Format(Resources.ReportLogExtensionGetHtml_Successful, pair.Value);
                                    }
                                    else if (pair.Key == ReportLogType.Warning)
                                    {
                                        message += (string.IsNullOrWhiteSpace(message) ? "" : " / ") +
                                                   string.Format(Resources.ReportLogExtensionGetHtml_Warning, pair.Value);
                                    }
                                    else
                                    {
                                        message += (string.IsNullOrWhiteSpace(message) ? "" : " / ") +
                                                   string.Format(Resources.ReportLogExtensionGetHtml_Information, pair.Value);
                                    }
                                }

                                writer.Write((row.Key + " (" + message + ")").EscapeXmlText());
                                writer.RenderEndTag();
                            }
                            catch (Exception exception)
                            {
                                // Logs the failure to the system event log with id 0 and continues
                                // with the next entry, so one bad group does not stop the whole
                                // report.
                                LoggingUtility.LogError(ExternalServices.SystemEventLog, 0, exception.Message);
                            }
                        }

                        // Closes the summary element; the message table that follows sits inside
                        // the details element and is hidden until the block is expanded.
                        writer.RenderEndTag();
                        writer.AddAttribute(
                            HtmlTextWriterAttribute.Class,
                            "DetailsHtmlTableCell");
                        writer.RenderBeginTag(HtmlTextWriterTag.Table);
                        foreach (var message in row.Value)
                        {
                            try
                            {
                                writer.RenderBeginTag(HtmlTextWriterTag.Tr);
                                writer.AddAttribute(
                                    HtmlTextWriterAttribute.Class,
                                    "DetailsHtmlTableCell");
                                writer.RenderBeginTag(HtmlTextWriterTag.Td);
                                // Blank or whitespace-only messages are shown as the literal
                                // "$empty$" so the row still has visible text.
                                writer.Write((!string.IsNullOrWhiteSpace(message.Message) ? message.Message : "$empty$").EscapeXmlText());
                                writer.RenderEndTag();
                                writer.AddAttribute(
                                    HtmlTextWriterAttribute.Class,
                                    "DetailsHtmlTableCell");
                                writer.RenderBeginTag(HtmlTextWriterTag.Td);

                                // Numbering starts only when there is more than one property. For
                                // example, two properties named File give "File 1: a" and "File 2:
                                // b", while a single property gives "File: a".
                                var counter = message.Properties.Count() > 1 ? 1 : 0;
                                foreach (var property in message.Properties)
                                {
                                    // The bullet entity is written unescaped so it renders as a
                                    // bullet, while the key and value text is escaped.
                                    writer.Write("&#8226; " + (property.Key + (counter > 0 ? " " + counter : "") + ": " + property.Value).EscapeXmlText());
                                    writer.WriteBreak();
                                    counter++;
                                }

                                writer.RenderEndTag();
                                writer.RenderEndTag();
                            }
                            catch (Exception exception)
                            {
                                LoggingUtility.LogError(ExternalServices.SystemEventLog, 0, exception.Message);
                            }
                        }

                        // Closes the table, then details, then blockquote, in the reverse of the
                        // order they were opened.
                        writer.RenderEndTag();
                        writer.RenderEndTag();
                        writer.RenderEndTag();
                    }

                    // Closes the paragraph that wraps all group blocks.
                    writer.RenderEndTag();
                }
            }

            return results.ToString();
        }

        public static void WriteReport(this IReportLog reportLog, ProxyBase taskProxy, params ReportLogType[] types)
        {
            // Nothing is written when there is no proxy or when the log reports itself empty.
            if (taskProxy == null)
            {
                return;
            }

            if (reportLog.IsEmpty())
            {
                return;
            }

            using (var scope = new TransactionScope(taskProxy.Storage))
            {
                // Only the summary section is stored here, because extended is false.
                taskProxy.SetAttributeValue(REPORT_LOG_ATTRIBUTE, reportLog.GetAsHtml(false, types));

                scope.Commit();
            }

            // Without a "Storage" file protocol the method ends after the summary, and the links
            // attribute is left unchanged.
            if (!taskProxy.Context.FileProtocols.TryGetProtocol("Storage", out var fileProtocol))
            {
                return;
            }

            var linksValue = new LinksValue();
            ReportLogFile reportLogFile = null;

            // Providers are asked in the order the service locator returns them, and deactivated
            // ones are skipped.
            foreach (var reportLogFileProvider in ServiceLocator.Current.GetAllServices<IReportLogOutput>())
            {
                if (reportLogFileProvider.IsDeactivated)
                {
                    continue;
                }

                try
                {
                    using (var scope = new TransactionScope(taskProxy.Storage))
                    {
                        // Commit is reached only if producing the file, adding it to the protocol
                        // and recording its link all succeed. A failure goes to the catch block
                        // and the loop continues with the next provider.
                        reportLogFile = reportLogFileProvider.GetReport(reportLog, types);
                        // The key returned by the file protocol is used as the hash that
                        // identifies the stored file in the link.
                        var hash = fileProtocol.Add(reportLogFile.FilenameWithExtension, reportLogFile.MimeType, reportLogFile.Data).Key;
                        linksValue.AddLink(fileProtocol, reportLogFile.FilenameWithExtension, hash, reportLogFile.MimeType);

                        scope.Commit();
                    }
                }
                catch (Exception exception)
                {
                    LoggingUtility.LogException(
                        exception,
                        exceptionInfo: "Writing of ReportLog to File " + (reportLogFile?.FilenameWithExtension ?? "Unkown.???") + " failed");
                }
            }

            using (var scope = new TransactionScope(taskProxy.Storage))
            {
                // Stores null instead of an empty LinksValue when no provider produced a file.
                taskProxy.SetAttributeValue(REPORT_LOG_LINKS_ATTRIBUTE, linksValue.Links.IsNotEmpty() ? linksValue : null);

                scope.Commit();
            }
        }

        #endregion
    }
}
