/*
 * Turns AI relation proposals that the user picked in a dialog into real relations of the selected
 * element, then deletes the stored proposals found for that element. The private CanExecute
 * decides whether the action is available and hands back, through out parameters, the proxy, the
 * tokens and the related contexts that can be written and take new entries. Execute reruns that
 * check, maps the dialog selections to proxies and passes everything to the static worker. For
 * each proposal the worker tries, in order, the stored candidate key, an exact name match, the
 * alternative names, and finally creating a new related object.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Evvitor.Base.Framework;
using Evvitor.Base.Framework.BusinessObjects;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Method;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.BusinessObjects;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.FrameworkServices.Services;
using Evvitor.Base.Framework.FrameworkServices.Storage;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.Services.OpenAiService;
using System.Diagnostics.CodeAnalysis;

namespace Evvitor.Base.Framework.FrameworkServices
{
   public class RelationProposalsAction : IViewContentAction
   {
      /// <summary>
      /// Used only as a presence check: when the service locator yields null, CanExecute always
      /// returns false.
      /// </summary>
      readonly IOpenAiService _openAiService;

      public RelationProposalsAction()
      {
         _openAiService = ServiceLocator.Current.GetService<IOpenAiService>();
      }

      /// <summary>
      /// Every addition and the final deletion share one transaction scope, and Commit is only
      /// reached after all proposals are handled.
      /// </summary>
      static void AddRelationProposalsAsRelatedToBaseProxy(FacetViewSelection selection, ProxyBase baseProxy, ContextToken tokenProposals, List<RelatedContextBase> relatedContexts, ContextToken baseToken, List<ProxyBase> selectedProposals)
      {
         using var transaction = new Evvitor.Base.Framework.TransactionScope(selection.Token.Context.Storage);

         // Load all persisted Proposal Entities
         IEnumerable<IEntity> persistedProposals = selection.Token.Context.Storage.FindEntities(selection.FacetView.OrderBy, -1, typeof(IItem).YieldThis(),
                                                       "OTX_AI_RELATION_PROPOSAL".YieldThis(),
                                                       new ViewAttributeFilter("application/x-attribute.ai-proposal-relations", baseProxy.OriginKey, ViewAttributeFilter.ViewAttributeFilterOperator.Equals),
                                                       null, null, null, selection.Token);

         // Proposals are handled in the order the dialog returned them, so when two name the same
         // object the earlier one relates it first.
         foreach (IEntity entity in selectedProposals.Select(x => x.PrimaryEntity))
         {
            var proposalType = entity.GetAttributeValue<string>("application/x-attribute.ai-proposal-relation-type", CultureInfo.InvariantCulture);
            string proposalName = entity.GetAttributeValue<string>("ATX_AI_PROPOSAL_NAME", CultureInfo.CurrentUICulture);
            // Split keeps surrounding spaces, so "North, South" yields "North" and " South", and
            // the second will not match a candidate named "South" exactly.
            var alternativeNames = entity.GetAttributeValue<string>("ATX_AI_ALTERNATIVE_NAMES", CultureInfo.CurrentUICulture)?.Split(',');
            var proposalDescription = entity.GetAttributeValue<string>("ATX_AI_PROPOSAL_DESCRIPTION", CultureInfo.CurrentUICulture);
            // A proposal whose relation type has no related context (filtered out by CanExecute)
            // is skipped like one whose relation cannot be added.
            var propertyGroup = relatedContexts.FirstOrDefault(x => x.GetApiName(baseToken.Context.Storage) == proposalType);
            if (propertyGroup == null)
            {
               continue;
            }

            // A proposal whose group refuses the addition is skipped, yet it is still deleted with
            // the others at the end.
            if (propertyGroup.CanAdd(selection.Token, baseProxy))
            {
               string proposalCandidateOriginKey = entity.GetAttributeValue<string>("application/x-attribute.ai-proposal-candidate", CultureInfo.InvariantCulture);

               // The first choice is a proposal that already points at an existing object by
               // origin key; if that object loads, it is related directly and no name search runs.
               if (!string.IsNullOrEmpty(proposalCandidateOriginKey) && selection.Token.Context.Storage.TryLoadByOriginKey(proposalCandidateOriginKey, out IEntity proposalCandidate))
               {
                  propertyGroup.Add(baseToken, baseProxy, ProxyBase.Get(selection.Token.Context, proposalCandidate));
                  continue;
               }

               // Check if candidate exists
               IEnumerable<ProxyBase> candidates = propertyGroup.GetCandidates(baseToken, baseProxy, proposalName, 0);
               // Only a case-insensitive exact name counts: "north" matches "North" but not
               // "Northern", and the first such candidate is used.
               if (candidates.IsNotEmpty() && candidates.Any(x => proposalName.Equals(x.Name, StringComparison.OrdinalIgnoreCase)))
               {
                  propertyGroup.Add(baseToken, baseProxy, candidates.First(x => proposalName.Equals(x.Name, StringComparison.OrdinalIgnoreCase)));
                  continue;
               }

               bool matchedAlternative = false;
               if (alternativeNames != null)
               {
                  // Alternative names are tried in order and the loop stops at the first exact
                  // match; the flag lets the outer loop skip creating a new object.
                  foreach (string altName in alternativeNames.ExcludeNullValues())
                  {
                     candidates = propertyGroup.GetCandidates(baseToken, baseProxy, altName, 0);
                     if (candidates.IsNotEmpty() && candidates.Any(x => altName.Equals(x.Name, StringComparison.OrdinalIgnoreCase)))
                     {
                        propertyGroup.Add(baseToken, baseProxy, candidates.First(x => altName.Equals(x.Name, StringComparison.OrdinalIgnoreCase)));
                        matchedAlternative = true;
                        break;
                     }
                  }
               }

               if (matchedAlternative)
               {
                  continue;
               }

               // Candidate does not exists use proposal as new candidate
               OperationResult proposalResult = propertyGroup.AddNew(selection.Token, baseProxy, proposalName, propertyGroup.Key);
               // If AddNew does not succeed, the proposal is simply not added. On success the new
               // object is found again among the related items by AT_NAME, and First throws if
               // none carries that name, which leaves before Commit.
               if (proposalResult.Type == OperationResultType.Success)
               {
                  var newCandidates = propertyGroup.Get(baseToken, baseProxy).Select(x => x.PrimaryEntity);

                  var newCandidate = newCandidates.First(item => proposalName.Equals(item.GetAttributeValue<string>("AT_NAME", CultureInfo.CurrentUICulture), StringComparison.OrdinalIgnoreCase));

                  newCandidate.SetAttributeValue("AT_DESC", CultureInfo.CurrentUICulture, proposalDescription);
               }
            }
         }

         // Delete all Proposal Objects.
         tokenProposals.Context.Storage.Delete(persistedProposals);

         // Without this call the additions and the deletion of proposals are not committed.
         transaction.Commit();
      }

      #region IViewContentAction Members

      public OperationDataResult<bool> CanExecute(FacetViewSelection selection)
      {
         // The public check discards the computed proxy, tokens and contexts that Execute needs.
         return CanExecute(selection, out var _, out var _, out var _, out var _);
      }

      public OperationDataResult<ViewContentActionResult> Execute(FacetViewSelection selection, IEnumerable<FacetViewSelection> dialogResult)
      {
         // The check is repeated here because its out values are what the worker consumes.
         if (!CanExecute(selection, out ProxyBase baseProxy, out ContextToken token, out var relatedContexts, out ContextToken baseToken))
         {
            return new OperationDataResult<ViewContentActionResult>(null, OperationResultType.Error);
         }

         List<ProxyBase> selectedProposals =
                 dialogResult?.Select(x => x.FacetView.DataSource.GetProxy(x)).ToList();

         // The null test must come first; it short-circuits before IsEmpty sees the null list that
         // the null-conditional Select produces.
         if (dialogResult == null || selectedProposals.IsEmpty())
         {
            return new OperationDataResult<ViewContentActionResult>(new ViewContentActionResult(null, null, null, null), OperationResultType.Error);
         }

         AddRelationProposalsAsRelatedToBaseProxy(selection, baseProxy, token, relatedContexts, baseToken,
                                                  selectedProposals);

         return new OperationDataResult<ViewContentActionResult>(null, OperationResultType.Success);
      }

      /// <summary>
      /// On a false return the out values may be only partly set, but relatedContexts is never
      /// null.
      /// </summary>
      bool CanExecute(FacetViewSelection selection, out ProxyBase baseProxy, out ContextToken token,
                     out List<RelatedContextBase> relatedContexts, out ContextToken baseToken)
      {
         baseProxy = null;
         token = null;
         baseToken = null;
         relatedContexts = new List<RelatedContextBase>();

         // Service not available
         if (_openAiService == null)
         {
            return false;
         }

         if (selection.Token.Role == Role.Viewer)
         {
            return false;
         }

         baseProxy = selection.FacetView.DataSource.GetProxy(selection);

         if (baseProxy == null)
         {
            return false;
         }

         // Element must be editable
         if (selection.FacetView.DataSource.IsReadOnly(selection.Token, baseProxy))
         {
            return false;
         }

         // The token is built in two steps: filters extended by the proxy, then a detail-view
         // token carrying those same filters; it is replaced again further down.
         token = ContextToken.CreateContextTokenWithExtendedFilters(selection.Token, baseProxy);
         token = ContextToken.CreateDetailViewContextToken(token, token.Filters);

         Facet facet = baseProxy.Context.Rules.DetermineFacet(baseProxy.PrimaryEntity);
         if (facet == null)
         {
            return false;
         }

         if (!facet.Type.FacetViews.TryGetValue("Detail", out FacetView facetView))
         {
            return false;
         }

         Evvitor.Base.Framework.Method.IEntityType currentEntityType = baseProxy.PrimaryEntityType;
         // The base token targets the element's own facet and its Detail view while keeping the
         // role, user and cancellation token of the previous token.
         baseToken = ContextToken.CreateContextToken(facet, baseProxy.Context, token.Role, token.User,
                                                             facetView, token.CancellationToken);
         IItem item = baseProxy.PrimaryEntity as IItem;
         // Filters use the entity type's inheritance hierarchy plus "ItemKind.<kind>" for an
         // IItem; for other entities a null is appended. This token is what Execute passes on as
         // the proposals token used for deletion.
         token = ContextToken.CreateContextTokenWithExtendedFilters(baseToken, currentEntityType.InheritanceHierarchy.Append(item != null ? $"ItemKind.{item.Kind}" : null));
         // Only groups that are RelatedContextBase, not read-only and allowing new entries are
         // kept, because the worker may call AddNew on any of them.
         relatedContexts = baseToken.FacetView.DataSource.GetApiProperties(token)
                                   .Select(x => x.Value.GroupItem as RelatedContextBase)
                                   .ExcludeNullValues().Where(x => x.ReadOnly == false && x.CanAddNew).ToList();
         // The action is offered only when at least one such group exists.
         return relatedContexts.IsNotEmpty();
      }
      #endregion
   }
}
