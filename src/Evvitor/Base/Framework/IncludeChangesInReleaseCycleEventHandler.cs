/*
 * Records changes to related-object lists in the workflow history of the matching release version,
 * but only when the context object is read-only. OnAdded and OnRemoved check their inputs and then
 * call AppendChanges with a flag for the direction. AppendChanges undoes the change to rebuild the
 * prior set of related keys. It stores that set under a relation-specific attribute and compares
 * an old RelatedContext with the live one. The diff HTML produced by MassEditUtility is then
 * appended to the history. Any missing entity, proxy, property or empty diff ends the handler
 * without effect.
 */
using Evvitor.Base.Framework.BusinessObjects;
using Evvitor.Base.Framework.FrameworkServices;
using Evvitor.Base.Framework.FrameworkServices.BusinessObjects;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Method;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Services.ContextService;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Evvitor.Base.Framework
{
    public class IncludeChangesInReleaseCycleEventHandler : IRelatedContextEventHandler
    {
        public void OnAdded(RelatedContextBase relatedContextBase, ContextToken token, ProxyBase contextProxy, ProxyBase relatedProxy)
        {
            if (token == null)
            {
                return;
            }

            if (contextProxy == null)
            {
                return;
            }

            if (relatedProxy == null)
            {
                return;
            }

            // Changes are logged only when the data source reports the context as read-only for
            // this token.
            if (token.FacetView.DataSource.IsReadOnly(token, contextProxy))
            {
                AppendChanges(relatedContextBase, token, contextProxy, relatedProxy, false);
            }
        }

        public void OnRemoved(RelatedContextBase relatedContextBase, ContextToken token, ProxyBase contextProxy, ProxyBase relatedProxy)
        {
            if (token == null)
            {
                return;
            }

            if (contextProxy == null)
            {
                return;
            }

            if (relatedProxy == null)
            {
                return;
            }

            if (token.FacetView.DataSource.IsReadOnly(token, contextProxy))
            {
                AppendChanges(relatedContextBase, token, contextProxy, relatedProxy, true);
            }
        }

        private void AppendChanges(RelatedContextBase relatedContextBase, ContextToken token, ProxyBase contextProxy, ProxyBase relatedProxy, bool isRemove)
        {
            // The defining shape is preferred over the primary entity when looking up the release
            // version entity.
            var releaseVersionEntity = ReleaseVersionEntityExtensions.DetermineReleaseVersionEntity(contextProxy.DefiningShape ?? contextProxy.PrimaryEntity, token.Context.Behaviours.ReleaseBehaviour, token.Context.Method);
            if (releaseVersionEntity == null)
            {
                return;
            }

            var releaseVersionProxy = token.FacetView.DataSource.GetProxy(token, releaseVersionEntity.OriginKey);
            if (releaseVersionProxy == null)
            {
                return;
            }

            // The attribute name includes the relation key, so each relation stores its prior set
            // separately.
            var relationAttribute = "application/IncludeChangesInReleaseCycleEventHandler." + relatedContextBase.Key;

            var copyOfContext = new RelatedEntitiesContext
            {
                RelationAttribute = relationAttribute
            };

            // The change is reversed to get the prior set. If {A,B,C} now follows adding C, the
            // prior set is {A,B}. If {A,B} now follows removing C, the prior set is {A,B,C}.
            var originKeysToSave = isRemove
                ? relatedContextBase.Get(token, contextProxy).Union(relatedProxy.YieldThis())
                : relatedContextBase.Get(token, contextProxy).Except(relatedProxy.YieldThis());
            // The prior set is written under relationAttribute, the same attribute copyOfContext
            // is configured with, so oldRelatedContext presents the set from before the change.
            RelatedEntitiesContext.SetOriginKeys(contextProxy.PrimaryEntity, relationAttribute, originKeysToSave.Select(a => a.OriginKey));

            var oldRelatedContext = new RelatedContext(copyOfContext, contextProxy, token);
            var newRelatedContext = new RelatedContext(relatedContextBase, contextProxy, token);

            var tokenWithExtendedFilters = ContextToken.CreateContextTokenWithExtendedFilters(token, contextProxy, (contextProxy.DefiningShape?.Type).YieldThis());
            var contextPropertyProperties = tokenWithExtendedFilters.FacetView.DataSource.GetProperties(tokenWithExtendedFilters);
            // Only the property whose group item key matches the relation is compared; if the view
            // has no such property, nothing is logged.
            var changedProperty = contextPropertyProperties.FirstOrDefault(p => p.GroupItem.Key == relatedContextBase.Key);
            if (changedProperty == null)
            {
                return;
            }

            var culture = ExternalServices.GetDataCulture();

            // Both dictionaries match GroupItem by key, ignoring case.
            var changes = new ChangeInformation(contextProxy, new Dictionary<GroupItem, (FacetViewProperty oldValue, object oldProxy)>(GenericEqualityComparer<GroupItem>.Create(g => g.Key, StringComparison.OrdinalIgnoreCase)), tokenWithExtendedFilters, contextProxy,
                new Dictionary<GroupItem, (FacetViewProperty newValue, object newProxy)>(GenericEqualityComparer<GroupItem>.Create(g => g.Key, StringComparison.OrdinalIgnoreCase)), tokenWithExtendedFilters, culture);
            changes.AddOldProperty(changedProperty.GroupItem, changedProperty, oldRelatedContext);
            changes.AddNewProperty(changedProperty.GroupItem, changedProperty, newRelatedContext);

            var diffHtml = MassEditUtility.GenerateDiffHtml(changes, false);

            // An empty diff means the old and new values render alike, so no history entry is
            // written.
            if (string.IsNullOrEmpty(diffHtml))
            {
                return;
            }

            token.Context.Behaviours.ReleaseBehaviour.AppendModificationsToWorkflowHistory(releaseVersionProxy, token, culture, diffHtml);
        }
    }
}
