/*
 * Merges the values of several configured source attribute types into one links attribute on the
 * same entity, one link per source attribute, and deletes each source attribute that became a
 * link. The target is read once in the invariant culture, extended in memory and written back only
 * if something was added. After the write, an optional event-log entry lists all resulting
 * locators.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Evvitor.Base.Framework;
using Evvitor.Base.Framework.FrameworkServices.Configuration.StorageConverter;
using Evvitor.Base.Framework.FrameworkServices.Storage.ConverterOperations;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Utilities;


namespace Evvitor.Plugin.AmlSerialization.Converter
{
    /// <summary>
    /// Converts specific attributes on an element to a link attribute to this element (see <target>Link</target>).
    /// </summary>
    internal class ConvertAttributesToLink : CustomEntityOperationBase
    {
        public const string GROUP__CONVERT_ATTRIBUTES_TO_LINK = "Convert attributes to link";

        private const string MESSAGE__UPDATE_ATTRIBUTE = "Update attribute '{0}' for '{1}' of type '{2}' to value '{3}'.";

        private readonly bool _appendLanguageCode;
        private readonly bool _attributeTypeToTitle;
        private readonly bool _copyLinkToTitle;
        private readonly string _fallbackTitle;
        private readonly HashSet<string> _from;
        private readonly bool _reportResult;
        private readonly bool _suppressRepeatingLocators;
        private readonly string _to;

        public ConvertAttributesToLink(OperationSetting settings)
        {
            if (settings == null) return;

            // With no From setting, or with null settings, _from stays null and Run does nothing.
            this._from = settings.TryGetValue("From", out var fromVal) ? fromVal.SplitValueToHashSet() : null;
            this._to = settings.TryGetValue("To", out var toVal) ? toVal.Value : string.Empty;

            this._attributeTypeToTitle = SettingHelper.GetValueBool(settings, "AttributeTypeToTitle", false);
            this._copyLinkToTitle = SettingHelper.GetValueBool(settings, "CopyLinkToTitle", false);
            this._appendLanguageCode = SettingHelper.GetValueBool(settings, "AppendLanguageCode", true);
            this._fallbackTitle = settings.TryGetValue("FallbackTitle", out var fbTVal) ? fbTVal.Value : "Link";

            this._reportResult = SettingHelper.GetValueBool(settings, "ReportResult", false);
            this._suppressRepeatingLocators = SettingHelper.GetValueBool(settings, "SuppressRepeatingLocators", true);
        }

        public override bool Run(IEntity entity, Evvitor.Base.Framework.FrameworkServices.Configuration.StorageConverter.ConverterOptions options)
        {
            if (entity == null || this._from == null || this._from.Count == 0 || String.IsNullOrWhiteSpace(_to)) return false;

            var fromAttrs = entity.GetAttributes(_from);
            if (fromAttrs.IsEmpty()) return false;

            // first we have to check whether there are attributes of interest on the target object
            var result = false;
            // Existing links are kept, so new links are appended to whatever the target already
            // held.
            LinksValue targetValue = entity.GetAttributeValue<LinksValue>(_to, CultureInfo.InvariantCulture);
            if (targetValue is null) targetValue = new LinksValue();

            foreach (var attr in fromAttrs)
            {
                // Title precedence is the attribute type name, else the value text, else the
                // fallback title. Example: with both flags off and the defaults, a German
                // attribute becomes "Link [de-DE]"; an invariant-culture attribute gives "Link
                // []", since that culture's name is empty.
                var linkTitle = _attributeTypeToTitle ? attr.Type : _copyLinkToTitle ? attr.Value.ToString() : _fallbackTitle;
                if (_appendLanguageCode) linkTitle += " [" + attr.Culture.Name + "]";
                var linkLocator = attr.Value.ToString() ?? "";

                // Blank values are skipped, and their source attribute is left in place.
                if (String.IsNullOrWhiteSpace(linkLocator)) continue;

                // optional override suppression when a link with identical locator already exists
                if (_suppressRepeatingLocators && targetValue.Links.Select(l => l.Locator).Contains(linkLocator)) continue;

                targetValue.AddLink(linkTitle, linkLocator);

                // since the 'From' attribute is now has been aggregated in the targeted operation, the attribute can be deleted
                entity.Storage.Delete(attr.PrimaryKey);
                result = true;
            }

            // finally, if any aggregation could be done, set the merged 'To' value on to the entity
            if (result)
            {
                // Written in the invariant culture, whatever the cultures of the source attributes
                // were.
                entity.SetAttributeValue(_to, CultureInfo.InvariantCulture, targetValue);

                if (_reportResult && options?.EventLog != null)
                {
                    // The logged value lists every locator in the target, including ones that
                    // existed before this run, separated by "; ".
                    options.EventLog.LogInformation(0, MESSAGE__UPDATE_ATTRIBUTE, _to, entity.TryGetDebuggingName(), entity.Type, string.Join("; ", targetValue.Links.Select(l => l.Locator)));
                }
            }

            return result;
        }
    }
}
