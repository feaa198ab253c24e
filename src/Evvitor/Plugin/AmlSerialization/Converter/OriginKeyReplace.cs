/*
 * Gives entities a fresh GUID origin key and rewrites every occurrence of the old key in string
 * attribute values across the storage. It can keep the old key in a backup attribute and remove
 * attributes whose type ends in "-root-element". When enabled, entities that are root elements of
 * a hierarchical facet view keep their key. Two per-instance caches are built lazily and reused
 * across all later calls: root-proxy origin keys per facet type name, and a snapshot of all
 * writable string attribute values. Run for one entity or for all entities of the configured types
 * both go through Perform.
 */
using Evvitor.Base.Framework;
using Evvitor.Base.Framework.BusinessObjects;
using Evvitor.Base.Framework.Configuration;
using Evvitor.Base.Framework.FrameworkServices.BusinessObjects;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Configuration.StorageConverter;
using Evvitor.Base.Framework.FrameworkServices.Storage.ApplicationLayer;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Services.ContextService;
using Evvitor.Base.Framework.Storage;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace Evvitor.Plugin.AmlSerialization.Converter {
    /// <summary>Replaces the originKey in an entity with a new originKey</summary>
    public class OriginKeyReplace : CustomOperationBase {

        #region -- Constructors ----------------------------------------------

        /// <summary>
        /// With null settings the entity types stay null, there is no backup attribute, and both
        /// flags are false.
        /// </summary>
        public OriginKeyReplace(IContext context, AmlOperationSetting settings) {
            _context = context;
            if (settings != null) {
                // Without EntityTypes an empty set is passed to FindEntities.
                _entityTypes = settings.TryGetValue("EntityTypes", out KeyValueSetting typesSetting) ? typesSetting.SplitValueToHashSet() : new HashSet<string>();
                // Null or empty means the old key is not kept anywhere.
                _backupAttributeType = settings.TryGetValue("BackupAttributeType", out typesSetting) ? typesSetting.GetValue<string>() : null;
                _ignoreRootElements = SettingHelper.GetValueBool(settings, "IgnoreRootElements", false);
                _removeRootIndicatingAttributes = SettingHelper.GetValueBool(settings, "RemoveRootIndicatingAttributes", false);
            }
            _rootProxyOriginKeys = new Dictionary<string, HashSet<string>>();
            // The attribute snapshot is built on the first reference rewrite.
            _allAttributesWithValues = null;
        }

        #endregion

        #region -- Static Fields ---------------------------------------------

        /// <summary>
        /// Reused for every attribute query, so only invariant-culture attributes are read or
        /// rewritten.
        /// </summary>
        private static readonly CultureInfo[] _invariantDataCultureArray = new[] { CultureInfo.InvariantCulture };

        #endregion

        #region -- Private Fields --------------------------------------------

        private readonly string _backupAttributeType;
        private readonly IContext _context;
        private readonly HashSet<string> _entityTypes;
        private readonly bool _ignoreRootElements;
        private readonly bool _removeRootIndicatingAttributes;
        /// <summary>Holds root proxies origin keys for each facet name</summary>
        private readonly Dictionary<string, HashSet<string>> _rootProxyOriginKeys;

        /// <summary>
        /// Attribute paired with its current string value. Entries are updated as values are
        /// rewritten, so later replacements see earlier ones.
        /// </summary>
        private List<(IAttribute Attribute, string Value)> _allAttributesWithValues;

        #endregion

        #region -- Interface: ICustomOperation -------------------------------

        public override bool Run(IEntity entity, ConverterOptions options) {
            return Perform(entity);
        }

        public override bool Run(IStorage storage, ConverterOptions options) {
            var result = false;

            // Every matching entity is processed. The result is true if any of them got a new key.
            foreach (IEntity entity in storage.FindEntities(_entityTypes)) {
                if (Perform(entity)) {
                    result = true;
                }
            }

            return result;
        }

        #endregion

        #region -- Non-Public Methods ----------------------------------------

        /// <summary>
        /// For a hierarchical default view, collects the origin keys of entities mapped from its
        /// root proxies, using a privileged token built on the default view. A combined view is
        /// replaced by its first hierarchical sub-view in order, or kept if none exists.
        /// Non-hierarchical facets get an empty set, so the lookup is not repeated.
        /// </summary>
        private void AddRootProxyOriginKeysForFacet(Facet facet) {
            FacetView facetView = facet.Type.DefaultView;
            if (facetView.DataSource.IsHierarchical) {
                ContextToken filterToken = ContextToken.CreateContextToken(facet, _context, null, null, facetView);
                filterToken = ContextToken.CreatePrivilegedContextToken(filterToken);
                if (facetView is CombinedFacetView combinedFacetView) {
                    facetView = combinedFacetView
                        .OrderedFacetViewRefs
                        .Select(fvr => facet.Type.FacetViews[fvr.Key])
                        .FirstOrDefault(vw => vw.DataSource.IsHierarchical) ?? facetView;
                }
                // Add fails on an existing name; the only caller checks ContainsKey first.
                _rootProxyOriginKeys.Add(facet.Type.Name, new HashSet<string>(facetView.DataSource.GetRootProxies(filterToken).SelectMany(p => p.GetMappedEntities<IEntity>().Select(e => e.OriginKey))));
            }
            else {
                _rootProxyOriginKeys.Add(facet.Type.Name, new HashSet<string>());
            }
        }

        /// <summary>
        /// Shapes are judged through their diagram only when it is an association or release-cycle
        /// diagram. In that case the entity that diagram stands for is checked instead of the
        /// shape. Entities without a facet are never ignored.
        /// </summary>
        private bool IgnoreAsRootElement(IEntity entity) {
            if (!_ignoreRootElements) { return false; }
            var diagram = entity as IDiagram ?? (entity as IShape)?.Diagram;
            if (diagram != null) {
                if (diagram.IsAssociationDiagram() && diagram.TryGetEntityFromAssociationDiagram(out IEntity underlying)) {
                    entity = underlying;
                }

                if (diagram.IsReleaseCycleDiagram() && diagram.TryGetEntityFromReleaseCycleDiagram(out IEntity realCycleUnderlying)) {
                    entity = realCycleUnderlying;
                }
            }
            var facet = _context.Rules.DetermineFacet(entity);
            if (facet == null) { return false; }
            // Root keys are gathered once per facet type name and then served from the cache.
            if (!_rootProxyOriginKeys.ContainsKey(facet.Type.Name)) {
                AddRootProxyOriginKeysForFacet(facet);
            }
            return _rootProxyOriginKeys[facet.Type.Name].Contains(entity.OriginKey);
        }

        private bool Perform(IEntity entity) {
            // Entities without an origin key have nothing to replace.
            if (string.IsNullOrEmpty(entity?.OriginKey)) {
                return false;
            }

            if (IgnoreAsRootElement(entity)) {
                return false;
            }

            // The old key must be captured before assignment. The rewrite step then replaces it
            // with entity.OriginKey, which already holds the new value.
            var oldOriginKey = entity.OriginKey;
            entity.OriginKey = Guid.NewGuid().ToString();
            ReplaceOriginKeysInReferencingAttributes(entity, oldOriginKey);

            if (!string.IsNullOrEmpty(_backupAttributeType)) {
                StorageUtility.SetAttributeValue(entity, _backupAttributeType, CultureInfo.InvariantCulture, oldOriginKey);
            }

            RemoveRootIndicatingAttributes(entity);
            return true;
        }

        /// <summary>
        /// Only invariant-culture attributes are checked. The list is copied first because deleting
        /// while enumerating the live attributes could change them mid-loop.
        /// </summary>
        private void RemoveRootIndicatingAttributes(IEntity entity) {
            if (!_removeRootIndicatingAttributes) { return; }
            var attributes = entity.GetAttributes(null, _invariantDataCultureArray).ToList();
            foreach (var attribute in attributes) {
                if (attribute.Type.EndsWith("-root-element", StringComparison.Ordinal)) {
                    entity.Storage.Delete(attribute.PrimaryKey);
                }
            }
        }

        private void ReplaceOriginKeysInReferencingAttributes(IEntity entity, string oldOriginKey) {
            // These entity kinds still get a new key, but references to their old key are not
            // searched for.
            if (entity is IShape || entity is IItem galleryItem && galleryItem.Kind == ItemKind.GFX || entity is IFolder || entity is IFontStyle || entity is ILane) { return; }

            if (_allAttributesWithValues == null) {
                _allAttributesWithValues = entity.Storage.GetAllEntities()
                    .SelectMany(e => e.GetAttributes(null, _invariantDataCultureArray))
                    .Where(a => !(((a as AttributeProxy)?.OriginAttribute ?? a) is CalculatedAttribute calcAttr) || calcAttr.CanWrite) // This avoids an exception in CalculatedAttribute.SetValue
                    .Select(a => (Attribute: a, Value: a.Value as string))
                    .Where(t => !string.IsNullOrWhiteSpace(t.Value)).ToList();
            }

            // The old key is used as a regular expression pattern, and every occurrence in each
            // value is replaced.
            var regex = new Regex(oldOriginKey);
            for (var i = 0; i < _allAttributesWithValues.Count; i++) {
                var (attribute, value) = _allAttributesWithValues[i];
                var newValue = regex.Replace(value, entity.OriginKey);
                // Only changed values are written. Example: "ref:A;ref:B" becomes "ref:X;ref:B"
                // when A is replaced by X. A later replacement of B by Y then starts from the
                // stored "ref:X;ref:B" and yields "ref:X;ref:Y".
                if (!newValue.Equals(value, StringComparison.Ordinal)) {
                    attribute.Value = newValue;
                    _allAttributesWithValues[i] = (attribute, newValue);
                }
            }
        }

        #endregion

    }
}
