/*
 * Removes every SVG text element that sits directly inside a switch element and returns the
 * re-serialized document; input that fails to parse or edit is returned unchanged.
 */
using System;
using System.Linq;
using System.Xml;
using Evvitor.Base.Framework.BusinessObjects;
using Evvitor.Base.Framework.Exceptions;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Services;
using Evvitor.Base.Framework.Services.ContextService;
using Evvitor.Base.Framework.Storage;
using Evvitor.Base.Framework.FrameworkServices.Storage;
using Evvitor.Base.Framework.FrameworkServices.BusinessObjects;
using Evvitor.Base.Framework.FrameworkServices.Permissions;
using Evvitor.Base.Framework.Utilities;

namespace Evvitor.Base.Framework.FrameworkServices.Utilities
{
    public static class DiagramUtility
    {
        public static string RemoveForeignObjectsFallbackTexts(string svg)
        {
            try
            {
                XmlDocument doc = new XmlDocument();
                doc.LoadXml(svg);

                var nsmgr = new XmlNamespaceManager(doc.NameTable);
                nsmgr.AddNamespace("s", "http://www.w3.org/2000/svg");

                // The XPath matches only SVG-namespace text elements that are direct children of a
                // switch; ToList takes a snapshot so removals during the loop don't disturb the
                // node list.
                var textNodes = doc.SelectNodes("//s:switch/s:text", nsmgr).AsEnumerable<XmlNode>().ToList();
                foreach (var textNode in textNodes)
                    textNode.ParentNode.RemoveChild(textNode);

                // Whitespace between elements isn't kept, because PreserveWhitespace stays false,
                // so the output can differ from the input even when nothing was removed.
                return doc.OuterXml;
            }
            catch (Exception e)
            {
                // Any parse or edit failure returns the input unchanged; the exception is logged
                // at verbose level only.
                e.LogException(eventType: System.Diagnostics.TraceEventType.Verbose);
                return svg;
            }
        }
    }
}
