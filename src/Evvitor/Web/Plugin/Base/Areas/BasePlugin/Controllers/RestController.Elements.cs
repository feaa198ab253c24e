/*
 * REST actions on the partial MVC controller that delete elements, return their info or full
 * serialized form, describe element types, dispatch element and facet listings by API version, and
 * run release-cycle transitions. Each action first asks IsError and returns that result unchanged
 * when it reports one; only then are arguments checked. Element data flows through the
 * ContextToken carried by RestParameters: its FacetView.DataSource supplies proxies, which are
 * wrapped in JsonNetResult replies, mostly shaped as an anonymous object with Count and Values.
 * Failures are mostly sent as OperationResult payloads, with status 400 set only by DeleteElement
 * and ElementTypeConfig. ExecuteTransition instead takes a context and keys, and runs the
 * transition plus any automatic follow-ups inside one storage transaction.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography.X509Certificates;
using System.Web;
using System.Web.Hosting;
using System.Web.Mvc;
using System.Web.Security;
using Evvitor.Base.Framework;
using Evvitor.Base.Framework.BusinessObjects;
using Evvitor.Base.Framework.FrameworkServices;
using Evvitor.Base.Framework.FrameworkServices.BusinessObjects;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Localization;
using Evvitor.Base.Framework.FrameworkServices.Services;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Serialization.ProxyBaseSerialization;
using Evvitor.Base.Framework.Services.ContextService;
using Evvitor.Base.Framework.Storage;
using Evvitor.Base.WebUtilities;
using Evvitor.Web.Interfaces;
using Evvitor.Web.Interfaces.Filters;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Search;
using HttpVerbs = System.Web.Mvc.HttpVerbs;

namespace Evvitor.Web.Plugin.Base.Areas.BasePlugin.Controllers
{
    /// <summary>
    /// REST-API Controller for the Evvitor.Web.Plugin.Base plug-in.
    /// </summary>
    public partial class RestController : Controller
    {
        /// <summary>
        /// Deletes a element.
        /// </summary>
        /// <param name="parameters">
        /// The parameters.
        /// </param>
        /// <returns>
        /// Returns the result.
        /// </returns>
        [AcceptVerbs(HttpVerbs.Post)]
        [Compression]
        public JsonNetResult DeleteElement(RestParameters parameters)
        {
            JsonNetResult errorResult;
            if (this.IsError(out errorResult))
            {
                return errorResult;
            }

            if (parameters == null)
            {
                throw new ArgumentNullException("parameters");
            }

            OperationResult result = null;

            // The proxy is fetched by Id through the facet view's data source and then checked for
            // deletability.
            var proxy = parameters.Token.FacetView.DataSource.GetProxy(parameters.Token, parameters.Id);

            // Remove is only attempted when the proxy reports itself deletable; a false return
            // from Remove gives a second, distinct error message.
            if (!proxy.IsDeletable)
            {
                result = new OperationResult(OperationResultType.Error, "Element is not deletable.");
            }
            else if (!parameters.Token.FacetView.DataSource.Remove(parameters.Token, proxy))
            {
                result = new OperationResult(OperationResultType.Error, "Element could not be deleted.");
            }

            // result is still null only when both checks passed, so the success message is created
            // here and every error path falls through to the status code branch.
            if(result == null)
            {
                result = new OperationResult(OperationResultType.Success, "Element has been deleted.");
            }
            else if (this.Response != null)
            {
                this.Response.StatusCode = (int)HttpStatusCode.BadRequest;
                this.Response.TrySkipIisCustomErrors = true;
            }

            return new JsonNetResult { Data = result };
        }

        /// <summary>
        /// Gets info about a present element.
        /// </summary>
        /// <param name="parameters">
        /// The parameters.
        /// </param>
        /// <returns>
        /// Returns the result.
        /// </returns>
        [AcceptVerbs(HttpVerbs.Get | HttpVerbs.Post)]
        [Compression]
        public JsonNetResult ElementInfo(RestParameters parameters)
        {
            JsonNetResult errorResult;
            if (this.IsError(out errorResult))
            {
                return errorResult;
            }

            if(parameters == null)
            {
                throw new ArgumentNullException("parameters");
            }

            IEnumerable<ProxyBase> proxies = null;
            // A blank Id means a paged, filtered listing from the data source without last-version
            // detection; otherwise the single proxy for that Id is wrapped as a one-item sequence
            // so both branches share the code below.
            if (String.IsNullOrWhiteSpace(parameters.Id))
            {
                proxies = parameters.Token.FacetView.DataSource.GetProxies(parameters.Token, null, parameters.Paging, null, parameters.Filter, LastVersionStrategy.DoNotDetect);
            }
            else
            {
                proxies = StorageUtility.YieldThis(parameters.Token.FacetView.DataSource.GetProxy(parameters.Token, parameters.Id));
            }

            // Every type in each proxy's primary entity type inheritance chain is collected once,
            // so the extended token carries filters for all types the infos may touch.
            var facetTypes = proxies.SelectMany(p => p.PrimaryEntityType.InheritanceHierarchy).Distinct();

            var extendedToken = ContextToken.CreateContextTokenWithExtendedFilters(parameters.Token, facetTypes);
      
            // Null proxies are dropped before GetInfo and null infos after it; ToList fixes the
            // set so Count and Values agree.
            var infos = proxies.ExcludeNullValues().Select(p => p.GetInfo(extendedToken)).ExcludeNullValues().ToList();

            var settings = ProxyBaseJsonSerializer.Settings;
            // The added converter writes each IType as a small object of key and localized texts
            // instead of its full object graph.
            settings.Converters.Add(
                new JsonNetResult.GenericJsonConverter<IType>(
                    settings, 
                    (t, p) => {
                        var key = t.Key;
                        // Localized texts are resolved against the current web application's
                        // storage, not the token's context.
                        var name = t.GetLocalizedDisplayName(WebApplication.Current.StorageContext.Storage);
                        var description = t.GetLocalizedDescription(WebApplication.Current.StorageContext.Storage);
                        var tooltip = t.GetLocalizedToolTip(WebApplication.Current.StorageContext.Storage);

                        var typeAsGroupableType = t as IGroupableType;
                        // Group is only filled for IGroupableType instances, by localizing their
                        // GroupTextKey; all other types serialize with a null Group.
                        var group = typeAsGroupableType != null ? typeAsGroupableType.GroupTextKey.AsLocalizable().GetLocalizedDisplayName(WebApplication.Current.StorageContext.Storage) : null;

                        return new { Key = key, Name = name, Description = description, Tooltip = tooltip, Group = group };
                    }
                )
            );

            return new JsonNetResult
            {
                SerializerSettings = settings,
                Data = new { Count = infos.Count, Values = infos }
            };
        }

        /// <summary>
        /// Requests elements.
        /// </summary>
        /// <param name="parameters">
        /// The parameters.
        /// </param>
        /// <returns>
        /// Returns the result.
        /// </returns>
        [AcceptVerbs(HttpVerbs.Get | HttpVerbs.Post)]
        [Compression]
        public JsonNetResult Elements(RestParameters parameters)
        {
            JsonNetResult errorResult;
            if (this.IsError(out errorResult))
            {
                return errorResult;
            }

            if(parameters == null)
            {
                throw new ArgumentNullException("parameters");
            }

            /* Use rest api: Api version 1 method */
            if (parameters.ApiVersion.Major < 2)
            {
                return this.ElementsV1(parameters);
            }

            return this.ElementsV2(parameters);
        }

        /// <summary>
        /// Gets configuration for a particular element type.
        /// </summary>
        /// <param name="parameters">
        /// The parameters.
        /// </param>
        /// <param name="type">
        /// The type.
        /// </param>
        /// <returns>
        /// Returns the element type configuration.
        /// </returns>
        [AcceptVerbs(HttpVerbs.Get | HttpVerbs.Post)]
        [Compression]
        public JsonNetResult ElementTypeConfig(RestParameters parameters, string type)
        {
            JsonNetResult errorResult;
            if (this.IsError(out errorResult))
            {
                return errorResult;
            }

            var token = parameters.Token;

            ElementType elementType;
            // A null type short-circuits the lookup, so the dictionary is never queried with a
            // null key; unknown API names also end here with status 400.
            if (type == null || !token.Facet.Rules.RuleSet.ElementTypesByApiName.TryGetValue(type, out elementType))
            {
                this.Response.StatusCode = (int)HttpStatusCode.BadRequest;
                this.Response.TrySkipIisCustomErrors = true;
                // The error reply carries no error list, only the message naming the requested API
                // name.
                return GetResult(new OperationDataResult<IEnumerable<OperationError>>(null, OperationResultType.Error, "The element type with api name " + type + " was not available in this storage"));
            }

            var releaseBehaviour = token.Context.Behaviours.ReleaseBehaviour;
            var dataCultures = token.Context.DataCultures;

            // The keys of the configured search index attributes are gathered into a set, giving
            // GetElementTypeHelp fast membership checks.
            var searchableAttributes = token.Context.Configuration.Search.IndexAttributes.Select(x => x.Key).ToHashSet();
            // The single type is wrapped as a sequence so the reply has the same Count and Values
            // shape as ElementTypesConfig; null helps are dropped.
            var elementTypeHelps = StorageUtility.YieldThis(elementType).Select(et => GetElementTypeHelp(token, releaseBehaviour, et, dataCultures, true, true, searchableAttributes)).ExcludeNullValues();

            return new JsonNetResult { Data = new { Count = elementTypeHelps.Count(), Values = elementTypeHelps } };
        }

        /// <summary>
        /// Gets configuration for all element types.
        /// </summary>
        /// <param name="parameters">
        /// The parameters.
        /// </param>
        /// <returns>
        /// Returns the element type configurations.
        /// </returns>
        [AcceptVerbs(HttpVerbs.Get | HttpVerbs.Post)]
        [Compression]
        public JsonNetResult ElementTypesConfig(RestParameters parameters)
        {
            JsonNetResult errorResult;
            if (this.IsError(out errorResult))
            {
                return errorResult;
            }

            var token = parameters.Token;

            var searchableAttributes = token.Context.Configuration.Search.IndexAttributes.Select(x => x.Key).ToHashSet();
            
            var releaseBehaviour = token.Context.Behaviours.ReleaseBehaviour;
            // Only the element types exposed by the token's facet view are described, and types
            // for which GetElementTypeHelp returns null are left out of both Count and Values.
            var elementTypes = token.FacetView.GetElementTypes();
            var dataCultures = token.Context.DataCultures;

            var elementTypeHelps = elementTypes.Select(et => GetElementTypeHelp(token, releaseBehaviour, et, dataCultures, true, true, searchableAttributes)).ExcludeNullValues();

            return new JsonNetResult { Data = new { Count = elementTypeHelps.Count(), Values = elementTypeHelps } };
        }

        /// <summary>
        /// Executes a particular transition.
        /// </summary>
        /// <param name="validatedContext">
        /// The validated context.
        /// </param>
        /// <param name="selectedOriginKey">
        /// The selected origin key.
        /// </param>
        /// <param name="transitionKey">
        /// The transition key.
        /// </param>
        /// <returns>
        /// Returns the result.
        /// </returns>
        [CheckCurrentContext]
        [AcceptVerbs(HttpVerbs.Get | HttpVerbs.Post)]
        [Compression]
        public JsonNetResult ExecuteTransition(IContext validatedContext, string selectedOriginKey, string transitionKey)
        {
            JsonNetResult errorResult;
            if (this.IsError(out errorResult))
            {
                return errorResult;
            }

            if(validatedContext == null)
            {
                throw new ArgumentNullException("validatedContext");
            }

            // Missing keys are reported as error payloads, but without setting a 400 status,
            // unlike DeleteElement.
            if(String.IsNullOrWhiteSpace(selectedOriginKey))
            {
                return new JsonNetResult
                {
                    Data = new OperationResult(OperationResultType.Error, "Id is missing!")
                };
            }
            if(String.IsNullOrWhiteSpace(transitionKey))
            {
                return new JsonNetResult { Data = new OperationResult(OperationResultType.Error, "TransitionId is missing!") };
            }

            // The entity is resolved by origin key, and its facet is looked up through the name of
            // the proxy's facet type; when the proxy has no facet type, the name passed is null.
            var entity = validatedContext.Storage.LoadByOriginKey<IEntity>(selectedOriginKey);

            var proxy = ProxyBase.Get(validatedContext, entity);
            var facet = validatedContext.Facets.GetValue(proxy.FacetType?.Name);

            if(facet == null)
            { 
                return new JsonNetResult { Data = new OperationResult(OperationResultType.Error, "The facet for the entity with the given id was not found!") };
            }

            // The token uses the Viewer role and the "Detail" facet view, cancels when the client
            // disconnects, or uses a default token when there is no Response, and is extended with
            // the proxy and the context filters. It is only used to serialize the success reply.
            var token = ContextToken.CreateContextTokenWithExtendedFilters(ContextToken.CreateContextToken(facet, validatedContext, Role.Viewer, null, facet.Type.FacetViews.GetValue("Detail"), this.Response?.ClientDisconnectedToken ?? new System.Threading.CancellationToken()), proxy, validatedContext.GetFilters());

            // Transitions of both manual and automatic execution mode are searched, matching the
            // key by exact string equality; a transition not offered for the entity's current
            // state yields an error.
            var transition = validatedContext.Behaviours.ReleaseBehaviour.GetTransitions(entity, ReleaseCycleTransitionExecutionMode.Manual, ReleaseCycleTransitionExecutionMode.Auto).FirstOrDefault(t => t.Key == transitionKey);
            if (transition == null)
            {
                return new JsonNetResult { Data = new OperationResult(OperationResultType.Error, "The transition is not valid for the current state of the element!") };
            }

            bool ignoreWarnings;
            // The attribute is only written when the request value parses as a boolean: "true" or
            // "FALSE" set it, while "1", "yes" or a missing parameter leave it untouched.
            if (bool.TryParse(this.Request?.Params["ignorewarnings"], out ignoreWarnings))
            {
                entity.SetAttributeValue("ATX_IGNORE_WARNINGS", ignoreWarnings);
            }

            var user = validatedContext.Storage.CurrentUserEntity;

            // The user's permission is checked before any transaction is opened, so a refused user
            // causes no storage changes from this action.
            var resultUser = transition.CanUserExecute(validatedContext.Behaviours.ReleaseBehaviour, entity, user);

            if(resultUser.Type!= OperationResultType.Success)
            {
                return new JsonNetResult { Data = resultUser };
            }

            using (var ts = new TransactionScope(validatedContext.Storage))
            {
                // A false Data means the transition did not go through; the transaction is still
                // committed and that result is returned as is, without running automatic
                // transitions.
                var result = transition.Execute(validatedContext.Behaviours.ReleaseBehaviour, entity, user);

                if (!result.Data)
                {
                    ts.Commit();
                    return new JsonNetResult { Data = result };
                }

                // After a successful manual transition, automatic transitions run in the same
                // transaction, so both are committed together.
                validatedContext.Behaviours.ReleaseBehaviour.ExecuteAutoTransitions(entity);

                ts.Commit();
                // The reply holds the one proxy serialized with attributes, related elements,
                // children and content, but without the root path.
                return new JsonNetResult { Data = new { Count = 1, Results = StorageUtility.YieldThis(new ProxyBaseJsonAdapter(token, proxy, new ProxyBaseJsonAdapter.Settings { IncludeAttributes = true, IncludeRelated = true, IncludeChildren = true, IncludeContent = true, IncludeRootPath = false, ExpandRelated = null, Select = null })) } };
            }
        }

        /// <summary>
        /// Gets configuration for all facets.
        /// </summary>
        /// <param name="apiVersion">
        /// The parameters.
        /// </param>
        /// <returns>
        /// Returns the facet configurations.
        /// </returns>
        [AcceptVerbs(HttpVerbs.Get | HttpVerbs.Post)]
        [Compression]
        public JsonNetResult Facets(RestApiVersion apiVersion)
        {
            JsonNetResult errorResult;
            if (this.IsError(out errorResult))
            {
                return errorResult;
            }

            /* Use rest api: Api version 1 method */
            if (apiVersion.ApiVersion.Major < 4)
            {
                return FacetsV1(apiVersion.Context);
            }

            return FacetsV4(apiVersion.Context);
        }

        /// <summary>
        /// Gets a full copy representation of the product hierarchy.
        /// </summary>
        /// <param name="parameters">
        /// The parameters.
        /// </param>
        /// <returns>
        /// Returns the result.
        /// </returns>
        [AcceptVerbs(HttpVerbs.Get | HttpVerbs.Post)]
        [Compression]
        public JsonNetResult Full(RestParameters parameters)
        {
            JsonNetResult errorResult;
            if (this.IsError(out errorResult))
            {
                return errorResult;
            }

            IEnumerable<ProxyBase> proxies = null;

            // When InputJson is given, proxies are built from it and only the outcome of that
            // conversion is returned; nothing from the data source is read.
            if (!string.IsNullOrWhiteSpace(parameters.InputJson))
            {
                return GetResult(ProxyBaseSerializationUtility.ProxiesFromJson(parameters.Token, parameters.InputJson, out proxies));
            }

            if (String.IsNullOrWhiteSpace(parameters.Id))
            {
                proxies = parameters.Token.FacetView.DataSource.GetProxies(parameters.Token, null, parameters.Paging, null, parameters.Filter, LastVersionStrategy.DoNotDetect);
            }
            else
            {
                proxies = StorageUtility.YieldThis(parameters.Token.FacetView.DataSource.GetProxy(parameters.Token, parameters.Id));

                IEntity foundEntity;
                // Fallback: when the data source returned exactly one proxy whose Id differs from
                // the requested one, and that Id loads as an origin key of an entity the rules
                // assign to no facet, the reply shows a proxy built directly for that entity.
                if (proxies.One() && proxies.First().Id != parameters.Id && parameters.Token.Context.Storage.TryLoadByOriginKey(parameters.Id, out foundEntity) && parameters.Token.Context.Rules.DetermineFacet(foundEntity) == null)
                {
                    proxies = StorageUtility.YieldThis(ProxyBase.Get(parameters.Token.Context, foundEntity));
                }
            }

            // With Resources null all five parts are included; otherwise each part appears only if
            // listed, ignoring case, so ["Attributes"] includes attributes alone. Versions,
            // children and content are always expanded. Expansion links for content are null;
            // other links point to rest/facets/{api name}/reporting/{origin key}, using the target
            // proxy's facet type or, when it has none, the outer proxy's.
            return new JsonNetResult { Data = new { Count = proxies.Count(), Values = proxies.Select(proxy => new ProxyBaseJsonAdapter(parameters.Token, proxy, new ProxyBaseJsonAdapter.Settings { IncludeAttributes = parameters.Resources == null || parameters.Resources.Contains("attributes", StringComparer.CurrentCultureIgnoreCase), IncludeRelated = parameters.Resources == null || parameters.Resources.Contains("related", StringComparer.CurrentCultureIgnoreCase), IncludeChildren = parameters.Resources == null || parameters.Resources.Contains("children", StringComparer.CurrentCultureIgnoreCase), IncludeContent = parameters.Resources == null || parameters.Resources.Contains("content", StringComparer.CurrentCultureIgnoreCase), IncludeRootPath = parameters.Resources == null || parameters.Resources.Contains("rootPath", StringComparer.CurrentCultureIgnoreCase), IncludeVersions = true, ExpandChildren = true, ExpandContent = true, ExpandRelated = parameters.ExpandRelated, Select = parameters.Select, ExpansionUriGenerator = ((t, p, r) => r == ProxyBaseJsonAdapter.Settings.ResourceType.Content ? null : t.Context.EvvitorWebApiBaseUrl + "rest/facets/" + (p.FacetType ?? proxy.FacetType).ApiName + "/reporting/" + p.PrimaryEntity.OriginKey) })) } };
        }
    }

}
