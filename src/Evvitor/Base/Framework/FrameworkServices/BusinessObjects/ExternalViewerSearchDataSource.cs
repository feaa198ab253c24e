/*
 * Runs a search for elements, taking the search term from the given proxy's ATX_SEARCH_EXPRESSION
 * attribute. For a Viewer with a proxy URL configured, it asks an external search proxy service
 * for matching keys, loads those entities and hands them to a prepared query. In every other case,
 * or when that service call fails, it adds naming filters over SearchAttributes and runs the query
 * itself. The entity types searched for viewers are computed in OnInitialized and recomputed by
 * InitializeViewerFilters whenever the element-type or attribute-type filter strings in
 * Context.Storage change. Results for Access and Viewer roles are then narrowed by the release
 * behaviour.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Newtonsoft.Json;
using Serilog;
using Evvitor.Base.Framework.BusinessObjects;
using Evvitor.Base.Framework.Configuration;
using Evvitor.Base.Framework.FrameworkServices.BusinessObjects.FacetViewFilters;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Method;
using Evvitor.Base.Framework.Services;
using Evvitor.Base.Framework.Services.ContextService;
using Evvitor.Base.Framework.ServiceClients;
using Evvitor.Base.Framework.Storage;

namespace Evvitor.Base.Framework.FrameworkServices.BusinessObjects
{
    /// <summary>
    /// Search data source that queries an external search service for viewers and falls back to the regular search.
    /// </summary>
    public class ExternalViewerSearchDataSource : SearchDataSourceBase
    {
        #region Fields

        /// <summary>
        /// Set only in OnInitialized from the storage key "ExternalSearch.Viewer". It is read
        /// statically through the Search facet's ExternalViewerSearch view, so the value used may
        /// come from that configured instance rather than this one.
        /// </summary>
        private string _externalSearchForViewersSearchProxyUrl;

        /// <summary>
        /// Last attribute-type filter string used by InitializeViewerFilters; null after
        /// OnInitialized. It serves, with the element-type string, as the key that decides whether
        /// the type set must be recomputed.
        /// </summary>
        private string _lastAttributeTypeFilterForViewers;

        /// <summary>
        /// Last element-type filter string used by InitializeViewerFilters; null after
        /// OnInitialized.
        /// </summary>
        private string _lastElementTypeFilterForViewers;

        /// <summary>
        /// Entity type strings that PrepareQueryArgsBuilder uses for roles at or below Viewer. It
        /// starts as all filterable types and is replaced only when the filter strings change.
        /// </summary>
        private HashSet<string> _searchEntityTypesForViewers;

        #endregion

        #region Constructors and Destructors

        public ExternalViewerSearchDataSource(
            SettingsBase settings)
            : base(settings)
        {
            Log.Verbose("ExternalViewerSearchDataSource.ctor called");
        }

        #endregion

        #region Public properties

        /// <summary>
        /// Always <b>true</b>. Overrides the default setting from GridDataSource, where this is only <b>true</b>, when the result contains 'view-values'
        /// </summary>
        public override bool DisableSortingOnSelect => true;

        /// <summary>
        /// Each access reads the storage again; nothing is cached here.
        /// </summary>
        public string ExternalSearchForViewersRestApiAttributeTypeFilter =>
            GetExternalSearchForViewersRestApiAttributeTypeFilter(Context);

        public string ExternalSearchForViewersRestApiElementTypeFilter =>
            GetExternalSearchForViewersRestApiElementTypeFilter(Context);

        public string ExternalSearchForViewersSearchProxyUrl => GetExternalSearchForViewersSearchProxyUrl(Context);

        #endregion

        #region Public methods

        /// <summary>
        /// Requires both the Viewer role and a configured URL; the URL lookup runs only when the
        /// role already matches.
        /// </summary>
        public static bool IsExternalViewerSearch(ContextToken token)
        {
            Log.Verbose("ExternalViewerSearchDataSource.IsExternalViewerSearch called");
            var result = token.Role == Role.Viewer && IsExternalViewerSearchActivated(token.Context);
            Log.Verbose("ExternalViewerSearchDataSource.IsExternalViewerSearch returns {x}", result);
            return result;
        }

        public static bool IsExternalViewerSearchActivated(IContext context)
        {
            Log.Verbose("ExternalViewerSearchDataSource.IsExternalViewerSearchActivated called");
            var url = GetExternalSearchForViewersSearchProxyUrl(context);
            // A URL of only whitespace counts as not configured.
            var result = !string.IsNullOrWhiteSpace(url);
            Log.Verbose("ExternalViewerSearchDataSource.IsExternalViewerSearchActivated returns {x}", result);
            return result;
        }

        #endregion

        #region Methods

        protected override IEnumerable<ProxyBase> GetProxiesInternal(
            ContextToken token,
            ProxyBase? proxy,
            Paging? paging,
            IEnumerable<OrderByAttribute>? sorting,
            ViewFilter? filter,
            LastVersionStrategy lastVersionStrategy = LastVersionStrategy.DetectFromRole)
        {
            Log.Verbose("ExternalViewerSearchDataSource.GetProxiesInternal called");
            // A null proxy and a proxy whose IsValid is false or null both go to the base search
            // unchanged.
            if (proxy?.IsValid != true)
            {
                Log.Verbose(
                    "ExternalViewerSearchDataSource.GetProxiesInternal returns base.GetProxiesInternal (given proxy null or not valid)");
                return base.GetProxiesInternal(token, proxy, paging, sorting, filter, lastVersionStrategy);
            }

            var searchTerm = proxy.PrimaryEntity.GetAttributeValue<string?>("ATX_SEARCH_EXPRESSION",
                (CultureInfo?)null);
            // Only null stops here and yields no results; any other string, including a blank one,
            // goes on to the search.
            if (searchTerm is null)
            {
                Log.Verbose(
                    "ExternalViewerSearchDataSource.GetProxiesInternal returns Enumerable.Empty (ATX_SEARCH_EXPRESSION is null)");
                return Enumerable.Empty<ProxyBase>();
            }

            var releaseBehaviour = token.Context.Behaviours.ReleaseBehaviour;
            // Called on every query so that filter strings changed in storage after initialization
            // take effect before PrepareQueryArgsBuilder picks the viewer type set.
            InitializeViewerFilters(releaseBehaviour);

            // reset selected entity to null, as this could be a list of search results ==> should not select anything by default ==> as we'd rather want to page back when page 1 is already reached. Selecting something would prevent this.
            if (paging != null)
            {
                Log.Verbose("ExternalViewerSearchDataSource.GetProxiesInternal sets paging.SelectedEntity to null");
                paging.SelectedEntity = null;
            }

            // The search term is not part of this filter, because on the external path the service
            // has already matched the term and only the found entities are queried.
            var queryArgsBuilder = PrepareQueryArgsBuilder(token, paging, sorting, lastVersionStrategy,
                GetAttributeFilters(token, filter));

            var entities = SearchExternalSourceForViewers(token, searchTerm, queryArgsBuilder);
            IEnumerable<ProxyBase> result;
            // Null means the external path did not apply or TrySearch failed. An empty sequence
            // from a successful external call is kept and does not trigger the fallback.
            if (entities == null)
            {
                // Fallback if this is no external viewer search or external service returned no results
                Log.Verbose(
                    "ExternalViewerSearchDataSource.GetProxiesInternal falls back to Evvitor search as SearchExternalSourceForViewers returned null");
                var viewFilter = FacetViewFilterUtility.CreateOrAddNamingFilters(token, SearchAttributes,
                    searchTerm, GetAttributeFilters(token, filter));
                // A new builder replaces the first one, so the naming filters are combined with
                // the attribute filters rather than stacked on the earlier builder.
                queryArgsBuilder = PrepareQueryArgsBuilder(token, paging, sorting, lastVersionStrategy, viewFilter);

                entities = queryArgsBuilder.Execute();
            }

            // Each entity is turned back into a proxy by its OriginKey through the facet view's
            // data source, and keys without a proxy are dropped.
            result = entities.Select(x => token.FacetView.DataSource.GetProxy(token, x.OriginKey)).ExcludeNullValues();
            // Roles other than Access and Viewer, or a context without a release behaviour, get
            // the proxies without the visibility check.
            if (!token.Role.In(Role.Access, Role.Viewer) || releaseBehaviour == null)
            {
                Log.Verbose("ExternalViewerSearchDataSource.GetProxiesInternal returns found proxies");
                return result;
            }

            Log.Verbose(
                "ExternalViewerSearchDataSource.GetProxiesInternal returns found proxies filtered for viewer mode visibility");
            // The filter is deferred and runs only when the caller enumerates the result; an
            // element must be visible in viewer mode and not in the expired state.
            return result.Where(p => releaseBehaviour.IsVisibleInViewerMode(p, token)
                                     && !releaseBehaviour.IsInStateExpired(p.PrimaryEntity));
        }

        protected override void OnInitialized()
        {
            Log.Verbose("ExternalViewerSearchDataSource.OnInitialized called");
            // Base initialization runs first, so the storage and context it provides are ready
            // before they are read below.
            base.OnInitialized();
            if (Log.IsEnabled(Serilog.Events.LogEventLevel.Verbose))
            {
                Log.Verbose(
                    "ExternalViewerSearchDataSource.OnInitialized calls Context.Storage.GetObject<string>(\"ExternalSearch.Viewer\") with {data}",
                    JsonConvert.SerializeObject(
                        new
                        {
                            Typeof = Context.Storage.GetType().Name,
                            ContextType = Context.GetType().Name,
                            Context.Key,
                            Context.Id,
                            Context.EvvitorWebAppUrl,
                            Context.EvvitorWebApiBaseUrl
                        }));
            }

            _externalSearchForViewersSearchProxyUrl = Context.Storage.GetObject<string>("ExternalSearch.Viewer");
            // Clearing both strings makes the InitializeViewerFilters call below compare against
            // null. If both storage values are also null, it returns early and the type set stays
            // the full filterable set assigned on the next line.
            _lastElementTypeFilterForViewers = null;
            _lastAttributeTypeFilterForViewers = null;
            _searchEntityTypesForViewers = GetFilterableEntityTypes().ToHashSet();

            var releaseBehaviour = Context.Behaviours.ReleaseBehaviour;
            InitializeViewerFilters(releaseBehaviour);
            Log.Verbose("ExternalViewerSearchDataSource.OnInitialized returns");
        }

        /// <summary>
        /// Builds the set of element type names allowed for viewers. It parses the stored
        /// element-type filter as a JSON array of API names, maps each name through
        /// ElementTypesByApiName (unknown names are dropped), swaps in the release cycle's version
        /// type where the release behaviour supplies one, and adds structure-building content
        /// types. For example, ["A","X"] with only A known gives A's name plus the names of its
        /// content types.
        /// </summary>
        private HashSet<string> GetAdditionalElementTypeFilteringForViewers(
            ReleaseCycleBehaviourBase? releaseBehaviour)
        {
            Log.Verbose("ExternalViewerSearchDataSource.GetAdditionalElementTypeFilteringForViewers called");
            try
            {
                var elementTypesByApiName = Context.RuleSet.ElementTypesByApiName;

                // The whole chain ends in ToHashSet inside the try, so errors raised while
                // enumerating, such as from malformed JSON, are caught here as well.
                return JsonConvert
                    .DeserializeObject<IEnumerable<string>>(ExternalSearchForViewersRestApiElementTypeFilter)
                    .CheckNull()
                    .Select(key => elementTypesByApiName.TryGetValue(key, out var value) ? value : null)
                    .ExcludeNullValues()
                    .Select(type => !releaseBehaviour.TryGetReleaseCycleElementType(
                        type.PrimaryMapping.EntityTypeString, out var releaseCycleElementType) ||
                                    releaseCycleElementType == null
                        ? type
                        : Context.RuleSet.GetElementType(releaseCycleElementType.VersionType))
                    .SelectMany(IncludeStructureBuildingContent)
                    .Select(value => value.Name).ToHashSet();
            }
            // this would be bad but we should never ever block anything.
            catch (Exception e)
            {
                Log.Verbose(e,
                    "ExternalViewerSearchDataSource.GetAdditionalElementTypeFilteringForViewers return empty hash set (due to caught exception)");
                // An empty set makes InitializeViewerFilters keep no type at all, so viewers then
                // search no entity types instead of failing.
                return new HashSet<string>();
            }
        }

        /// <summary>
        /// Returns the raw stored string; InitializeViewerFilters compares it only as a string and
        /// does not parse it.
        /// </summary>
        private static string GetExternalSearchForViewersRestApiAttributeTypeFilter(IContext context)
        {
            Log.Verbose("ExternalViewerSearchDataSource.GetExternalSearchForViewersRestApiAttributeTypeFilter called");
            var result = context.Storage.GetObject<string>("ExternalSearch.Viewer.AttributeTypeFilter");
            Log.Verbose("ExternalViewerSearchDataSource.GetExternalSearchForViewersRestApiAttributeTypeFilter returns {filter}", result);
            return result;
        }

        /// <summary>
        /// Returns the raw JSON text that GetAdditionalElementTypeFilteringForViewers parses into
        /// API names.
        /// </summary>
        private static string GetExternalSearchForViewersRestApiElementTypeFilter(IContext context)
        {
            Log.Verbose("ExternalViewerSearchDataSource.GetExternalSearchForViewersRestApiElementTypeFilter called");
            var result = context.Storage.GetObject<string>("ExternalSearch.Viewer.ElementTypeFilter");
            Log.Verbose("ExternalViewerSearchDataSource.GetExternalSearchForViewersRestApiElementTypeFilter returns {filter}", result);
            return result;
        }

        /// <summary>
        /// Gets the URL of a custom search service implementing the search proxy service interface.
        /// </summary>
        /// <param name="context">The context.</param>
        /// <returns><b>null</b> when not configured, otherwise the URL.</returns>
        private static string? GetExternalSearchForViewersSearchProxyUrl(IContext context)
        {
            Log.Verbose("ExternalViewerSearchDataSource.GetExternalSearchForViewersSearchProxyUrl called");
            // Each missing step in the chain context facets, then the "Search" facet, then its
            // "ExternalViewerSearch" view, then a data source of this class, yields null, which
            // callers treat as not activated.
            var facets = context.Facets;
            if (facets == null)
            {
                Log.Verbose("ExternalViewerSearchDataSource.GetExternalSearchForViewersSearchProxyUrl returns null (no facets in context)");
                return null;
            }

            if (!facets.TryGetValue("Search", out var facet))
            {
                Log.Verbose("ExternalViewerSearchDataSource.GetExternalSearchForViewersSearchProxyUrl returns null (no Search facet in context)");
                return null;
            }

            if (!facet.Type.FacetViews.TryGetValue("ExternalViewerSearch", out var facetView))
            {
                Log.Verbose("ExternalViewerSearchDataSource.GetExternalSearchForViewersSearchProxyUrl returns null (no ExternalViewerSearch view in Search facet)");
                return null;
            }

            // The view may be configured with another data source type; only an instance of this
            // class carries the URL field.
            if (!(facetView.DataSource is ExternalViewerSearchDataSource dataSource))
            {
                Log.Verbose("ExternalViewerSearchDataSource.GetExternalSearchForViewersSearchProxyUrl returns null (no ExternalViewerSearchDataSource configured in ExternalViewerSearch view)");
                return null;
            }

            Log.Verbose("ExternalViewerSearchDataSource.GetExternalSearchForViewersSearchProxyUrl returns {URL}", dataSource._externalSearchForViewersSearchProxyUrl);
            return dataSource._externalSearchForViewersSearchProxyUrl;
        }

        /// <summary>
        /// Lazy iterator that yields the given type first. On later enumeration it yields, for each
        /// diagram mapping of the type, the element types of shapes whose shape reference is marked
        /// structure-building. Shapes whose item type resolves to no element type are skipped.
        /// </summary>
        private IEnumerable<ElementType> IncludeStructureBuildingContent(ElementType type)
        {
            Log.Verbose("ExternalViewerSearchDataSource.IncludeStructureBuildingContent called");
            yield return type;

            // Materialized with ToList so the verbose log and the following loop use the same
            // resolved list.
            var list = type.OrderedMappings
                .Where(m => m.EntityType == typeof(IDiagram))
                .Select(m => MethodHelper.GetDiagramType(Context.Method, m.EntityTypeString))
                .SelectMany(d => d.ShapeTypes.Values.Select(s =>
                    (d, s, mr: MethodHelper.GetDiagramShapeReference(Context.Method, d.Name, s.Name)))).Where(t =>
                    t.mr.IsStructureBuilding)
                .Select(t => MethodHelper.FindItemType(Context.Method, t.s, t.d.Name))
                .Select(i => Context.RuleSet.GetElementType(i?.Name)).ExcludeNullValues().ToList();

            if (Log.IsEnabled(Serilog.Events.LogEventLevel.Verbose))
            {
                Log.Verbose("ExternalViewerSearchDataSource.IncludeStructureBuildingContent will yield {list}", string.Join(", ", list));
            }

            foreach (var toYield in list)
            {
                yield return toYield;
            }
        }

        /// <summary>
        /// Recomputes the viewer type set only when either stored filter string differs from the
        /// last one used, so repeated queries with unchanged settings skip the rule set scan.
        /// </summary>
        private void InitializeViewerFilters(ReleaseCycleBehaviourBase? releaseBehaviour)
        {
            Log.Verbose("ExternalViewerSearchDataSource.InitializeViewerFilters called");
            if (_lastElementTypeFilterForViewers == ExternalSearchForViewersRestApiElementTypeFilter
                && _lastAttributeTypeFilterForViewers == ExternalSearchForViewersRestApiAttributeTypeFilter)
            {
                Log.Verbose("ExternalViewerSearchDataSource.InitializeViewerFilters returns (filters are equal)");
                return;
            }

            if (Log.IsEnabled(Serilog.Events.LogEventLevel.Verbose))
            {
                Log.Verbose("ExternalViewerSearchDataSource.InitializeViewerFilters executes (filters are different, entity types before: {types})", string.Join(", ", _searchEntityTypesForViewers ?? Enumerable.Empty<string>()));
            }

            // The new strings are recorded before computing. If the computation fails, the same
            // strings will not be retried until storage changes.
            _lastElementTypeFilterForViewers = ExternalSearchForViewersRestApiElementTypeFilter;
            _lastAttributeTypeFilterForViewers = ExternalSearchForViewersRestApiAttributeTypeFilter;
            var elementTypeFilter = GetAdditionalElementTypeFilteringForViewers(releaseBehaviour);
            // A type is kept only when FilterElementType accepts it and its name is in the allowed
            // set. Its primary entity type string is then deduplicated with the method's comparer,
            // and element containers are removed.
            _searchEntityTypesForViewers = Context.RuleSet.ElementTypes.Values.Where(t =>
                    FilterElementType(t) && elementTypeFilter.Contains(t.Name)).Select(e => e.PrimaryMapping.EntityTypeString)
                .Distinct(Context.Method.MethodEntryComparer).Where(t => !releaseBehaviour.IsElementContainer(t)).ToHashSet();
            if (Log.IsEnabled(Serilog.Events.LogEventLevel.Verbose))
            {
                Log.Verbose("ExternalViewerSearchDataSource.InitializeViewerFilters returns (entity types after: {types})", string.Join(", ", _searchEntityTypesForViewers ?? Enumerable.Empty<string>()));
            }
        }

        private QueryArgsBuilder PrepareQueryArgsBuilder(
            ContextToken token,
            Paging? paging,
            IEnumerable<OrderByAttribute>? sorting,
            LastVersionStrategy lastVersionStrategy,
            ViewFilter? filterExpression)
        {
            if (Log.IsEnabled(Serilog.Events.LogEventLevel.Verbose))
            {
                Log.Verbose("ExternalViewerSearchDataSource.PrepareQueryArgsBuilder called with {data}",
                    JsonConvert.SerializeObject(
                        new
                        {
                            paging = paging != null ? new { paging.Page, paging.PageSize, paging.HasProbablyMorePages, paging.TotalCount } : null, sorting, lastVersionStrategy
                        }));
            }

            // An explicit non-empty sorting wins; otherwise the facet view's configured order
            // applies.
            var orderBy = sorting.IsNotEmpty() ? sorting : FacetView.OrderBy;

            // Roles that compare at or below Viewer get the restricted viewer set; higher roles
            // search all filterable types.
            var typeStrings = token.Role <= Role.Viewer
                ? _searchEntityTypesForViewers
                : GetFilterableEntityTypes();

            Log.Verbose("ExternalViewerSearchDataSource.PrepareQueryArgsBuilder returns QueryArgsBuilder");
            // Every query is built from the same settings, including the OpenElement permission
            // type, so the external and fallback paths are paged, sorted and permission-checked
            // alike.
            return token.Context.Storage.UseFindArgs()
                .OrderBy(orderBy)
                .WithTypeStrings(typeStrings)
                .Filter(filterExpression)
                .WithPaging(paging)
                .WithContextToken(token)
                .WithLastVersionStrategy(lastVersionStrategy)
                .WithPermissionType(PermissionType.OpenElement);
        }

        /// <summary>
        /// Returns null when the external path does not apply or the service call fails, which
        /// makes GetProxiesInternal fall back to the regular search.
        /// </summary>
        private IEnumerable<IEntity>? SearchExternalSourceForViewers(ContextToken token, string searchTerm,
            QueryArgsBuilder queryArgsBuilder)
        {
            Log.Verbose("ExternalViewerSearchDataSource.SearchExternalSourceForViewers called with search term '{data}'", searchTerm);
            if (!IsExternalViewerSearch(token))
            {
                Log.Verbose("ExternalViewerSearchDataSource.SearchExternalSourceForViewers returns null (not an external viewer search)");
                return null;
            }

            // The service receives the data culture's numeric LCID together with the role name as
            // text.
            var lcid = ExternalServices.GetDataCulture().LCID;
            var client = new SearchProxyServiceClient(ExternalSearchForViewersSearchProxyUrl, token);
            if (!client.TrySearch(lcid, searchTerm, token.Role.ToString(), out var founded))
            {
                Log.Verbose("ExternalViewerSearchDataSource.SearchExternalSourceForViewers returns null (client.TrySearch returned false)");
                return null;
            }

            if (Log.IsEnabled(Serilog.Events.LogEventLevel.Verbose))
            {
                Log.Verbose("ExternalViewerSearchDataSource.SearchExternalSourceForViewers received {x} results", founded.Count());
            }

            var keys = new List<IEntity>();
            // Cache keys are user key, term and main key joined by colons, for example
            // "U1:pump:K7". Each stores the hit's association snippet for three minutes.
            var cacheKeyBase = token.User.OriginKey + ":" + searchTerm;
            foreach (var f in founded)
            {
                // Hits with a blank MainKey, or whose key loads no entity, are skipped and leave
                // no cache entry.
                if (!string.IsNullOrWhiteSpace(f.MainKey))
                {
                    var entity = token.Context.Storage.LoadByOriginKey<IEntity>(f.MainKey);

                    if (entity != null)
                    {
                        token.Context.Cache.AddOrUpdate(cacheKeyBase + ":" + f.MainKey, f.AssociationSnippet,
                            TimeSpan.FromMinutes(3));
                        keys.Add(entity);
                    }
                }
            }

            Log.Verbose("ExternalViewerSearchDataSource.SearchExternalSourceForViewers found {x} entities to query database for", keys.Count);

            // Only entities that loaded from storage are passed on; the prepared builder's type,
            // paging and permission settings are applied in the same call.
            var result = queryArgsBuilder.Execute(keys);
            if (Log.IsEnabled(Serilog.Events.LogEventLevel.Verbose))
            {
                Log.Verbose("ExternalViewerSearchDataSource.SearchExternalSourceForViewers return {x} entities from database", result.Count());
            }
            return result;
        }

        #endregion
    }
}
