/*
 * Static helpers of the REST controller that turn rule-set configuration and stored entities into
 * anonymous objects and dictionaries, which are then serialized as JSON. Facet listings come in
 * two shapes: one with a single display name and a URL to the facet's views, the other with
 * display names keyed by culture LCID. Entity lookup runs a storage query filtered on AT_ID, and
 * attribute retrieval wraps a proxy's attribute values in JSON adapters keyed by API name.
 * Element-type help builds label, display names, groups with attribute and relation help, color
 * and layouts, using the attribute-help and localization helpers for each group. Facets, element
 * types and layouts whose API name is blank are left out.
 */
using System.Linq;

namespace Evvitor.Web.Plugin.Base.Areas.BasePlugin.Controllers
{
    public partial class RestController : System.Web.Mvc.Controller
    {
        #region Static methods

        /// <summary>
        /// Count is found by enumerating items, so a deferred query passed in here is run at least
        /// once before Values is used.
        /// </summary>
        private static RestCollection<T> CreateRestCollection<T>(System.Collections.Generic.IEnumerable<T> items)
        {
            return new RestCollection<T>
            {
                Count = items.Count(),
                Values = items
            };
        }

        /// <summary>
        /// Version 1 facet listing: each facet type with a non-blank API name, sorted by that name
        /// with the default string comparer, gives its API name as Id, one display name and a URL;
        /// for API name Products the URL is the web API base URL followed by
        /// rest/facets/Products/views.
        /// </summary>
        private static JsonNetResult FacetsV1(Evvitor.Base.Framework.Services.ContextService.IContext context)
        {
            // fts is deferred, so Count and the Values projection each enumerate it and compute
            // every API name again.
            var fts = context.RuleSet.OrderedFacetTypes
                .Select(facet => new {
                    ApiName = FrameworkServicesLocalizationUtility.GetApiName(facet, context.Storage),
                    FacetType = facet
                })
                .Where(wrapper => !string.IsNullOrWhiteSpace(wrapper.ApiName))
                .OrderBy(wrapper => wrapper.ApiName);

            return new JsonNetResult
            {
                Data = new
                {
                    Count = fts.Count(),
                    Values = fts.Select(wrapper => new
                    {
                        Id = wrapper.ApiName,
                        DisplayName = FrameworkServicesLocalizationUtility.GetLocalizedDisplayName(wrapper.FacetType, context.Storage),
                        Url = context.EvvitorWebApiBaseUrl + "rest/facets/" + wrapper.ApiName + "/views"
                    })
                }
            };
        }

        /// <summary>
        /// Version 4 facet listing: same filtering and sorting as version 1, but without a URL and
        /// with DisplayNames mapping each data culture's LCID to the facet type's display name in
        /// that culture; ToDictionary throws if two data cultures share an LCID.
        /// </summary>
        private static JsonNetResult FacetsV4(Evvitor.Base.Framework.Services.ContextService.IContext context)
        {
            var fts = context.RuleSet.OrderedFacetTypes
                .Select(facet => new {
                    ApiName = FrameworkServicesLocalizationUtility.GetApiName(facet, context.Storage),
                    FacetType = facet
                })
                .Where(wrapper => !string.IsNullOrWhiteSpace(wrapper.ApiName))
                .OrderBy(wrapper => wrapper.ApiName);

            return new JsonNetResult
            {
                Data = new
                {
                    Count = fts.Count(),
                    Values = fts.Select(wrapper => new
                    {
                        Id = wrapper.ApiName,
                        DisplayNames = context.DataCultures.ToDictionary(
                            c => c.LCID,
                            c => FrameworkServicesLocalizationUtility.GetLocalizedDisplayName(wrapper.FacetType, context.Storage, c))
                    })
                }
            };
        }

        /// <summary>
        /// Queries storage for entities of TEntity whose AT_ID equals id, ordered by AT_ID and
        /// evaluated with the invariant culture; a null type passes no type list, otherwise the
        /// single type name is passed. Returns the first non-null match accepted by predicate, or
        /// default(TEntity) when Execute reports false or nothing matches.
        /// </summary>
        private static TEntity FindEntityById<TEntity>(Evvitor.Base.Framework.IStorage storage, string type, string id, System.Predicate<TEntity> predicate = null)
            where TEntity : Evvitor.Base.Framework.IEntity
        {
            var eq = new Evvitor.Base.Framework.FrameworkServices.Storage.EntityViewQuery(
                new[] { new Evvitor.Base.Framework.OrderByAttribute("AT_ID", true, Evvitor.Base.Framework.Method.AttributeDataType.LinksValue, true) },
                null,
                new[] { typeof(TEntity) },
                type == null ? (System.Collections.Generic.IEnumerable<string>)null : new[] { type },
                new Evvitor.Base.Framework.ViewAttributeFilter("AT_ID", id, Evvitor.Base.Framework.ViewAttributeFilter.ViewAttributeFilterOperator.Equals),
                System.Globalization.CultureInfo.InvariantCulture
                );

            // predicate?.Invoke(entity) ?? true treats a missing predicate as accepting every
            // entity, so the first non-null result is returned.
            return storage.Execute(eq) ?
                eq.SearchResult.OfType<TEntity>().ExcludeNullValues().FirstOrDefault(entity => predicate?.Invoke(entity) ?? true) :
                default(TEntity);
        }

        /// <summary>
        /// Maps API names to value adapters for the attributes among the API properties of the
        /// token's facet view data source; non-attribute group items are dropped by OfType. The
        /// apiName test uses ==, so it is case-sensitive, while lookups in the returned dictionary
        /// ignore case. Attributes whose adapter has no non-null value in any culture are left out,
        /// so an attribute with no value set yields no entry.
        /// </summary>
        private static System.Collections.Generic.IDictionary<string, Evvitor.Base.Framework.Serialization.ProxyBaseSerialization.AttributeJsonAdapter> GetAttributes(
            Evvitor.Web.Interfaces.RestParameters parameters, Evvitor.Base.Framework.FrameworkServices.Configuration.Rules.ContextToken token,
            Evvitor.Base.Framework.BusinessObjects.ProxyBase proxy, string apiName = null)
        {
            // An empty apiName or a null parameters.Select means no filtering on that side.
            // DistinctBy keeps the first attribute for each API name ignoring case, as the
            // dictionary below compares its keys.
            return token.FacetView.DataSource.GetApiProperties(token)
                .Select(property => property.Value.GroupItem)
                .OfType<Evvitor.Base.Framework.FrameworkServices.Configuration.Attribute>()
                .Select(attribute => new
                {
                    ApiName = FrameworkServicesLocalizationUtility.GetApiName(attribute, token.Context.Storage),
                    attribute.Key,
                    Attribute = attribute
                })
                .Where(wrapper => (string.IsNullOrWhiteSpace(apiName) || wrapper.ApiName == apiName) && (parameters.Select?.Contains(wrapper.ApiName) ?? true))
                .DistinctBy(wrapper => wrapper.ApiName?.ToUpperInvariant())
                .OrderBy(wrapper => wrapper.ApiName)
                .Select(wrapper => new
                {
                    wrapper.ApiName,
                    Value = new Evvitor.Base.Framework.Serialization.ProxyBaseSerialization.AttributeJsonAdapter(token, proxy, wrapper.Key)
                })
                .Where(wrapper => wrapper.Value.ValuesByLcid.Any(v => v.Value != null))
                .ToDictionary(
                    wrapper => wrapper.ApiName,
                    wrapper => wrapper.Value,
                    System.StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Returns null when the element type has no API name, or when a release behaviour is given
        /// and the primary mapped entity type is an element or version container. Otherwise the
        /// groups are built from a token extended with filters for the entity type's inheritance
        /// hierarchy. The element type's own descriptions are computed for every culture whatever
        /// includeDescriptions is; both flags only affect groups and attributes.
        /// </summary>
        private static object GetElementTypeHelp(Evvitor.Base.Framework.FrameworkServices.Configuration.Rules.ContextToken token,
            Evvitor.Base.Framework.Services.ReleaseCycleBehaviourBase releaseBehaviour,
            Evvitor.Base.Framework.FrameworkServices.Configuration.Rules.ElementType elementType,
            System.Collections.Generic.IEnumerable<System.Globalization.CultureInfo> dataCultures, bool includeDescriptions, bool includeTooltips, System.Collections.Generic.HashSet<string> searchableAttributes)
        {
            var apiName = FrameworkServicesLocalizationUtility.GetApiName(elementType, token.Context.Storage);

            if (string.IsNullOrWhiteSpace(apiName))
            {
                return null;
            }

            var primaryEntityType = elementType.GetPrimaryMappedEntityType(token.Context);

            if (releaseBehaviour != null && (releaseBehaviour.IsElementContainer(primaryEntityType.Name) || releaseBehaviour.IsVersionContainer(primaryEntityType.Name)))
            {
                return null;
            }

            // ToList makes a separate list, so the item-kind entry added below does not change
            // InheritanceHierarchy itself.
            var entityTypes = primaryEntityType.InheritanceHierarchy.ToList();

            if (primaryEntityType is Evvitor.Base.Framework.Method.IItemType itemType)
            {
                // For an item type whose DefaultKind is X, the entry added is "ItemKind.X", so
                // kind-specific properties are included in the filter.
                entityTypes.Add(string.Format("{0}.{1}", "ItemKind", itemType.DefaultKind));
            }

            var extendedToken = Evvitor.Base.Framework.FrameworkServices.Configuration.Rules.ContextToken.CreateContextTokenWithExtendedFilters(token, entityTypes);

            var label = apiName;
            var displayNames = dataCultures.ToDictionary(c => c.LCID, c => FrameworkServicesLocalizationUtility.GetLocalizedDisplayName(elementType, token.Context.Storage, c));
            var descriptions = dataCultures.ToDictionary(c => c.LCID, c => FrameworkServicesLocalizationUtility.GetLocalizedDescription(elementType, token.Context.Storage, c));

            // One entry per API property of the extended token, labelled by the property key;
            // attributes is null for group items that are not attributes. The query is deferred,
            // so it runs when the result is serialized.
            var groups = extendedToken.FacetView.DataSource.GetApiProperties(extendedToken).Select(p => new
            {
                label = p.Key,
                displayNames = dataCultures.ToDictionary(c => c.LCID, c => FrameworkServicesLocalizationUtility.GetLocalizedDisplayName(p.Value.GroupItem, extendedToken.Context.Storage, c)),
                descriptions = GetLocalizedDescriptions(p.Value.GroupItem, dataCultures, extendedToken.Context.Storage, includeDescriptions),
                tooltips = GetLocalizedTooltips(p.Value.GroupItem, dataCultures, extendedToken.Context.Storage, includeTooltips),
                attributes = GetAttributeHelp(extendedToken, primaryEntityType, p, dataCultures, includeDescriptions, includeTooltips, searchableAttributes),
                relations = GetRelatedHelp(extendedToken, p)
            });

            var color = elementType.TypeColor;
            // Takes the first entry in the layout configuration's OrderedTypes whose key In finds
            // among the entity type strings of the element type's mappings.
            var layoutType = token.Context.LayoutConfig.OrderedTypes.FirstOrDefault(t => Evvitor.Base.Framework.FrameworkServices.Utilities.CommonUtility.In(t.Key, elementType.OrderedMappings.Select(m => m.EntityTypeString)));
            // layouts is null when no layout type matched; layouts with a blank API name are
            // dropped.
            var layouts = layoutType?.Layouts.Keys.Select(k =>
            {
                var layout = token.Context.LayoutConfig.Layouts[k];
                return new
                {
                    Key = FrameworkServicesLocalizationUtility.GetApiName(layout, token.Context.Storage),
                    displayNames = dataCultures.ToDictionary(c => c.LCID, c => FrameworkServicesLocalizationUtility.GetLocalizedDisplayName(layout, token.Context.Storage, c))
                };
            })
            .Where(l => !string.IsNullOrWhiteSpace(l.Key));

            return new
            {
                label,
                displayNames,
                descriptions,
                groups,
                color,
                layouts
            };
        }

        /// <summary>
        /// Serializes the given items through the Detail view of the sysadmin rules'
        /// ExternalSystems facet, using a token for the Architect role and the storage context's
        /// current user. Items with no proxy are skipped, and null is returned when none remain.
        /// </summary>
        private static Newtonsoft.Json.Linq.JRaw GetExternalSystemInfo(Evvitor.Base.Framework.Services.ContextService.ISysAdminContext sysAdminContext,
            Evvitor.Base.Framework.Services.ContextService.IStorageContext storageContext, System.Collections.Generic.IEnumerable<Evvitor.Base.Framework.IItem> externalSystems)
        {
            var facet = sysAdminContext.Rules.Facets["ExternalSystems"];
            var view = facet.Type.FacetViews["Detail"];
            var token = Evvitor.Base.Framework.FrameworkServices.Configuration.Rules.ContextToken.CreateContextToken(facet, sysAdminContext, Evvitor.Base.Framework.FrameworkServices.Configuration.Rules.Role.Architect, storageContext.Storage.CurrentUserEntity, view);
            var proxies = externalSystems.Select(i => Evvitor.Base.Framework.BusinessObjects.ProxyBase.Get(sysAdminContext, i)).ExcludeNullValues();

            // JRaw holds the JSON text as-is, so it is written into the response as nested JSON
            // rather than as a quoted string.
            return proxies.IsEmpty() ? null : new Newtonsoft.Json.Linq.JRaw(Evvitor.Base.Framework.Serialization.ProxyBaseSerialization.ProxyBaseSerializationUtility.JsonFromProxies(
                token, proxies, null, null, false, false, false, false, false, false, true, true, true, true));
        }

        /// <summary>
        /// The help of an attribute group item: its data type, whether the element type demands it,
        /// whether it is searchable or read-only, and its selectable values; null for any other
        /// group item.
        /// </summary>
        private static object GetAttributeHelp(Evvitor.Base.Framework.FrameworkServices.Configuration.Rules.ContextToken token,
            Evvitor.Base.Framework.Method.IEntityType primaryEntityType,
            System.Collections.Generic.KeyValuePair<string, Evvitor.Base.Framework.FrameworkServices.Configuration.Rules.FacetViewProperty> p,
            System.Collections.Generic.IEnumerable<System.Globalization.CultureInfo> dataCultures, bool includeDescriptions, bool includeTooltips, System.Collections.Generic.HashSet<string> searchableAttributes)
        {
            // IsAttribute supplies the attribute type through its out parameter; other group items
            // return null here.
            if (!p.Value.IsAttribute(token.Context, out var attributeType))
            {
                return null;
            }

            var storage = token.Context.Storage;

            return new
            {
                label = FrameworkServicesLocalizationUtility.GetApiName(attributeType, storage),
                dataType = attributeType.DataType.ToString(),
                kind = primaryEntityType.AttributeTypeRefs.GetValue(attributeType.Key)?.Kind.ToString(),
                isSearchable = searchableAttributes.Contains(attributeType.Key),
                isReadOnly = p.Value.IsReadOnly,
                isInvariantCulture = attributeType.IsInvariantCulture,
                descriptions = GetLocalizedDescriptions(attributeType, dataCultures, storage, includeDescriptions),
                tooltips = GetLocalizedTooltips(attributeType, dataCultures, storage, includeTooltips),
                values = attributeType.AllSelectableValues.Select(v => new
                {
                    label = v.Key,
                    displayNames = dataCultures.ToDictionary(c => c.LCID, c => FrameworkServicesLocalizationUtility.GetLocalizedDisplayName(v.Value, storage, c))
                })
            };
        }

        /// <summary>
        /// Null when include is false; otherwise maps each data culture's LCID to the item's
        /// description in that culture.
        /// </summary>
        private static System.Collections.Generic.IDictionary<int, string> GetLocalizedDescriptions(Evvitor.Base.Framework.ILocalizedDisplayName localizedDisplayName,
            System.Collections.Generic.IEnumerable<System.Globalization.CultureInfo> dataCultures, Evvitor.Base.Framework.IStorage storage, bool include)
        {
            return include ? dataCultures.ToDictionary(c => c.LCID, c => FrameworkServicesLocalizationUtility.GetLocalizedDescription(localizedDisplayName, storage, c)) : (System.Collections.Generic.IDictionary<int, string>)null;
        }

        /// <summary>
        /// Null when include is false; otherwise one string per data culture, keyed by LCID like
        /// the other localized dictionaries.
        /// </summary>
        private static System.Collections.Generic.IDictionary<int, string> GetLocalizedTooltips(Evvitor.Base.Framework.ILocalizedDisplayName localizedDisplayName,
            System.Collections.Generic.IEnumerable<System.Globalization.CultureInfo> dataCultures, Evvitor.Base.Framework.IStorage storage, bool include)
        {
            return include ? dataCultures.ToDictionary(c => c.LCID, c => FrameworkServicesLocalizationUtility.GetLocalizedDisplayName(localizedDisplayName, storage, c)) : (System.Collections.Generic.IDictionary<int, string>)null;
        }

        #endregion
    }
}
