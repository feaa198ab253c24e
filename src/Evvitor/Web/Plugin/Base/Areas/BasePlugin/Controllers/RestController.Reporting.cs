/*
 * Serves the REST endpoints that report facet instances, system information, release-cycle
 * transitions, versions and views as JSON. Most actions first call IsError and return its result
 * early, then read a context or a token from their bound parameters and wrap the proxies they load
 * in ProxyBaseJsonAdapter objects with per-request settings. Reporting is the most involved
 * action: it picks proxies by input JSON, by id or by paged filter, and then decides per proxy
 * whether to serialize its resources or its versions. Versions and Views choose between older and
 * newer handlers from the major API version. BeginExecuteCore and OnException shape every response
 * of the controller: one adds a header, the other turns any unhandled exception into a 400 JSON
 * error list.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Evvitor.Base.Framework;
using Evvitor.Base.Framework.BusinessObjects;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Services;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Method;
using Evvitor.Base.Framework.Serialization.ProxyBaseSerialization;
using Evvitor.Base.Framework.Services.ContextService;
using Evvitor.Base.Framework.Storage;
using Evvitor.Base.Framework.Utilities;
using Evvitor.Base.WebUtilities;
using Evvitor.Web.Interfaces;
using Evvitor.Web.Interfaces.Filters;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.Mvc;
using ProxyBaseSerialization = Evvitor.Base.Framework.Serialization.ProxyBaseSerialization;

namespace Evvitor.Web.Plugin.Base.Areas.BasePlugin.Controllers
{
    public partial class RestController : Controller
    {
        /// <summary>
        /// Returns a JSON object with instanceCount, totalCount and instances. The Resources
        /// parameter selects which parts of each instance are written; when Resources is null,
        /// every part except last versions is written.
        /// </summary>
        [AcceptVerbs(HttpVerbs.Get | HttpVerbs.Post)]
        [Compression]
        public JsonNetResult Reporting(RestParameters parameters)
        {
            JsonNetResult error;
            // When IsError reports an error, its result is returned before any proxies are loaded.
            if (IsError(out error))
                return error;

            IEnumerable<ProxyBase> proxies = null;
            // When input JSON is supplied, the method returns the outcome of parsing it into
            // proxies and ends there, so Id, Paging and Filter are not used in that case.
            if (!String.IsNullOrWhiteSpace(parameters.InputJson))
            {
                var proxiesResult = ProxyBaseSerializationUtility.ProxiesFromJson(parameters.Token, parameters.InputJson, out proxies);
                return GetResult(proxiesResult);
            }

            if (String.IsNullOrWhiteSpace(parameters.Id))
            {
                // With no id, one page of proxies is read from the facet view's data source using
                // the request's paging and filter.
                proxies = parameters.Token.FacetView.DataSource.GetProxies(parameters.Token, null, parameters.Paging, null, parameters.Filter);
            }
            else
            {
                proxies = parameters.Token.FacetView.DataSource.GetProxy(parameters.Token, parameters.Id).YieldThis();
                // If the data source returns a proxy whose Id differs from the requested id, the
                // id is tried as an origin key. The loaded entity replaces the result only when
                // the rules find no facet for it.
                if (proxies.One() && proxies.First().Id != parameters.Id)
                {
                    IEntity entity;
                    if (parameters.Token.Context.Storage.TryLoadByOriginKey(parameters.Id, out entity))
                    {
                        if (parameters.Token.Context.Rules.DetermineFacet(entity) == null)
                        {
                            proxies = ProxyBase.Get(parameters.Token.Context, entity).YieldThis();
                        }
                    }
                }
            }

            var releaseBehaviour = parameters.Context.Behaviours.ReleaseBehaviour;
            // Unlike the flags below, a null Resources leaves this false, because the
            // null-conditional result is compared with true. For example, Resources ["attributes",
            // "lastVersions"] gives includeAttributes and includeLastVersions true and
            // includeRelated false.
            bool includeLastVersions = parameters.Resources?.Contains("lastVersions", StringComparer.CurrentCultureIgnoreCase) == true;

            // Collects the child and parent primary types of every hierarchical relation type of
            // the facet, with no duplicates. ResolveSettingsForContent uses this set to stop
            // content entries of these types from being expanded.
            var typesOnHierarchy = parameters.Token.Facet.Type.OrderedHierarchicalElementRelationTypes.SelectMany(x => StorageUtility.Yield(x.ChildPrimaryType, x.ParentPrimaryType)).Distinct().ToHashSet();

            bool includeAttributes = parameters.Resources == null || parameters.Resources.Contains("attributes", StringComparer.CurrentCultureIgnoreCase);
            bool includeRelated = parameters.Resources == null || parameters.Resources.Contains("related", StringComparer.CurrentCultureIgnoreCase);
            bool includeChildren = parameters.Resources == null || parameters.Resources.Contains("children", StringComparer.CurrentCultureIgnoreCase);
            bool includeContent = parameters.Resources == null || parameters.Resources.Contains("content", StringComparer.CurrentCultureIgnoreCase);
            bool includeRootPath = parameters.Resources == null || parameters.Resources.Contains("rootPath", StringComparer.CurrentCultureIgnoreCase);
            bool includeIsRootNode = parameters.Resources == null || parameters.Resources.Contains("rootNode", StringComparer.CurrentCultureIgnoreCase);

            // A proxy under version management gets only its versions at top level, and
            // ResolveSettingsForVersions gives each version the requested resource flags while
            // copying the remaining settings. Known version strategies are added only when last
            // versions were requested. The Where clause keeps a proxy if last versions were not
            // requested, or if its type is not a release-cycle element that supports versions, or
            // if it has at least one version. ToList runs the projection once so that the count
            // and the instances match.
            var serializableProxies = proxies.Select(proxy =>
                new ProxyBaseSerialization.ProxyBaseJsonAdapter(parameters.Token, proxy, new ProxyBaseSerialization.ProxyBaseJsonAdapter.Settings()
                {
                    Cultures = parameters.Token.Context.ReportingCultures,
                    IncludeAttributes = !proxy.IsUnderVersionManagement && includeAttributes,
                    IncludeRelated = !proxy.IsUnderVersionManagement && includeRelated,
                    IncludeChildren = !proxy.IsUnderVersionManagement && includeChildren,
                    IncludeContent = !proxy.IsUnderVersionManagement && includeContent,
                    IncludeRootPath = !proxy.IsUnderVersionManagement && includeRootPath,
                    IncludeIsRootNode = !proxy.IsUnderVersionManagement && includeIsRootNode,
                    IncludeVersions = proxy.IsUnderVersionManagement,
                    IncludeKnownVersionStrategies = includeLastVersions && proxy.IsUnderVersionManagement == true ? StorageUtility.Yield(LastVersionStrategy.LastInProcessOrReleased, LastVersionStrategy.DetectFromRole, LastVersionStrategy.Released) : Enumerable.Empty<LastVersionStrategy>(),
                    ExpandChildren = false,
                    ExpandContent = true,
                    ExpandRelated = parameters.ExpandRelated,
                    Select = parameters.Select,
                    ResolveSettingsForVersions = (s) => new ProxyBaseSerialization.ProxyBaseJsonAdapter.Settings()
                    {
                        Cultures = s.Cultures,
                        IncludeAttributes = includeAttributes,
                        IncludeRelated = includeRelated,
                        IncludeChildren = includeChildren,
                        IncludeContent = includeContent,
                        IncludeRootPath = includeRootPath,
                        IncludeIsRootNode = includeIsRootNode,
                        IncludeVersions = s.IncludeVersions,
                        IncludeKnownVersionStrategies = s.IncludeKnownVersionStrategies,
                        ExpandChildren = s.ExpandChildren,
                        ExpandContent = s.ExpandContent,
                        ExpandRelated = s.ExpandRelated,
                        Select = s.Select,
                        ResolveSettingsForContent = s.ResolveSettingsForContent
                    },
                    ResolveSettingsForContent = (p, s) =>
                        typesOnHierarchy.Contains(p.PrimaryEntity.Type)
                        ? ProxyBaseSerialization.ProxyBaseJsonAdapter.Settings.Empty : s,
                    ExpansionUriGenerator = (t, p, r) =>
                    {
                        // Versions get no expansion link. Every other resource links to the
                        // reporting endpoint of its own facet, falling back to the outer proxy's
                        // facet, and is addressed by the primary entity's origin key.
                        if (r == ProxyBaseSerialization.ProxyBaseJsonAdapter.Settings.ResourceType.Versions)
                            return null;
                        return t.Context.EvvitorWebApiBaseUrl + "rest/facets/" + (p.FacetType ?? proxy.FacetType).ApiName + "/reporting/" + p.PrimaryEntity.OriginKey;
                    },
                })).Where(x => !includeLastVersions || !(releaseBehaviour.TryGetReleaseCycleElementType(x.Proxy.PrimaryEntityType.Name, out ReleaseCycleElementType releaseCycleElementType) && releaseCycleElementType.SupportsVersions) || x.Versions.IsNotEmpty()).ToList();

            // instanceCount counts the proxies left after filtering. totalCount comes from Paging
            // and is null when no paging was bound.
            var result = new JsonNetResult
            {
                Data = new { instanceCount = serializableProxies.Count, totalCount = parameters.Paging?.TotalCount, instances = serializableProxies }
            };
            return result;
        }

        /// <summary>
        /// Adds the wildcard CORS header before the base class runs the action, so each action of
        /// this controller, including error responses, carries it.
        /// </summary>
        protected override IAsyncResult BeginExecuteCore(AsyncCallback callback, object state)
        {
            Response.Headers.Add("Access-Control-Allow-Origin", "*");
            return base.BeginExecuteCore(callback, state);
        }

        /// <summary>
        /// Marks every exception as handled. When a response was already flagged closed through the
        /// custom header, it leaves that response untouched; otherwise it sends status 400 with a
        /// JSON list of messages.
        /// </summary>
        protected override void OnException(ExceptionContext filterContext)
        {
            var exception = filterContext.Exception;
            filterContext.ExceptionHandled = true;
            if (filterContext.HttpContext.Response.Headers.Get("evvitor-response-closed") == Boolean.TrueString)
                return;
            filterContext.HttpContext.Response.StatusCode = 400;
            // Stops IIS from replacing the 400 body with its own error page.
            filterContext.HttpContext.Response.TrySkipIisCustomErrors = true;
            var errorList = new List<OperationError>();
            // Walks the chain from the outer exception inward. For example, an exception with one
            // inner exception gives two entries, with the outer message first.
            while (exception != null)
            {
                errorList.Add(new OperationError { Error = exception.Message });
                exception = exception.InnerException;
            }
            filterContext.Result = new JsonNetResult
            {
                Data = new OperationDataResult<IEnumerable<OperationError>>(errorList, OperationResultType.Error, "An error occurred.")
            };
        }

        /// <summary>
        /// The systemKey argument is ignored; the report pool attribute type's API name is always
        /// passed to SystemInfo.
        /// </summary>
        [AcceptVerbs(HttpVerbs.Get | HttpVerbs.Post)]
        [Compression]
        public JsonNetResult ReportingInfo(RestApiVersion apiVersion, string systemKey)
        {
            return SystemInfo(apiVersion, "reportPool");
        }

        [AcceptVerbs(HttpVerbs.Get | HttpVerbs.Post)]
        [Compression]
        public JsonNetResult SystemInfo(RestApiVersion apiVersion, string systemKey)
        {
            JsonNetResult error;
            if (IsError(out error))
                return error;

            var context = apiVersion.Context;
            var storageContext = context as IStorageContext;
            if (storageContext == null)
                return new JsonNetResult { Data = new OperationResult(OperationResultType.Error, "The current storage is not a tenant!") };

            IAttributeType externalSystemType;
            var contextOrBase = context.BaseContext ?? context;
            // The lookup is by exact key in the dictionary of attribute types by API name; an
            // unknown key gives an error result instead of an exception.
            if (!contextOrBase.Method.AttributeTypesByApiName.TryGetValue(systemKey, out externalSystemType))
                return new JsonNetResult { Data = new OperationResult(OperationResultType.Error, "Unknown system key!") };
            var systems = ExternalSystemUtility.GetAllExternalSystems(storageContext, externalSystemType.Name);
            var sysAdminContext = ServiceLocator.Current.GetService<IContextService>().SysAdminContext;
            var result = new JsonNetResult
            {
                Data = new { info = GetInfo(context), systems = GetExternalSystemInfo(sysAdminContext, storageContext, systems), version = ContextUtility.GetVersion(WebApplication.Current.StorageContext) }
            };
            return result;
        }

        /// <summary>
        /// Lists the internal release-cycle transitions available for the entity with the given
        /// origin key.
        /// </summary>
        [AcceptVerbs(HttpVerbs.Get)]
        [CheckCurrentContext]
        [Compression]
        public JsonNetResult Transitions(IContext validatedContext, string selectedOriginKey)
        {
            JsonNetResult error;
            if (IsError(out error))
                return error;

            // A null context throws; OnException turns this into a 400 error list.
            if (validatedContext == null)
                throw new ArgumentNullException("validatedContext");
            if (String.IsNullOrWhiteSpace(selectedOriginKey))
                return new JsonNetResult { Data = new OperationResult(OperationResultType.Error, "Id is missing!") };

            IEntity selectedEntity = StorageUtility.LoadByOriginKey<IEntity>(validatedContext.Storage, selectedOriginKey);

            // Each state name is reported by the API name of its value type when the method knows
            // that value type, and by the raw state name otherwise.
            IEnumerable<ReleaseCycleTransition> transitions = validatedContext.Behaviours.ReleaseBehaviour.GetTransitions(selectedEntity, ReleaseCycleTransitionExecutionMode.Internal);
            IMethod method = validatedContext.Method;
            var result = new JsonNetResult
            {
                Data = new { instanceCount = transitions.Count(), instances = transitions.Select(t => new { key = t.Key, source = method.ValueTypes.TryGetValue(t.SourceState, out var sourceValueType) ? FrameworkServicesLocalizationUtility.GetApiName(sourceValueType, validatedContext.Storage) : t.SourceState, target = method.ValueTypes.TryGetValue(t.TargetState, out var targetValueType) ? FrameworkServicesLocalizationUtility.GetApiName(targetValueType, validatedContext.Storage) : t.TargetState }) }
            };
            return result;
        }

        /// <summary>
        /// Requests with API major version 0 or 1 go to VersionsV1; all higher versions go to
        /// VersionsV2.
        /// </summary>
        [AcceptVerbs(HttpVerbs.Get | HttpVerbs.Post)]
        [Compression]
        public JsonNetResult Versions(RestParameters parameters)
        {
            JsonNetResult error;
            if (IsError(out error))
                return error;

            if (parameters == null)
                throw new ArgumentNullException("parameters");

            if (parameters.ApiVersion.Major < 2)
                return VersionsV1(parameters);

            return VersionsV2(parameters);
        }

        [AcceptVerbs(HttpVerbs.Get | HttpVerbs.Post)]
        [Compression]
        public JsonNetResult Views(RestApiVersion apiVersion, string facetName)
        {
            JsonNetResult error;
            if (IsError(out error))
                return error;

            // The facet is matched by its localized API name, ignoring case. The first facet type
            // in rule-set order wins when several match.
            var facetType = apiVersion.Context.RuleSet.OrderedFacetTypes.FirstOrDefault(f => StringComparer.OrdinalIgnoreCase.Equals(FrameworkServicesLocalizationUtility.GetApiName(f, apiVersion.Context.Storage), facetName));
            if (facetType == null)
                return new JsonNetResult { Data = new OperationResult(OperationResultType.Error, "Facet " + facetName + " not found!") };

            // API major versions below 4 use the V1 view format; 4 and above use ViewsV4.
            if (apiVersion.ApiVersion.Major < 4)
                return ViewsV1(apiVersion.Context, facetType);

            return ViewsV4(apiVersion.Context, facetType);
        }

        /// <summary>
        /// Loads the parent proxy by id and narrows the token's filters to the parent's inheritance
        /// hierarchy. It then asks the data source for the parent's children, and only when the
        /// source is hierarchical; otherwise the result is empty.
        /// </summary>
        private JsonNetResult ChildrenV1(RestParameters parameters)
        {
            var parentProxy = parameters.Token.FacetView.DataSource.GetProxy(parameters.Token, parameters.Id);
            var instanceTypesOfInterest = parentProxy.PrimaryEntityType.InheritanceHierarchy;
            var tokenForFilter = ContextToken.CreateContextTokenWithExtendedFilters(parameters.Token, instanceTypesOfInterest);
            var proxies = tokenForFilter.FacetView.DataSource.IsHierarchical ? tokenForFilter.FacetView.DataSource.GetProxies(tokenForFilter, parentProxy) : Enumerable.Empty<ProxyBase>();
            var result = new JsonNetResult
            {
                Data = new { instanceCount = proxies.Count(), instances = proxies.Select(child => new ProxyBaseSerialization.ProxyBaseJsonAdapter(parameters.Token, child, new ProxyBaseSerialization.ProxyBaseJsonAdapter.Settings() { IncludeAttributes = true, IncludeRelated = true, ExpandRelated = parameters.ExpandRelated, Select = parameters.Select, ExpansionFacetType = parameters.Token.Facet.Type, ExpansionFacetView = parameters.Token.FacetView })) }
            };
            return result;
        }

        /// <summary>
        /// Same query and settings as ChildrenV1; only the count property name differs, count
        /// instead of instanceCount.
        /// </summary>
        private JsonNetResult ChildrenV2(RestParameters parameters)
        {
            var parentProxy = parameters.Token.FacetView.DataSource.GetProxy(parameters.Token, parameters.Id);
            var instanceTypesOfInterest = parentProxy.PrimaryEntityType.InheritanceHierarchy;
            var tokenForFilter = ContextToken.CreateContextTokenWithExtendedFilters(parameters.Token, instanceTypesOfInterest);
            var proxies = tokenForFilter.FacetView.DataSource.IsHierarchical ? tokenForFilter.FacetView.DataSource.GetProxies(tokenForFilter, parentProxy) : Enumerable.Empty<ProxyBase>();
            var result = new JsonNetResult
            {
                Data = new { count = proxies.Count(), instances = proxies.Select(child => new ProxyBaseSerialization.ProxyBaseJsonAdapter(parameters.Token, child, new ProxyBaseSerialization.ProxyBaseJsonAdapter.Settings() { IncludeAttributes = true, IncludeRelated = true, ExpandRelated = parameters.ExpandRelated, Select = parameters.Select, ExpansionFacetType = parameters.Token.Facet.Type, ExpansionFacetView = parameters.Token.FacetView })) }
            };
            return result;
        }

        /// <summary>
        /// Loads the proxy by id and reads its content proxies through a token whose filters are
        /// extended with the proxy's inheritance hierarchy.
        /// </summary>
        private JsonNetResult ContentV1(RestParameters parameters)
        {
            var proxy = parameters.Token.FacetView.DataSource.GetProxy(parameters.Token, parameters.Id);
            var instanceTypesOfInterest = proxy.PrimaryEntityType.InheritanceHierarchy;
            var tokenForFilter = ContextToken.CreateContextTokenWithExtendedFilters(parameters.Token, instanceTypesOfInterest);
            var proxies = tokenForFilter.FacetView.DataSource.GetContentProxies(tokenForFilter, proxy);
            var result = new JsonNetResult
            {
                Data = new
                {
                    instanceCount = proxies.Count(),
                    instances = proxies.Select(child => new ProxyBaseSerialization.ProxyBaseJsonAdapter<ProxyBaseSerialization.ProxyBaseContentProperties>(parameters.Token,
                        child, new ProxyBaseSerialization.ProxyBaseJsonAdapter.Settings()
                        {
                            IncludeAttributes = true,
                            IncludeRelated = true,
                            ExpandRelated = parameters.ExpandRelated,
                            Select = parameters.Select,
                            ExpansionFacetType = child.FacetType ?? proxy.FacetType,
                        }, p => new ProxyBaseSerialization.ProxyBaseContentProperties(p)))
                }
            };
            return result;
        }
    }
}
