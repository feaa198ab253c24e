/*
 * Rewrites link paths inside image-related attributes of diagrams. Every attribute of every
 * diagram whose type starts with one of the configured prefixes has its string value passed
 * through a plain Replace of the search term with the replace term. The prefixes and both terms
 * come from settings, with built-in defaults for any key that is absent.
 */
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.FrameworkServices.Configuration.StorageConverter;
using Evvitor.Base.Framework.Storage;
using System.Collections.Generic;
using System.Linq;
using Evvitor.Base.Framework.Configuration;

namespace Evvitor.Base.Framework.FrameworkServices.Storage.ConverterOperations
{
    /// <summary>
    /// Storagecollectionpfad in Daten für Attribute-Images korrigieren
    /// </summary>
    [System.Obsolete("Old converter should not be used anymore")]
    public class RepairLinksInImageAttributes : CustomStorageOperationBase
    {
        private OperationSetting _settings;
        private string _replaceTerm;
        private string _searchTerm;
        private HashSet<string> _xmlImageAttributes;
        public RepairLinksInImageAttributes(OperationSetting settings)
        {
            _settings = settings;
            if (_settings != null)
            {
                // AttributeValues is split into a set of type prefixes. The first default ends
                // with a dot, so it matches any attribute type that continues after it.
                _xmlImageAttributes = _settings.TryGetValue("AttributeValues", out var value) ? value.SplitValueToHashSet() : new HashSet<string>
                {
                    "application/x-attribute.rendered-svg.",
                    "application/x-attribute.editor-xml"
                };
                // The search and replace defaults are identical, so leaving ReplaceTerm or
                // SearchTerm unset where the other matches the default leaves the text unchanged.
                _searchTerm = _settings.TryGetValue("SearchTerm", out value) ? value.Value : "{storagecollection}/{tenant}/{data}/{lcid}";
                _replaceTerm = _settings.TryGetValue("ReplaceTerm", out value) ? value.Value : "{storagecollection}/{tenant}/{data}/{lcid}";
            }
        }

        public override bool Run(IStorage context, ConverterOptions options)
        {
            var diagramEntities = StorageFindEntitiesUtility.GetAllDiagrams(context);
            bool result = false;

            foreach (var diagramEntity in diagramEntities)
            {
                foreach (var attribute in diagramEntity.GetAttributes())
                {
                    // The prefix match is ordinal, so it is case-sensitive.
                    if (_xmlImageAttributes.Any(x => attribute.Type.StartsWith(x, System.StringComparison.Ordinal)))
                    {
                        attribute.Value = (attribute.Value as string)?.Replace(_searchTerm, _replaceTerm);
                        // Set for every matching attribute, whether or not its text contained the
                        // search term.
                        result = true;
                    }
                }
            }

            return result;
        }
    }
}
