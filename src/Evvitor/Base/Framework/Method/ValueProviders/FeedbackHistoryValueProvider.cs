/*
 * Renders the events on an entity's release cycle diagram as an HTML bulleted list. Each item
 * shows the creation timestamp, the name in the given culture and, when present, the note as plain
 * text in parentheses. GetValue raises a ParameterException for a missing context, entity or type,
 * and returns null when there is no diagram. IsEmpty checks directly for event shapes without
 * building the list.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using Evvitor.Base.Framework.BusinessObjects;
using Evvitor.Base.Framework.Exceptions;
using Evvitor.Base.Framework.FrameworkServices.Services;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Storage;
using Evvitor.Base.Framework.Utilities;
using System.Diagnostics.CodeAnalysis;
using Evvitor.Base.Framework.Services.ContextService;

namespace Evvitor.Base.Framework.Method.ValueProviders
{
    /// <summary>
    /// Provides a collection of feedback attached to the currently selected release cycle element
    /// </summary>
    public class FeedbackHistoryValueProvider : IAttributeValueProvider
    {
        #region IAttributeValueProvider Members

        public bool CanWrite([AllowNull] IContext? context, [AllowNull] IEntity? entity, CultureInfo culture, string type)
        {
            return false;
        }

        public object? GetValue([AllowNull] IContext context, [AllowNull] IEntity entity, CultureInfo culture, string type)
        {
            if (context == null)
            {
                throw new ParameterException("context", "GetValue");
            }
            if (entity == null)
            {
                throw new ParameterException("entity", "GetValue");
            }
            if (string.IsNullOrWhiteSpace(type))
            {
                throw new ParameterException("type", "GetValue");
            }

            var diagram = entity.GetReleaseCycleDiagram();
            if (diagram == null)
            {
                return null;
            }

            // Events are sorted by layer id descending, then by ATX_CRT_ON descending, so with
            // layers 2 and 1 every layer-2 event comes first. An item reads "timestamp name
            // (note)" with two spaces before the parenthesis. The note is converted from HTML to
            // plain text and left out when blank.
            IEnumerable<string> events = (from shape
                                           in diagram.GetShapes().Where(s => s.HasShapeRefType(ShapeRefType.Event))
                                          orderby shape.GetLayerId() descending, shape.Item.GetAttributeValue<DateTime>("ATX_CRT_ON", null) descending
                                          select shape.Item)
                                          .Select(i => string.Format("{0} {1}", i.GetAttributeValue<DateTime>("ATX_CRT_ON", null), i.GetAttributeValue<string>("AT_NAME", culture)) +
                                          (string.IsNullOrWhiteSpace(i.GetAttributeValue<string>("ATX_NOTE", null)) ? string.Empty : "  (" + HtmlUtility.HtmlToPlainText(i.GetAttributeValue<string>("ATX_NOTE", null)) + ")"));

            var builder = new StringBuilder();

            builder.Append("<ul>");

            foreach (var e in events)
            {
                // Each entry is HTML-encoded, so a '<' or '&' in a name or note cannot break the
                // list markup. With no events the result is "<ul></ul>".
                builder.Append("<li>").Append(System.Net.WebUtility.HtmlEncode(e)).Append("</li>");
            }

            builder.Append("</ul>");

            return builder.ToString();
        }

        public bool IsEmpty(IContext? context, IEntity? entity, CultureInfo culture, string type)
        {
            var diagram = entity?.GetReleaseCycleDiagram();
            if (diagram == null)
            {
                return true;
            }

            // The list counts as empty when the diagram has no event shape, checked against the
            // context's method.
            return !diagram.GetShapes().Any(s => s.HasShapeRefType(ShapeRefType.Event, context?.Method));
        }

        public IEnumerable<IStorable> SetValue([AllowNull] IContext? context, IEntity entity, CultureInfo culture, string type, [AllowNull] object? value)
        {
            throw new NotSupportedException();
        }

        #endregion
    }
}
