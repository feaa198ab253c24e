/*
 * Supplies AI-generated feedback proposals for an element as proxies. A lookup first searches
 * storage for proposal-type items whose element-proposals attribute equals the element's origin
 * key, and returns those if any exist. Otherwise it describes the element to the OpenAI service:
 * its name, plain-text description, type, editable relations, and each content child with the
 * child's own relations. Each returned proposal that has a title becomes a transient item inside
 * one committed transaction. Created items carry that same origin key in the attribute the lookup
 * filters on.
 */
using Evvitor.Base.Framework.BusinessObjects;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Services;
using Evvitor.Base.Framework.FrameworkServices.Storage.ApplicationLayer;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Services.OpenAiService;
using Evvitor.Base.Framework.Services.OpenAiService.Models;
using Evvitor.Consts;
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Globalization;
using System.Linq;
using System.Runtime.Caching;
using Relation = Evvitor.Base.Framework.Services.OpenAiService.Models.Relation;

namespace Evvitor.Base.Framework.FrameworkServices.BusinessObjects
{
    public class AiFeedbackProposalDataSource : ElementsDataSource
    {
        /// <summary>
        /// Used as the type filter in the storage lookup, as the type set on created items, and to
        /// find the item kind in the method.
        /// </summary>
        private const string AI_FEEDBACK_PROPOSAL_TYPE = "OTX_AI_FEEDBACK_PROPOSAL";

        private readonly IOpenAiService _openAiService;

        public AiFeedbackProposalDataSource(SettingsBase settings) : base(settings)
        {
            // Resolved once when the data source is constructed; the static helpers receive it as
            // a parameter instead of reading the field.
            this._openAiService = ServiceLocator.Current.GetService<IOpenAiService>();
        }

        /// <summary>
        /// Root proxies go through the same path as any other proxy, with the role-based
        /// last-version strategy.
        /// </summary>
        public override IEnumerable<ProxyBase> GetRootProxies(ContextToken token, ProxyBase proxy, Paging paging, IEnumerable<OrderByAttribute> sorting, ViewFilter filter)
        {
            return GetProxies(token, proxy, paging, sorting, filter, Evvitor.Base.Framework.Storage.LastVersionStrategy.DetectFromRole);
        }

        protected override IEnumerable<ProxyBase> GetProxiesInternal(ContextToken token, ProxyBase proxy, Paging paging, IEnumerable<OrderByAttribute> sorting, ViewFilter filter, Evvitor.Base.Framework.Storage.LastVersionStrategy lastVersionStrategy = Evvitor.Base.Framework.Storage.LastVersionStrategy.DetectFromRole)
        {
            // A missing proxy or token returns an empty sequence before any storage query or
            // service call.
            if (proxy == null || token == null)
            {
                return Enumerable.Empty<ProxyBase>();
            }

            // When the caller passes no sorting, the facet view's default order is used; results
            // are limited to items of the proposal type linked to this proxy's origin key.
            var entities = token.Context.Storage
                .FindEntities(
                    orderByTypes: sorting.IsNotEmpty() ? sorting : FacetView.OrderBy,
                    limit: -1,
                    entityTypeFilter: typeof(IItem).YieldThis(),
                    typeStringFilter: AI_FEEDBACK_PROPOSAL_TYPE.YieldThis(),
                    attributeFilter: new ViewAttributeFilter("application/x-attribute.ai-element-proposals", proxy.OriginKey, ViewAttributeFilter.ViewAttributeFilterOperator.Equals),
                    culture: null,
                    paging: paging,
                    itemKindFilter: null,
                    contextToken: token);

            // The service is called only when the lookup finds no matching item; stored matches
            // are wrapped as proxies and materialized into a list.
            return entities.Any() ? entities.Select(e => ProxyBase.Get(token.Context, e)).ToList() : GetProposals(token, proxy, _openAiService);
        }

        /// <summary>
        /// Builds one transient proposal item per titled proposal and returns their proxies in
        /// response order.
        /// </summary>
        private static List<ProxyBase> CreateProposalsWithAllAttributes(ContextToken token, IEntity baseEntity, ElementProposalsResponse response)
        {
            // Author and responsible person are single keys that may be null; nulls are dropped
            // when the participants are set, and the remaining keys are kept as gathered.
            var participantsOriginKeys = new List<string>() { 
                baseEntity.GetOriginKey(SystemRelationId.ATX_AUTHOR),
                baseEntity.GetOriginKey(SystemRelationId.AT_PERS_RESP)
            };
            participantsOriginKeys.AddRange(baseEntity.GetOriginKeys(SystemRelationId.ATX_QUALITY_MANAGER));
            participantsOriginKeys.AddRange(baseEntity.GetOriginKeys(SystemRelationId.ATX_APPROVERS));
            participantsOriginKeys.AddRange(baseEntity.GetOriginKeys(SystemRelationId.ATX_SECONDARY_AUTHORS));

            var result = new List<ProxyBase>();
            // All items are created within one storage transaction, which is committed only after
            // every proposal has been processed.
            using (var transaction = new TransactionScope(token.Context.Storage))
            {
                var method = token.Context.Storage.GetFromApplicationLayerStorage<Method.IMethod>(als => als.Context.Method);
                // Falls back to ItemKind.OBJ when no method is available or it defines no item
                // type for the proposal type.
                var itemKind = method?.GetItemType(AI_FEEDBACK_PROPOSAL_TYPE)?.DefaultKind ?? ItemKind.OBJ;

                // Proposals with a null or empty title are skipped; for example, three proposals
                // with one untitled yield two proxies.
                foreach (var proposal in response.Proposals.Where(p => !string.IsNullOrEmpty(p.Title)))
                {
                    var item = token.Context.Storage.CreateTransientItem(itemKind).EnsureOriginKey();
                    item.Type = AI_FEEDBACK_PROPOSAL_TYPE;
                    item.SetAttributeValue(SystemAttributeTypeId.ATX_AI_PROPOSAL_NAME, proposal.Title);
                    item.SetAttributeValue(SystemAttributeTypeId.ATX_FEEDBACK_NAME, proposal.Title);
                    item.SetAttributeValue(SystemAttributeTypeId.ATX_AI_PROPOSAL_DESCRIPTION, proposal.Description);
                    item.SetAttributeValue(SystemAttributeTypeId.ATX_AI_PROPOSAL_CHANGE_TYPE, proposal.ChangeType);
                    item.SetAttributeValue(SystemAttributeTypeId.ATX_FEEDBACK_ACTION_TYPE, "AVTX_FEEDBACK_TYPE_IDEA_HINT");
                    // The action description joins the description and change type with a single
                    // space, so "Add review" and "Insert" give "Add review Insert".
                    item.SetAttributeValue(SystemAttributeTypeId.ATX_FEEDBACK_ACTION_DESC, proposal.Description + " " + proposal.ChangeType);
                    // Stores the base element's origin key in the same attribute and format that
                    // GetProxiesInternal matches on.
                    item.SetAttributeValue("application/x-attribute.ai-element-proposals", CultureInfo.InvariantCulture, baseEntity.OriginKey, null);
                    item.SetAttributeValue(SystemAttributeTypeId.ATX_ASSOCIATE_TO_ELEMENT, true);
                    item.SetAttributeValue(SystemAttributeTypeId.ATX_FEEDBACK_URGENCY, "AVTX_FEEDBACK_URGENCY_MEDIUM");
                    // The current user becomes the assignee, and the element's author, responsible
                    // person, quality managers, approvers and secondary authors become
                    // participants.
                    item.SetOriginKeys(SystemRelationId.ATX_ASSIGNED_TO, token.User.OriginKey.YieldThis());
                    item.SetOriginKeys(SystemRelationId.ATX_PARTICIPANTS, participantsOriginKeys.ExcludeNullValues());
                    result.Add(ProxyBase.Get(token.Context, item));
                }
                transaction.Commit();
            }
            return result;
        }

        /// <summary>
        /// Returns false and leaves allFiltersToken null when the proxy has no name, no facet type,
        /// no view named viewName, or no matching facet in the context. On success it builds a
        /// token for that view, extended with the proxy's filters. The name is set even when the
        /// method fails.
        /// </summary>
        private static bool CreateTokens(ContextToken token, string viewName, ProxyBase baseProxy, out ContextToken allFiltersToken, out string name)
        {
            allFiltersToken = null;
            name = baseProxy.Name;
            if (string.IsNullOrEmpty(name))
            {
                return false;
            }
            var facetType = baseProxy.FacetType;
            if (facetType == null)
            {
                return false;
            }
            if (!facetType.FacetViews.TryGetValue(viewName, out var facetView))
            {
                return false;
            }
            if (!token.Context.Facets.TryGetValue(facetType.Name, out var facet))
            {
                return false;
            }
            var extendedToken = ContextToken.CreateContextToken(facet, token.Context, token.Role, token.User, facetView, token.CancellationToken);
            allFiltersToken = ContextToken.CreateContextTokenWithExtendedFilters(extendedToken, baseProxy);
            return true;
        }

        private static IEnumerable<ProxyBase> GetProposals(ContextToken token, ProxyBase baseProxy, IOpenAiService service)
        {
            var baseEntity = baseProxy.PrimaryEntity;
            // Failure for the element itself ends the request with no proposals, whereas a child
            // that fails is only skipped.
            if (!CreateTokens(token, "Detail", baseProxy, out var allFiltersToken, out var baseProxyName))
            {
                return Enumerable.Empty<ProxyBase>();
            }
            var relations = GetRelations(baseProxy, allFiltersToken);
            // The element description uses CurrentCulture, while child descriptions and relation
            // names use CurrentUICulture.
            var baseProxySummary = baseEntity.GetAttributeValue<string>(SystemAttributeTypeId.AT_DESC, CultureInfo.CurrentCulture)
                .HtmlToPlainText();

            var dataSource = allFiltersToken.FacetView.DataSource;
            // Children are the content proxies the element's detail view data source returns for
            // it.
            var proxies = dataSource.GetContentProxies(allFiltersToken, baseProxy).ToList();
            var allChildren = new List<ElementBase>();
            foreach (var proxy in proxies)
            {
                if (!CreateTokens(token, "Detail", proxy, out var childFiltersToken, out var proxyName))
                {
                    continue;
                }
                var childRelations = GetRelations(proxy, childFiltersToken);
                var children = new ElementBase
                {
                    Name = proxyName,
                    Description = proxy.PrimaryEntity.GetAttributeValue<string>(SystemAttributeTypeId.AT_DESC, CultureInfo.CurrentUICulture)
                                          .HtmlToPlainText(),
                    Type = proxy.PrimaryEntityType.GetLocalizedDisplayName(token.Context.Storage, CultureInfo.CurrentCulture),
                    Relations = childRelations
                };
                allChildren.Add(children);
            }
            // ContentMainType is "Task" when the element is an MTX_SUB_PROCESS and "SubProcess"
            // for every other type.
            var element = new Element
            {
                Name = baseProxyName,
                Description = baseProxySummary,
                Type = baseProxy.PrimaryEntityType.GetLocalizedDisplayName(token.Context.Storage, CultureInfo.CurrentCulture),
                Content = allChildren,
                Relations = relations,
                ContentMainType = baseProxy.PrimaryEntity.Type == SystemTypeId.MTX_SUB_PROCESS ? "Task" : "SubProcess"
            };

            // allFiltersToken is the element's own token; its context supplies the key, company
            // and service context. A key that is not a GUID leaves Guid.Empty.
            Guid.TryParse(allFiltersToken.Context.Key, out var microtaskGuid);
            var request = new ElementProposalsRequest(element, allFiltersToken.Context.CompanyId, microtaskGuid);
            var response = service.ElementProposals(allFiltersToken.Context, request);
            // A null response creates nothing and yields an empty result, so a later lookup
            // reaches the service again.
            if (response == null)
            {
                return Enumerable.Empty<ProxyBase>();
            }
            return CreateProposalsWithAllAttributes(token, baseEntity, response);
        }

        /// <summary>
        /// Collects, for one proxy, the names of entities on each editable related-context property
        /// of its facet view.
        /// </summary>
        private static List<Relation> GetRelations(ProxyBase baseProxy, ContextToken allFiltersToken)
        {
            var apiProperties = allFiltersToken.FacetView.DataSource.GetApiProperties(allFiltersToken);
            var properties = apiProperties.Select(x => x.Value.GroupItem as RelatedContextBase).ExcludeNullValues();
            var relationsInUi = properties.Where(x => x.ReadOnly == false);
            var relations = new List<Relation>();
            foreach (var relation in relationsInUi)
            {
                // A relation with no related entities is left out entirely rather than sent with
                // an empty name list.
                var entities = relation.Get(allFiltersToken, baseProxy).Select(x => x.PrimaryEntity);
                if (entities.IsEmpty())
                {
                    continue;
                }
                // names is a deferred LINQ projection, evaluated only when RelationNames is
                // enumerated.
                var names = entities.Select(x => x.GetAttributeValue<string>(SystemAttributeTypeId.AT_NAME, CultureInfo.CurrentUICulture));
                var result = new Relation
                {
                    RelationNames = names,
                    Type = relation.GetLocalizedDisplayName(allFiltersToken.Context.Storage)
                };
                relations.Add(result);
            }
            return relations;
        }
    }
}
