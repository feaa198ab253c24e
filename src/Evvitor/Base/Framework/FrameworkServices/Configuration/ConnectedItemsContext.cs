/*
 * Lists, offers, connects and disconnects items linked to a context entity through connection
 * items, configured by XML attributes. Most operations first call DetectShapeLocation, and its
 * result selects a strategy: Global works on the context item's association diagram, Local on the
 * context shape's own diagram, Reverse on paged via-shape lookups, and None on direct item
 * connections. Reading runs GetInternal, then GetLimited, then one GetLimitedFor helper; each
 * resolves version proxies and applies a personalized scope check when GroupBy is Diagram. Adding
 * runs OnAdd and then ConnectForShapeLocation; removing runs OnRemove and then either Remove with
 * GetMatchForRemoval or a direct delete of the connection item.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Xml.Serialization;
using Evvitor.Base.Framework.BusinessObjects;
using Evvitor.Base.Framework.Configuration;
using Evvitor.Base.Framework.Exceptions;
using Evvitor.Base.Framework.FrameworkServices.BusinessObjects;
using static Evvitor.Base.Framework.FrameworkServices.BusinessObjects.RelatedContext;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Method;
using Evvitor.Base.Framework.Services;
using Evvitor.Base.Framework.Storage;

namespace Evvitor.Base.Framework.FrameworkServices.Configuration
{
    /// <summary>
    /// RelatedFilters restrict the types of the connected items and RelationFilters restrict the
    /// types of the connection items between them, as the shape walks below show. Candidate search
    /// for adding new links goes through the public GetCandidates, the private paging overload and
    /// FetchCandidatesFromStorage, and excludes entities that are already related.
    /// </summary>
    public class ConnectedItemsContext : RelatedContextBase
    {
        /// <summary>
        /// When true, CanAddNew reports false; CanAdd, GetCandidates and OnAdd in this class do not
        /// read this flag.
        /// </summary>
        [XmlAttribute, DefaultValue(false)]
        public bool AddNewDisabled { get; set; }

        [XmlIgnore]
        public override bool CanAddNew => !AddNewDisabled;

        /// <summary>
        /// Chooses how GetRelatedGroups buckets related proxies. With Diagram, every GetLimitedFor
        /// helper also drops proxies whose grouping diagram fails the personalized check, unless
        /// IgnoreScopeFilter is set.
        /// </summary>
        [XmlAttribute, DefaultValue(GroupMode.None)]
        public GroupMode GroupBy { get; set; }

        /// <summary>
        /// Attribute type key, compared case-insensitively, whose kind GetKind reports for an
        /// entity; when blank, the configured Kind is used.
        /// </summary>
        [XmlAttribute]
        public string InferKindFromAttributeType { get; set; }

        /// <summary>
        /// Auto lets DetectShapeLocation infer the location from shape and entity types. Any other
        /// value is returned unchanged and fixes the strategy for reading, offering, adding and
        /// removing.
        /// </summary>
        [XmlAttribute, DefaultValue(ShapeLocation.Auto)]
        public ShapeLocation Location { get; set; }

        /// <summary>
        /// When true, a successful connect writes the current local time in ticks to the connection
        /// item's timestamp system attribute. Only the default path of ConnectForShapeLocation
        /// obtains that connection item, so Global and Local connects get no timestamp.
        /// </summary>
        [XmlAttribute, DefaultValue(false)]
        public bool SetTimestamp { get; set; }

        /// <summary>
        /// Under Both, the Direction.In checks in this class accept source-side and target-side
        /// connections alike.
        /// </summary>
        protected override Direction DefaultDirection => Direction.Both;

        /// <summary>
        /// Finds the diagram a related proxy is grouped under. If the entity is itself a diagram,
        /// that diagram is used. Otherwise the diagram of its defining shape is used, or, when
        /// there is no defining shape, the diagram of the first shape of the entity that resolves.
        /// Association diagrams are replaced by the entity diagram linked to them, and a shape is
        /// skipped when that link gives no diagram. Returns false with diagram null when no shape
        /// resolves.
        /// </summary>
        private static bool TryGetGroupingDiagram(ProxyBase relatedProxy, out IDiagram diagram)
        {
            if (relatedProxy.PrimaryEntity is IDiagram d)
            {
                diagram = d;
                return true;
            }

            // A defining shape narrows the search to that single shape, so a proxy reached through
            // a specific diagram is grouped under that diagram rather than under the first diagram
            // its entity appears in.
            var relatedShapesOfEntity = relatedProxy.PrimaryEntity.GetShapesOfEntity();
            var definingShape = relatedProxy?.DefiningShape;
            if (definingShape != null)
            {
                relatedShapesOfEntity = definingShape.YieldThis();
            }

            diagram = null;
            foreach (var shape in relatedShapesOfEntity)
            {
                diagram = shape.Diagram;
                // diagram is cleared before the lookup so that it stays null when the association
                // diagram has no linked entity diagram, and the loop then moves on to the next
                // shape.
                if (diagram.IsAssociationDiagram())
                {
                    var associationDiagram = diagram;
                    diagram = null;
                    if (associationDiagram.TryGetEntityFromAssociationDiagram(out var entityFromAssociationDiagram))
                    {
                        diagram = entityFromAssociationDiagram as IDiagram;
                    }
                }

                if (diagram != null)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Allows adding only when all of these hold: the base check passes, the defining shape's
        /// diagram has not reached its shape limit, and the method defines at least one connection
        /// of a relation-filter type (or, without relation filters, of any type connectable to the
        /// item) that links the context item's type to a related type accepted by RelatedFilters,
        /// in either direction. An empty RelatedFilters accepts any related type. Returns false
        /// when the relation entity maps to no item.
        /// </summary>
        public override bool CanAdd(ContextToken token, ProxyBase contextProxy)
        {
            if (!base.CanAdd(token, contextProxy))
            {
                return false;
            }

            // The comparison with true treats a missing defining shape or diagram as 'limit not
            // reached'.
            if (contextProxy.DefiningShape?.Diagram.DiagramMaximumThresholdReached() == true)
            {
                return false;
            }

            var contextItem = contextProxy.RelationEntity.GetItemOfEntity();
            if (contextItem != null)
            {
                var method = token.Context.Method;
                var relationFilters = GetAllRelationFilters(contextItem, method);

                // Example: context type A, relation filter type C with connections A→B and D→E,
                // RelatedFilters {B}. A→B matches on SourceKey and B is allowed, so adding is
                // possible; D→E touches neither end of A and is ignored.
                var connections = method.ItemTypes.Values
                    .Where(i => relationFilters.ContainsKey(i.Name))
                    .SelectMany(i => i.OrderedConnections)
                    .Where(c =>
                    (c.SourceKey == contextItem.Type && (RelatedFilters.IsEmpty() || RelatedFilters.ContainsKey(c.TargetKey)))
                    ||
                    (c.TargetKey == contextItem.Type && (RelatedFilters.IsEmpty() || RelatedFilters.ContainsKey(c.SourceKey))));

                return connections.IsNotEmpty();
            }

            return false;
        }

        /// <summary>
        /// Repeats the shape-threshold test from CanAdd so that this reason gets its own message;
        /// every other reason falls back to the base message.
        /// </summary>
        public override string GetCanAddErrorMessage(ContextToken token, ProxyBase contextProxy)
        {
            if (contextProxy.DefiningShape?.Diagram.DiagramMaximumThresholdReached() == true)
            {
                return Resources.OpResult_NumberOfShapesMaximumExceeded;
            }

            return base.GetCanAddErrorMessage(token, contextProxy);
        }

        /// <summary>
        /// Returns proxies that could be connected next. The result is empty when a positive
        /// MaxOccurrence is already reached, the context is read-only, or the location is Auto or
        /// Reverse. Global restricts candidates to types with a shape type on the association
        /// diagram, Local to types with one on the shape's diagram, and None applies no diagram
        /// restriction. A positive limit truncates the lazy sequence with Take; otherwise it is
        /// returned as is.
        /// </summary>
        public override IEnumerable<ProxyBase> GetCandidates(ContextToken token, ProxyBase contextProxy, string filterText = null, int limit = 0)
        {
            // Existing related proxies are keyed by the primary key of their relation entity, and
            // duplicates collapse to the first one, so Count is the number of distinct relation
            // entities. Example: MaxOccurrence 3 with three distinct existing relations yields no
            // candidates.
            var existingRelatedEntities = Get(token, contextProxy)
                .GroupBy(c => c.RelationEntity.PrimaryKey)
                .ToDictionary(c => c.Key, c => c.FirstOrDefault());

            if (existingRelatedEntities.Count >= MaxOccurrence && MaxOccurrence > 0)
            {
                return Enumerable.Empty<ProxyBase>();
            }

            if (IsReadOnly(token, contextProxy))
            {
                return Enumerable.Empty<ProxyBase>();
            }

            var contextEntity = contextProxy.RelationEntity;
            var shapeLocation = DetectShapeLocation(token, contextProxy, out var shape);
            switch (shapeLocation)
            {
                case ShapeLocation.Auto:
                    return Enumerable.Empty<ProxyBase>();

                case ShapeLocation.Global:
                    IDiagram associationDiagram = null;
                    // A diagram context needs an association diagram. The diagram itself is tried
                    // first, then the shape's child diagram, and the diagram's item is the
                    // fallback.
                    if (contextEntity is IDiagram)
                    {
                        var relatedDiagram = contextEntity as IDiagram ?? contextProxy.PrimaryEntity as IDiagram;
                        relatedDiagram ??= shape.GetChildDiagram(null, token);
                        var itemOfDiagram = contextEntity.GetItemOfEntity();

                        if (itemOfDiagram == null)
                        {
                            // Eventually the proxy shape and it's diagram was deleted already by someone else
                            return Enumerable.Empty<ProxyBase>();
                        }

                        // The association diagram comes from the related diagram when it has or
                        // can create one, and otherwise from the diagram's item. When neither
                        // gives one, there is nothing to search against.
                        if ((relatedDiagram == null || !relatedDiagram.TryGetOrCreateAssociationDiagram(out associationDiagram)) &&
                            !itemOfDiagram.TryGetOrCreateAssociationDiagram(out associationDiagram))
                        {
                            return Enumerable.Empty<ProxyBase>();
                        }
                    }
                    else if (contextEntity is IItem item)
                    {
                        // An item context uses its own association diagram, which is created when
                        // it does not exist yet.
                        if (!item.TryGetOrCreateAssociationDiagram(out associationDiagram))
                        {
                            return Enumerable.Empty<ProxyBase>();
                        }
                    }

                    return limit > 0
                        ? GetCandidates(contextProxy, token, existingRelatedEntities, associationDiagram, filterText).Take(limit)
                        : GetCandidates(contextProxy, token, existingRelatedEntities, associationDiagram, filterText);

                case ShapeLocation.Local:
                    // Local candidates must have a shape type on the context shape's diagram, so
                    // there is nothing to check against without a shape.
                    if (shape == null)
                    {
                        return Enumerable.Empty<ProxyBase>();
                    }

                    return limit > 0
                    ? GetCandidates(contextProxy, token, existingRelatedEntities, shape.Diagram, filterText).Take(limit)
                    : GetCandidates(contextProxy, token, existingRelatedEntities, shape.Diagram, filterText);

                case ShapeLocation.Reverse:
                    return Enumerable.Empty<ProxyBase>();
            }

            // Reached for None and for any value not handled above; candidates are not filtered by
            // shape type.
            return limit > 0
                ? GetCandidates(contextProxy, token, existingRelatedEntities, null, filterText).Take(limit)
                : GetCandidates(contextProxy, token, existingRelatedEntities, null, filterText);
        }

        /// <summary>
        /// Resolves the kind for an entity. When InferKindFromAttributeType is blank, or the method
        /// cannot find the entity's type, the configured Kind is used. When the entity type has
        /// that attribute type and it is flagged Overridable, the per-entity value from the
        /// attribute kind provider wins, falling back to the attribute type's kind. A
        /// non-overridable attribute type reports its own kind, and a missing attribute type falls
        /// back to Kind.
        /// </summary>
        public override KindType GetKind(IMethod method, IEntity entity)
        {
            if (string.IsNullOrWhiteSpace(InferKindFromAttributeType))
            {
                return Kind;
            }

            var entityType = method.FindEntityType(entity);
            if (entityType == null)
            {
                return Kind;
            }

            var attributeKinds = entityType.OrderedAttributeTypes.FirstOrDefault(a => a.Key.Equals(InferKindFromAttributeType, StringComparison.OrdinalIgnoreCase));
            if (attributeKinds != null && attributeKinds.Kind.HasFlag(KindType.Overridable))
            {
                // AttributeKindProvider is optional; when it is absent, the null-conditional chain
                // ends in null and the attribute type's static kind is returned.
                var inferredAttributeKind = entityType.AttributeKindProvider?.GetAttributeKinds(method, entity).FirstOrDefault(a => a.Key.Key.Equals(InferKindFromAttributeType, StringComparison.OrdinalIgnoreCase));
                return inferredAttributeKind?.Value ?? attributeKinds.Kind;
            }

            return attributeKinds?.Kind ?? Kind;
        }

        /// <summary>
        /// Produces exactly one group for a related proxy according to GroupBy, and none for
        /// GroupMode.None. Diagram and Stereotype fall back to an unassigned group over the context
        /// storage when no diagram or stereotype is found, so every proxy lands in some group under
        /// those modes. Type always groups by the related entity type.
        /// </summary>
        public override IEnumerable<IRelatedContextGroup> GetRelatedGroups(ContextToken token, ProxyBase contextProxy, ProxyBase relatedProxy)
        {
            switch (GroupBy)
            {
                case GroupMode.Diagram:
                    if (TryGetGroupingDiagram(relatedProxy, out var diagram))
                    {
                        return new ProxyBasedRelatedGroup(ProxyBase.Get(token.Context, diagram)).YieldThis<IRelatedContextGroup>();
                    }

                    return new UnassignedRelatedContextGroup(token.Context.Storage).YieldThis<IRelatedContextGroup>();

                case GroupMode.Stereotype:
                    var stereoTypeProxy = relatedProxy.GetStereoType();
                    if (stereoTypeProxy != null)
                    {
                        return new StereotypeRelatedContextGroup(stereoTypeProxy).YieldThis<IRelatedContextGroup>();
                    }

                    return new UnassignedRelatedContextGroup(token.Context.Storage).YieldThis<IRelatedContextGroup>();

                case GroupMode.Type:
                    return new RelatedEntityTypeRelatedContextGroup(relatedProxy).YieldThis<IRelatedContextGroup>();
            }

            return Enumerable.Empty<IRelatedContextGroup>();
        }

        /// <summary>
        /// Builds the facet view selection used to navigate to a related proxy. The facet and view
        /// start from the token, but are replaced by the facet named on the parent adapter (or the
        /// entity adapter when there is no parent) when that facet is known; its named view is
        /// used, or its default view when the name is blank or unknown. Origin, context and variant
        /// keys come from release management, an expired entity may switch to the expired view, and
        /// Location then decides the version key. Detail and Widget navigation replace that result.
        /// </summary>
        public override FacetViewSelection GetSelection(ContextToken token, ProxyBase proxy, EntityAdapter parentEntityAdapter, EntityAdapter entityAdapter)
        {
            var selection = base.GetSelection(token, proxy, parentEntityAdapter, entityAdapter);

            var eA = parentEntityAdapter ?? entityAdapter;
            var f = token.Facet;
            var fv = token.FacetView;

            if (!string.IsNullOrWhiteSpace(eA.FacetName) && token.Context.Rules.Facets.TryGetValue(eA.FacetName, out var parentFacet))
            {
                f = parentFacet;
                if (string.IsNullOrWhiteSpace(eA.FacetViewKey) || !f.Type.FacetViews.TryGetValue(eA.FacetViewKey, out fv))
                {
                    fv = f.DefaultFacetView;
                }
            }

            var releaseBehaviour = token.Context.Behaviours.ReleaseBehaviour;
            // For an element container the proxy's own id is the origin key, and there is no
            // shape-based context origin and no variant. Otherwise the adapter's origin key is
            // used, the context origin comes from the defining shape or, failing that, the
            // hierarchical shape (falling back to the entity origin key), and the variant key
            // comes from the release behaviour.
            var isElementContainer = releaseBehaviour.IsElementContainer(eA.Proxy?.PrimaryEntity);
            var calculatedEntityOriginKey = isElementContainer ? proxy.Id : eA.EntityOriginKey;
            var calculatedContextOriginKey = (isElementContainer ? null : (proxy.DefiningShape?.OriginKey ?? proxy.HierarchicalShape?.OriginKey)) ?? calculatedEntityOriginKey;
            var calculatedVariantKey = isElementContainer ? null : releaseBehaviour.GetVariant(proxy.PrimaryEntity)?.Key;

            // If either the proxy's entity or the adapter's entity is expired, the facet type's
            // expired view is used, but only when a CombinedFacetView with exactly that key
            // exists; otherwise fv stays as chosen above.
            if (releaseBehaviour.IsInStateExpired(proxy.PrimaryEntity) || releaseBehaviour.IsInStateExpired(eA.Proxy?.PrimaryEntity))
            {
                if (!string.IsNullOrWhiteSpace(f.Type.ExpiredViewName))
                {
                    var expiredFacetView = f.Type.OrderedFacetViews.FirstOrDefault(view => view is CombinedFacetView && (view.Key?.Equals(f.Type.ExpiredViewName) ?? false));
                    if (expiredFacetView != null)
                    {
                        fv = expiredFacetView;
                    }
                }
            }

            FacetViewSelection result;
            switch (Location)
            {
                // Reverse and None derive the version key themselves: first the diagram of the
                // defining (or hierarchical) shape when it is under version management, then the
                // proxy's own entity when it is. In those two cases the element container's origin
                // key replaces the entity origin key; when neither applies, there is no version
                // key.
                case ShapeLocation.Reverse:
                case ShapeLocation.None:
                    var shapeToken = proxy.DefiningShape?.Diagram;
                    shapeToken ??= proxy.HierarchicalShape?.Diagram;
                    var associationDiagram = shapeToken;

                    if (associationDiagram != null && releaseBehaviour.IsUnderVersionManagement(associationDiagram))
                    {
                        var elementContainer = releaseBehaviour.GetElementContainer(associationDiagram);
                        result = new FacetViewSelection(
                            new ContextToken(proxy.Context, token.Role, token.User, f, fv, token.CancellationToken),
                            elementContainer.OriginKey, calculatedContextOriginKey, calculatedVariantKey,
                            associationDiagram.OriginKey, selection.SelectionKeys, null);
                    }
                    else if (releaseBehaviour.IsUnderVersionManagement(proxy.PrimaryEntity))
                    {
                        var elementContainer = releaseBehaviour.GetElementContainer(proxy.PrimaryEntity);
                        result = new FacetViewSelection(
                            new ContextToken(proxy.Context, token.Role, token.User, f, fv, token.CancellationToken),
                            elementContainer.OriginKey, calculatedContextOriginKey, calculatedVariantKey,
                            proxy.PrimaryEntity.OriginKey, selection.SelectionKeys, null);
                    }
                    else
                    {
                        result = new FacetViewSelection(
                            new ContextToken(proxy.Context, token.Role, token.User, f, fv, token.CancellationToken),
                            calculatedEntityOriginKey, calculatedContextOriginKey, calculatedVariantKey,
                            null, selection.SelectionKeys, null);
                    }

                    break;
                // Auto keeps the facet and view of the base selection instead of the
                // adapter-derived ones, and passes the result through the data source's
                // ValidateSelection.
                case ShapeLocation.Auto:
                    result = selection.FacetView.DataSource.ValidateSelection(new FacetViewSelection(
                        new ContextToken(proxy.Context, token.Role, token.User, selection.Facet, selection.FacetView, token.CancellationToken),
                        calculatedEntityOriginKey, calculatedContextOriginKey, calculatedVariantKey,
                        selection.VersionKey, selection.SelectionKeys, null));
                    break;
                // Global and Local keep the base selection's version key but use the
                // adapter-derived facet and view.
                default:
                    result = new FacetViewSelection(
                        new ContextToken(proxy.Context, token.Role, token.User, f, fv, token.CancellationToken),
                        calculatedEntityOriginKey, calculatedContextOriginKey, calculatedVariantKey,
                        selection.VersionKey, selection.SelectionKeys, null);
                    break;
            }

            // These navigation types discard the Location result and always use the base
            // selection's version key.
            switch (Navigation)
            {
                case NavigationType.Detail:
                    // Prefers the current view when it is a property grid, then a view keyed
                    // "Detail", then the first property grid view of the facet type; the result is
                    // null when the facet type has none of these.
                    var actualFacetView = (fv.Type == FacetViewType.PropertyGrid) ? fv :
                        f.Type.FacetViews.TryGetValue("Detail", out var detailFacetView) ? detailFacetView :
                        f.Type.OrderedFacetViews.FirstOrDefault(v => v.Type == FacetViewType.PropertyGrid);

                    return new FacetViewSelection(
                        new ContextToken(proxy.Context, token.Role, token.User, f, actualFacetView, token.CancellationToken),
                        calculatedEntityOriginKey, calculatedContextOriginKey, calculatedVariantKey,
                        selection.VersionKey, selection.SelectionKeys, null);

                case NavigationType.Widget:
                    return new FacetViewSelection(
                        new ContextToken(proxy.Context, token.Role, token.User, f, fv, token.CancellationToken),
                        calculatedEntityOriginKey, calculatedContextOriginKey, calculatedVariantKey,
                        selection.VersionKey, selection.SelectionKeys, null);
            }

            return result;
        }

        /// <summary>
        /// Limit 1 only affects the None and Reverse paths; the Global and Local paths ignore the
        /// limit and are lazy iterators. A null context proxy counts as empty without querying
        /// anything.
        /// </summary>
        public override bool IsEmpty(ContextToken token, ProxyBase contextProxy) => contextProxy == null || GetLimited(token, contextProxy, 1).IsEmpty();

        /// <summary>
        /// Uses HasFlag, so a kind that combines several flags matches each of them, and kindType
        /// None matches every kind.
        /// </summary>
        public override bool IsOfKindType(IMethod method, IEntity entity, KindType kindType) => GetKind(method, entity).HasFlag(kindType);

        /// <summary>
        /// With the facet permissions feature active, a related-context token that lacks
        /// ShowElement permission makes the context read-only before the detailed checks run; when
        /// no related-context token is created, this check is skipped.
        /// </summary>
        public override bool IsReadOnly(ContextToken token, ProxyBase contextProxy)
        {
            if (token.Context.ActivatedFeatures.Contains("FacetPermissionsFeature"))
            {
                var relatedContextToken = CreateRelatedContextToken(token);
                if (relatedContextToken != null && !relatedContextToken.IsPermitted(null, PermissionType.ShowElement))
                {
                    return true;
                }
            }

            return IsReadOnlyInternal(token, contextProxy);
        }

        /// <summary>
        /// Yields at most one connection item between the context and related items, searching both
        /// orientations. When none exists and the related item is a version entity, its element
        /// container is tried instead. With relation filters configured, the first connection whose
        /// type is a filter key is chosen; otherwise the first connection found.
        /// </summary>
        internal override IEnumerable<IEntity> GetAdditionalExtendedInfoEntities(ProxyBase contextProxy, ProxyBase relatedProxy)
        {
            IItem referenceConnectionItem = null;
            if (contextProxy.PrimaryEntity is IItem contextItem
                && relatedProxy.PrimaryEntity is IItem relatedItem)
            {
                // also try to find and show business mapping reference
                var itemConnections = StorageUtility.Yield(
                    contextItem.GetConnectionItem(relatedItem),
                    relatedItem.GetConnectionItem(contextItem));
                if (itemConnections.IsEmpty() && relatedProxy.Context.Behaviours.ReleaseBehaviour.IsVersionEntity(relatedItem))
                {
                    relatedItem = relatedProxy.Context.Behaviours.ReleaseBehaviour.GetElementContainer(relatedItem);
                    if (relatedItem != null)
                    {
                        itemConnections = StorageUtility.Yield(
                            contextItem.GetConnectionItem(relatedItem),
                            relatedItem.GetConnectionItem(contextItem));
                    }
                }

                referenceConnectionItem = OrderedRelationFilters.IsNotEmpty() ? itemConnections.FirstOrDefault(c => c.Type.In(OrderedRelationFilters.Select(f => f.Key))) : itemConnections.FirstOrDefault();
            }

            if (referenceConnectionItem != null)
            {
                yield return referenceConnectionItem;
            }
        }

        /// <summary>
        /// Fetches one batch of candidate items of the adjusted types into the caller's paging
        /// loop. Without a configured FacetView it queries storage directly for items the user may
        /// open. With a FacetView it asks that view's data source for the current page and maps
        /// each proxy to its element container or mapped item, leaving paging to the data source.
        /// When no matching facet view is found, paging ends and the batch is empty.
        /// </summary>
        protected IEnumerable<IItem> FetchCandidatesFromStorage(ContextToken token, string filterText, IItem contextItem,
            ReleaseCycleBehaviourBase releaseBehaviour, HashSet<string> adjustedTypes, Paging paging)
        {
            IEnumerable<IItem> fetchedAllCandidates = Enumerable.Empty<IItem>();

            if (string.IsNullOrWhiteSpace(FacetView))
            {
                // get fast via storage (this covers the most cases)
                var method = token.Context.Method;
#pragma warning disable CA1307, HeuristicUnreachableCode
                fetchedAllCandidates = contextItem.Storage.FindEntities<IItem>(null, adjustedTypes, null, null, null, null, PermissionType.OpenElement).Where(candidate =>
                {
                    // A null filter accepts every candidate without resolving its type.
                    if (filterText == null)
                    {
                        return true;
                    }

                    // When a filter is given, candidates whose type the method does not resolve
                    // are dropped.
                    var type = method.ItemTypes[candidate.Type];
                    if (type == null)
                    {
                        return false;
                    }

                    var keyAndNameAttributes = type.OrderedAttributeTypes.Where(a => a.Kind.HasFlag(KindType.Name) || a.Kind.HasFlag(KindType.Key));
                    // Matching is a case-insensitive substring test on each key or name attribute,
                    // read in the data culture; a missing value reads as the empty default.
                    // Example: filter "ord" matches an item whose name attribute is "Purchase
                    // Order".
                    return keyAndNameAttributes.Any(a => candidate.GetAttributeValue<string>(a.Key, string.Empty, ExternalServices.GetDataCulture()).IndexOf(filterText, StringComparison.OrdinalIgnoreCase) >= 0);
                });
#pragma warning restore CA1307, HeuristicUnreachableCode

                // The storage query is not paged and returns everything in one pass, so the
                // caller's loop must not request another page.
                paging.HasProbablyMorePages = false;
            }
            else
            {
                // get via facet view (more restricting, fallback)
                Facet facet = null;
                // Without a configured Facet, the first facet that has the view and serves at
                // least one adjusted element type is used.
                if (string.IsNullOrWhiteSpace(Facet))
                {
                    facet = token.Context.Rules.Facets.Values.FirstOrDefault(f => f.Type.FacetViews.ContainsKey(FacetView) && f.Type.ElementTypesByTypeString.Keys.Intersect(adjustedTypes).IsNotEmpty());
                }
                else
                {
                    token.Context.Rules.Facets.TryGetValue(Facet, out facet);
                }

                if (facet != null && facet.Type.FacetViews.TryGetValue(FacetView, out var rootFacetView))
                {
                    // A hierarchical data source is treated as a configuration error and throws
                    // instead of returning a flat candidate list.
                    if (rootFacetView.DataSource.IsHierarchical)
                    {
                        throw new InvalidOperationException($"There is a misconfiguration! The connected items context \"{Key}\" can not retrieve candidates from a hierarchical view!");
                    }

                    var innerToken = new ContextToken(token.Context, token.Role, token.User, facet, rootFacetView, token.CancellationToken);
                    // Versions are selected with ReleasedOrLastInProcess, and each proxy is mapped
                    // back to its element container, or to its mapped item when there is none, so
                    // candidates are items rather than versions; results that are not items are
                    // dropped by OfType.
                    fetchedAllCandidates = innerToken.FacetView.DataSource
                        .FindProxies(innerToken, null, adjustedTypes, paging, filterText, LastVersionStrategy.ReleasedOrLastInProcess)
                        .Select(p => releaseBehaviour.GetElementContainer(p.PrimaryEntity) ?? p.GetMappedItem())
                        .OfType<IItem>();
                }
                else
                {
                    paging.HasProbablyMorePages = false;
                }
            }

            return fetchedAllCandidates;
        }

        /// <summary>
        /// Limit 0 means no cap in the None and Reverse paths; Global and Local take no limit at
        /// all.
        /// </summary>
        protected override IEnumerable<ProxyBase> GetInternal(ContextToken token, ProxyBase contextProxy)
        {
            return GetLimited(token, contextProxy, 0);
        }

        /// <summary>
        /// Decides the read-only state per detected location, after a general EditElement
        /// permission check on the primary entity. Global checks the data source, show-mapping
        /// proxies and the association diagram's read-only contexts. Local checks shape presence,
        /// lane relevance, shape references and interface variants. Other locations check interface
        /// shapes, the data source and the entity's read-only-context attribute. Privileged users
        /// and views with OverrideReadOnlyContext Never skip only the final read-only-context
        /// checks; the structural checks before them still apply.
        /// </summary>
        protected override bool IsReadOnlyInternal(ContextToken token, ProxyBase contextProxy)
        {
            var relationEntity = contextProxy.RelationEntity;
            var method = token.Context.Method;
            if (!token.IsPermitted(contextProxy.PrimaryEntity, PermissionType.EditElement))
            {
                return true;
            }

            var shapeLocation = DetectShapeLocation(token, contextProxy, out var defaultShape);
            switch (shapeLocation)
            {
                case ShapeLocation.Global:
                    if (token.FacetView.DataSource.IsReadOnly(token, contextProxy) && !IsAlwaysEditable)
                    {
                        return true;
                    }

                    // This rule applies only when Location is configured explicitly; under Auto, a
                    // proxy with both shapes falls through to the checks below.
                    if (Location != ShapeLocation.Auto && contextProxy.HierarchicalShape != null && contextProxy.DefiningShape != null)
                    {
                        // show mapping does not allow the edit relation so return readOnly
                        return true;
                    }

                    // A diagram relation entity is read-only when no association diagram can be
                    // obtained. Otherwise it is read-only when either the association diagram's
                    // collection context or the diagram's own read-only context is All, unless
                    // IsAlwaysEditable is set.
                    if (relationEntity is IDiagram relationDiagram)
                    {
                        if (!relationDiagram.TryGetOrCreateAssociationDiagram(out var relationDiagramAssociationDiagram))
                        {
                            return true;
                        }
                        else
                        {
                            if (token.User.IsPrivileged)
                            {
                                return false;
                            }

                            if (token.FacetView.OverrideReadOnlyContext == ReadOnlyContext.Never)
                            {
                                return false;
                            }

                            return (relationDiagramAssociationDiagram.GetReadOnlyCollectionContext() == ReadOnlyCollectionContext.All
                                || relationDiagram.GetReadOnlyContext() == ReadOnlyContext.All) && !IsAlwaysEditable;
                        }
                    }

                    if (relationEntity is IItem relationItem)
                    {
                        // For an item, interface shapes are read-only even for privileged users.
                        // An item without an association diagram falls through to the final return
                        // true.
                        if (defaultShape != null && defaultShape.IsInterfaceShape())
                        {
                            return true;
                        }

                        if (token.User.IsPrivileged)
                        {
                            return false;
                        }

                        if (relationItem.TryGetOrCreateAssociationDiagram(out var relationItemAssociationDiagram))
                        {
                            if (token.FacetView.OverrideReadOnlyContext == ReadOnlyContext.Never)
                            {
                                return false;
                            }

                            return (relationItemAssociationDiagram.GetReadOnlyCollectionContext() == ReadOnlyCollectionContext.All
                                || relationItem.GetReadOnlyContext() == ReadOnlyContext.All) && !IsAlwaysEditable;
                        }
                    }

                    // Also reached for relation entities that are neither diagram nor item.
                    return true;

                case ShapeLocation.Local:
                    if (defaultShape == null)
                    {
                        return true;
                    }

                    // Unless the context is always editable, the data source's read-only state
                    // counts only when the proxy has no element type or the primary entity lacks
                    // the ATX_AUTHOR attribute; entities that carry that attribute skip the data
                    // source check.
                    if (!IsAlwaysEditable)
                    {
                        if (contextProxy.ElementType == null || contextProxy.PrimaryEntity.GetAttribute("ATX_AUTHOR", CultureInfo.InvariantCulture) == null)
                        {
                            if (token.FacetView.DataSource.IsReadOnly(token, contextProxy))
                            {
                                return true;
                            }
                        }
                    }

                    // Only an explicitly configured Local, not one inferred under Auto, requires
                    // the proxy to have a shape and the context shape to be lane-relevant for this
                    // context.
                    if (Location == ShapeLocation.Local)
                    {
                        if ((contextProxy.HierarchicalShape == null && contextProxy.DefiningShape == null)
                            || !ShapeHelper.CheckLaneRelevanceByMethod(defaultShape, token.Context.Method, defaultShape.Diagram, this))
                        {
                            return true;
                        }
                    }

                    var diagram = defaultShape.Diagram;
                    if (diagram == null)
                    {
                        return true;
                    }

                    var diagramProxy = ProxyBase.Get(token.Context, diagram);
                    // An interface shape is read-only when the diagram proxy's collection is
                    // read-only at diagram level.
                    if (defaultShape.IsInterfaceShape() && diagramProxy != null && diagramProxy.ReadOnlyCollectionContext.HasFlag(ReadOnlyCollectionContext.Diagram))
                    {
                        return true;
                    }

                    // Read-only when the diagram type has no shape reference for any related
                    // filter, or none for any relation filter. All returns true on an empty set,
                    // so a context with no related filters or no relation filters is read-only
                    // here.
                    if (RelatedFilters.All(f => method.GetDiagramShapeReference(diagram.Type, f.Key) == null) || RelationFilters.All(f => method.GetDiagramShapeReference(diagram.Type, f.Key) == null))
                    {
                        // related ids not found on diagram
                        return true;
                    }

                    // Applies only to interface shapes on a diagram whose flow is not localized;
                    // any variant root along the data source's root path to the diagram makes the
                    // context read-only.
                    if (defaultShape.IsInterfaceShape() && !token.Context.Behaviours.ReleaseBehaviour.IsFlowLocalized(diagram))
                    {
                        var rootPath = token.FacetView.DataSource.GetRootPath(token, diagramProxy).ToList();
                        if (rootPath.Any(p => token.Context.Behaviours.ReleaseBehaviour.IsVariantRoot(p.PrimaryEntity)))
                        {
                            // do not allow to connect interface variant from within "root" in localized flow
                            return true;
                        }
                    }

                    if (token.User.IsPrivileged)
                    {
                        return false;
                    }

                    if (token.FacetView.OverrideReadOnlyContext == ReadOnlyContext.Never)
                    {
                        return false;
                    }

                    // && binds tighter than ||, so IsAlwaysEditable cancels each of the two
                    // read-only causes: the release behaviour marking the diagram read-only, and
                    // an All read-only context on the shape's item.
                    return token.Context.Behaviours.ReleaseBehaviour.IsReadOnly(diagram) && !IsAlwaysEditable
                        || defaultShape.Item.GetReadOnlyContext() == ReadOnlyContext.All && !IsAlwaysEditable;
            }

            // Reached for Reverse, None and any other location value.
            if (defaultShape.IsInterfaceShape() || (contextProxy != null && contextProxy.DefiningShape.IsInterfaceShape()))
            {
                return true;
            }

            if (token.FacetView.DataSource.IsReadOnly(token, contextProxy) && !IsAlwaysEditable)
            {
                return true;
            }

            // The shape's item is checked when there is a shape, otherwise the relation entity. It
            // is read-only only when its read-only-context attribute is All and the view does not
            // override with Never.
            IEntity entityToCheckRedOnly = defaultShape == null ? relationEntity : defaultShape.Item;
            return token.FacetView.OverrideReadOnlyContext == ReadOnlyContext.Never
                ? false
                : entityToCheckRedOnly.GetAttributeValue<ReadOnlyContext>("application/x-attribute.readonly-context", null) == ReadOnlyContext.All;
        }

        /// <summary>
        /// Validates, then connects the related item to the context. The order matters:
        /// semantically equivalent proxies are rejected first, the related proxy is swapped for its
        /// element container when it has one so the link goes to the container, write access is
        /// checked on the resulting type, existing links are detected with a privileged token
        /// derived from the caller's, and only then CanAdd and the location-specific connect run.
        /// Validation failures return Error, Warning or NoChanges with the matching resource
        /// message.
        /// </summary>
        protected override OperationResult OnAdd(ContextToken token, ProxyBase contextProxy, ProxyBase relatedProxy)
        {
            if (contextProxy == null || relatedProxy == null)
            {
                return new OperationResult(OperationResultType.Error, Resources.OpResult_InvalidOperation);
            }

            var relatedItem = relatedProxy.GetMappedItem();
            var relatedDiagram = relatedProxy.GetMappedDiagram();

            if (AreSemanticallyEquivalent(token, contextProxy, relatedProxy))
            {
                return new OperationResult(OperationResultType.Warning, Resources.OpResult_OperationNotSupported);
            }

            var elementContainer = token.Context.Behaviours?.ReleaseBehaviour.GetElementContainer(relatedProxy.PrimaryEntity);
            if (elementContainer != null)
            {
                // Write access is checked against the container's type, not the version's type.
                if (!CheckFilterAccessMode(elementContainer?.Type, FilterAccessMode.Write, token.User))
                {
                    return new OperationResult(OperationResultType.Error, Resources.OpResult_InvalidOperation);
                }

                relatedProxy = ProxyBase.Get(token.Context, elementContainer);
                relatedItem = relatedProxy.GetMappedItem();
            }
            else if (!CheckFilterAccessMode(relatedItem?.Type ?? relatedDiagram?.Type, FilterAccessMode.Write, token.User))
            {
                return new OperationResult(OperationResultType.Error, Resources.OpResult_InvalidOperation);
            }

            // A related diagram without a mapped item cannot be connected, even when the access
            // check passed.
            if (relatedItem == null)
            {
                return new OperationResult(OperationResultType.Error, Resources.OpResult_InvalidOperation);
            }

            if (Contains(ContextToken.CreatePrivilegedContextToken(token), contextProxy, relatedProxy))
            {
                return new OperationResult(OperationResultType.NoChanges, Resources.OpResult_ExistingRelatedEntity);
            }

            // Any failing CanAdd condition, including the diagram shape limit, is reported with
            // the maximum-reached warning message.
            if (!CanAdd(token, contextProxy))
            {
                return new OperationResult(OperationResultType.Warning, Resources.OpResult_RelatedEntityMaximumReached);
            }

            var contextEntity = contextProxy.RelationEntity;
            var method = token.Context.Method;

            var detectedShapeLocation = DetectShapeLocation(token, contextProxy, out var contextEntityShape);

            return ConnectForShapeLocation(token, relatedItem, contextEntity, method, detectedShapeLocation, contextEntityShape);
        }

        /// <summary>
        /// Removes the link between the context and the related item according to the detected
        /// location. The related item is normalized to its element container when it has one, and
        /// write access is checked on the resulting type. Global and Local delete the matching
        /// connection shapes on the association or local diagram through Remove; the default path
        /// deletes the connection item found between the two items. Auto fails with a logged error.
        /// </summary>
        protected override OperationResult OnRemove(ContextToken token, ProxyBase contextProxy, ProxyBase relatedProxy)
        {
            if (contextProxy == null || relatedProxy == null)
            {
                return new OperationResult(OperationResultType.Error, Resources.OpResult_InvalidOperation);
            }

            var relatedItem = relatedProxy.PrimaryEntity.GetItemOfEntity();
            if (relatedItem == null)
            {
                return new OperationResult(OperationResultType.Error, Resources.OpResult_InvalidOperation);
            }

            var elementContainer = token.Context.Behaviours?.ReleaseBehaviour.GetElementContainer(relatedProxy.PrimaryEntity);
            if (elementContainer != null)
            {
                if (!CheckFilterAccessMode(elementContainer?.Type, FilterAccessMode.Write, token.User))
                {
                    return new OperationResult(OperationResultType.Error, Resources.OpResult_InvalidOperation);
                }

                relatedItem = elementContainer;
            }
            else if (!CheckFilterAccessMode(relatedItem.Type, FilterAccessMode.Write, token.User))
            {
                return new OperationResult(OperationResultType.Error, Resources.OpResult_InvalidOperation);
            }

            var contextEntity = contextProxy.RelationEntity;
            var offerLocation = DetectShapeLocation(token, contextProxy, out var contextEntityShape);
            switch (offerLocation)
            {
                case ShapeLocation.Auto:
                    // Detection returns Auto only when Location is Auto and the relation entity
                    // has neither a known diagram type nor an item of a known type.
                    token.Context.EventLog.LogError(0, "The shape location could not be detected for entity type '{0}'.", contextEntity?.Type);
                    return new OperationResult(OperationResultType.Error, Resources.OpResult_ConnectShapeFailed);

                case ShapeLocation.Global:
                    if (contextEntity is IDiagram)
                    {
                        // the destination entity can be an attribute (for a diagram only an IItem can be an attribute value).
                        var contextDiagram = contextEntity as IDiagram ?? contextProxy.PrimaryEntity as IDiagram;
                        contextDiagram ??= contextEntityShape.GetChildDiagram(null, token);

                        // in the case of a single value attribute we have no diagram on the shape, so try to find one over the entity object.
                        var itemEntity = contextEntity.GetItemOfEntity();
                        if (itemEntity == null)
                        {
                            // Eventually the proxy shape and it's diagram was deleted already by someone else
                            return new OperationResult(OperationResultType.Error, Resources.OpResult_InvalidOperation);
                        }

                        // Same fallback as in GetCandidates: the diagram's association diagram
                        // first, then the item's own association diagram.
                        if ((contextDiagram == null || !contextDiagram.TryGetOrCreateAssociationDiagram(out var associationDiagram)) &&
                            !itemEntity.TryGetOrCreateAssociationDiagram(out associationDiagram))
                        {
                            return new OperationResult(OperationResultType.Error, Resources.OpResult_InvalidOperation);
                        }

                        // The context item's shapes on the association diagram are the anchors;
                        // Remove looks for a connection shape between one of them and a shape of
                        // the related item.
                        var existingShapesOfContextEntity = associationDiagram.GetShapesOf(itemEntity);
                        var isRemoved = Remove(existingShapesOfContextEntity, relatedItem, associationDiagram, token);
                        if (isRemoved)
                        {
                            return new OperationResult(OperationResultType.Success, Resources.OpResult_RemoveSucceeded);
                        }
                    }
                    else if (contextEntity is IItem)
                    {
                        var item = contextEntity.GetItemOfEntity();
                        if (item == null)
                        {
                            return new OperationResult(OperationResultType.Error, Resources.OpResult_InvalidOperation);
                        }

                        if (!item.TryGetOrCreateAssociationDiagram(out var associationDiagram))
                        {
                            return new OperationResult(OperationResultType.Error, Resources.OpResult_InvalidOperation);
                        }

                        var existingShapesOfContextEntity = associationDiagram.GetShapesOf(item);
                        var isRemoved = Remove(existingShapesOfContextEntity, relatedItem, associationDiagram, token);
                        if (isRemoved)
                        {
                            return new OperationResult(OperationResultType.Success, Resources.OpResult_RemoveSucceeded);
                        }
                    }

                    // Also reached when the context entity is neither diagram nor item, or when no
                    // matching connection shape was found.
                    return new OperationResult(OperationResultType.Error, Resources.OpResult_RemoveFailed);

                case ShapeLocation.Local:
                    if (contextEntityShape == null)
                    {
                        return new OperationResult(OperationResultType.Error, Resources.OpResult_InvalidOperation);
                    }

                    // Local removal anchors only on the context shape itself, on that shape's own
                    // diagram.
                    var isRemovedLocalElement = Remove(contextEntityShape.YieldThis(), relatedItem, contextEntityShape.Diagram, token);
                    if (isRemovedLocalElement)
                    {
                        return new OperationResult(OperationResultType.Success, Resources.OpResult_RemoveSucceeded);
                    }

                    return new OperationResult(OperationResultType.Error, Resources.OpResult_RemoveFailed);

                default:
                    var proxyEntity = contextProxy.RelationEntity.GetItemOfEntity();
                    if (proxyEntity == null)
                    {
                        return new OperationResult(OperationResultType.Error, Resources.OpResult_InvalidOperation);
                    }

                    // Looks for a connection item of a relation-filter type that appears both in
                    // the context item's targets and in the related item's sources, then for the
                    // opposite orientation. Only the first match is deleted; the two items
                    // themselves stay. This path does not consult Direction.
                    var itemToRemove =
                        proxyEntity.GetTargetItems(RelationFilters.Keys)
                            .Join(
                                relatedItem.GetSourceItems(RelationFilters.Keys),
                                i => i.PrimaryKey,
                                i => i.PrimaryKey,
                                (i1, i2) => i1)
                        .FirstOrDefault()
                        ??
                        proxyEntity.GetSourceItems(RelationFilters.Keys)
                            .Join(
                                relatedItem.GetTargetItems(RelationFilters.Keys),
                                i => i.PrimaryKey,
                                i => i.PrimaryKey,
                                (i1, i2) => i1)
                        .FirstOrDefault();

                    if (itemToRemove != null)
                    {
                        itemToRemove.Storage.Delete(itemToRemove.PrimaryKey);
                        return new OperationResult(OperationResultType.Success, Resources.OpResult_RemoveSucceeded);
                    }

                    return new OperationResult(OperationResultType.Error, Resources.OpResult_InvalidOperation);
            }
        }

        /// <summary>
        /// Creates the link for the detected location and turns the outcome into an
        /// OperationResult. Global connects from the context item's shape on its association
        /// diagram, Local from the given shape, and the default path directly between items. Each
        /// limits connection types to GetAllRelationFilters and passes Direction. Auto and Reverse
        /// never connect, and neither does a case with a missing association diagram or shape;
        /// these end as ConnectShapeFailed.
        /// </summary>
        private OperationResult ConnectForShapeLocation(ContextToken token, IItem relatedItem, IEntity contextEntity, IMethod method, ShapeLocation detectedShapeLocation, IShape shape)
        {
            IItem contextItem = null;
            IItem connectionItem = null;
            var wantConnect = false;

            switch (detectedShapeLocation)
            {
                case ShapeLocation.Auto:
                    token.Context.EventLog.LogError(0, "The shape location could not be detected for entity type '{0}'.", contextEntity?.Type);
                    break;

                case ShapeLocation.Global:
                    IDiagram associationDiagram = null;
                    contextItem = contextEntity as IItem;
                    // For a diagram context, the linking item is the diagram's linked object item,
                    // and the diagram's own association diagram is tried before the item's.
                    if (contextEntity is IDiagram contextDiagram)
                    {
                        contextItem = contextDiagram.GetLinkedObjectItem();
                        contextDiagram.TryGetOrCreateAssociationDiagram(out associationDiagram);
                    }

                    if (contextItem == null || (associationDiagram == null && !contextItem.TryGetOrCreateAssociationDiagram(out associationDiagram)))
                    {
                        break;
                    }

                    var relationFilters = GetAllRelationFilters(contextItem, method);
                    var associationShape = associationDiagram.GetShapesOf(contextItem).FirstOrDefault();
                    if (associationShape == null)
                    {
                        break;
                    }

                    // The first predicate excludes structure-building references; the second
                    // accepts only connection types that are keys of the relation filter
                    // dictionary.
                    wantConnect = associationShape.Connect(relatedItem, out _, out _, r => !r.IsStructureBuilding, t => relationFilters.ContainsKey(t.Name), Direction);
                    break;

                case ShapeLocation.Local:
                    if (shape == null)
                    {
                        break;
                    }

                    contextItem = shape.Item;
                    relationFilters = GetAllRelationFilters(contextItem, method);
                    wantConnect = shape.Connect(relatedItem, out _, out _, r => !r.IsStructureBuilding, t => relationFilters.ContainsKey(t.Name), Direction);
                    break;

                case ShapeLocation.Reverse:
                    // auto connect is disabled
                    break;

                default:
                    contextItem = contextEntity.GetItemOfEntity();
                    if (contextItem == null)
                    {
                        // Unlike the other cases, a missing item returns InvalidOperation directly
                        // instead of falling through to ConnectShapeFailed.
                        return new OperationResult(OperationResultType.Error, Resources.OpResult_InvalidOperation);
                    }

                    relationFilters = GetAllRelationFilters(contextItem, method);
                    // Only this overload of Connect hands back the created connection item, which
                    // the SetTimestamp step needs.
                    wantConnect = contextItem.Connect(relatedItem, out _, out _, out connectionItem, out _, t => relationFilters.ContainsKey(t.Name), Direction);
                    break;
            }

            if (!wantConnect)
            {
                return new OperationResult(OperationResultType.Error, Resources.OpResult_ConnectShapeFailed);
            }

            if (SetTimestamp && connectionItem != null)
            {
                // The value is DateTime.Now ticks, so it is local time rather than UTC.
                connectionItem.SetSystemAttributeValue("application/x-timestamp", DateTime.Now.Ticks, null);
            }

            return new OperationResult(OperationResultType.Success, Resources.OpResult_ConnectShapeSucceeded);
        }

        /// <summary>
        /// Resolves the effective location and also returns the context shape from GetShape. A
        /// configured Location other than Auto is returned directly. Under Auto, an interface shape
        /// gives Local when every related filter maps to a lane-relevant corona reference and every
        /// relation filter to a corona connection reference on its diagram, and Global otherwise.
        /// No shape inside an edit-attributes dialog gives None. Otherwise the relation entity's
        /// diagram type, or its item's type, decides. An unknown type leaves Auto.
        /// </summary>
        private ShapeLocation DetectShapeLocation(ContextToken token, ProxyBase contextProxy, out IShape shape)
        {
            IEntity relationEntity = contextProxy.RelationEntity;
            shape = GetShape(token, contextProxy);
            // Copied into a local variable because an out parameter cannot be captured by the
            // lambdas below.
            var internalShape = shape;

            if (Location != ShapeLocation.Auto)
            {
                return Location;
            }

            if (shape.IsInterfaceShape())
            {
                // All is true on an empty filter set, so an interface shape with no related and no
                // relation filters resolves to Local.
                if (OrderedRelatedFilters.All(f => contextProxy.Context.Method.GetDiagramShapeReference(internalShape.Diagram?.Type, f.Key)?.Type == ShapeRefType.LaneRelevantCorona) &&
                    OrderedRelationFilters.All(f => contextProxy.Context.Method.GetDiagramShapeReference(internalShape.Diagram?.Type, f.Key)?.Type == ShapeRefType.LaneRelevantCoronaConnection))
                {
                    return ShapeLocation.Local;
                }
                else
                {
                    return ShapeLocation.Global;
                }
            }

            if (shape == null && token.FacetView.DataSource is EditAttributesDialogProxyDataSource)
            {
                return ShapeLocation.None;
            }

            var relationDiagramType = token.Context.Method.FindEntityType(relationEntity) as IDiagramType;
            // Example: a type whose AssociationDiagram is empty yields Local; any non-empty value
            // yields Global.
            if (relationDiagramType != null)
            {
                if (String.IsNullOrEmpty(relationDiagramType.AssociationDiagram))
                {
                    return ShapeLocation.Local;
                }

                return ShapeLocation.Global;
            }

            var relationItem = relationEntity.GetItemOfEntity();
            if (relationItem == null)
            {
                return Location;
            }

            var relationItemType = contextProxy.Context.Method.FindEntityType(relationItem) as IItemType;
            if (relationItemType != null)
            {
                if (String.IsNullOrEmpty(relationItemType.AssociationDiagram))
                {
                    return ShapeLocation.Local;
                }

                return ShapeLocation.Global;
            }

            return Location;
        }

        /// <summary>
        /// Gathers the item types of the relation filters, or all item types connectable to the item when no relation filter is configured.
        /// </summary>
        /// <param name="item">The context item </param>
        /// <param name="method">current method configuration</param>
        private Dictionary<string, IItemType> GetAllRelationFilters(IItem item, IMethod method)
        {
            // Example: with no relation filters and context type A, every item type that has a
            // connection with A as source or target is included. With filters, keys unknown to the
            // method map to null values, and these keys still pass the ContainsKey checks used
            // elsewhere.
            return RelationFilters.Count == 0
                ? method.ItemTypes.Values.Where(i => i.OrderedConnections.Count > 0 && i.OrderedConnections.Any(c => c.SourceKey == item.Type || c.TargetKey == item.Type)).ToDictionary(i => i.Name, i => i)
                : RelationFilters.ToDictionary(f => f.Key, f => method.ItemTypes.ContainsKey(f.Key) ? method.ItemTypes[f.Key] : null);
        }

        /// <summary>
        /// Lazily pages through candidate items and yields proxies for those that could be linked.
        /// A candidate's type must be one end of a relation-filter connection whose other end is
        /// the context type, must have a shape type on the given diagram when one is passed, must
        /// not already be related (its last version included for containers), and must not be an
        /// expired release-managed entity. Pages of 30 are requested while fewer than 20 have been
        /// counted and more pages are reported.
        /// </summary>
        private IEnumerable<ProxyBase> GetCandidates(ProxyBase contextProxy, ContextToken token, Dictionary<IPrimaryKey, ProxyBase> existingRelatedEntities, IDiagram diagram = null, string filterText = null)
        {
            var contextItem = contextProxy.RelationEntity.GetItemOfEntity();
            if (contextItem != null)
            {
                // we only exclude candidates with the same primary key in the same type namespace
                // so we have to get some entity from that which is mapped to the same item
                var existingPrimaryMappedEntities = new SortedDictionary<IPrimaryKey, IEntity>();
                if (existingRelatedEntities != null)
                {
                    // Null proxies and proxies without a primary entity are skipped; when a key
                    // appears twice, the later entity overwrites the earlier one.
                    foreach (var proxy in existingRelatedEntities.Select(e => e.Value))
                    {
                        if (proxy != null && proxy.PrimaryEntity != null)
                        {
                            existingPrimaryMappedEntities[proxy.PrimaryEntity.PrimaryKey] = proxy.PrimaryEntity;
                        }
                    }
                }

                existingRelatedEntities = new Dictionary<IPrimaryKey, ProxyBase>();

                var method = token.Context.Method;
                var relationFilters = GetAllRelationFilters(contextItem, method);

                var releaseBehaviour = token.Context.Behaviours.ReleaseBehaviour;
                // Only related filter types that pass the write-access filter check, evaluated
                // without a specific user, are searched.
                var adjustedTypes = new HashSet<string>(OrderedRelatedFilters.Select(f => f.Key).Where(s => CheckFilterAccessMode(s, FilterAccessMode.Write, null)));
                var possibleConnections = relationFilters.Values
                    .Select(i => method.GetItemType(i.Name))
                    .SelectMany(i => i.OrderedConnections)
                    .Where(c => c.SourceKey == contextItem.Type || c.TargetKey == contextItem.Type);
                // For each connection with the context type at one end, the other end is a
                // connectable type. Example: connection A→B with context type A adds B; connection
                // C→A adds C.
                var possibleConnectedTypes = new HashSet<string>(possibleConnections.Select(c => c.SourceKey == contextItem.Type ? c.TargetKey : c.SourceKey));

                var count = 0;
                // The loop also stops when FetchCandidatesFromStorage clears HasProbablyMorePages,
                // which the storage path does after its single pass.
                var paging = new Paging { Page = 1, PageSize = 30, HasProbablyMorePages = true };

                while (count < 20 && paging.HasProbablyMorePages)
                {
                    var fetchedAllCandidates = FetchCandidatesFromStorage(token, filterText, contextItem, releaseBehaviour, adjustedTypes, paging);
                    foreach (var candidate in fetchedAllCandidates)
                    {
                        if (candidate.Type != null && possibleConnectedTypes.Contains(candidate.Type))
                        {
                            var itemType = method.ItemTypes[candidate.Type];
                            if (diagram == null || method.FindShapeType(itemType, diagram) != null)
                            {
                                if (!existingRelatedEntities.ContainsKey(candidate.PrimaryKey) && !existingPrimaryMappedEntities.ContainsKey(candidate.PrimaryKey))
                                {
                                    if (releaseBehaviour != null)
                                    {
                                        // For containers, the last version visible to the role is
                                        // what would be shown, so a container whose last version
                                        // is missing or already related is skipped.
                                        if (releaseBehaviour.IsVersionContainer(candidate) || releaseBehaviour.IsElementContainer(candidate))
                                        {
                                            var lastVersionEntity = releaseBehaviour.GetLastVersionEntity(candidate, token.Role, token.User, LastVersionStrategy.DetectFromRole);
                                            if (lastVersionEntity == null || existingRelatedEntities.ContainsKey(lastVersionEntity.PrimaryKey) || existingPrimaryMappedEntities.ContainsKey(lastVersionEntity.PrimaryKey))
                                            {
                                                continue;
                                            }
                                        }
                                    }

                                    // Expired entities are offered only when they are not under
                                    // release management; without a release behaviour, every
                                    // remaining candidate passes.
                                    if (releaseBehaviour == null || !releaseBehaviour.IsUnderReleaseManagement(candidate) || !releaseBehaviour.IsInStateExpired(candidate))
                                    {
                                        yield return ProxyBase.Get(contextProxy.Context, candidate);

                                        if (count++ >= 20)
                                        {
                                            break;
                                        }
                                    }
                                }
                            }
                        }
                    }

                    // Advancing the page matters only for the facet view path; the storage path
                    // has already ended paging.
                    paging.Page++;
                }
            }
        }

        /// <summary>
        /// Walks two hops from each given shape: to a connection shape accepted by RelationFilters
        /// (by shape type or item type), then to a connected shape accepted by RelatedFilters. The
        /// source side is walked for Direction Source or Both, the target side for Target or Both,
        /// and the two results are merged with Union. Pairs whose connected item type is not
        /// readable for the user are dropped.
        /// </summary>
        private IEnumerable<ConnectionAndConnected<IShape>> GetConnectionAndConnectedShapes(IEnumerable<IShape> shapes, IUser user)
        {
            var rightShapes = Direction.In(Direction.Source, Direction.Both)
                ?
                    (
                        from s in shapes
                        from c in s.GetSourceShapes().Where(c => ContainsRelationFilter(c.Type) || ContainsRelationFilter(c.Item.Type))
                        from s1 in c.GetSourceShapes().Where(s1 => ContainsRelatedFilter(s1.Type) || ContainsRelatedFilter(s1.Item.Type))
                        select new ConnectionAndConnected<IShape>(c, s1)
                    )
                : Enumerable.Empty<ConnectionAndConnected<IShape>>();

            var leftShapes = Direction.In(Direction.Target, Direction.Both)
                ?
                (
                    from s in shapes
                    from c in s.GetTargetShapes().Where(c => ContainsRelationFilter(c.Type) || ContainsRelationFilter(c.Item.Type))
                    from s1 in c.GetTargetShapes().Where(s1 => ContainsRelatedFilter(s1.Type) || ContainsRelatedFilter(s1.Item.Type))
                    select new ConnectionAndConnected<IShape>(c, s1)
                )
                : Enumerable.Empty<ConnectionAndConnected<IShape>>();

            var all = rightShapes.Union(leftShapes).ToList();
            return
                all.Where(s => CheckFilterAccessMode(s.Connected.Item.Type, FilterAccessMode.Read, user));
        }

        /// <summary>
        /// Dispatches on the detected location. The limit reaches only the None and Reverse paths;
        /// Global and Local rely on the caller to stop the lazy enumeration.
        /// </summary>
        private IEnumerable<ProxyBase> GetLimited(ContextToken token, ProxyBase contextProxy, int limit)
        {
            var relationEntity = contextProxy.RelationEntity;
            var shapeLocation = DetectShapeLocation(token, contextProxy, out var shape);
            switch (shapeLocation)
            {
                case ShapeLocation.Auto:
                    return Enumerable.Empty<ProxyBase>();

                case ShapeLocation.Global:
                    return GetLimitedForGlobalShapeLocation(token, contextProxy, relationEntity);

                case ShapeLocation.Local:
                    return GetLimitedForLocalShapeLocation(token, contextProxy, shape);

                case ShapeLocation.Reverse:
                    return GetLimitedForReverseShapeLocation(token, contextProxy, limit, relationEntity);

                default:
                    return GetLimitedForNoneShapeLocation(token, limit, relationEntity);
            }
        }

        /// <summary>
        /// Reads connected proxies from the association diagram of the context diagram or item,
        /// anchored on the context item's shapes there. Each proxy is resolved to its version proxy
        /// for the role, and nulls are dropped. With GroupBy Diagram and scope filtering active, a
        /// proxy is kept only when it has no grouping diagram or that diagram passes the
        /// personalized check. Nothing is returned when no association diagram can be obtained.
        /// </summary>
        private IEnumerable<ProxyBase> GetLimitedForGlobalShapeLocation(ContextToken token, ProxyBase contextProxy, IEntity contextEntity)
        {
            if (contextEntity is IDiagram diagram)
            {
                var item = diagram.GetItemOfEntity();
                if (diagram.TryGetOrCreateAssociationDiagram(out var associationDiagram))
                {
                    var shapesOfAssociationDiagram = associationDiagram.GetShapesOf(item);
                    foreach (var proxyBase in GetProxies(token, contextProxy, shapesOfAssociationDiagram)
                        .Select(p => GetVersionProxyOrSelf(p, token, LastVersionStrategy.RelatedDetectFromRole)).ExcludeNullValues())
                    {
                        var emitProxy = false;

                        // Written as a positive condition; it is equivalent to the negated form
                        // used in the item branch and in the other GetLimitedFor helpers.
                        if (IgnoreScopeFilter || GroupBy != GroupMode.Diagram || !TryGetGroupingDiagram(proxyBase, out var groupDiagram) || IsValidByPersonalized(token, groupDiagram))
                        {
                            emitProxy = true;
                        }

                        if (emitProxy)
                        {
                            yield return proxyBase;
                        }
                    }
                }
            }
            else if (contextEntity is IItem item)
            {
                if (item.TryGetOrCreateAssociationDiagram(out var associationDiagram))
                {
                    var shapesOfAssociationDiagram = associationDiagram.GetShapesOf(item);
                    foreach (var proxyBase in GetProxies(token, contextProxy, shapesOfAssociationDiagram)
                        .Select(p => GetVersionProxyOrSelf(p, token, LastVersionStrategy.RelatedDetectFromRole)).ExcludeNullValues())
                    {
                        var emitProxy = true;
                        if (!IgnoreScopeFilter && GroupBy == GroupMode.Diagram && TryGetGroupingDiagram(proxyBase, out var groupDiagram) && !IsValidByPersonalized(token, groupDiagram))
                        {
                            emitProxy = false;
                        }

                        if (emitProxy)
                        {
                            yield return proxyBase;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Same version resolution and scope filtering as the global path, but anchored on the
        /// single context shape on its own diagram; nothing is returned without a shape or when the
        /// shape has no diagram.
        /// </summary>
        private IEnumerable<ProxyBase> GetLimitedForLocalShapeLocation(ContextToken token, ProxyBase contextProxy, IShape shape)
        {
            if (shape != null)
            {
                var contextDiagram = shape.Diagram;
                if (contextDiagram != null)
                {
                    foreach (var proxyBase in GetProxies(token, contextProxy, shape.YieldThis())
                        .Select(p => GetVersionProxyOrSelf(p, token, LastVersionStrategy.RelatedDetectFromRole)).ExcludeNullValues())
                    {
                        var emitProxy = true;
                        if (!IgnoreScopeFilter && GroupBy == GroupMode.Diagram && TryGetGroupingDiagram(proxyBase, out var groupDiagram) && !IsValidByPersonalized(token, groupDiagram))
                        {
                            emitProxy = false;
                        }

                        if (emitProxy)
                        {
                            yield return proxyBase;
                        }
                    }
                }
            }
            else
            {
                yield break;
            }
        }

        /// <summary>
        /// Reads directly connected items, without going through shapes, for the context item and
        /// related release entities. For an element or version container its last version is added
        /// as well; for a read-only context on a version entity, its element container is added
        /// too. Each item's connected items pass the personalized filter, are resolved to version
        /// proxies and are scope-checked. The activated feature switches the query to
        /// GetConnectionAndConnectedItems.
        /// </summary>
        private IEnumerable<ProxyBase> GetLimitedForNoneShapeLocation(ContextToken token, int limit, IEntity contextEntity)
        {
            var contextItem = contextEntity.GetItemOfEntity();

            var items = new List<IItem>(contextItem.YieldThis());

            var releaseBehaviour = token.Context.Behaviours.ReleaseBehaviour;
            var elementType = releaseBehaviour?.GetReleaseCycleElementType(contextItem);

            if (elementType != null)
            {
                if (elementType.IsElementContainer(contextItem) || elementType.IsVersionContainer(contextItem))
                {
                    // Also add last version of working version or released version
                    if ((releaseBehaviour.GetLastVersionEntity(contextItem, Role.Viewer, token.User,
                        LastVersionStrategy.DetectFromRole) ?? releaseBehaviour.GetLastVersionEntity(contextItem, token.Role, token.User,
                        LastVersionStrategy.DetectFromRole)) is IItem lastVersionEntity)
                    {
                        items.Add(lastVersionEntity);
                    }
                }
            }

            // Only a read-only context also reads the connections of a version entity's element
            // container; the Contains check keeps the list free of duplicates.
            if (ReadOnly && elementType != null && elementType.IsVersionEntity(contextItem))
            {
                var elementContainer = releaseBehaviour.GetElementContainer(contextItem);
                if (elementContainer != null && !items.Contains(elementContainer))
                {
                    items.Add(elementContainer);
                }
            }


            var count = 0;
            foreach (var item in items)
            {
                IEnumerable<IEntity> connectedItems;
                if (token.Context.ActivatedFeatures.Contains("ScopeFiltersForTasksAndProcessStepAppReqConnections"))
                {
                    // limit - count shrinks the query for each later item by what earlier items
                    // already yielded. Example: limit 10 and four proxies from the first item asks
                    // the second item for at most six.
                    connectedItems = IsValidByPersonalized(item.GetConnectionAndConnectedItems(Direction, RelatedFilters.Keys, RelationFilters.Keys, limit - count), token);
                }
                else
                {
                    connectedItems = IsValidByPersonalized(item.GetConnectedItems(Direction, RelatedFilters.Keys, RelationFilters.Keys, limit - count), token);
                }

                foreach (var connectedItem in connectedItems)
                {
                    // A connected item whose version resolution gives null is skipped and not
                    // counted.
                    var proxy = GetVersionProxyOrSelf(GetProxy(token, connectedItem), token, LastVersionStrategy.RelatedDetectFromRole);
                    if (proxy != null)
                    {
                        var emitProxy = true;
                        if (!IgnoreScopeFilter && GroupBy == GroupMode.Diagram && TryGetGroupingDiagram(proxy, out var groupDiagram) && !IsValidByPersonalized(token, groupDiagram))
                        {
                            emitProxy = false;
                        }

                        if (emitProxy)
                        {
                            // Only emitted proxies are counted, so scope-filtered proxies do not
                            // use up the limit.
                            count++;
                            yield return proxy;
                        }
                    }
                }

                // The break only runs once more than limit proxies have been yielded. With limit 0
                // there is no limit and it never triggers.
                if (limit > 0 && count > limit)
                {
                    break;
                }
            }
        }

        /// <summary>
        /// Finds items that reach the context item through shapes, using the paged GetProxies
        /// overload. A diagram context is replaced by its element container, and no item means no
        /// result. The context's element container is searched as well when the context is not
        /// expired, or when it is the container's last version for the role.
        /// </summary>
        private IEnumerable<ProxyBase> GetLimitedForReverseShapeLocation(ContextToken token, ProxyBase contextProxy, int limit, IEntity contextEntity)
        {
            var releaseBehaviour = token.Context.Behaviours.ReleaseBehaviour;

            var contextItem = contextEntity as IItem;
            if (contextEntity is IDiagram)
            {
                contextItem = releaseBehaviour.GetElementContainer(contextEntity);
            }

            if (contextItem == null)
            {
                yield break;
            }

            var items = new List<IItem> { contextItem };

            // add bc-container to items if the current version was released so we are allowed to see new connections to the bc for example
            var container = releaseBehaviour.GetElementContainer(contextItem);
            if (container != null)
            {
                if (!releaseBehaviour.IsInStateExpired(contextItem) || contextItem.PrimaryKey.Equals(releaseBehaviour.GetLastVersionEntity(container, token, LastVersionStrategy.DetectFromRole)?.PrimaryKey))
                {
                    items.Add(container);
                }
            }

            foreach (var proxyBase in GetProxies(token, contextProxy, items, limit)
                .Select(p => GetVersionProxyOrSelf(p, token, LastVersionStrategy.RelatedDetectFromRole)).ExcludeNullValues())
            {
                var emitProxy = true;
                if (!IgnoreScopeFilter && GroupBy == GroupMode.Diagram && TryGetGroupingDiagram(proxyBase, out var groupDiagram) && !IsValidByPersonalized(token, groupDiagram))
                {
                    emitProxy = false;
                }

                if (emitProxy)
                {
                    yield return proxyBase;
                }
            }
        }

        /// <summary>
        /// Finds a connection shape that lies between a context shape and a related shape. The
        /// target side is tried first when Direction allows it, then the source side. A match
        /// counts only when its item type is a relation filter, and the returned connected shape is
        /// the connection's first target (or source) shape. Returns null, with a null connected
        /// shape, when nothing matches.
        /// </summary>
        private IShape GetMatchForRemoval(IEnumerable<IShape> shapesOfContextEntity, IEnumerable<IShape> shapesOfRelatedEntity, out IShape connectedShape)
        {
            (IShape connectionShape, IShape connected) = (null, null);

            if (Direction.In(Direction.Target, Direction.Both))
            {
                (connectionShape, connected) = shapesOfContextEntity
                    .SelectMany(s => s.GetTargetShapes())
                    .Intersect(shapesOfRelatedEntity.SelectMany(s => s.GetSourceShapes()))
                    .Select(s => (s, s.GetTargetShapes().FirstOrDefault()))
                    .FirstOrDefault(c => ContainsRelationFilter(c.s.Item.Type));
            }

            if (connectionShape == null && connected == null
                && Direction.In(Direction.Source, Direction.Both))
            {
                (connectionShape, connected) = shapesOfContextEntity
                    .SelectMany(s => s.GetSourceShapes())
                    .Intersect(shapesOfRelatedEntity.SelectMany(s => s.GetTargetShapes()))
                    .Select(s => (s, s.GetSourceShapes().FirstOrDefault()))
                    .FirstOrDefault(c => ContainsRelationFilter(c.s.Item.Type));
            }

            connectedShape = connected;
            return connectionShape;
        }

        /// <summary>
        /// Turns the shapes reachable from the anchor shapes into connected proxies that pass the
        /// personalized check; a null proxy argument yields nothing. With the feature flag active,
        /// the connection item must pass the personalized check too; otherwise GetShapes supplies
        /// the connected shapes directly.
        /// </summary>
        private IEnumerable<ProxyBase> GetProxies(ContextToken token, ProxyBase proxy, IEnumerable<IShape> shapes)
        {
            if (token == null)
            {
                // The method is an iterator, so this exception is raised on the first enumeration
                // rather than at the call.
                throw new ParameterException("token", nameof(GetProxies));
            }

            if (proxy != null)
            {
                if (token.Context.ActivatedFeatures.Contains("ScopeFiltersForTasksAndProcessStepAppReqConnections"))
                {
                    foreach (var shapeConnection in GetConnectionAndConnectedShapes(shapes, token.User))
                    {
                        var shapeConnectionItem = shapeConnection.Connection?.Item;
                        var connectedProxy = GetProxy(token, shapeConnection.Connected);

                        if (shapeConnectionItem != null && IsValidByPersonalized(token, shapeConnectionItem)
                            && connectedProxy != null && IsValidByPersonalized(token, connectedProxy))
                        {
                            yield return connectedProxy;
                        }
                    }
                }
                else
                {
                    // For performance reason we do not check permission for connection here
                    foreach (var shape in GetShapes(shapes, token.User))
                    {
                        var connectedProxy = GetProxy(token, shape);
                        if (connectedProxy != null && IsValidByPersonalized(token, connectedProxy))
                        {
                            yield return connectedProxy;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Pages through items connected to the given items via shapes, honouring Direction and the
        /// filters, and yields version proxies that pass the release checks until the limit is
        /// reached or the source reports no more pages. A limit of zero or less is replaced by a
        /// very large cap. Page size is twice the limit with a minimum of 10: limit 3 gives pages
        /// of 10, limit 20 gives 40, limit 0 gives 10.
        /// </summary>
        private IEnumerable<ProxyBase> GetProxies(ContextToken token, ProxyBase proxy, IEnumerable<IItem> items, int limit)
        {
            if (token == null)
            {
                throw new ParameterException("token", nameof(GetProxies));
            }

            if (proxy != null)
            {
                var releaseBehaviour = token.Context.Behaviours.ReleaseBehaviour;

                var paging = new Paging { Page = 1, PageSize = Math.Max(limit * 2, 10) };
                var count = 0;

                if (limit <= 0)
                {
                    limit = int.MaxValue / 2;
                }

                while (count < limit)
                {
                    var connectedItems = IsValidByPersonalized
                    (
                        items.GetViaShapesConnectedItems(RelatedFilters.Keys, RelationFilters.Keys, paging, Direction),
                        token
                    );

                    foreach (var connectedItem in connectedItems)
                    {
                        var proxies = GetVersionProxies(token, proxy, releaseBehaviour, connectedItem);
                        foreach (var proxyOfEntity in proxies)
                        {
                            if (releaseBehaviour != null)
                            {
                                // Expired versions are hidden unless the context entity is expired
                                // too, and in viewer role a proxy must also be visible in viewer
                                // mode; the same two checks then apply to the diagram of the
                                // proxy's hierarchical shape.
                                if (releaseBehaviour.IsInStateExpired(proxyOfEntity.PrimaryEntity) && !releaseBehaviour.IsInStateExpired(proxy.PrimaryEntity))
                                {
                                    continue;
                                }

                                if (token.Role == Role.Viewer && !releaseBehaviour.IsVisibleInViewerMode(proxyOfEntity, token))
                                {
                                    continue;
                                }

                                if (proxyOfEntity.HierarchicalShape != null)
                                {
                                    if (releaseBehaviour.IsInStateExpired(proxyOfEntity.HierarchicalShape.Diagram) && !releaseBehaviour.IsInStateExpired(proxy.PrimaryEntity))
                                    {
                                        continue;
                                    }

                                    var hierarchicalShapeProxy = ProxyBase.Get(token.Context, proxyOfEntity.HierarchicalShape.Diagram);
                                    if (token.Role == Role.Viewer && (hierarchicalShapeProxy == null || !releaseBehaviour.IsVisibleInViewerMode(hierarchicalShapeProxy, token)))
                                    {
                                        continue;
                                    }
                                }
                            }

                            // A proxy is kept when the association diagram of its mapped item (if
                            // it has one) shows an anchor item, matched by origin key, through a
                            // non-structure-building shape. If it does not, the mapped diagram's
                            // association diagram is checked the same way, and without a mapped
                            // diagram the proxy is skipped. Without a mapped item, only the mapped
                            // diagram's association diagram is checked.
                            var container = proxyOfEntity.GetMappedItem();
                            var diagram = proxyOfEntity.GetMappedDiagram();

                            if (container != null)
                            {
                                if (container.TryGetOrCreateAssociationDiagram(out var associationDiagram)
                                    && !associationDiagram.GetShapes().Any(s => s.Item.OriginKey.In(items.Select(i => i.OriginKey)) && !s.IsStructureBuilding()))
                                {
                                    if (diagram == null)
                                    {
                                        continue;
                                    }

                                    if (diagram.TryGetOrCreateAssociationDiagram(out var diagramAssociationDiagram)
                                        && !diagramAssociationDiagram.GetShapes().Any(s => s.Item.OriginKey.In(items.Select(i => i.OriginKey)) && !s.IsStructureBuilding()))
                                    {
                                        continue;
                                    }
                                }
                            }
                            else if (diagram != null && diagram.TryGetOrCreateAssociationDiagram(out var mappedDiagramAssociationDiagram)
                                && !mappedDiagramAssociationDiagram.GetShapes().Any(s => s.Item.OriginKey.In(items.Select(i => i.OriginKey)) && !s.IsStructureBuilding()))
                            {
                                continue;
                            }

                            yield return proxyOfEntity;
                            if (++count >= limit)
                            {
                                break;
                            }
                        }
                    }

                    // Paging state is updated by the via-shapes query; when no more pages are
                    // reported, the sequence ends even if the limit was not reached.
                    if (!paging.HasProbablyMorePages)
                    {
                        yield break;
                    }

                    paging.Page++;
                }
            }
        }

        /// <summary>
        /// Performs the same two-hop walk as GetConnectionAndConnectedShapes but returns only the
        /// connected shapes, filtered by read access to their item type.
        /// </summary>
        private IEnumerable<IShape> GetShapes(IEnumerable<IShape> shapes, IUser user)
        {
            var rightItems = Direction.In(Direction.Source, Direction.Both)
                ?
                (
                    from s in shapes
                    from c in s.GetSourceShapes().Where(c => ContainsRelationFilter(c.Type) || ContainsRelationFilter(c.Item.Type))
                    from s1 in c.GetSourceShapes().Where(s1 => ContainsRelatedFilter(s1.Type) || ContainsRelatedFilter(s1.Item.Type))
                    select s1
                )
                : Enumerable.Empty<IShape>();

            var leftItems = Direction.In(Direction.Target, Direction.Both)
                ?
                (
                    from s in shapes
                    from c in s.GetTargetShapes().Where(c => ContainsRelationFilter(c.Type) || ContainsRelationFilter(c.Item.Type))
                    from s1 in c.GetTargetShapes().Where(s1 => ContainsRelatedFilter(s1.Type) || ContainsRelatedFilter(s1.Item.Type))
                    select s1
                )
                : Enumerable.Empty<IShape>();

            var all = rightItems.Union(leftItems).ToList();
            return all.Where(s => CheckFilterAccessMode(s.Item.Type, FilterAccessMode.Read, user));
        }

        /// <summary>
        /// Expands an element container into version proxies instead of the container. When the
        /// context is expired, all version entities for the role are returned. Otherwise, for each
        /// version container (when the element type supports variants) or for the element itself,
        /// the last versions under three strategies are collected and deduplicated by primary key.
        /// Example: if two strategies return the same version and a third returns another, two
        /// proxies result. Any other entity yields its own proxy.
        /// </summary>
        private IEnumerable<ProxyBase> GetVersionProxies(ContextToken token, ProxyBase proxy, ReleaseCycleBehaviourBase releaseBehaviour, IEntity connectedItem)
        {
            var connectedElementType = releaseBehaviour?.GetReleaseCycleElementType(connectedItem);
            if (connectedElementType != null && connectedElementType.IsElementContainer(connectedItem))
            {
                // Determine version proxies to display a list of versions instead of the element container
                if (releaseBehaviour.IsInStateExpired(proxy.PrimaryEntity))
                {
                    // Show all released and obsolete version associations
                    return releaseBehaviour.GetVersionEntities(connectedItem, token.Role, token.User)
                           .Select(e => ProxyBase.Get(token.Context, e));
                }

                if (connectedElementType.SupportsVariants)
                {
                    var proxies = new List<ProxyBase>();
                    foreach (var versionContainer in releaseBehaviour.GetVersionContainers(connectedItem))
                    {
                        proxies.AddRange(StorageUtility.Yield(
                                    releaseBehaviour.GetLastVersionEntity(versionContainer, token, LastVersionStrategy.Released),
                                    releaseBehaviour.GetLastVersionEntity(versionContainer, token, LastVersionStrategy.ReleasedOrLastInProcess),
                                    releaseBehaviour.GetLastVersionEntity(versionContainer, token, LastVersionStrategy.LastInProcessOrReleased))
                            .DistinctBy(x => x.PrimaryKey)
                            .Select(e => ProxyBase.Get(token.Context, e)));
                    }

                    return proxies;
                }
                else
                {
                    return StorageUtility.Yield(
                                releaseBehaviour.GetLastVersionEntity(connectedItem, token, LastVersionStrategy.Released),
                                releaseBehaviour.GetLastVersionEntity(connectedItem, token, LastVersionStrategy.ReleasedOrLastInProcess),
                                releaseBehaviour.GetLastVersionEntity(connectedItem, token, LastVersionStrategy.LastInProcessOrReleased))
                        .DistinctBy(x => x.PrimaryKey)
                        .Select(e => ProxyBase.Get(token.Context, e));
                }
            }

            return GetProxy(token, connectedItem).YieldThis();
        }

        /// <summary>
        /// Deletes one link between a context shape and the related item on the given diagram. It
        /// removes the connection shape and the connected shape found by GetMatchForRemoval, then
        /// removes the connection item itself once it has no shapes left. For a version entity the
        /// element container's shapes are searched first, falling back to the version's own shapes.
        /// Returns false when no matching connection shape is found.
        /// </summary>
        private bool Remove(IEnumerable<IShape> shapesOfContextEntity, IItem relatedItem, IDiagram associationDiagram, ContextToken token)
        {
            // if the connected item is a version item we have to search the version container in the association diagram
            var checkItem = relatedItem;
            if (token.Context.Behaviours.ReleaseBehaviour.IsVersionEntity(relatedItem))
            {
                checkItem = token.Context.Behaviours.ReleaseBehaviour.GetElementContainer(relatedItem);
            }

            var shapesOfRelatedEntity = associationDiagram.GetShapesOf(checkItem);
            if (shapesOfRelatedEntity.IsEmpty())
            {
                shapesOfRelatedEntity = associationDiagram.GetShapesOf(relatedItem);
            }

            var shapeOfContextEntity = GetMatchForRemoval(shapesOfContextEntity, shapesOfRelatedEntity, out var shapeOfRelatedEntity);
            if (shapeOfContextEntity != null)
            {
                var itemToRemove = shapeOfContextEntity.Item;
                shapeOfContextEntity.Storage.Delete(shapeOfContextEntity.PrimaryKey);
                shapeOfRelatedEntity.Storage.Delete(shapeOfRelatedEntity.PrimaryKey);

                // The connection item stays while other diagrams still show it; only removing its
                // last shape deletes the item.
                if (itemToRemove.GetShapes().IsEmpty())
                {
                    itemToRemove.Storage.Delete(itemToRemove.PrimaryKey);
                }

                return true;
            }

            return false;
        }

        /// <summary>
        /// Auto asks DetectShapeLocation to infer the location. Global works on association
        /// diagrams, Local on the context shape's diagram, Reverse on paged via-shape lookups with
        /// offering and connecting disabled, and None on direct item connections.
        /// </summary>
        public enum ShapeLocation
        {
            Auto,
            Global,
            Local,
            Reverse,
            None
        }

        /// <summary>
        /// The XmlType attribute gives this nested enum its own XML type name. None makes
        /// GetRelatedGroups return no groups.
        /// </summary>
        [XmlType(TypeName = "ConnectedItemsContextGroupMode")]
        public enum GroupMode
        {
            None,
            Diagram,
            Stereotype,
            Type
        }
    }
}
