/*
 * Exposes, as a related context, the items that shapes show on diagrams: either the shapes of the
 * diagram that is the context entity, or of every diagram linked to the context item. Reading,
 * emptiness checks and removal all run shapes through FilterShape, which combines the related
 * shape types, relation filters, related item filters and the unconnected-only switch. Adding
 * places a new shape on a context diagram using the first shape type that passes the same
 * configuration. GetSelection decides where clicking a related item leads: into the item's own
 * facet view when that view can show it, otherwise into the parent entity with the item
 * preselected.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Xml.Serialization;
using System.Linq;
using System.Collections.ObjectModel;

using Evvitor.Base.Framework.BusinessObjects;
using Evvitor.Base.Framework.Configuration;
using Evvitor.Base.Framework.FrameworkServices.BusinessObjects;
using static Evvitor.Base.Framework.FrameworkServices.BusinessObjects.RelatedContext;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Services;
using Evvitor.Base.Framework.Services.Authentication;
using Evvitor.Base.Framework.Services.ContextService;
using Evvitor.Base.Framework.Utilities;

using MethodHelper = Evvitor.Base.Framework.FrameworkServices.Utilities.MethodHelper;
using IShapeType = Evvitor.Base.Framework.Method.IShapeType;

namespace Evvitor.Base.Framework.FrameworkServices.Configuration
{
  /// <summary>
  /// A <see cref="RelatedContextBase"/> that represents items of diagrams.
  /// </summary>
  public class DisplayedItemsContext : RelatedContextBase
  {
    /// <summary>
    /// Backing list for the XML RelatedShapeRefTypes array; OrderedRelatedShapeRefTypes returns
    /// this same instance and has no setter, so the serializer adds the entries to it in place.
    /// </summary>
    private SyncableLinkedList<TypeRef> _orderedRelatedShapeRefTypes = new SyncableLinkedList<TypeRef>();

    #region Constructors

    /// <summary>
    /// Initializes a new instance of <see cref="DisplayedItemsContext" />.
    /// </summary>
    public DisplayedItemsContext()
    {
      // The keyed dictionary is created once from the backing list, keyed by each TypeRef's Key;
      // both ContainsRelatedShapeTypeRef overloads look up shape reference types through it.
      this.RelatedShapeRefTypes = _orderedRelatedShapeRefTypes.CreateDictionary(f => f.Key);
    }

    #endregion

    #region Properties

    /// <summary>
    /// Gets a value indicating whether the creation of new items is allowed.
    /// </summary>
    /// <value><c>true</c> if adding new items is allowed; otherwise, <c>false</c>.</value>
    /// <remarks>
    /// Remark: This property always returns <see langword="false"/>.
    /// </remarks>
    public override bool CanAddNew => false;

    /// <summary>
    /// Gets or sets a value indicating whether items ordered by z-index instead of categories.
    /// </summary>
    [XmlAttribute("OrderByZIndex")]
    [DefaultValue(false)]
    public bool OrderByZIndex { get; set; }

    /// <summary>
    /// Gets the related filter dictionary.
    /// </summary>
    [XmlIgnore]
    public ReadOnlyDictionary<string, TypeRef> RelatedShapeRefTypes { get; private set; }

    /// <summary>
    /// Gets or sets the orderd related filters.
    /// </summary>
    [XmlArray("RelatedShapeRefTypes", Order = 16)]
    [XmlArrayItem("Filter")]
    public SyncableLinkedList<TypeRef> OrderedRelatedShapeRefTypes
    {
      get
      {
        return _orderedRelatedShapeRefTypes;
      }
    }

    /// <summary>
    /// Defines, if only unconnected items can be displayed.
    /// </summary>
    [XmlAttribute("UnconnectedItemsOnly")]
    [DefaultValue(false)]
    public bool UnconnectedItemsOnly { get; set; }

    #endregion

    /// <inheritdoc />
    public override FacetViewSelection GetSelection(
      ContextToken token, ProxyBase proxy, EntityAdapter parentEntityAdapter, EntityAdapter entityAdapter)
    {
      // Without a parent adapter there is no parent facet or view to resolve, so the base
      // selection is used.
      if (parentEntityAdapter == null)
        return base.GetSelection(token, proxy, parentEntityAdapter, entityAdapter);

      // A parent facet name unknown to the context falls back to the token's current facet.
      if (token.Context.Facets.TryGetValue(parentEntityAdapter.FacetName, out Facet parentFacet) == false)
        parentFacet = token.Facet;

      // Likewise, a parent facet view key unknown to that facet type falls back to the token's
      // current facet view.
      if (parentFacet.Type.FacetViews.TryGetValue(parentEntityAdapter.FacetViewKey, out FacetView parentFacetView) == false)
        parentFacetView = token.FacetView;

      // Set the navigation facet as the currently facet
      var tokenWithContext = new ContextToken(token.Context, token.Role, token.User, parentFacet, parentFacetView, token.CancellationToken);

      // Only Widget navigation tries to open the related item itself; every other navigation type
      // selects the item inside the parent entity.
      switch (this.Navigation)
      {
        // Navigate to the related item
        case NavigationType.Widget:

          // Determine related facet view and facet depending on the entityAdapter
          if (token.Context.Facets.TryGetValue(entityAdapter.FacetName, out Facet facet) == false)
            facet = token.Facet;

          if (facet.Type.FacetViews.TryGetValue(entityAdapter.FacetViewKey, out FacetView facetView) == false)
            facetView = token.FacetView;

          // A combined target view that cannot resolve to an atomic view accepting this entity
          // degrades to selecting the item inside the parent's view.
          if (IsFullNavigationPossible(token.Context, facet, facetView, entityAdapter) == false)
            return this.GetDefaultSelection(tokenWithContext, token, parentEntityAdapter, entityAdapter);

          // Full navigation builds its token on the proxy's context instead of token.Context, with
          // the related facet and view, and selects the entity by its origin key.
          return new FacetViewSelection(
            new ContextToken(
              proxy.Context, token.Role, token.User, facet, facetView, token.CancellationToken),
            entityAdapter.EntityOriginKey);

        // Navigate to the portal entity
        default:
          return this.GetDefaultSelection(tokenWithContext, token, parentEntityAdapter, entityAdapter);
      }
    }

    /// <summary>
    /// Check wether or not the item of the passed <paramref name="contextProxy"/> displays a diagram containing one shape that fits the right
    /// related shape types, relation and item types.
    /// </summary>
    /// <param name="token">The <see cref="ContextToken"/>.</param>
    /// <param name="contextProxy">The proxy defining the item to be checked.</param>
    /// <returns><c>true</c> if the passed item does not display a diagram containing shapes that fit the configuration</returns>
    public override bool IsEmpty(ContextToken token, ProxyBase contextProxy)
    {
      bool isEmpty = true;
      // When no item belongs to the context entity, no diagram is scanned and the result stays
      // true.
      IItem contextItem = StorageUtility.GetItemOfEntity(contextProxy.PrimaryEntity);

      if (contextItem != null)
      {
        // Unlike GetInternal, this checks only diagrams linked to the context item, even when the
        // context entity is itself a diagram, and applies neither version resolution nor
        // IsValidByPersonalized.
        IEnumerable<IDiagram> diagrams = contextItem.GetLinkedDiagrams();
        foreach (var diagram in diagrams)
        {
          IEnumerable<IItem> relatedItems = diagram.GetShapes()
            .Where(s => FilterShape(token, s, contextItem))
            .Select(s => s.Item);
          // The loop stops at the first diagram that has any shape passing the filter.
          if (relatedItems.IsNotEmpty())
          {
            isEmpty = false;
            break;
          }
        }
      }

      return isEmpty;
    }

    /// <inheritdoc />
    protected override IEnumerable<ProxyBase> GetInternal(ContextToken token, ProxyBase contextProxy)
    {
      IItem contextItem = StorageUtility.GetItemOfEntity(contextProxy.PrimaryEntity);

      // A diagram context lists its own shapes; any other context scans every diagram linked to
      // its item.
      if (contextProxy.PrimaryEntity is IDiagram diagram)
      {
        // Distinct collapses proxies that compare equal, such as one item drawn by two shapes.
        return this.GetProxiesFromDiagram(diagram, contextItem, token)
          .Where(p => this.IsValidByPersonalized(token, p))
          .Distinct();
      }
      else
      {
        // Without an item there are no linked diagrams, so nothing is returned.
        if (contextItem == null)
          return Enumerable.Empty<ProxyBase>();

        IEnumerable<IDiagram> foundDiagrams = contextItem.GetLinkedDiagrams();
        // SelectMany keeps the order of the linked diagrams, and within each diagram the shapes'
        // z-index order.
        return foundDiagrams
          .SelectMany(d => this.GetProxiesFromDiagram(d, contextItem, token))
          .Where(p => this.IsValidByPersonalized(token, p))
          .Distinct();
      }
    }

    /// <inheritdoc />
    protected override bool IsReadOnlyInternal(ContextToken token, ProxyBase contextProxy)
    {
      // The context never reports itself read-only; OnAdd and OnRemove report failures through
      // their results instead.
      return false;
    }

    private IEnumerable<ProxyBase> GetProxiesFromDiagram(IDiagram diagram, IItem contextItem, ContextToken token)
    {
      // With no relation filters every shape is fetched; otherwise GetShapes receives the filter
      // keys, and FilterShape checks the shape type against the relation filters again.
      IEnumerable<IShape> shapes = RelationFilters.Count == 0
        ? diagram.GetShapes()
        : diagram.GetShapes(RelationFilters.Select(f => f.Key).ToArray());

      // Shapes come out with the lowest ZIndex first.
      var items = shapes.Where(s => FilterShape(token, s, contextItem))
        .OrderBy(s => s.ZIndex)
        .Select(s => s.Item);

      foreach (var item in items)
      {
        // Each item's proxy is swapped for what GetVersionProxyOrSelf returns; items for which it
        // returns null are skipped.
        ProxyBase proxy = this.GetVersionProxyOrSelf(ProxyBase.Get(token.Context, item), token);

        if (proxy == null)
          continue;

        yield return proxy;
      }
    }

    /// <inheritdoc />
    protected override OperationResult OnAdd(ContextToken token, ProxyBase contextProxy, ProxyBase relatedProxy)
    {
      IItem item = relatedProxy.GetMappedItem();

      // The related item's type must pass the related filters before any shape is created;
      // otherwise Error is returned.
      if (this.ContainsRelatedFilter(item.Type) == false)
      {
        return new OperationResult(OperationResultType.Error);
      }

      var contextEntity = contextProxy.PrimaryEntity;

      // Adding works only when the context entity is a diagram; for any other context nothing is
      // created and Error is returned.
      if (contextEntity is IDiagram diagram)
      {
        // Of the shape types MethodHelper finds for this item on this diagram, the first that is
        // both a configured related shape type and passes the relation filters is used.
        IShapeType foundShapeType = MethodHelper.FindShapeTypes(token.Context.Method, item, diagram)
        .FirstOrDefault(s => this.ContainsRelatedShapeTypeRef(token, diagram.Type, s.Key) && this.ContainsRelationFilter(s.Key));

        if (foundShapeType == null)
        {
          // No suitable shape type means the item cannot be drawn here under this configuration.
          return new OperationResult(OperationResultType.Error);
        }

        MethodHelper.CreateNewShape(token.Context.Method, token.Context.Storage, foundShapeType, diagram, 0, item);
        return new OperationResult(OperationResultType.Success);
      }

      return new OperationResult(OperationResultType.Error);
    }

    /// <inheritdoc />
    protected override OperationResult OnRemove(ContextToken token, ProxyBase contextProxy, ProxyBase relatedProxy)
    {
      IItem contextItem = StorageUtility.GetItemOfEntity(contextProxy.PrimaryEntity);
      IItem relatedItem = relatedProxy.GetMappedItem();
      IEnumerable<IDiagram> linkedDiagrams = null;

      // A diagram context removes shapes only from itself; otherwise from every diagram linked to
      // the context item. With neither, linkedDiagrams stays null and is passed to CheckNull.
      if (contextProxy.PrimaryEntity is IDiagram contextDiagram)
      {
        linkedDiagrams = contextDiagram.YieldThis();
      }
      else if (contextItem != null)
      {
        linkedDiagrams = contextItem.GetLinkedDiagrams();
      }

      foreach (IDiagram d in linkedDiagrams.CheckNull())
      {
        // Every shape of relatedProxy's item, or of the item whose version relatedProxy is, that
        // passes the filter is deleted, together with its corona entities.
        IEnumerable<IShape> foundShapes = d.GetShapes().Where(s => FilterShape(token, s, contextItem) && (s.Item.Equals(relatedItem)
          || Equals(this.GetVersionProxyOrSelf(ProxyBase.Get(token.Context, s.Item), token)?.PrimaryEntity, relatedProxy.PrimaryEntity)));
        foreach (IShape shape in foundShapes)
          token.Context.Storage.Delete(shape.Yield(shape.GetCoronaEntitiesToDelete()));
      }

      // Success is reported even when no shape matched and nothing was deleted.
      return new OperationResult(OperationResultType.Success);
    }

    /// <inheritdoc />
    protected virtual bool FilterShape(ContextToken token, IShape shape, IItem contextItem)
    {
      // A shape qualifies only when all hold: its reference type is configured (or none are), its
      // type passes the relation filters, it does not show the context item itself, its item type
      // passes the related filters, and with UnconnectedItemsOnly its item has no links. Example:
      // an item with 1 target and 0 sources gives 1 + 0 = 1, so its shape is rejected.
      return 
        this.ContainsRelatedShapeTypeRef(token, shape) &&
        this.ContainsRelationFilter(shape.Type) &&
        !shape.Item.Equals(contextItem) &&
        ContainsRelatedFilter(shape.Item.Type) &&
        (!UnconnectedItemsOnly || (shape.Item.GetTargetItems().Count() + shape.Item.GetSourceItems().Count()) == 0);
    }

    private bool ContainsRelatedShapeTypeRef(ContextToken token, IShape shape)
    {
      // An empty RelatedShapeRefTypes means no restriction, so every shape passes.
      if (this.RelatedShapeRefTypes.IsEmpty())
        return true;

      // The lookup key is the string form of the diagram shape reference's Type; when restrictions
      // exist, a shape without a reference is rejected.
      var shapeRef = MethodHelper.GetDiagramShapeReference(token.Context.Method, shape);
      if (shapeRef == null)
        return false;

      return RelatedShapeRefTypes.ContainsKey(shapeRef.Type.ToString());
    }

    /// <summary>
    /// Same check as the shape overload but from a diagram type and a shape type, so OnAdd can test
    /// a shape type before any shape exists.
    /// </summary>
    private bool ContainsRelatedShapeTypeRef(ContextToken token, string diagramType, string shapeType)
    {
      if (this.RelatedShapeRefTypes.IsEmpty())
        return true;

      var shapeRef = MethodHelper.GetDiagramShapeReference(token.Context.Method, diagramType, shapeType);
      if (shapeRef == null)
        return false;

      return RelatedShapeRefTypes.ContainsKey(shapeRef.Type.ToString());
    }

    private FacetView GetAtomicNavigationFacetView(IContext context, FacetView facetView)
    {
      // A combined view is resolved to its first navigation-target view, recursing until a
      // non-combined view is reached.
      var combinedFacetView = facetView as ICombinedFacetView;

      if (combinedFacetView == null)
        return facetView; // atomic view

      // Select all views for rendering as dynamic facet and strip out the combined views (which can't be rendered as dynamic facet)
      IFacetViewRef facetViewRef = combinedFacetView.GetFilteredFacetViewRefs(context).FirstOrDefault(r => r.IsNavigationTarget);
      // No navigation target among the filtered refs means there is no atomic view to navigate to.
      if (facetViewRef == null)
        return null;

      // The referenced view is looked up in the same facet type and may itself be combined, hence
      // the recursion; an unknown key yields null.
      if (facetView.FacetType.FacetViews.TryGetValue(facetViewRef.Key, out FacetView newFacetView))
      {
        return this.GetAtomicNavigationFacetView(context, newFacetView);
      }
      return null;
    }

    private FacetViewSelection GetDefaultSelection(ContextToken selectionToken, ContextToken token, EntityAdapter parentEntityAdapter, EntityAdapter entityAdapter)
    {
      // For a version parent, the selection targets the parent's last version by origin key and
      // passes the parent proxy's Id as an extra argument.
      if (selectionToken.Context.Behaviours.ReleaseBehaviour.IsVersionEntity(parentEntityAdapter.Proxy?.PrimaryEntity))
      {
        string lastVersionKey = selectionToken.Context.Behaviours.ReleaseBehaviour
          .GetLastVersionEntity(parentEntityAdapter.Proxy?.PrimaryEntity, token)?.OriginKey;

        string id = parentEntityAdapter.Proxy?.Id;

        // The related item is selected by its hierarchical shape's origin key when it has one,
        // otherwise by its proxy Id.
        return new FacetViewSelection(selectionToken, lastVersionKey
            , entityAdapter.Proxy.HierarchicalShape?.OriginKey ?? entityAdapter.Proxy.Id, null, id);
      }
      else
      {
        // A parent that is not a version entity is selected by its own proxy Id.
        return new FacetViewSelection(selectionToken, parentEntityAdapter.Proxy?.Id
            , entityAdapter.Proxy.HierarchicalShape?.OriginKey ?? entityAdapter.Proxy.Id);
      }
    }

    private bool IsFullNavigationPossible(IContext context, Facet facet, FacetView facetView, EntityAdapter entityAdapter)
    {
      // Only combined views need checking; any other view is taken to show the entity.
      if (facetView is ICombinedFacetView == false)
        return true;

      FacetView atomicFacetView = this.GetAtomicNavigationFacetView(context, facetView);

      if (atomicFacetView == null)
        return false;

      // For a hierarchical view, the entity fits if any relation mapping of the facet type names
      // its type or its hierarchical shape's type, or else if its type is a parent or child
      // primary type of any hierarchical relation type.
      if (atomicFacetView.IsHierarchical)
      {
        // ExcludeNullValues drops the shape type when there is no hierarchical shape; an entity of
        // type A without one gives just {A}.
        IEnumerable<string> types = new[] { entityAdapter.Proxy.PrimaryEntity.Type, entityAdapter.Proxy.HierarchicalShape?.Type }.ExcludeNullValues();
        IEnumerable<HierarchicalElementRelationType> relationTypes = facet.Type.OrderedHierarchicalElementRelationTypes;
        IEnumerable<RelationMapping> relationMappings = relationTypes.SelectMany(rt => rt.Mappings);

        if (relationMappings.FirstOrDefault(m => m.EntityTypeString.In(types)) != null)
        {
          return true;
        }

        return relationTypes.Select(t => t.ParentPrimaryType)
          .Union(relationTypes.Select(t => t.ChildPrimaryType))
          .Contains(entityAdapter.Proxy.PrimaryEntity.Type);
      }

      // A non-hierarchical view with primary type filters accepts only the listed entity types;
      // with no filters any type is accepted.
      if (atomicFacetView.PrimaryTypeFilters.IsNotEmpty())
      {
        return atomicFacetView.PrimaryTypeFilters.Select(f => f.Key).Contains(entityAdapter.Proxy.PrimaryEntity.Type);
      }

      return true;
    }
  }
}
