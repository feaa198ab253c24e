/*
 * Lists, read-only, the diagrams in which the context entity's item appears as a shape.
 * GetContextItems collects that item and, for versioned or variant entities, its container.
 * IsEmpty and GetInternal both walk those items' shapes through the relation filter and the
 * diagrams through the related filter. GetInternal then maps each diagram to a version proxy and
 * drops personalized-invalid or expired ones. GetRelatedGroups groups the results according to
 * GroupBy.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Xml.Serialization;
using Evvitor.Base.Framework.BusinessObjects;
using Evvitor.Base.Framework.FrameworkServices.BusinessObjects;
using static Evvitor.Base.Framework.FrameworkServices.BusinessObjects.RelatedContext;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Services;
using Evvitor.Base.Framework.Services.Customizations;
using Evvitor.Base.Framework.Storage;

namespace Evvitor.Base.Framework.FrameworkServices.Configuration
{
    public class DisplayingDiagramsContext : RelatedContextBase
    {
        [XmlType("DisplayingDiagramsContextGroupMode")]
        public enum GroupMode
        {
            None,
            Diagram,
            Stereotype,
        }
        public override bool CanAddNew
        {
            get
            {
                return false;
            }
        }

        [XmlAttribute]
        [DefaultValue (GroupMode.None)]
        public GroupMode GroupBy { get; set; }

        private static List<IItem> GetContextItems(ContextToken token, ProxyBase contextProxy)
        {
            // GetItemOfEntity may yield null; both callers strip nulls with ExcludeNullValues
            // before reading the list.
            var displayedItems = new List<IItem>() { contextProxy.PrimaryEntity.GetItemOfEntity() };

            ReleaseCycleBehaviourBase releaseBehaviour = token.Context.Behaviours.ReleaseBehaviour;
            var releaseCycleElementType = releaseBehaviour.GetReleaseCycleElementType (contextProxy.PrimaryEntity);
            // Without a release cycle element type there is no container to add, so only the
            // entity's own item is searched.
            if (releaseCycleElementType == null) return displayedItems;

            if (releaseCycleElementType.SupportsVariants || releaseCycleElementType.SupportsVersions)
            {
                IItem variantOrVersionContainer = releaseBehaviour.GetElementContainer (contextProxy.PrimaryEntity);
                // The Contains check keeps the container from being listed twice when it is the
                // same item as the entity's own.
                if (!displayedItems.Contains (variantOrVersionContainer)) 
                    displayedItems.Add (variantOrVersionContainer);
            }

            return displayedItems;
        }

        public override IEnumerable<IRelatedContextGroup> GetRelatedGroups(ContextToken token, ProxyBase contextProxy, ProxyBase relatedProxy)
        {
            switch (GroupBy)
            {
                case GroupMode.Diagram:
                    // Diagram mode gives each related diagram a group of its own.
                    return new ProxyBasedRelatedGroup(relatedProxy).YieldThis();
                case GroupMode.Stereotype:
                    ProxyBase stereoType = relatedProxy.GetStereoType();
                    if (stereoType != null) return new StereotypeRelatedContextGroup(stereoType).YieldThis();
                    // Diagrams without a stereotype fall into one shared unassigned group built
                    // from the context's storage.
                    return new UnassignedRelatedContextGroup (token.Context.Storage).YieldThis();
                default:
                    return base.GetRelatedGroups(token, contextProxy, relatedProxy);
            }
        }

        public override FacetViewSelection GetSelection(ContextToken token, ProxyBase proxy, EntityAdapter parentEntityAdapter, EntityAdapter entityAdapter)
        {
            // The base selection is only used when the adapter's facet and view match the token's;
            // otherwise they are looked up again below.
            FacetViewSelection selection = base.GetSelection(token, proxy, parentEntityAdapter, entityAdapter);
            Facet facet = null;
            FacetView facetView = null;
            // A parent adapter, when present, decides the facet, view and origin key instead of
            // the entity's own adapter.
            var entityAdapterToConsider = parentEntityAdapter ?? entityAdapter;
            if (entityAdapterToConsider.FacetName != token.Facet.Type.Name || entityAdapterToConsider.FacetViewKey != token.FacetView.Key)
            {
                facet = token.Context.Rules.Facets[entityAdapterToConsider.FacetName];
                // facetView stays null when the facet is not in the rules or none of its ordered
                // views has the adapter's view key.
                facetView = facet != null
                    ? facet.Type.OrderedFacetViews.FirstOrDefault((FacetView v) => v.Key.Equals(entityAdapterToConsider.FacetViewKey)) : null;
            }
            else
            {
                facet = selection.Facet;
                facetView = selection.FacetView;
            }
            // For a nested entry the origin key comes from the parent adapter, otherwise from the
            // proxy's primary entity.
            string entityOriginKey = parentEntityAdapter != null ? parentEntityAdapter.EntityOriginKey : proxy.PrimaryEntity.OriginKey;
            // The new token takes its context from the proxy, not from the incoming token, and
            // keeps the caller's role, user and cancellation token.
            return new FacetViewSelection(new ContextToken (proxy.Context, token.Role, token.User, facet, facetView, token.CancellationToken), entityOriginKey, null, null, null, null, null);
        }

        public override bool IsEmpty(ContextToken token, ProxyBase contextProxy)
        {
            if (contextProxy == null) return true;
            List<IItem> displayedItems = GetContextItems(token, contextProxy);

            if (displayedItems.ExcludeNullValues().IsEmpty()) return true;

            // Only the shape and diagram type filters are applied here; the version mapping,
            // personalization and expiry checks of GetInternal are not, so a diagram those checks
            // would drop still makes the context count as non-empty.
            IEnumerable <IDiagram> linkedDiagrams = displayedItems.ExcludeNullValues().SelectMany(i => i.GetShapes().Where(s => ContainsRelationFilter(s.Type)).Select(s => s.Diagram).Where(d => ContainsRelatedFilter(d.Type)));
            return linkedDiagrams.IsEmpty();
        }

        protected override IEnumerable<ProxyBase> GetInternal(ContextToken token, ProxyBase contextProxy)
        {
            List<IItem> displayedItems = GetContextItems(token, contextProxy);

            // For each item: shapes passing the relation filter, their diagrams passing the
            // related filter, de-duplicated, turned into proxies with the related-role version
            // strategy, then nulls, personalized-invalid and expired proxies are removed.
            return displayedItems.ExcludeNullValues().SelectMany(i => i.GetShapes().Where(s => ContainsRelationFilter(s.Type)).Select(s => s.Diagram).Where(d => ContainsRelatedFilter(d.Type)).Distinct().Select(d => GetVersionProxyOrSelf(ProxyBase.Get(contextProxy.Context, d), token, LastVersionStrategy.RelatedDetectFromRole)).Where(p => p != null && IsValidByPersonalized(token, p) && !IsExpired(token, p)).ExcludeNullValues());
        }

        protected override bool IsReadOnlyInternal(ContextToken token, ProxyBase contextProxy)
        {
            return true;
        }

        private bool IsExpired(ContextToken token, ProxyBase proxy)
        {
            // Entities outside version management are never treated as expired, whatever their
            // state.
            if (!token.Context.Behaviours.ReleaseBehaviour.IsUnderVersionManagement(proxy.PrimaryEntity)) return false;
            if (token.Context.Behaviours.ReleaseBehaviour.IsInStateExpired(proxy.PrimaryEntity)) return true;

            return false;
        }
    }
}
