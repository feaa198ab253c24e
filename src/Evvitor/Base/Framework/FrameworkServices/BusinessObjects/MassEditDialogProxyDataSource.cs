/*
 * Provides the property and value lists for a mass-edit dialog proxy, narrowed to what the
 * entities in its selection can actually carry. GetProperties and FilterValues both call
 * GetSelectionAttributeTypes to collect the attribute types of the selected entities, and keep
 * only properties or values those types, or the selection's own facet views, also expose. A
 * MemoryCache keyed by proxy id holds the selection's properties from MassEditUtility;
 * GetProxyInternal and IsPropertyAvailable fill it, and ClearCache and the Remove overrides empty
 * it. IsReadOnly asks the sender's own facet view whether any selected entity is still editable.
 */
namespace Evvitor.Base.Framework.FrameworkServices.BusinessObjects
{
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.Linq;
    using System.Text.RegularExpressions;
    using System.Runtime.Caching;
    using System.Threading;

    using Evvitor.Base.Framework.BusinessObjects;
    using Evvitor.Base.Framework.Configuration;
    using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
    using Evvitor.Base.Framework.FrameworkServices.Utilities;
    using Evvitor.Base.Framework.Method;
    using System;
    using System.Globalization;
    using System.Linq.Expressions;
    using Evvitor.Base.Framework.FrameworkServices.Configuration;
    using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
    using Evvitor.Base.Framework.FrameworkServices.Storage.ApplicationLayer;
    using Evvitor.Base.Framework.FrameworkServices.Storage;
    using Evvitor.Base.Framework.Utilities;

    public class MassEditDialogProxyDataSource : DialogProxyDataSource, ICachingDataSource
    {
        #region Const

        private const string FACET_VIEW_KEY_MASS_EDIT = "MassEdit";
        /// <summary>
        /// Key of the info entry in a value dictionary; FilterValues leaves it out of the sender
        /// values and never removes it from the result.
        /// </summary>
        private const string INFO_OBJECT_NAME = "__Info";
        #endregion

        #region Fields

        /// <summary>
        /// Holds, per proxy id, the dictionary of facet-view properties for that proxy's selection,
        /// so the selection is not rebuilt on each availability check.
        /// </summary>
        private readonly MemoryCache _cache = new MemoryCache("MassEditDialogProxyDataSource");

        /// <summary>
        /// Keys that are always available (IsPropertyAvailable), that keep a group item relevant
        /// (IsRelevantGroupItem), and that FilterValues never drops, both as AT_/ATX_ values and as
        /// relation attributes.
        /// </summary>
        private readonly HashSet<string> _massEditAttributes = new HashSet<string>()
                                                                   {
                                                                       "ATX_MASS_EDIT_RELATED_NON_CHANGEABLE_ELEMENTS",
                                                                       "ATX_MASS_EDIT_RELATED_AFFECTED_ELEMENTS",
                                                                       "ATX_MASS_EDIT_AFFECTED_ELEMENTS_HINT",
                                                                       "ATX_FACETVIEW_PROPERTY_PLACEHOLDER_HTML",
                                                                   };



        #endregion

        #region Constructor

        public MassEditDialogProxyDataSource(SettingsBase settings)
            : base(settings)
        {
        }

        #endregion

        #region Public Methods and Operators

        public void ClearCache()
        {
            // Asks the cache to trim 100 percent of its entries, which empties it.
            _cache.Trim(100);
        }

        public override IEnumerable<FacetViewProperty> GetProperties(ContextToken token, string groupKey)
        {
            // Grouped narrowing applies only to the "MassEdit" facet view with a non-blank group
            // key; every other call gets the ungrouped base result.
            if (string.IsNullOrWhiteSpace(groupKey) || !FACET_VIEW_KEY_MASS_EDIT.Equals( token.FacetView.Key))
            {
                return this.GetProperties(token);
            }

            // From here on, any failed step returns this tag-filtered group list unchanged.
            var properties = this.GetGroup(groupKey).Properties.Where(p => p.GroupItem.IsValidByTags(token.Filters));
            if (!token.Filters.Contains("OTX_MASS_EDIT"))
            {
                return properties;
            }

            // The sender's origin key is the text after the colon, so the filter "OriginKey:abc"
            // loads the entity with key "abc".
            var filter = token.Filters.FirstOrDefault(f => f.StartsWith("OriginKey:"));
            if (filter == null)
            {
                return properties;
            }

            var sender = token.Context.Storage.LoadByOriginKey<IEntity>(filter.Split(':')[1]);
            if (sender == null)
            {
                return properties;
            }

            var senderEntityTypeAttributeTypes = (this.GetSelectionAttributeTypes(token, sender, out IEnumerable < IEntity> entities));                                                  
            if (senderEntityTypeAttributeTypes.IsEmpty())
            {
                return properties;
            }

            var receiverEntityType = token.Context.Method.FindEntityType(sender);    
            if (receiverEntityType == null)
            {
                return properties;
            }

            // Intersect compares whole key/value pairs, so an attribute counts only if both sides
            // hold the same key and type; for example {A:x, B:y} against {A:x, C:z} leaves {A}.
            var matches = senderEntityTypeAttributeTypes.Intersect(receiverEntityType?.AttributeTypes).ToDictionary(kvp => kvp.Key, kvp => kvp.Value);

            var longlist = new List<FacetViewProperty>();
            // Keeps each attribute property whose key is among the matches, once only, and drops
            // non-attribute properties.
            foreach (var property in properties)
            {
                if (property.IsAttribute(token.Context, out IAttributeType attributeType) && matches.ContainsKey(attributeType.Key) && !longlist.Contains(property))
                {
                    longlist.Add(property);
                }
            }

            // If no property matched, the full list is returned rather than an empty one.
            if (longlist.IsNotEmpty())
            {
                return longlist;
            }

            return properties;
        }

        public override IDictionary<string, object> GetValues(ContextToken token, ProxyBase proxy, string groupKey = null, bool extendedInfo = false)
        {
            // Base values are filtered down to what the selected entities support.
            var values = base.GetValues(token, proxy, groupKey, extendedInfo);

            return FilterValues( values, proxy, token);
        }

        public override bool IsPropertyAvailable(ContextToken token, ProxyBase proxy, FacetViewProperty property)
        {
            if (token == null)
            {
                return false;
            }

            if (proxy == null)
            {
                return false;
            }

            if (property?.GroupItem == null)
            {
                return false;
            }


            // Attributes are checked by their own key and relation contexts by their relation
            // attribute; any other item kind yields null and is unavailable.
            string relevantPropertyKey = property.GroupItem switch
                                         {
                                             Configuration.Attribute attribute => attribute.Key,
                                             IRelationAttributeContext relationContext => relationContext.RelationAttribute,
                                             _ => null,
                                         };
            if (string.IsNullOrWhiteSpace(relevantPropertyKey))
            {
                return false;
            }

            if (_massEditAttributes.Contains(relevantPropertyKey))
            {
                return true;
            }

            // On a miss, the selection properties are built and cached for 15 minutes from now;
            // GetProxyInternal usually fills this entry first.
            if (!(this._cache.Get(proxy.Id) is Dictionary<string, FacetViewProperty> massEdits))
            {
                massEdits = MassEditUtility.GetPropertiesOfDialogProxySelection(token, proxy);
                this._cache.Add(proxy.Id, massEdits, DateTimeOffset.Now.AddMinutes(15));
            }

            // A property is available if its own key is in the selection, or if the key built from
            // its group and the base id taken from a custom mass-edit attribute key is.
            return    massEdits.ContainsKey(MassEditUtility.GetFacetViewPropertyKey(property))
                   || massEdits.ContainsKey(MassEditUtility.GetFacetViewPropertyKey(property.Group.Key, MassEditUtility.GetBaseIdFromCustomMassEditAttribute(relevantPropertyKey)));
        }

        public override bool IsReadOnly(ContextToken token, ProxyBase proxy)
        {
            if (token == null)
            {
                return false;
            }

            if (proxy == null)
            {
                return false;
            }

            // Only dialog proxies are accepted; any other proxy kind throws instead of returning a
            // value.
            if (!ProxyBase.IsDialogProxy(proxy, out ItemProxy _, out EntityProxy senderProxy))
            {
                throw new InvalidOperationException(
                    $"{nameof(Evvitor.Base.Framework.Method.ValueProviders.DialogProxyValueProvider)} can only be used with items of kind {ItemKind.DialogProxy}.");
            }

            if (senderProxy == null)
            {
                return false;
            }

            // The sender's facet type name and view key are stored as attributes on the dialog's
            // primary entity; without both, the base rule decides.
            var senderFacetViewTypeName = StorageUtility.GetAttributeValue<string>(proxy.PrimaryEntity, "application/x-attribute.base-facet-type-name", CultureInfo.InvariantCulture);
            var senderFacetViewKey = StorageUtility.GetAttributeValue<string>(proxy.PrimaryEntity, "application/x-attribute.base-facet-view-key", CultureInfo.InvariantCulture);
            if (string.IsNullOrWhiteSpace(senderFacetViewTypeName) || string.IsNullOrWhiteSpace(senderFacetViewKey))
            {
                return base.IsReadOnly(token, proxy);
            }

            if (!token.Context.Facets.TryGetValue(senderFacetViewTypeName, out var senderFacet) ||
                !token.Context.Facets[senderFacetViewTypeName].Type.FacetViews.TryGetValue(senderFacetViewKey, out var senderFacetView))
            {
                return base.IsReadOnly(token, proxy);
            }

            // A token for the sender's facet view lets each selected entity be asked through its
            // own data source.
            var senderToken = ContextToken.CreateContextToken(senderFacet, token.Context, token.Role, token.User, senderFacetView, token.CancellationToken);
            var senderEntities = MassEditUtility.GetSelectionEntities(proxy.PrimaryEntity, token, out _);

            // The sender proxy is checked along with the selection; the first editable target
            // makes the dialog editable, and targets that give no proxy are skipped.
            foreach (var entity in senderEntities.Union(senderProxy.YieldThis()))
            {
                var targetProxy = senderToken.FacetView.DataSource.GetProxy(senderToken, entity.OriginKey);
                if (targetProxy == null)
                {
                    continue;
                }

                if (!senderToken.FacetView.DataSource.IsReadOnly(senderToken, targetProxy))
                {
                    return false;
                }
            }

            // Only when every target is read-only does the base rule decide.
            return base.IsReadOnly(token, proxy);
        }

        public override bool Remove(ContextToken token, ProxyBase proxy)
        {
            var success = base.Remove(token, proxy);
            if (success)
            {
                this._cache.Remove(proxy.OriginKey);
            }

            return success;
        }

        public override bool Remove(FacetViewSelection selection)
        {
            var success = base.Remove(selection);
            if (success)
            {
                this._cache.Remove(selection.ContextKey);
            }

            return success;
        }

        #endregion

        #region Methods

        protected override FacetViewProperty CreateFacetViewProperty(GroupItem item, GroupDefinition group)
        {
            // Every configured attribute gets a property; other group items need
            // IsRelevantGroupItem.
            if (!(item is Configuration.Attribute) && !this.IsRelevantGroupItem(item))
            {
                return null;
            }

            return new FacetViewProperty(
                item,
                (p, a) => this.GetAttributeValueGetter(item, group)(p, a),
                (p, a, v) => p.SetAttributeValue(item.Key, v),
                null,
                group);
        }

        protected override ProxyBase GetProxyInternal(ContextToken token, string id)
        {
            var proxy = base.GetProxyInternal(token, id);
            if (proxy == null)
            {
                return null;
            }

            // An existing entry is kept; only a missing one is built here.
            if (this._cache.Contains(id))
            {
                return proxy;
            }

            // The indexer stores the entry without the 15-minute expiry used in
            // IsPropertyAvailable.
            this._cache[id] = MassEditUtility.GetPropertiesOfDialogProxySelection(token, proxy);
            return proxy;
        }

        #endregion

        #region Private Methods and Operators


        private IDictionary<string, object> FilterValues(
            IDictionary<string, object> values,
            ProxyBase proxy,
            ContextToken token)
        {
            // The result is a copy, so removals never touch the base dictionary; a null input
            // gives an empty dictionary.
            Dictionary<string, object> dic = new ();
            if (values == null)
            {
                return dic;
            }

            foreach (var value in values)
            {
                dic[value.Key] = value.Value;
            }

            if (proxy == null)
            {
                return values;
            }

            if (token == null)
            {
                return values;
            }

            var senderEntityTypeAttributeTypes = (this.GetSelectionAttributeTypes(token, proxy.PrimaryEntity, out IEnumerable<IEntity> entities));
                                                                                                      
            if (senderEntityTypeAttributeTypes.IsEmpty())
            {
                return values;
            }

            List<string> types = [];

            // Each entity type in the selection is handled once, and removals add up across types,
            // so a value survives only if every checked type keeps it. A type with no facet or no
            // "Detail" view ends filtering and returns the unfiltered input.
            foreach (var entity in entities)
            {
                string type = entity.Type;
                if (types.Contains(type))
                {
                    continue;
                }

                types.Add(type);

                var receiver = entity;
                var receiverEntityType = proxy.Method.FindEntityType(entity);
                if (receiverEntityType == null)
                {
                    continue;
                }

                var senderFacet = proxy.Context.Rules.DetermineFacet(receiver);
                if (senderFacet == null)
                {
                    return values;
                }

                if (!senderFacet.Type.FacetViews.TryGetValue("Detail", out var senderFacetView))
                {
                    return values;
                }

                var senderToken = ContextToken.CreateContextToken(senderFacet, proxy.Context, token.Role, token.User, senderFacetView, token.CancellationToken);
                // The extended filters are the type's inheritance hierarchy plus "ItemKind.<kind>"
                // for items, so the Detail view's groups match this entity type.
                var allFiltersToken = ContextToken.CreateContextTokenWithExtendedFilters(
                    senderToken,
                    receiverEntityType.InheritanceHierarchy.Union((receiver is IItem receiverItem ? $"{nameof(ItemKind)}.{receiverItem.Kind}" : null).YieldThis()));

                var senderFacetGroups = senderToken.FacetView.DataSource.GetGroups(allFiltersToken).Where(g => g.Properties.IsNotEmpty());
                // Values come from every non-empty group of the Detail view, without the info
                // entry; for duplicate keys the first group's value wins.
                var senderValues = senderFacetGroups.SelectMany(g => senderToken.FacetView.DataSource
                                                        .GetValues(allFiltersToken, proxy, g.Group.Key)
                                                        .Where(kvp => kvp.Key != INFO_OBJECT_NAME))
                                                         .DistinctBy(kvp => kvp.Key).ToDictionary(kvp => kvp.Key, kvp => kvp.Value);

                // Relation attribute names behind related-context values, used below to keep
                // relations the sender also shows.
                var senderRelationKeys = senderValues.Values.Select(v => (v as RelatedContext)?.Configuration as IRelationAttributeContext)
                                                     .Select(c => c?.RelationAttribute).ExcludeNullValues().ToHashSet();

                // Mass-edit attributes and the info entry are never removed.
                foreach (var kvp in values.Where(kvp => (kvp.Key != INFO_OBJECT_NAME) && !MassEditUtility.IsMassEditAttribute(kvp.Key)))
                {
                    // AT_/ATX_ keys (any case) outside the always-kept set are removed if no
                    // selected type defines them or the Detail view has no value for them.
                    if ((kvp.Key.StartsWith("AT_", StringComparison.InvariantCultureIgnoreCase)) || (kvp.Key.StartsWith("ATX_", StringComparison.InvariantCultureIgnoreCase)))
                    {
                        if (!_massEditAttributes.Contains(kvp.Key))
                        {
                            if (this._cache.Get(proxy.Id) is HashSet<string> senderKeys)
                            {
                                if (!senderKeys.Contains(kvp.Key))
                                {
                                    dic.TryRemove(kvp.Key);
                                }
                            }

                            if (!senderEntityTypeAttributeTypes.TryGetValue(kvp.Key, out IAttributeType attribute))
                            {
                                dic.TryRemove(kvp.Key);
                            }

                            if (!senderValues.ContainsKey(kvp.Key))
                            {
                                dic.TryRemove(kvp.Key);
                            }
                        }
                    }
                    else if (!senderValues.ContainsKey(kvp.Key))
                    {
                        if (kvp.Value is RelatedContext relatedContext)
                        {
                            if (relatedContext.Configuration is IRelationAttributeContext relationAttributeContext)
                            {
                                if (senderRelationKeys.Contains(relationAttributeContext.RelationAttribute) ||
                                   _massEditAttributes.Contains(relationAttributeContext.RelationAttribute))
                                {
                                    continue;
                                }

                                dic.TryRemove(kvp.Key);
                                continue;
                            }
                        }

                        dic.TryRemove(kvp.Key);
                    }
                }
            }

            return dic;
        }

        /// <summary>
        /// Retrieves a dictionary of the attribute types of the entities selected in a instance of 'MassEdit'.
        /// </summary>
        private Dictionary<string, IAttributeType> GetSelectionAttributeTypes(ContextToken token, IEntity entity, out IEnumerable<IEntity> entities)
        {
            // The out list is empty on every early return.
            entities = Enumerable.Empty<IEntity>();
            if (entity == null)
            {
                return new Dictionary<string, IAttributeType>();
            }

            var senderEntities = MassEditUtility.GetSelectionEntities(entity, token, out _);
            entities = senderEntities;
            if (entities.IsEmpty())
            {
                return new Dictionary<string, IAttributeType>();
            }

            // Attribute types of all distinct entity types in the selection, merged by key, with
            // the first type's entry winning; types not found are skipped.
            return entities.Select(e => e.Type)
                                         .Distinct()
                                         .Select(e => token.Context.Method.FindEntityType(e)).Where(t => t != null).SelectMany(t => t.AttributeTypes)
                                         .ExcludeNullValues()
                                         .DistinctBy(kvp => kvp.Key)
                                         .ToDictionary(kvp => kvp.Key, kvp => kvp.Value);
        }

        /// <summary>
        /// Gets the relevant group items.
        /// </summary>
        /// <param name="item">The group item.</param>
        /// <returns>
        /// True, if relevant.
        /// </returns>
        private bool IsRelevantGroupItem(GroupItem item)
        {
            if (item == null)
            {
                return false;
            }

            // Custom mass-edit keys are recognised by prefix alone, whatever the item kind.
            if (item.Key.StartsWith("ATX_CUSTOM_MASS_EDIT"))
            {
                return true;
            }

            if (item is Configuration.Attribute attribute)
            {
                return this._massEditAttributes.Contains(attribute.Key);
            }

            // A relation context counts only when its relation attribute is in the always-kept
            // set.
            return item is IRelationAttributeContext && this._massEditAttributes.Contains(((IRelationAttributeContext)item).RelationAttribute);
        }

        #endregion
    }
}
