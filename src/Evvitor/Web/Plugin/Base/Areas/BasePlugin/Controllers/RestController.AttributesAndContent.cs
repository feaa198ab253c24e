/*
 * Serves the attribute, related-context, element-type configuration, content, children,
 * auto-transition, permission and new-version requests of the REST API, all returning JSON through
 * JsonNetResult, mostly shaped as Count plus Items. Each public action first returns any result
 * IsError reports, then rejects null input, then builds or narrows a ContextToken and hands it to
 * helpers such as GetAttributes, ChildrenV1/V2, ContentV1/V2 or Content3Controller. The
 * related-context helpers read the API properties of the token's facet view data source, keep
 * those backed by a RelatedContextBase and wrap the related proxies in ProxyBaseJsonAdapter. The
 * permission handlers apply a PATCH model, when one is given, before reading the entity's state
 * back, so the response shows the state after the change.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Web;
using System.Web.Mvc;
using System.Web.UI;
using Evvitor.Base.Framework;
using Evvitor.Base.Framework.BusinessObjects;
using Evvitor.Base.Framework.FrameworkServices.BusinessObjects;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Search;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Services;
using Evvitor.Base.Framework.Services.ContextService;
using Evvitor.Base.Framework.Serialization.ProxyBaseSerialization;
using Evvitor.Base.WebUtilities;
using Evvitor.Web.Interfaces;
using Evvitor.Web.Interfaces.Filters;
using Evvitor.Web.Plugin.Base.Areas.BasePlugin.Controllers.Rest;

namespace Evvitor.Web.Plugin.Base.Areas.BasePlugin.Controllers
{
    public partial class RestController : Controller
    {
        /// <summary>
        /// Maps each related context's API name to its items. When apiName is given, only the
        /// context with that name is kept. Contexts whose API names differ only by case collapse to
        /// the first one met, the rest are sorted by name, and contexts without items are left out.
        /// For example, with properties named "Parts" and "PARTS" and apiName "parts", only the
        /// first one found appears, keyed "Parts".
        /// </summary>
        private static Dictionary<string, IEnumerable<ProxyBaseJsonAdapter>> GetRelatedContexts(RestParameters parameters, ContextToken token, ProxyBase proxy,
            string apiName = null)
        {
            // Only API properties whose group item is a RelatedContextBase take part; other
            // attributes are skipped by OfType.
            var relatedContexts = (from relatedContextProperty in token.FacetView.DataSource.GetApiProperties(token).Select(property => property.Value.GroupItem)
                        .OfType<RelatedContextBase>()
                    select new
                    {
                        // The API name is resolved against the context's storage, so the same
                        // related context can answer to a different name in another storage.
                        ApiName = relatedContextProperty.GetApiName(token.Context.Storage),
                        RelatedContext = relatedContextProperty
                    }
                    into wrapper
                    where apiName == null ||
                          string.Equals(apiName, wrapper.ApiName, StringComparison.OrdinalIgnoreCase)
                    select wrapper)
                .DistinctBy(wrapper => wrapper.ApiName?.ToUpperInvariant())
                .OrderBy(wrapper => wrapper.ApiName)
                .Select(wrapper => new
                {
                    // GetRelatedContextItems materializes its list, so each context's items are
                    // loaded once and then shared by the emptiness check and the serializer.
                    Key = wrapper.ApiName,
                    Items = GetRelatedContextItems(parameters, wrapper.RelatedContext, proxy)
                });
            // Keys compare case-insensitively; the DistinctBy on the upper-cased name above
            // ensures no two keys differ only by case when the dictionary is built.
            return relatedContexts.Where(item => item.Items.IsNotEmpty()).ToDictionary(x => x.Key, relatedContext => relatedContext.Items, StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Describes a related-context property for API help: the target types, the
        /// add/occurrence/read-only rules, and the API names of the target facet and facet view.
        /// Returns null for any property that is not a related context.
        /// </summary>
        private static object GetRelatedHelp(ContextToken token, KeyValuePair<string, FacetViewProperty> p)
        {
            if (!(p.Value.GroupItem is RelatedContextBase relatedContext))
            {
                return null;
            }

            // A null or unknown facet leaves the facet type null, and then both
            // RelatedContextFacet and RelatedContextFacetView come out null.
            if (relatedContext.Facet == null || !token.Context.RuleSet.FacetTypes.TryGetValue(relatedContext.Facet, out var relatedContextFacetType))
            {
                relatedContextFacetType = null;
            }

            return new
            {
                Types = GetTypes(token, relatedContext.RelatedFilters.Select(f => f.Key)),
                relatedContext.CanAddNew,
                relatedContext.MaxOccurrence,
                relatedContext.ReadOnly,
                RelatedContextFacet = relatedContextFacetType != null ? relatedContextFacetType.GetApiName(token.Context.Storage) : null,
                RelatedContextFacetView = relatedContextFacetType != null && relatedContext.FacetView != null &&
                                          relatedContextFacetType.FacetViews.TryGetValue(relatedContext.FacetView, out var relatedFacetView)
                    ? relatedFacetView.GetApiName(token.Context.Storage)
                    : null,
            };
        }

        /// <summary>
        /// The items of one related context of the proxy; they carry their attributes only when
        /// the request expands related items, as the related items of the element resources do.
        /// </summary>
        private static IEnumerable<ProxyBaseJsonAdapter> GetRelatedContextItems(RestParameters parameters, RelatedContextBase relatedContext, ProxyBase proxy)
        {
            // Attributes are included whenever any ExpandRelated value is sent, even one that
            // names no relation; Select still limits what the adapter writes.
            var settings = new ProxyBaseJsonAdapter.Settings
            {
                CurrentResourceType = ProxyBaseJsonAdapter.Settings.ResourceType.Related,
                ExpandRelated = parameters.ExpandRelated,
                Select = parameters.Select,
                IncludeAttributes = parameters.ExpandRelated != null
            };

            // The list is built immediately, so the related proxies are loaded while the request's
            // token is in use, not when the result is serialized.
            return relatedContext.Get(parameters.Token, proxy)
                .Select(relatedProxy => new ProxyBaseJsonAdapter(parameters.Token, relatedProxy, settings))
                .ToList();
        }

        /// <summary>
        /// Unlike the other results here, this one uses ProxyBaseJsonSerializer.Settings for the
        /// operation errors.
        /// </summary>
        private static JsonNetResult GetResult(OperationDataResult<IEnumerable<OperationError>> opResult)
        {
            return new JsonNetResult { SerializerSettings = ProxyBaseJsonSerializer.Settings, Data = opResult };
        }

        /// <summary>
        /// Turns type names into API names, resolving each first as an element type (dictionary,
        /// then TryGetElementType) and otherwise as an entity type of the method. Names that match
        /// neither are dropped. The iterator is lazy and runs when the result is enumerated.
        /// </summary>
        private static IEnumerable<string> GetTypes(ContextToken token, IEnumerable<string> types)
        {
            foreach (var typeStr in types)
            {
                if (token.Context.RuleSet.ElementTypes.TryGetValue(typeStr, out var elemType) || token.Context.RuleSet.TryGetElementType(typeStr, out elemType))
                {
                    yield return elemType.GetApiName(token.Context.Storage);
                    // An element type match ends the lookup, so a name that is both an element and
                    // an entity type yields one API name, not two.
                    continue;
                }

                if (token.Context.Method.TryFindEntityType(typeStr, out var entityType))
                {
                    yield return entityType.GetApiName(token.Context.Storage);
                }
            }
        }

        /// <summary>
        /// For a permission set item, lists the origin keys of the users it is directly assigned to
        /// and of the user groups that assign it. The lookups are lazy and run during
        /// serialization.
        /// </summary>
        private static JsonNetResult HandlePermissionsRequest(IItem item)
        {
            var result = new
            {
                EntityOriginKey = item.OriginKey,
                UsersWithAssignedPermissionSetDirectly = PermissionHelper.FindUsersWithAssignedPermissionSet(item.Storage, item.OriginKey).Select(u => u.OriginKey),
                UserGroupsThatAssignedPermisionSetToUser = PermissionHelper.FindUserGroupsWithAssignedPermissionSet(item.Storage, item.OriginKey).Select(ug => ug.OriginKey)
            };

            return new JsonNetResult { Data = result };
        }

        /// <summary>
        /// The permission sets and user groups of a user; a PATCH replaces each list the model
        /// gives (a missing list stays as it is, unknown user groups are skipped).
        /// </summary>
        private static JsonNetResult HandlePermissionsRequest(IContext context, IUser user, bool isPatchRequest, UserPatchModel model)
        {
            // Without a PATCH or without a model the request only reads; the current state is
            // returned unchanged.
            if (isPatchRequest && model != null)
            {
                SetPermissionSets(user, model.PermissionSets);
                if (model.UserGroups != null)
                {
                    // The claimed groups are loaded once up front, so the removal and addition
                    // passes below compare against the same list.
                    var claimed = model.UserGroups.Select(context.Storage.LoadByOriginKey<IUserGroup>).ExcludeNullValues().ToList();
                    // The groups to remove are copied with ToList before any removal, so the
                    // user's group collection is not changed while it is being enumerated. For
                    // example, a user in A and B with a model giving B and C loses A here.
                    foreach (var group in user.GetUserGroups().Where(g => claimed.All(c => c.OriginKey != g.OriginKey)).ToList())
                    {
                        user.RemoveUserGroup(group);
                    }

                    // Only groups the user does not yet have are added; continuing the example, C
                    // is added and B is left alone, ending with B and C.
                    foreach (var group in claimed.Where(c => user.GetUserGroups().All(g => g.OriginKey != c.OriginKey)).ToList())
                    {
                        user.AddUserGroup(group);
                    }
                }
            }

            // Read after any change, so a PATCH response shows the stored result.
            return new JsonNetResult
            {
                Data = new
                {
                    EntityOriginKey = user.OriginKey,
                    PermissionSets = user.GetAssignedPermissionSets().ExcludeNullValues().Select(s => s.OriginKey),
                    UserGroups = user.GetUserGroups().Select(g => g.OriginKey)
                }
            };
        }

        /// <summary>
        /// The permission sets of a user group; a PATCH replaces them when the model gives a list.
        /// </summary>
        private static JsonNetResult HandlePermissionsRequest(IContext context, IUserGroup userGroup, bool isPatchRequest, UserGroupPatchModel model)
        {
            if (isPatchRequest && model != null)
            {
                // Only the permission sets can be changed for a user group; the model's other
                // content has no effect here.
                SetPermissionSets(userGroup, model.PermissionSets);
            }

            return new JsonNetResult
            {
                Data = new
                {
                    EntityOriginKey = userGroup.OriginKey,
                    PermissionSets = userGroup.GetAssignedPermissionSets().ExcludeNullValues().Select(s => s.OriginKey)
                }
            };
        }

        /// <summary>
        /// Assigns the permission sets (culture invariant, as they are searched); a null list leaves
        /// them unchanged.
        /// </summary>
        private static void SetPermissionSets(IEntity entity, string[] permissionSets)
        {
            if (permissionSets != null)
            {
                // The given origin keys are written to the permission sets attribute as the whole
                // new value, under the invariant culture.
                RelatedEntitiesContext.SetOriginKeys(entity, PermissionHelper.PERMISSIONSETS_ATTRIBUTE_TYPE, CultureInfo.InvariantCulture, permissionSets);
            }
        }

        /// <summary>
        /// Lists the facet's views with one display name, localized by GetLocalizedDisplayName's
        /// default culture, and a REST URL to each view's elements, sorted by API name.
        /// </summary>
        private static JsonNetResult ViewsV1(IContext context, FacetType facet)
        {
            var views = facet.FacetViewsByApiName.Select(x => new
                {
                    Name = x.Key,
                    DisplayName = x.Value.GetLocalizedDisplayName(context.Storage),
                    x.Value.DataSource.IsHierarchical,
                    RestUrl = $"{context.EvvitorWebApiBaseUrl}rest/facets/{facet.GetApiName(context.Storage)}/views/{x.Key}/elements"
                })
                .OrderBy(x => x.Name).ToList();

            return new JsonNetResult
            {
                Data = new
                {
                    Count = views.Count,
                    Items = views
                }
            };
        }

        private static JsonNetResult ViewsV4(IContext context, FacetType facet)
        {
            // Same as ViewsV1, except that DisplayName maps each data culture's LCID to the name
            // localized for it, so a client gets every language at once.
            var views = facet.FacetViewsByApiName.Select(x => new
            {
                Name = x.Key,
                DisplayName = context.DataCultures.ToDictionary(c => c.LCID, c => x.Value.GetLocalizedDisplayName(context.Storage, culture: c)),
                x.Value.DataSource.IsHierarchical,
                RestUrl = $"{context.EvvitorWebApiBaseUrl}rest/facets/{facet.GetApiName(context.Storage)}/views/{x.Key}/elements"
            })
            .OrderBy(x => x.Name).ToList();

            return new JsonNetResult
            {
                Data = new
                {
                    Count = views.Count,
                    Items = views
                }
            };
        }

        [AcceptVerbs(HttpVerbs.Get | HttpVerbs.Post)]
        [Compression]
        public JsonNetResult AllAttributes(RestParameters parameters)
        {
            // A null apiName makes Attribute return every attribute of the element.
            return Attribute(parameters, null);
        }

        [AcceptVerbs(HttpVerbs.Get | HttpVerbs.Post)]
        [Compression]
        public JsonNetResult AllElementTypesConfig(RestParameters parameters)
        {
            if (IsError(out var result))
            {
                return result;
            }

            var token = parameters.Token;
            // The token is narrowed twice, first to the ReportData view and then to ReportAllData,
            // each built on the token before it.
            token = ContextToken.CreateFacetViewContextToken(token, "ReportData");
            token = ContextToken.CreateFacetViewContextToken(token, "ReportAllData");

            var releaseBehaviour = token.Context.Behaviours.ReleaseBehaviour;
            var elementTypes = token.Facet.Type.ElementTypes.Values;
            var dataCultures = token.Context.DataCultures;
            // Keys of the search index attributes, in a set so GetElementTypeHelp can check
            // quickly whether an attribute is searchable.
            var searchableAttributes = token.Context.Configuration.Search.IndexAttributes.Select(x => x.Key).ToHashSet();
            // Element types for which GetElementTypeHelp returns null are left out of the list and
            // the count.
            IEnumerable<object> config = elementTypes.Select(et => GetElementTypeHelp(token, releaseBehaviour, et, dataCultures, true, true, searchableAttributes)).ExcludeNullValues();
            return new JsonNetResult { Data = new { Count = config.Count(), Items = config } };
        }

        [AcceptVerbs(HttpVerbs.Get | HttpVerbs.Post)]
        [Compression]
        public JsonNetResult AllRelated(RestParameters parameters)
        {
            // A null name makes Related return every related context.
            return Related(parameters, null);
        }

        [AcceptVerbs(HttpVerbs.Get | HttpVerbs.Post)]
        [Compression]
        public JsonNetResult Attribute(RestParameters parameters, string apiName)
        {
            if (IsError(out var result))
            {
                return result;
            }

            if (parameters == null)
            {
                throw new ArgumentNullException(nameof(parameters));
            }

            // The proxy is loaded through the data source of the requested facet view, using the
            // element id from the request.
            var proxy = parameters.Token.FacetView.DataSource.GetProxy(parameters.Token, parameters.Id);

            // Single out view hierarchy levels
            var inheritanceHierarchy = proxy.PrimaryEntityType.InheritanceHierarchy;
            // The token's filters are extended with the inheritance hierarchy of the proxy's
            // primary entity type, so attributes of each hierarchy level apply.
            var token = ContextToken.CreateContextTokenWithExtendedFilters(parameters.Token, inheritanceHierarchy);

            var attributes = GetAttributes(parameters, token, proxy, apiName);

            return new JsonNetResult
            {
                Data = new
                {
                    Count = attributes.Count,
                    Items = attributes
                }
            };
        }

        [AcceptVerbs(HttpVerbs.Get | HttpVerbs.Post)]
        [Compression]
        public JsonNetResult AutoTransitions(RestParameters parameters)
        {
            if (IsError(out var result))
            {
                return result;
            }

            if (parameters == null)
            {
                throw new ArgumentNullException(nameof(parameters));
            }

            // Returns the number of auto transitions run on the entity; no id, a blank id or an
            // unknown id gives 0.
            if (!string.IsNullOrWhiteSpace(parameters.Id))
            {
                var release = parameters.Token.Context.Behaviours.ReleaseBehaviour;
                if (!parameters.Token.Context.Storage.TryLoadByOriginKey<IEntity>(parameters.Id, out var entity))
                {
                    return new JsonNetResult { Data = 0 };
                }

                var actions = release.ExecuteAutoTransitions(entity);
                return new JsonNetResult { Data = actions.Count() };
            }

            return new JsonNetResult { Data = 0 };
        }

        [AcceptVerbs(HttpVerbs.Get | HttpVerbs.Post)]
        [Compression]
        public JsonNetResult Children(RestParameters parameters)
        {
            if (IsError(out var result))
            {
                return result;
            }

            if (parameters == null)
            {
                throw new ArgumentNullException(nameof(parameters));
            }

            // Every major below 2, including 0 and negatives, gets the V1 shape.
            return parameters.ApiVersion.Major < 2
                ? ChildrenV1(parameters)
                : ChildrenV2(parameters);
        }

        [AcceptVerbs(HttpVerbs.Get | HttpVerbs.Post)]
        [Compression]
        public JsonNetResult Content(RestParameters parameters)
        {
            if (IsError(out var result))
            {
                return result;
            }

            if (parameters == null)
            {
                throw new ArgumentNullException(nameof(parameters));
            }

            switch (parameters.ApiVersion.Major)
            {
                case 1:
                    return ContentV1(parameters);
                case 2:
                    return ContentV2(parameters);
                default:
                    // Zero or negative majors fall through to ContentV1 below; majors of 3 and
                    // above go to Content3Controller.
                    if (parameters.ApiVersion.Major >= 3)
                    {
                        var controller = new Content3Controller();
                        // Only GET and POST reach Content3Controller; any other method throws.
                        switch (Request.HttpMethod)
                        {
                            case "GET":
                                return controller.Get(parameters);
                            case "POST":
                                return controller.Post(parameters);
                            default:
                                throw new InvalidOperationException("HTTP method '" + Request.HttpMethod + "' is not supported.");
                        }
                    }
                    return ContentV1(parameters);
            }
        }

        [CheckCurrentContext]
        [AcceptVerbs(HttpVerbs.Get | HttpVerbs.Post)]
        [Compression]
        public JsonNetResult CreateVersion(IContext validatedContext, string selectedOriginKey)
        {
            if (IsError(out var result))
            {
                return result;
            }

            if (validatedContext == null)
            {
                throw new ArgumentNullException(nameof(validatedContext));
            }

            // Validation failures come back as an OperationResult error in the JSON body, not as
            // an HTTP error status.
            if (string.IsNullOrWhiteSpace(selectedOriginKey))
            {
                return new JsonNetResult
                {
                    Data = new OperationResult(OperationResultType.Error, "Id is missing!")
                };
            }

            var entity = validatedContext.Storage.LoadByOriginKey<IEntity>(selectedOriginKey);
            if (entity == null)
            {
                return new JsonNetResult { Data = new OperationResult(OperationResultType.Error, "The entity for the given id was not found!") };
            }

            // The release behaviour decides whether a version may be created, and its reason is
            // appended to the message.
            if (!validatedContext.Behaviours.ReleaseBehaviour.CanCreateNewVersion(entity, out var why))
            {
                return new JsonNetResult { Data = new OperationResult(OperationResultType.Error, "Cannot create a new version! " + why) };
            }

            var proxy = ProxyBase.Get(validatedContext, entity);
            var facet = validatedContext.Facets.GetValue(proxy.FacetType?.Name);
            if (facet == null)
            {
                return new JsonNetResult { Data = new OperationResult(OperationResultType.Error, "The facet for the entity with the given id was not found!") };
            }

            // Built with the Editor role on the Detail view; the cancellation token follows client
            // disconnects and falls back to None when there is no Response.
            var token = ContextToken.CreateContextToken(facet, validatedContext, Role.Editor,
                view: facet.Type.FacetViews.GetValue("Detail"),
                cancellationToken: Response?.ClientDisconnectedToken ?? CancellationToken.None);

            // Filters are extended from the proxy and the context's own filters before the new
            // version is created.
            var extendedToken = ContextToken.CreateContextTokenWithExtendedFilters(token, proxy, validatedContext.GetFilters());
            // YieldThis wraps the single new version so the response keeps the Count/Items shape
            // of the list endpoints, with Count 1.
            var newVersion = validatedContext.Behaviours.ReleaseBehaviour.CreateNewVersion(extendedToken, proxy).YieldThis();

            // The new version is returned in full, with attributes, related items, children and
            // content but without its root path.
            return new JsonNetResult
            {
                Data = new
                {
                    Count = newVersion.Count(),
                    Items = newVersion.Select(versionProxy => new ProxyBaseJsonAdapter(extendedToken, versionProxy, new ProxyBaseJsonAdapter.Settings
                    {
                        IncludeAttributes = true,
                        IncludeRelated = true,
                        IncludeChildren = true,
                        IncludeContent = true,
                        IncludeRootPath = false
                    }))
                }
            };
        }
    }
}
