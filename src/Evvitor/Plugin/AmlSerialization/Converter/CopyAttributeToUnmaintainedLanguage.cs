using System.Collections.Generic;
using System.Globalization;
using System.Linq;

using Evvitor.Base.Framework;
using Evvitor.Base.Framework.FrameworkServices.Configuration.StorageConverter;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Services.ContextService;

namespace Evvitor.Plugin.AmlSerialization.Converter
{
    /// <summary>
    /// Kopiert ein Attributwert, falls vorhanden, in eine für die Entität aktuell nicht gepflegte Sprache.
    /// Bei angegebener bevorzugter Sprache wird diese, falls gepflegt, verwendet.
    /// Andernfalls wird der erste verfügbare Attributwert, in der Liste der für diese Entität maintained Sprachen, verwendet.
    /// </summary>
    public class CopyAttributeToUnmaintainedLanguage : CustomEntityOperationBase
    {
        private readonly string _attributeType;

        private readonly IEnumerable<CultureInfo> _cultures;

        /// <summary>
        /// Merkt auf dem kopierten Attribut die Quellsprache ab (als Suffix)
        /// </summary>
        private readonly bool _addSourceLanguageToCopy = true;

        /// <summary>
        /// Dekoriert den kopierten Text mit chevrons (»_Text_«)
        /// </summary>
        private readonly bool _decorateCopy = true;

        private readonly List<CultureInfo> _preferredCultures = new List<CultureInfo>();

        /// <summary>
        /// Initializes a new instance of the <see cref="CopyAttributeToUnmaintainedLanguage"/> class.
        /// </summary>
        /// <param name="context">Die Kontext Instanz</param>
        /// <param name="settings">Die Übergabeparameter.</param>
        public CopyAttributeToUnmaintainedLanguage(IContext context, AmlOperationSetting settings)
        {
            if (settings != null)
            {
                // A missing AttributeType leaves null, so Run returns false for every entity.
                _attributeType = settings.TryGetValue("AttributeType", out var attribute) ? attribute.Value : null;
                _decorateCopy = settings.GetValueBool("DecorateCopy", true);
                _addSourceLanguageToCopy = settings.GetValueBool("AddSourceLanguageToCopy", true);
                // Entries that are not integer LCIDs are skipped without notice.
                var preferredLanguages = settings.TryGetValue("PreferredLanguages", out var preferredLanguagesAttr) ? preferredLanguagesAttr.SplitValueToHashSet() : new HashSet<string>();

                if (preferredLanguages != null && preferredLanguages.Count > 0)
                {
                    int lcidValue;
                    foreach (var language in preferredLanguages)
                    {
                        if (int.TryParse(language, out lcidValue))
                        {
                            _preferredCultures.Add(CultureInfo.GetCultureInfo(lcidValue));
                        }
                    }
                }
            }

            // Wenn es keine bevorzugten Sprachen gibt, dann Deutsch und danach Englisch verwenden.
            if (_preferredCultures.IsEmpty())
            {
                // Fallback order is LCID 1031 first, then 1033.
                _preferredCultures.Add(CultureInfo.GetCultureInfo(1031));
                _preferredCultures.Add(CultureInfo.GetCultureInfo(1033));
            }
            // Only the context's data cultures are read and filled; languages outside that set are
            // neither source nor target.
            _cultures = context.DataCultures;
        }

        /// <summary>
        /// Führt den dezidierten Operationsschritt für eine gegebene Entität in Bezug auf die globalen Optionen durch.
        /// </summary>
        /// <param name="entity">Die jeweils neu zu konvertierende oder in die Datenbasis zu schreibende Entitätsinstanz.</param>
        /// <param name="options">Die Konvertierungsoptionen.</param>
        /// <returns>true, falls die Entitätsinstanz inhaltlich angepasst wurde.</returns>
        public override bool Run(IEntity entity, ConverterOptions options)
        {
            if (string.IsNullOrEmpty(_attributeType))
            {
                return false;
            }

            var changed = false;

            var attributes = entity.GetAttributes(_attributeType.YieldThis(), this._cultures);
            IAttribute attribute = null;

            foreach (var preferredCulture in _preferredCultures)
            {
                // The first preferred culture that has a value wins. When none of them is
                // maintained, the first available value of another culture is used.
                attribute = attributes.FirstOrDefault(a => a.Culture == preferredCulture);
                if (attribute != null)
                {
                    break;
                }
            }

            if (attribute == null)
            {
                attribute = attributes.FirstOrDefault();
            }

            if (attribute != null)
            {
                foreach (var culture in _cultures)
                {
                    // Only cultures with no attribute at all are filled; existing values are never
                    // overwritten.
                    var attributeExists = attributes.FirstOrDefault(a => a.Culture == culture) != null;
                    if (attributeExists == false)
                    {
                        // With both flags on, a German source "Text" becomes »Text« [de-DE]; the
                        // suffix is the culture name from CultureInfo.ToString.
                        if (this._decorateCopy && this._addSourceLanguageToCopy == true)
                        {
                            entity.SetAttributeValue(attribute.Type, culture, "»" + attribute.Value.ToString() + "« [" + attribute.Culture.ToString() + "]");
                        }
                        else if (this._decorateCopy == true)
                        {
                            entity.SetAttributeValue(attribute.Type, culture, "»" + attribute.Value.ToString() + "«");
                        }
                        else if (this._addSourceLanguageToCopy == true)
                        {
                            entity.SetAttributeValue(attribute.Type, culture, attribute.Value.ToString() + " [" + attribute.Culture.ToString() + "]");
                        }
                        else
                        {
                            // With both flags off, the raw value is copied without converting it
                            // to a string.
                            entity.SetAttributeValue(attribute.Type, culture, attribute.Value);
                        }
                        changed = true;
                    }
                }
            }

            return changed;
        }
    }
}
