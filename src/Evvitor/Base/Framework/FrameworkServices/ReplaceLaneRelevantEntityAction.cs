/*
 * Replaces a lane edit entity chosen in a dialog by writing its relation changes back onto the
 * base entities it was made from, and then deleting it. Execute validates through CanExecute and
 * resolves the dialog entity's proxy and its base entities. Inside one storage transaction it
 * calls CopyProperties, which calls CopyRelatedContext for each base entity and each mapped
 * relation property; CopyRelatedContext in turn uses GetRelatedContextChanges to diff the two
 * relation sets. Failed relation updates do not abort the transaction; they turn the result into a
 * warning.
 */
using System.Collections.Generic;
using System.Linq;
using System.Security.Principal;
using Evvitor.Base.Framework.BusinessObjects;
using Evvitor.Base.Framework.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Method;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Method;
using Evvitor.Base.Framework.Services.ContextService;
using Unity.Lifetime;
using System;
using Evvitor.Base.Framework.FrameworkServices.BusinessObjects;

namespace Evvitor.Base.Framework.FrameworkServices
{
    public class ReplaceLaneRelevantEntityAction : IViewContentAction, ILongRunningAction
    {
        /// <summary>
        /// Enabled only when a selection exists, its data source yields a proxy for it and it
        /// carries at least one selection key; Execute repeats these same checks.
        /// </summary>
        public virtual OperationDataResult<bool> CanExecute(FacetViewSelection? selection)
        {
            if (selection == null)
            {
                return false;
            }

            var dialogProxy = selection.FacetView.DataSource.GetProxy(selection);
            if (dialogProxy == null)
            {
                return false;
            }

            if (selection.SelectionKeys.IsEmpty())
            {
                return false;
            }

            return true;
        }

        public virtual OperationDataResult<ViewContentActionResult> Execute(
            FacetViewSelection? selection,
            IEnumerable<FacetViewSelection>? dialogResult)
        {
            // Every failure path returns an Error result with an empty ViewContentActionResult, so
            // the caller gets no new selection to navigate to.
            if (dialogResult == null)
            {
                return new OperationDataResult<ViewContentActionResult>(
                    new ViewContentActionResult(null, null, null, null, false, null, false, false, null),
                    OperationResultType.Error);
            }

            if (!(this.CanExecute(selection)).Data)
            {
                return new OperationDataResult<ViewContentActionResult>(
                    new ViewContentActionResult(null, null, null, null, false, null, false, false, null),
                    OperationResultType.Error);
            }

            // Only the first dialog result is used; it identifies the lane edit entity whose
            // values will be copied and later removed.
            FacetViewSelection? oldSelection = dialogResult.FirstOrDefault();
            if (oldSelection == null)
            {
                return new OperationDataResult<ViewContentActionResult>(
                    new ViewContentActionResult(null, null, null, null, false, null, false, false, null),
                    OperationResultType.Error);
            }

            var oldProxy = oldSelection.FacetView.DataSource.GetProxy(oldSelection);
            if (oldProxy == null)
            {
                return new OperationDataResult<ViewContentActionResult>(
                    new ViewContentActionResult(null, null, null, null, false, null, false, false, null),
                    OperationResultType.Error);
            }

            if (selection == null)
            {
                if (oldSelection.FacetView.DataSource.CanRemove(oldSelection.Token, oldProxy))
                {
                    oldSelection.FacetView.DataSource.Remove(oldSelection.Token, oldProxy);
                }

                return new OperationDataResult<ViewContentActionResult>(
                    new ViewContentActionResult(null, null, null, null, false, null, false, false, null),
                    OperationResultType.Error);
            }

            // The properties are keyed by their group item's Key, compared case-insensitively, so
            // two group items whose keys differ only in case would make ToDictionary throw.
            var oldProxyToken = ContextToken.CreateContextTokenWithExtendedFilters(oldSelection.Token, oldProxy);
            var oldProperties = oldSelection.FacetView.DataSource.GetProperties(oldProxyToken)
                                            .ToDictionary(
                                                 p => p.GroupItem,
                                                 GenericEqualityComparer<GroupItem>.Create(
                                                     g => g.Key,
                                                     StringComparison.OrdinalIgnoreCase));

            // If there are no base entities to replace with, do nothing.
            var oldDialogProxies = LaneEditUtility
                .GetBaseEntitiesFromDialogEntity(oldProxy.PrimaryEntity, "application/x-attribute.base-selection-keys")
                .Select(e => selection.Token.FacetView.DataSource.GetProxy(selection.Token, e.OriginKey));
            // The base entities are resolved through the current selection's data source, not the
            // dialog's. The Select is deferred, so the proxies are looked up here and again when
            // CopyProperties enumerates them.
            if (oldDialogProxies.IsEmpty())
            {
                return new OperationDataResult<ViewContentActionResult>(
                    new ViewContentActionResult(null, null, null, null, false, null, false, false, null),
                    OperationResultType.Error);
            }

            using (var transaction = new TransactionScope(selection.Token.Context.Storage))
            {
                // Copying and removal both run with a privileged token derived from the dialog
                // entity's token, inside a TransactionScope over the selection's storage that is
                // committed after both steps.
                var privilegedToken = ContextToken.CreatePrivilegedContextToken(oldProxyToken);

                var successfulCopy = this.CopyProperties(oldDialogProxies, oldProxy, privilegedToken, oldProperties);

                // The new selection keeps the selection key only for Related facet views; for any
                // other view type, null is passed in its place.
                var newSelection = new FacetViewSelection(
                    selection.Token,
                    selection.ContextKey,
                    selection.FacetView.Type.HasFlag(FacetViewType.Related) ? selection.SelectionKey : null,
                    selection.VariantKey,
                    selection.VersionKey).YieldThis();

                // The lane edit entity is removed after the copy whether or not every relation
                // update succeeded, and the transaction is committed in both cases, so partial
                // updates are kept.
                if (oldSelection.FacetView.DataSource.CanRemove(oldProxyToken, oldProxy))
                {
                    oldSelection.FacetView.DataSource.Remove(oldProxyToken, oldProxy);
                }

                transaction.Commit();
                // A partial copy returns a Warning with no new selection instead of an Error.
                if (successfulCopy)
                {
                    return new OperationDataResult<ViewContentActionResult>(
                        new ViewContentActionResult(null, newSelection, null, null, false, null, false, false, null),
                        OperationResultType.Success);
                }
                else
                {
                    return new OperationDataResult<ViewContentActionResult>(
                        new ViewContentActionResult(null, null, null, null, false, null, false, false, null),
                        OperationResultType.Warning, Resources.OpResult_SomeElementsCouldNotBeUpdated);
                }
            }
        }

        /// <summary>
        /// Returns true when no attempted relation update failed. That includes the case where
        /// nothing was copied, because facets, tokens, mappings or properties were missing or the
        /// values already matched.
        /// </summary>
        protected bool CopyProperties(
            IEnumerable<ProxyBase> laneProxies,
            ProxyBase laneEditProxy,
            ContextToken laneEditToken,
            Dictionary<GroupItem, FacetViewProperty> newProperties)
        {
            bool successfulCopy = true;

            foreach (var laneProxy in laneProxies)
            {
                // Each base entity gets its own Editor-role detail token for the current user,
                // built from the facet the rules pick for its primary entity; entities without a
                // facet or token are skipped silently and do not count as failures.
                var laneFacet = laneProxy.Context.Rules.DetermineFacet(laneProxy.PrimaryEntity);
                if (laneFacet == null)
                {
                    continue; // No facet found => no detail view
                }

                if (!ContextToken.TryCreateDetailViewContextToken(
                        new ContextToken(
                            laneProxy.Context,
                            Role.Editor,
                            laneProxy.Context.Storage.CurrentUserEntity,
                            laneFacet,
                            null,
                            StorageUtility.YieldThis(laneProxy.PrimaryEntity.Type),
                            new System.Threading.CancellationToken()),
                        StorageUtility.YieldThis(laneProxy.PrimaryEntity.Type),
                        out ContextToken laneProxyDetailToken))
                {
                    continue; // No context token => no detail view
                }

                var laneProxyToken = ContextToken.CreateContextTokenWithExtendedFilters(laneProxyDetailToken, laneProxy);

                // newProperties holds the dialog entity's properties, and only relation contexts
                // whose relation attribute is listed in LaneEditMappings are carried over.
                foreach (var (groupItem, prop) in newProperties)
                {
                    // Only copy RelatedEntitiesContexts, which are part of LaneEditMappings.
                    if (groupItem is not RelatedEntitiesContext relContextItem || !LaneEditUtility.LaneEditMappings.ContainsKey(relContextItem.RelationAttribute))
                    {
                        continue;
                    }

                    // Assign the value only if the new property is not empty.
                    var newValue = prop.Getter(laneEditProxy, laneEditToken);
                    var newValueIsEmpty = newValue is null || prop.IsEmpty(laneEditProxy, laneEditToken);

                    FacetViewProperty laneProxyProperty = null;
                    // A mapping may list several target property names; the first one that the
                    // base entity's detail data source resolves is used, so their order decides
                    // the target.
                    foreach (var targetPropName in LaneEditUtility.LaneEditMappings[relContextItem.RelationAttribute])
                    {
                        laneProxyProperty = laneProxyDetailToken.FacetView.DataSource.GetProperty(laneProxyToken, targetPropName);
                        if(laneProxyProperty != null)
                        {
                            break;
                        }
                    }

                    if (laneProxyProperty is null)
                    {
                        continue; // Property may have been filtered out by ContextToken
                    }

                    var oldValue = laneProxyProperty.Getter(laneProxy, laneProxyDetailToken);
                    
                    //dont do anything if value is the same or new is empty
                    if (newValueIsEmpty || (newValue != null && newValue.Equals(oldValue)))
                    {
                        continue;
                    }

                    //Only RelatedContext is supported right now
                    if(oldValue is not RelatedContext oldRelatedContext)
                    {
                        continue; 
                    }

                    if(newValue is not RelatedContext newRelatedContext)
                    {
                        continue;
                    }

                    // The &= accumulates failures while still processing every remaining property
                    // and entity.
                    successfulCopy &= CopyRelatedContext(                                        
                                        laneProxy, 
                                        laneProxyDetailToken,
                                        oldRelatedContext, 
                                        laneEditProxy, 
                                        laneEditToken,
                                        newRelatedContext);
                }
            }

            return successfulCopy;
        }

        /// <summary>
        /// Copies relations from the lane edit entity to the base entity.
        /// </summary>
        private bool CopyRelatedContext(
            ProxyBase baseProxy,
            ContextToken baseProxyDetailToken,
            RelatedContext baseRelatedContext,
            ProxyBase laneEditProxy,
            ContextToken laneEditToken,
            RelatedContext laneEditRelatedContext)
        {
            GetRelatedContextChanges(
                    baseProxy,
                    baseProxyDetailToken,
                    baseRelatedContext,
                    laneEditProxy,
                    laneEditToken,
                    laneEditRelatedContext,
                    out var addedRelations,
                    out var removedRelations);

            // Removals run before additions. Because &= evaluates its right side every time, each
            // operation is attempted even after an earlier one fails, and the method returns false
            // if any call returned something other than Success.
            bool wasSuccess = true;
            foreach(var removed in removedRelations)
            {
               wasSuccess &= baseRelatedContext.Configuration.Remove(baseProxyDetailToken,baseProxy,removed).Type == OperationResultType.Success;
            }            
            foreach (var added in addedRelations)
            {
                wasSuccess &= baseRelatedContext.Configuration.Add(baseProxyDetailToken,baseProxy,added).Type == OperationResultType.Success;
            }

            return wasSuccess;
        }

        /// <summary>
        /// Compares relation to determine Relations to add or remove.
        /// </summary>
        private void GetRelatedContextChanges(
                ProxyBase baseProxy,
                ContextToken baseProxyDetailToken,
                RelatedContext baseRelatedContext,
                ProxyBase laneEditProxy,
                ContextToken laneEditToken,
                RelatedContext laneEditRelatedContext,
                out IEnumerable<ProxyBase> added,
                out IEnumerable<ProxyBase> removed)
        {
            var laneEntityConfiguration = laneEditRelatedContext.Configuration;
            var baseEntityConfiguration = baseRelatedContext.Configuration;

            List<ProxyBase> removedBaseRelations = new();

            // Lane edit relations are keyed by proxy using ProxyBase's own equality, with false
            // meaning not yet seen among the base relations; a duplicate proxy in the lane edit
            // list would make ToDictionary throw.
            var laneEditRelations = laneEntityConfiguration.Get(laneEditToken,laneEditProxy)
                .ToDictionary(p => p,p => false);
            var baseRelations = baseEntityConfiguration.Get(baseProxyDetailToken,baseProxy);

            // Worked example: lane edit relations {A, B} and base relations {B, C} mark B as seen
            // and collect C, which gives added {A} and removed {C}, while B is left untouched.
            foreach (var relation in baseRelations)
            {
                if (laneEditRelations.ContainsKey(relation))
                {
                    laneEditRelations[relation] = true;
                }
                else
                {
                    removedBaseRelations.Add(relation);
                }
            }

            // The added list is a deferred query over the dictionary, evaluated when
            // CopyRelatedContext enumerates it after the removals; the dictionary is not changed
            // after this point, so the outcome is the same.
            added = laneEditRelations.Where(x => !x.Value)
                                     .Select(x => x.Key);
            removed = removedBaseRelations;
        }
    }
}
