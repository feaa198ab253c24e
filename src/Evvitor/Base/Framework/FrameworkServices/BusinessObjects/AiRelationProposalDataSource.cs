/*
 * Supplies AI-generated relation proposals for an element and stores them as proposal items. When
 * proxies are requested, it first looks for stored proposal items linked to the element's origin
 * key, and it calls the OpenAI service only when none are found. The request is built from the
 * element's name, its description as plain text and the writable relation groups of its "Detail"
 * facet view. Each returned proposal that does not duplicate an already related element is created
 * as a transient item, filled with attributes and stored, all inside one transaction.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using Evvitor.Base.Framework;
using Evvitor.Base.Framework.BusinessObjects;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Localization;
using Evvitor.Base.Framework.FrameworkServices.Services;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Method;
using Evvitor.Base.Framework.Services.OpenAiService;
using Evvitor.Base.Framework.Services.OpenAiService.Models;
using Evvitor.Base.Framework.Storage;
using RelationMapping = Evvitor.Base.Framework.Services.OpenAiService.Models.RelationMapping;

namespace Evvitor.Base.Framework.FrameworkServices.BusinessObjects
{
    /// <summary>
    /// A data source which returns <see cref="RelationProposal" />s for the given <see cref="ProxyBase" /> entity.
    /// </summary>
    public class AiRelationProposalDataSource : ElementsDataSource
    {
        /// <summary>
        /// Item type given to every created proposal and also used as the type filter when looking
        /// them up, so stored items of any other type are never returned here.
        /// </summary>
        private const string AI_RELATION_PROPOSAL_TYPE = "OTX_AI_RELATION_PROPOSAL";

        /// <summary>
        /// Resolved once through the service locator and used only when no stored proposals exist
        /// for the element.
        /// </summary>
        private readonly IOpenAiService _openAiService;
        public AiRelationProposalDataSource(SettingsBase settings)
            : base(settings)
        {
            _openAiService = ServiceLocator.Current.GetService<IOpenAiService>();
        }

        /// <summary>
        /// Turns the service response into stored proposal items and returns their proxies. Each
        /// proposal is matched to its relation group and mapping by its Type, and to its
        /// element-type group by membership in that group's list. First throws when no match
        /// exists. Nothing is committed unless the whole loop completes.
        /// </summary>
        private static List<ProxyBase> CreateProposalsWithAllAttributes(
            ContextToken token,
            IEntity baseEntity,
            ContextToken baseToken,
            IEnumerable<RelatedContextBase> groupItems,
            List<RelationMapping> relationMappings,
            List<(string TypeName, List<string> ElementApiNameList)> grouped,
            RelationProposalsResponse response)
        {
            var proposals = new List<ProxyBase>();
            using (var txn = new TransactionScope(token.Context.Storage))
            {
                // Proposals with a null or empty Name are skipped, since the name is used for
                // every comparison below.
                foreach (var proposal in response.Proposals.Where(p => !string.IsNullOrEmpty(p.Name)))
                {
                    var currentProxy = ProxyBase.Get(baseToken.Context, baseEntity);
                    // groupItems is a deferred query, so it is evaluated again on each iteration.
                    // First throws if the service returned a type that no group exposes.
                    var relatedContext = groupItems.First(
                        x => x.GetApiName(baseToken.Context.Storage) == proposal.Type);

                    var existingElements = relatedContext.Get(baseToken, currentProxy)
                        .Select(x => x.PrimaryEntity);
                    // An existing related element suppresses the proposal if its AT_NAME matches
                    // the proposal name ignoring case, or equals one of the alternative names
                    // exactly. For example, an existing "Billing" drops the proposal "billing",
                    // but it drops the alternative name "billing" only if that is written
                    // "Billing".
                    if (!existingElements.Any(i => proposal.Name.Equals(
                                                          i.GetAttributeValue<string>(
                                                              "AT_NAME",
                                                              CultureInfo.CurrentCulture),
                                                          StringComparison.OrdinalIgnoreCase)
                                                              || (proposal.AlternativeNames != null
                                                                  && proposal.AlternativeNames
                                                                      .Contains(i.GetAttributeValue<string>(
                                                                          "AT_NAME",
                                                                          CultureInfo.CurrentCulture)))))
                    {
                        // The method and item type may be missing, in which case the item kind
                        // falls back to OBJ.
                        var method = token.Context.Storage.GetFromApplicationLayerStorage(
                            als => als.Context.Method);
                        var itemType = method?.GetItemType(AI_RELATION_PROPOSAL_TYPE);
                        var itemKind = itemType?.DefaultKind ?? ItemKind.OBJ;

                        var entity = token
                            .Context
                            .Storage
                            .CreateTransientItem(itemKind)
                            .EnsureOriginKey();

                        entity.Type = AI_RELATION_PROPOSAL_TYPE;
                        entity.SetAttributeValue(
                            "ATX_AI_PROPOSAL_NAME",
                            proposal.Name);
                        entity.SetAttributeValue(
                            "ATX_AI_PROPOSAL_DESCRIPTION",
                            proposal.Description);
                        // Alternative names are stored as one comma-separated string, and a null
                        // list yields an empty string.
                        entity.SetAttributeValue(
                            "ATX_AI_ALTERNATIVE_NAMES",
                            string.Join(", ", proposal.AlternativeNames ?? new List<string>()));
                        // Stores the localized group name from the matching mapping, while the
                        // next attribute keeps the raw API type so the relation can be resolved
                        // later.
                        entity.SetAttributeValue(
                            "ATX_AI_PROPOSAL_RELATION_TYPE",
                            CultureInfo.InvariantCulture,
                            relationMappings.First(x => x.Type == proposal.Type).DisplayName);
                        entity.SetAttributeValue(
                            "application/x-attribute.ai-proposal-relation-type",
                            CultureInfo.InvariantCulture,
                            proposal.Type);
                        // Element type name of the group containing this API type. It is null when
                        // no ordered element type matched that group.
                        entity.SetAttributeValue(
                            "ATX_AI_PROPOSAL_RELATED_ELEMENT_TYPE",
                            CultureInfo.InvariantCulture,
                            grouped.First(x => x.ElementApiNameList.Contains(proposal.Type)).TypeName);
                        // Links the proposal to the base element; GetProxiesInternal filters on
                        // this attribute to find stored proposals.
                        entity.SetAttributeValue(
                            "application/x-attribute.ai-proposal-relations",
                            CultureInfo.InvariantCulture,
                            baseEntity.OriginKey);

                        // A candidate whose name equals the proposal name, ignoring case, is
                        // recorded by origin key and flagged to be reused instead of created.
                        var candidates = relatedContext.GetCandidates(baseToken, currentProxy, proposal.Name, 0);
                        if (candidates.IsNotEmpty() && candidates.Any(x => proposal.Name.Equals(
                                                                               x.Name,
                                                                               StringComparison.OrdinalIgnoreCase)))
                        {
                            entity.SetAttributeValue(
                                "application/x-attribute.ai-proposal-candidate",
                                CultureInfo.InvariantCulture,
                                candidates.First(x => proposal.Name.Equals(
                                                          x.Name,
                                                          StringComparison.OrdinalIgnoreCase))
                                    .OriginKey);
                            entity.SetAttributeValue(
                                "ATX_AI_PROPOSAL_USE_EXISTING",
                                CultureInfo.InvariantCulture,
                                true);
                        }
                        else if (proposal.AlternativeNames != null)
                        {
                            // Otherwise the alternative names are tried in order, and the first
                            // one with a case-insensitive exact candidate match wins. For ["CRM",
                            // "Sales CRM"], a match on "CRM" means "Sales CRM" is never queried.
                            foreach (var altName in proposal.AlternativeNames)
                            {
                                candidates = relatedContext.GetCandidates(baseToken, currentProxy, altName, 0);
                                if (candidates.IsNotEmpty() && candidates.Any(x => altName.Equals(
                                                                                       x.Name,
                                                                                       StringComparison
                                                                                           .OrdinalIgnoreCase)))
                                {
                                    entity.SetAttributeValue(
                                        "application/x-attribute.ai-proposal-candidate",
                                        CultureInfo.InvariantCulture,
                                        candidates.First(x => altName.Equals(
                                                                  x.Name,
                                                                  StringComparison.OrdinalIgnoreCase))
                                            .OriginKey);
                                    entity.SetAttributeValue(
                                        "ATX_AI_PROPOSAL_USE_EXISTING",
                                        CultureInfo.InvariantCulture,
                                        true);
                                    break;
                                }
                            }
                        }

                        // Only non-duplicate proposals are stored, so the returned list and the
                        // stored items stay in step.
                        token.Context.Storage.StoreWithDependencies(entity);
                        proposals.Add(ProxyBase.Get(token.Context, entity));
                    }
                }

                // Single commit after the loop. An exception in any iteration leaves the scope
                // before this point.
                txn.Commit();
            }

            return proposals;
        }

        /// <summary>
        /// Collects the element's data and the relation groups it can still add to, asks the
        /// service for proposals and hands them on for storing. It returns an empty sequence when
        /// no facet or "Detail" view exists, or when the service returns null.
        /// </summary>
        private static IEnumerable<ProxyBase> GetProposals(
            ContextToken token,
            ProxyBase proxy,
            IOpenAiService service)
        {
            var entity = proxy.PrimaryEntity;
            var name = entity.GetAttributeValue<string>(
                "AT_NAME",
                CultureInfo.CurrentCulture);
            var content = entity.GetAttributeValue<string>(
                "AT_DESC",
                CultureInfo.CurrentCulture);
            // Without a facet there is no view to read relation groups from, so no request is
            // made.
            var facetOfBaseElement = token
                .Context
                .Rules
                .DetermineFacet(entity);
            if (facetOfBaseElement == null)
            {
                return Enumerable.Empty<ProxyBase>();
            }

            if (!facetOfBaseElement.Type.FacetViews.TryGetValue(
                    "Detail",
                    out var facetViewOfBaseElement))
            {
                return Enumerable.Empty<ProxyBase>();
            }

            var entityType = token
                .Context
                .Method
                .FindEntityType(entity);
            // The token is rebuilt around the facet and its "Detail" view, so the groups come from
            // that view's data source rather than from the caller's view.
            var contextToken = ContextToken.CreateContextToken(
                facetOfBaseElement,
                token.Context,
                token.Role,
                token.User,
                facetViewOfBaseElement,
                token.CancellationToken);
            // Widens the token's filters with the entity type's inheritance hierarchy before the
            // API properties are read.
            var contextTokenWithFilters = ContextToken.CreateContextTokenWithExtendedFilters(
                contextToken,
                entityType.InheritanceHierarchy);
            // Keeps only related-context groups that are writable and allow new items. The result
            // stays a deferred query.
            var groupItems = contextToken
                .FacetView
                .DataSource
                .GetApiProperties(contextTokenWithFilters)
                .Select(x => x.Value.GroupItem as RelatedContextBase)
                .ExcludeNullValues()
                .Where(x => !x.ReadOnly && x.CanAddNew);

            var relationMappings = new List<RelationMapping>();
            var type = new List<(string, string)>();

            foreach (var groupItem in groupItems)
            {
                // Groups that refuse a new relation for this element are left out of the request
                // and of the grouping.
                if (!groupItem.CanAdd(contextToken, proxy))
                {
                    continue;
                }

                // Localized name of the group; null when its text key is not localizable.
                var displayName = groupItem
                                      .TextKey
                                      .AsLocalizable()
                                      ?.GetLocalizedDisplayName(token.Context.Storage, CultureInfo.CurrentCulture)
                                  ?? null;

                // Finds the first ordered element type with a mapping keyed like the group's first
                // related filter, and takes its localized name or null. First() throws when the
                // group has no related filters.
                var relatedElement = token
                                         .Context
                                         .RuleSet
                                         .OrderedElementTypes
                                         .FirstOrDefault(
                                             x => x.Mappings.Any(
                                                 y => y.Key == groupItem.OrderedRelatedFilters.First()?.Key))
                                         ?.TextKey
                                         .AsLocalizable()
                                         ?.GetLocalizedDisplayName(token.Context.Storage, CultureInfo.CurrentCulture)
                                     ?? null;

                var typeName = groupItem.GetApiName(token.Context.Storage);
                // Groups without an API name are left out of both the mappings and the grouping.
                if (typeName != null)
                {
                    var relationMapping = new RelationMapping
                    {
                        DisplayName = displayName,
                        Type = typeName,
                    };
                    relationMappings.Add(relationMapping);
                    type.Add((relatedElement, typeName));
                }
            }

            // Groups API names by related element type name. For example, (Person, a), (Person,
            // b), (Team, c) becomes (Person, [a, b]) and (Team, [c]).
            var grouped = type
                .GroupBy(item => item.Item1)
                .Select(
                    elementTypeName => (elementTypeName.Key,
                        elementTypeName
                            .Select(item => item.Item2)
                            .ToList()))
                .ToList();

            // The "default" context maps to Guid.Empty. Any other key must parse as a GUID, or
            // Guid.Parse throws.
            var context = contextToken.Context.Key == "default"
                ? Guid.Empty
                : Guid.Parse(contextToken.Context.Key);

            // Prefers the element type's display name, falls back to the primary entity type, and
            // ends with an empty string.
            string elementTypeDisplayName = ((ILocalizedDisplayName)proxy.ElementType ?? proxy.PrimaryEntityType)
                ?.GetLocalizedDisplayName(token.Context.Storage, CultureInfo.CurrentCulture)
                ?? string.Empty;

            // The description is converted from HTML to plain text before it is sent.
            var request = new RelationProposalsRequest(
                elementTypeDisplayName,
                name,
                HtmlUtility.HtmlToPlainText(content),
                relationMappings,
                contextToken.Context.CompanyId,
                context);

            var proposals = service.RelationProposals(contextToken.Context, request);
            if (proposals == null)
            {
                return Enumerable.Empty<ProxyBase>();
            }

            return CreateProposalsWithAllAttributes(token, entity, contextToken,
                groupItems, relationMappings, grouped, proposals);
        }

        /// <summary>
        /// Root proxies are served the same way as child proxies through the inherited GetProxies.
        /// </summary>
        public override IEnumerable<ProxyBase> GetRootProxies(
            ContextToken token,
            ProxyBase proxy,
            Paging paging,
            IEnumerable<OrderByAttribute> sorting,
            ViewFilter filter)
        {
            return GetProxies(token, proxy, paging, sorting, filter);
        }

        protected override IEnumerable<ProxyBase> GetProxiesInternal(
            ContextToken token,
            ProxyBase proxy,
            Paging paging,
            IEnumerable<OrderByAttribute> sorting,
            ViewFilter filter,
            LastVersionStrategy lastVersionStrategy = LastVersionStrategy.DetectFromRole)
        {
            // No element means no proposals.
            if (proxy == null)
            {
                return Enumerable.Empty<ProxyBase>();
            }

            // For an element container, the version entity for this role and user replaces the
            // proxy. Its origin key is then used both for the lookup and for linking new
            // proposals.
            if (token.Context.Behaviours.ReleaseBehaviour.IsElementContainer(proxy.PrimaryEntity))
            {
                var versionEntity = token.Context.Behaviours.ReleaseBehaviour.GetVersionEntity(
                    proxy.PrimaryEntity,
                    token.Role,
                    token.User);
                proxy = ProxyBase.Get(token.Context, versionEntity, proxy.DefiningShape);
            }

            // Loads stored proposal items of this type whose relation attribute equals the
            // element's origin key. It uses the caller's sorting, or the facet view order when
            // none is given.
            var entities = token.Context.Storage.FindEntities(
                sorting.IsNotEmpty()
                    ? sorting
                    : FacetView.OrderBy,
                -1,
                typeof(IItem).YieldThis(),
                AI_RELATION_PROPOSAL_TYPE.YieldThis(),
                new ViewAttributeFilter(
                    "application/x-attribute.ai-proposal-relations",
                    proxy.OriginKey,
                    ViewAttributeFilter.ViewAttributeFilterOperator.Equals),
                null,
                paging,
                null,
                token,
                LastVersionStrategy.DetectFromRole,
                PermissionType.OpenElement);

            // Stored proposals are returned as they are, without asking the service. If a previous
            // response produced only duplicates, nothing was stored and the service is asked
            // again.
            if (entities.Any())
            {
                return entities.Select(e => ProxyBase.Get(token.Context, e))
                    .ToList();
            }

            return GetProposals(token, proxy, _openAiService);
        }

        /// <summary>
        /// Returns null for an invalid token or a blank id. The item is loaded by origin key
        /// through the data source's own context, but the proxy is built in the token's context.
        /// </summary>
        protected override ProxyBase GetProxyInternal(ContextToken token, string id)
        {
            if (!TryValidateToken(token)) return null;
            if (string.IsNullOrWhiteSpace(id)) return null;
            var entity = Context.Storage.LoadByOriginKey<IEntity>(id);
            return entity == null ? null : ProxyBase.Get(token.Context, entity);
        }
    }
}
