/*
 * Runs the validation rules for an entity and renders the outcome as an HTML fragment, with one
 * list entry per rule title. GetValue validates through ValidationRuleUtility, writes nested
 * wrapper divs with HtmlTextWriter, and for each title passes its results and their worst type to
 * GenerateListItem. GenerateListItem writes either a flat entry or a collapsible details block
 * that lists the hints, and WriteIcon maps a result type to icon classes. As a side effect, the
 * worst type across all titles is stored on the entity's proxy.
 */
namespace Evvitor.Base.Framework.Method.ValueProviders
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using System.Web.UI;
    using Evvitor.Base.Framework.BusinessObjects;
    using Evvitor.Base.Framework.FrameworkServices.Configuration;
    using Evvitor.Base.Framework.Services;
    using Evvitor.Base.Framework.Services.ContextService;
    using Evvitor.Base.Framework.Services.ValidationRules;

    /// <summary>
    /// Determines the validation rule report of the object, if the supported entity is an item or a diagram.
    /// </summary>
    public class ValidationRuleOutput : IAttributeValueProvider
    {
        /// <summary>
        /// HtmlTextWriter attributes attach to the next tag opened, so the class set here lands on
        /// the outer div or details element, and each WriteIcon call must come directly before the
        /// &lt;i&gt; it styles.
        /// </summary>
        private static void GenerateListItem(HtmlTextWriter writer, string message, IEnumerable<OperationResult> hints, OperationResultType resultType)
        {
            writer.AddAttribute(HtmlTextWriterAttribute.Class, "pz-validation-rule-list-item");
            // No hints, or One() holding with the first hint's message null or empty, give a flat
            // div with just the icon and title, since a details list would have nothing useful to
            // show.
            if (hints.IsEmpty() || (hints.One() && string.IsNullOrEmpty(hints.First().Message)))
            {
                writer.RenderBeginTag("div");
                WriteIcon(writer, resultType);
                writer.RenderBeginTag(HtmlTextWriterTag.I);
                writer.RenderEndTag();
                writer.RenderBeginTag(HtmlTextWriterTag.Span);
                writer.Write(message);
                writer.RenderEndTag();
                writer.RenderEndTag();
            }
            else
            {
                writer.RenderBeginTag("details");
                writer.RenderBeginTag("summary");
                WriteIcon(writer, resultType);
                writer.RenderBeginTag(HtmlTextWriterTag.I);
                writer.RenderEndTag();
                writer.RenderBeginTag(HtmlTextWriterTag.Span);
                writer.Write(message);
                writer.RenderEndTag();
                writer.RenderEndTag();
                writer.RenderBeginTag(HtmlTextWriterTag.Ul);
                foreach (var operationResult in hints)
                {
                    writer.RenderBeginTag(HtmlTextWriterTag.Li);
                    // A hint repeats an icon only when its type differs from the group's type
                    // already shown in the summary.
                    if (resultType != operationResult.Type)
                    {
                        WriteIcon(writer, operationResult.Type);
                        writer.RenderBeginTag(HtmlTextWriterTag.I);
                        writer.RenderEndTag();
                    }

                    writer.RenderBeginTag(HtmlTextWriterTag.Span);
                    writer.Write(operationResult.Message);
                    writer.RenderEndTag();
                    writer.RenderEndTag();
                }

                // Closes the ul and then the details element.
                writer.RenderEndTag();
                writer.RenderEndTag();
            }
        }

        private static void WriteIcon(HtmlTextWriter writer, OperationResultType resultType)
        {
            switch (resultType)
            {
                case OperationResultType.Warning:
                    writer.AddAttribute(HtmlTextWriterAttribute.Class, "glyphicon glyphicon-exclamation-sign warning");
                    break;
                case OperationResultType.Success:
                    writer.AddAttribute(HtmlTextWriterAttribute.Class, "glyphicon glyphicon-ok success");
                    break;
                // Every type other than Warning and Success gets the error icon.
                default:
                    writer.AddAttribute(HtmlTextWriterAttribute.Class, "glyphicon glyphicon-remove error");
                    break;
            }
        }

        /// <inheritdoc />
        public bool CanWrite(IContext context, IEntity entity, CultureInfo culture, string type)
            => false;

        /// <inheritdoc />
        public object GetValue(IContext context, IEntity entity, CultureInfo culture, string type)
        {
            var sb = new StringWriter();
            var proxy = ProxyBase.Get(context, entity);
            // Results come back as tuples of a title and its results, one per group.
            var resultsGroupedByTitle = ValidationRuleUtility.Validate(context, context.Storage.CurrentUserEntity, proxy);
            // Starts at Success and only moves to lower enum values, so with no groups at all the
            // stored result is Success.
            var worstResultType = OperationResultType.Success;
            using (var writer = new HtmlTextWriter(sb))
            {
                writer.AddAttribute(HtmlTextWriterAttribute.Class, "pz-validation-rule-output");
                writer.RenderBeginTag(HtmlTextWriterTag.Div);
                writer.AddAttribute(HtmlTextWriterAttribute.Class, "pz-validation-rule-list");
                writer.RenderBeginTag(HtmlTextWriterTag.Div);

                foreach (var tuple in resultsGroupedByTitle)
                {
                    var title = tuple.Item1;
                    var results = tuple.Item2;
                    // The group's type is the lowest enum value among its results, and a group
                    // with no results counts as Warning.
                    var resultType = results.Select(r => r.Type).DefaultIfEmpty(OperationResultType.Warning).Min();
                    worstResultType = worstResultType < resultType ? worstResultType : resultType;
                    GenerateListItem(writer, title, results, resultType);
                }

                writer.RenderEndTag();
                writer.RenderEndTag();
            }

            // Reading the value also writes the worst type to the proxy under this attribute key
            // with the invariant culture.
            proxy.SetAttributeValue(@"application/x-attribute.validation-rule-result", CultureInfo.InvariantCulture, worstResultType);
            return sb.ToString();
        }

        /// <inheritdoc />
        public bool IsEmpty(IContext context, IEntity entity, CultureInfo culture, string type)
        {
            // Always false, because the output always contains at least the two wrapper divs.
            return false;
        }

        /// <inheritdoc />
        public IEnumerable<IStorable> SetValue(IContext context, IEntity entity, CultureInfo culture, string type, object value)
        {
            throw new NotSupportedException();
        }
    }
}
