/*
 * Rewrites string attribute values whose attribute type the method declares as Html by passing
 * each through the Markdown transformer and storing the result back on the attribute. Both Run
 * overloads build the same set of Html attribute type keys from the method in application layer
 * storage and hand it to PerformConversion. The storage overload also collects the entities whose
 * diagram, item, shape, user, user group or file type references one of those keys. Values that
 * start with a UTF-16 XML declaration are left alone unless ForceConversionByIgnoringHtmlTags is
 * set, in which case they are reduced to plain text before the transform.
 */
using System.Collections.Generic;
using System.Linq;
using Evvitor.Base.Framework.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.StorageConverter;
using Evvitor.Base.Framework.FrameworkServices.Storage.ApplicationLayer;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Method;
using Evvitor.Base.Framework.Storage;

namespace Evvitor.Base.Framework.FrameworkServices.Storage.ConverterOperations
{
    /// <summary>
    /// Converts Markdown string attribute values to Html.
    /// </summary>
    internal class ConvertAttributeValueMarkdownToHtml : CustomOperationBase
    {
        /// <summary>
        /// Read once in the constructor; stays false when settings are null or the key is missing.
        /// </summary>
        private readonly bool _forceConversionByIgnoringHtmlTags;

        public ConvertAttributeValueMarkdownToHtml(OperationSetting settings)
        {
            if (settings != null)
            {
                _forceConversionByIgnoringHtmlTags = settings.TryGetValue("ForceConversionByIgnoringHtmlTags", out KeyValueSetting keyValueSetting) ? keyValueSetting.ValueToBool() : false;
            }
        }

        public override bool Run(IEntity entity, ConverterOptions options)
        {
            // Only keys of attribute types with DataType Html go into the set, which then filters
            // the entity's attributes in PerformConversion.
            var attributeTypes = new HashSet<string>(StorageUtility.GetFromApplicationLayerStorage(entity.Storage, als => als.Context.Method)?.AttributeTypes
                                                               .Where(at => at.Value.DataType == AttributeDataType.Html)
                                                               .Select(at => at.Key));

            return PerformConversion(entity, attributeTypes);
        }

        public override bool Run(IStorage storage, ConverterOptions options)
        {
            var entitiesChanged = false;
            var method = StorageUtility.GetFromApplicationLayerStorage(storage, als => als.Context.Method);

            var attributeTypes = new HashSet<string>(method?.AttributeTypes
                                                           .Where(at => at.Value.DataType == AttributeDataType.Html)
                                                           .Select(at => at.Key));
            // An entity type qualifies when at least one key in its AttributeTypeRefs is in the
            // Html set; Union drops type names repeated across the six type collections.
            var entityTypes = method?.DiagramTypes
                                     .Where(et => et.Value.AttributeTypeRefs.Keys.Intersect(attributeTypes).IsNotEmpty()).Select(et => et.Key)
                                     .Union(method.ItemTypes
                                                  .Where(et => et.Value.AttributeTypeRefs.Keys.Intersect(attributeTypes).IsNotEmpty()).Select(et => et.Key))
                                     .Union(method.ShapeTypes
                                                  .Where(et => et.Value.AttributeTypeRefs.Keys.Intersect(attributeTypes).IsNotEmpty()).Select(et => et.Key))
                                     .Union(method.UserTypes
                                                  .Where(et => et.Value.AttributeTypeRefs.Keys.Intersect(attributeTypes).IsNotEmpty()).Select(et => et.Key))
                                     .Union(method.UserGroupTypes
                                                  .Where(et => et.Value.AttributeTypeRefs.Keys.Intersect(attributeTypes).IsNotEmpty()).Select(et => et.Key))
                                     .Union(method.FileTypes
                                                  .Where(et => et.Value.AttributeTypeRefs.Keys.Intersect(attributeTypes).IsNotEmpty()).Select(et => et.Key));

            var entities = storage.FindEntities(entityTypes, null, LastVersionStrategy.DetectFromRole, PermissionType.None);

            // Every entity is converted even after a change has been seen; the flag only records
            // whether any entity changed.
            foreach (var e in entities)
            {
                if (PerformConversion(e, attributeTypes))
                {
                    entitiesChanged = true;
                }
            }

            return entitiesChanged;
        }

        private bool PerformConversion(IEntity entity, HashSet<string> attributeTypes = null)
        {
            var attributeValueChanged = false;
            foreach (var attribute in entity.GetAttributes(attributeTypes))
            {
                // A proxy is unwrapped to its origin attribute so the writability check sees the
                // underlying auto attribute, and read-only auto attributes are skipped.
                var autoAttribute = ((attribute as AttributeProxy)?.OriginAttribute ?? attribute) as IAutoAttribute;
                if (autoAttribute != null)
                {
                    if (!autoAttribute.CanWrite)
                        continue;
                }

                // Non-string values are left unchanged.
                if (attribute.Value is string val)
                {
                    // A leading UTF-16 XML declaration, matched case-insensitively after leading
                    // whitespace, marks the value as existing markup rather than Markdown.
                    if (val.TrimStart().StartsWith("<?xml version=\"1.0\" encoding=\"utf-16\"?>", System.StringComparison.OrdinalIgnoreCase))
                    {
                        if (!_forceConversionByIgnoringHtmlTags)
                            continue;

                        val = HtmlUtility.HtmlToPlainText(val);
                    }

                    // A null transform result is stored as an empty string, and every string value
                    // that reaches this line counts as a change, even when the output equals the
                    // input.
                    attribute.Value = MarkdownUtility.TransformMarkdown(val, false, false, true) ?? "";
                    attributeValueChanged = true;
                }
            }

            return attributeValueChanged;
        }
    }
}
