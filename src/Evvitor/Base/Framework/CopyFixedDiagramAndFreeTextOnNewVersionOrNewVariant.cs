/*
 * Gives a diagram's new version or variant its own copies of the free-text items that the source
 * diagram's fixed SVG and editor XML refer to. Both interface callbacks hand off to OnCopyCreated.
 * It reads the two attributes from the source diagram, rewrites each through CopyFreeTextElements
 * and stores the result on the new diagram. Both regex passes over both attributes share one
 * case-insensitive old-to-new key map, so each referenced key is looked up and copied at most
 * once.
 */
using Evvitor.Base.Framework.BehaviourProviders.ReleaseCycle.Events;
using Evvitor.Base.Framework.BusinessObjects;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.RegularExpressions;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;

namespace Evvitor.Base.Framework
{
    public class CopyFixedDiagramAndFreeTextOnNewVersionOrNewVariant : IVersionCreated, IVariantCreated
    {
        /// <summary>
        /// Each regex is built lazily on first use and shared by all instances; both must expose
        /// the named groups attributeType and originKey that GetOrCreateFreeTextElementCopy reads.
        /// </summary>
        public static Lazy<Regex> ReplaceLocalizationTagsRegex { get; } = new Lazy<Regex>(() => new ReplaceLocalizationTagsRegex());
        public static Lazy<Regex> ReplaceValueSourcesRegex { get; } = new Lazy<Regex>(() => new ReplaceValueSourcesRegex());

        public void OnVariantCreated(ProxyBase proxy, ProxyBase createdFrom)
        {
            OnCopyCreated(proxy, createdFrom);
        }

        public void OnVersionCreated(ProxyBase proxy, ProxyBase createdFrom)
        {
            OnCopyCreated(proxy, createdFrom);
        }

        private string CopyFreeTextElements(string xml, IDiagram diagram, Dictionary<string, string> oldKeyToNewKeyMapping)
        {
            if (diagram == null || string.IsNullOrWhiteSpace(xml))
            {
                return null;
            }

            var storage = diagram.Storage;
            var result = ReplaceLocalizationTagsRegex.Value.Replace(xml, match =>
            {
                GetOrCreateFreeTextElementCopy(diagram, oldKeyToNewKeyMapping, match, storage, out var attrType, out var originKey, out var newOriginKey);
                return $"[{attrType}:{newOriginKey ?? originKey}]";
            });

            // The second pass runs on the output of the first, so both kinds of reference in one
            // document draw on the same map.
            result = ReplaceValueSourcesRegex.Value.Replace(result, match =>
            {
                GetOrCreateFreeTextElementCopy(diagram, oldKeyToNewKeyMapping, match, storage, out var xmlAttrName, out var originKey, out var newOriginKey);
                return $"data-pz-display-value-source=\"{xmlAttrName}:{newOriginKey ?? originKey}\"";
            });

            return result;
        }

        private void GetOrCreateFreeTextElementCopy(IDiagram diagram, Dictionary<string, string> oldKeyToNewKeyMapping, Match match, IStorage storage, out string attributeType, out string originKey, out string newOriginKey)
        {
            attributeType = match.Groups["attributeType"].Value;
            originKey = match.Groups["originKey"].Value;

            // A key already in the map, including one mapped to null, is not loaded or copied
            // again.
            if (!oldKeyToNewKeyMapping.TryGetValue(originKey, out newOriginKey))
            {
                var item = storage.LoadByOriginKey<IItem>(originKey);

                // Only an item whose type equals OTX_TEXT, ignoring case, is copied; a missing
                // item or any other type yields null and the reference keeps its old key.
                var freeTextElement =
                    "OTX_TEXT".Equals((item != null) ? item.Type : null, StringComparison.OrdinalIgnoreCase)
                        ? storage.CopyTo(storage, item).EnsureOriginKey()
                        : (IItem)null;

                if (freeTextElement != null)
                {
                    // The new diagram's origin key is stored on the copied element under this
                    // attribute.
                    freeTextElement.SetAttributeValue("application/x-attribute.originkey", CultureInfo.InvariantCulture, diagram.OriginKey);
                }

                newOriginKey = freeTextElement?.OriginKey;
                // Null results are stored too, so keys that cannot be copied are not looked up
                // again on later matches.
                oldKeyToNewKeyMapping[originKey] = newOriginKey; 
            }
        }

        private void OnCopyCreated(ProxyBase copy, ProxyBase createdFrom)
        {
            if (copy == null)
            {
                return;
            }

            var diagram = copy.GetMappedDiagram();
            var createdFromDiagram = createdFrom.GetMappedDiagram();

            if (diagram == null)
            {
                return;
            }

            // Content is read from the source diagram and written to the copy; either attribute is
            // skipped when blank.
            var currentXml = DiagramHelper.GetStringFromFileRelatedAttribute(createdFromDiagram, "application/x-attribute.rendered-svg.related.Fixed", CultureInfo.InvariantCulture);
            var currentEditorXmlResource = DiagramHelper.GetStringFromFileRelatedAttribute(createdFromDiagram, "application/x-attribute.related.editor-xml", CultureInfo.InvariantCulture);

            var mapping = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

            if (!string.IsNullOrWhiteSpace(currentXml))
            {
                currentXml = CopyFreeTextElements(currentXml, diagram, mapping);
                DiagramHelper.SetStringToFileRelatedAttribute(diagram, "application/x-attribute.rendered-svg.related.Fixed", CultureInfo.InvariantCulture, currentXml, "svg");
            }

            if (!string.IsNullOrWhiteSpace(currentEditorXmlResource))
            {
                currentEditorXmlResource = CopyFreeTextElements(currentEditorXmlResource, diagram, mapping);
                DiagramHelper.SetStringToFileRelatedAttribute(diagram, "application/x-attribute.related.editor-xml", CultureInfo.InvariantCulture, currentEditorXmlResource, "svg");
            }
        }
    }
}
