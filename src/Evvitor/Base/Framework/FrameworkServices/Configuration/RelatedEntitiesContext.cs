/*
 * Stores a relation as a delimited list of origin keys inside one attribute, kept either on the
 * context entity or on its defining shape, depending on Location. Static helpers parse the stored
 * string into keys and format keys back into it. Instance methods read the keys through
 * GetOriginKeys(ProxyBase) and load the related entities in GetInternal. OnAdd and OnRemove
 * rewrite the list, and they also update the related side when Direction is Both. GetCandidates
 * searches storage or a facet view for entities that may still be added. Release-cycle behaviour
 * maps versions and containers onto each other throughout, and GetViewFilter turns the user's own
 * attribute value into a view filter.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Xml.Serialization;
using Evvitor.Base.Framework;
using Evvitor.Base.Framework.BusinessObjects;
using Evvitor.Base.Framework.FrameworkServices.BusinessObjects;
using static Evvitor.Base.Framework.FrameworkServices.BusinessObjects.RelatedContext;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Method;
using Evvitor.Base.Framework.Services;
using Evvitor.Base.Framework.Storage;

namespace Evvitor.Base.Framework.FrameworkServices.Configuration {
  /// <summary>
  ///   The connected items context.
  /// </summary>
  public class RelatedEntitiesContext : RelatedContextBase, IPersonalizable, IRelationAttributeContext {
    /// <summary>
    ///   The enumeration of location for relation attributes
    /// </summary>
    public enum AttributeLocation {
      /// <summary>
      ///   The attribute is located on entity
      /// </summary>
      Element,

      /// <summary>
      ///   The attribute is located on shape
      /// </summary>
      Shape
    }

    /// <summary>
    ///   Enumeration of grouping types.
    /// </summary>
    [XmlType(TypeName = "RelatedEntitiesContextGroupMode")]
    public enum GroupMode {
      /// <summary>
      ///   No grouping.
      /// </summary>
      None,

      /// <summary>
      ///   Group by containing diagram.
      /// </summary>
      Diagram,

      /// <summary>
      ///   Group by core stereotypes.
      /// </summary>
      Stereotype,

      /// <summary>
      ///   Group by type.
      /// </summary>
      Type
    }

    /// <summary>
    /// Delimiter for the stored key list. ObtainAttributeValue writes the value as "||A||B||", with
    /// the delimiter also at both ends, so every key, including the first and last, is enclosed.
    /// This lets GetViewFilter match a whole key with a Contains test on "||A||".
    /// </summary>
    private static readonly string SPLITTER = "||";
    /// <summary>
    /// String.Split takes string delimiters only as an array, so the delimiter is wrapped once here
    /// and reused by GetOriginKeys(string).
    /// </summary>
    private static readonly string[] _splitterArray = { SPLITTER };

    /// <summary>
    ///   Gets or sets a value indicating whether AddNewDisabled.
    /// </summary>
    [DefaultValue(false)]
    [XmlAttribute]
    public bool AddNewDisabled { get; set; }

    /// <inheritdoc />
    public override bool CanAddNew => !AddNewDisabled;

    /// <inheritdoc />
    public override string DefaultTextKey {
      get {
        // Without a relation attribute, the base key is used unchanged.
        var result = base.DefaultTextKey;
        if (RelationAttribute != null) {
          // Example: a RelationAttribute of "Owner" yields the key "AttributeType.Owner".
          result = "AttributeType." + RelationAttribute;
        }

        return result;
      }
    }

    /// <summary>
    ///   Gets or sets the group mode.
    /// </summary>
    [DefaultValue(GroupMode.None)]
    [XmlAttribute]
    public GroupMode GroupBy { get; set; }

    /// <summary>
    ///   Gets or sets the location of the relation attribute.
    /// </summary>
    /// <value>
    ///   The location.
    /// </value>
    [DefaultValue(AttributeLocation.Element)]
    [XmlAttribute]
    public AttributeLocation Location { get; set; }

    /// <summary>
    ///   Gets or sets the personalization key.
    /// </summary>
    /// <value>
    ///   The personalization key.
    /// </value>
    /// <remarks>
    ///   This value is used for user personalization and also search personalization in case of prefilling a search context.
    ///   In this case a search context is created and the value of the persisted element attribute of type specified by
    ///   <see cref="RelationAttribute" /> is pushed to this search context.
    ///   Then on server side the value should be returned as personalization for the prefilling (
    ///   <see cref="IRelationFacetViewHint" />) and the context of the currently known collection of
    ///   <see cref="RelatedContextGroup" />s of the <see cref="FacetView" /> that points to the defining
    ///   <see cref="RelatedEntitiesContext" /> is push to that prefiller.
    /// </remarks>
    [XmlAttribute("PersonalizationKey")]
    public string PersonalizationKey { get; set; }

    /// <summary>
    ///   Gets or sets a value indicating whether the filter should query with [Filter]* instead of *[Filter].
    /// </summary>
    [DefaultValue(false)]
    [XmlAttribute]
    public bool PrependWildcard { get; set; }

    /// <summary>
    ///   The selected attribute type id.
    /// </summary>
    [XmlAttribute("RelationAttribute")]
    public string RelationAttribute { get; set; }

    /// <summary>
    ///   Determines whether this instance is personizable.
    /// </summary>
    /// <returns>True if this instance is personalizable; else false.</returns>
    bool IPersonalizable.IsPersonizable =>
      !string.IsNullOrWhiteSpace(PersonalizationKey) && !string.IsNullOrWhiteSpace(RelationAttribute);

    /// <summary>
    /// The relation attribute doubles as the attribute type that personalization reads the user's
    /// value from.
    /// </summary>
    string IPersonalizable.AttributeType => RelationAttribute;

    string IPersonalizable.PersonalizationKey => PersonalizationKey;

    /// <summary>
    ///   Add origin key to a relation attribute.
    /// </summary>
    /// <param name="contextEntity">The context entity.</param>
    /// <param name="relationAttribute">Name of the attribute.</param>
    /// <param name="originKey">The origin key.</param>
    /// <param name="culture">The culture.</param>
    public static void AddOriginKey(IEntity contextEntity, string relationAttribute, string originKey,
                                    CultureInfo culture = null) {
      // Blank keys are ignored, so the stored value is not rewritten at all.
      if (string.IsNullOrWhiteSpace(originKey)) {
        return;
      }

      // Combines the new key with the keys already stored and writes the whole list back as one
      // value. Both the read and the write go through the same culture resolution.
      SetOriginKeys(contextEntity, relationAttribute,
                    StorageUtility.Yield(originKey,
                                         GetOriginKeys(contextEntity, relationAttribute,
                                                       culture)),
                    culture);
    }

    /// <summary>
    /// Get an origin key from a relation attribute.
    /// </summary>
    /// <param name="contextEntity">The context entity.</param>
    /// <param name="relationAttribute">The relation attribute.</param>
    /// <param name="culture">The culture.</param>
    public static string GetOriginKey(IEntity contextEntity, string relationAttribute, CultureInfo culture = null) {
      // Returns null when the attribute is empty, absent or not allowed on the entity.
      return GetOriginKeys(contextEntity, relationAttribute, culture).FirstOrDefault();
    }

    /// <summary>
    /// Gets the origin keys of a relation attribute.
    /// </summary>
    /// <param name="contextEntity">The context entity.</param>
    /// <param name="relationAttribute">The relation attribute.</param>
    /// <param name="culture">The culture.</param>
    public static IEnumerable<string> GetOriginKeys(IEntity contextEntity, string relationAttribute,
                                                    CultureInfo culture = null) {
      // This is an iterator, so these guards run only when the result is enumerated, not at the
      // call.
      if (contextEntity == null) {
        yield break;
      }

      if (string.IsNullOrEmpty(relationAttribute)) {
        yield break;
      }

      // Checks that the attribute can exist on this entity, starting from the given culture or
      // invariant. The out parameter replaces culture with the one the value is actually read
      // under. When the attribute is not allowed, nothing is yielded.
      if (!StorageUtility.IsAttributePossible(contextEntity, relationAttribute, culture ?? CultureInfo.InvariantCulture,
                                              out culture)) {
        yield break;
      }

      // The raw stored string, for example "||A||B||", is handed to the string overload for
      // splitting.
      var value = StorageUtility.GetAttributeValue<string>(contextEntity, relationAttribute, culture);
      foreach (var originKey in GetOriginKeys(value)) {
        yield return originKey;
      }
    }

    /// <summary>
    /// Parses a stored value into keys. Null or empty input yields nothing.
    /// </summary>
    public static IEnumerable<string> GetOriginKeys(string ids) {
      if (string.IsNullOrEmpty(ids)) {
        yield break;
      }

      // RemoveEmptyEntries drops the empty pieces produced by the leading and trailing delimiters,
      // so "||A||B||" yields "A" and "B", not "", "A", "B", "".
      foreach (var originkey in ids.Split(_splitterArray, StringSplitOptions.RemoveEmptyEntries)) {
        yield return originkey;
      }
    }

    /// <summary>
    /// Formats keys into the stored form, the inverse of GetOriginKeys(string).
    /// </summary>
    public static string ObtainAttributeValue(IEnumerable<string> originKeys) {
      // Whitespace-only keys are removed. The filtered sequence is enumerated twice, once by
      // IsEmpty and once by Join, so a lazy source is evaluated twice.
      originKeys = originKeys.CheckNull().Where(s => !string.IsNullOrWhiteSpace(s));
      if (originKeys.IsEmpty()) {
        // With no keys left, null is returned, so writers store null rather than an empty
        // delimited string.
        return null;
      }

      // Example: "A", " " and "B" become "||A||B||".
      return SPLITTER + string.Join(SPLITTER, originKeys) + SPLITTER;
    }

    /// <summary>
    /// Convenience overload that writes under the default culture resolution. A null array is
    /// passed on as a null sequence.
    /// </summary>
    public static void SetOriginKeys(IEntity contextEntity, string relationAttribute, params string[] originKeys) {
      SetOriginKeys(contextEntity, relationAttribute, originKeys?.AsEnumerable(), culture: null);
    }

    /// <summary>
    /// Same as above, but with an explicit starting culture for the attribute check.
    /// </summary>
    public static void SetOriginKeys(IEntity contextEntity, string relationAttribute, CultureInfo culture,
                                     params string[] originKeys) {
      SetOriginKeys(contextEntity, relationAttribute, originKeys?.AsEnumerable(), culture);
    }

    public static void SetOriginKeys(IEntity contextEntity, string relationAttribute,
                                     IEnumerable<string> originKeys,
                                     CultureInfo culture = null) {
      // The guards mirror the reader's, so an entity or attribute that cannot hold the value is
      // silently left unchanged.
      if (contextEntity == null) {
        return;
      }

      if (string.IsNullOrEmpty(relationAttribute)) {
        return;
      }

      if (!StorageUtility.IsAttributePossible(contextEntity, relationAttribute, culture ?? CultureInfo.InvariantCulture,
                                              out culture)) {
        return;
      }

      // Writes under the culture resolved by IsAttributePossible, which may differ from the one
      // passed in.
      contextEntity.SetAttributeValue(relationAttribute, culture, ObtainAttributeValue(originKeys));
    }

    /// <summary>
    /// Writes straight into an attribute object, with no entity or culture check.
    /// </summary>
    public static void SetOriginKeys(IAttribute relationAttribute, IEnumerable<string> originKeys) {
      if (relationAttribute == null) {
        return;
      }

      // Replaces the whole value. An empty or all-blank key list clears it to null.
      relationAttribute.Value = ObtainAttributeValue(originKeys);
    }

    /// <summary>
    /// Finds the diagram used to group a related entity. A diagram groups itself. Otherwise the
    /// shapes are searched, and the first one that leads to a usable diagram wins.
    /// </summary>
    private static bool TryGetGroupingDiagram(ProxyBase relatedProxy, out IDiagram diagram) {
      if (relatedProxy.PrimaryEntity is IDiagram d) {
        diagram = d;
        return true;
      }

      // Every shape of the entity is considered unless the proxy has a defining shape, in which
      // case only that shape counts.
      var shapes = relatedProxy.PrimaryEntity.GetShapesOfEntity();
      if (relatedProxy?.DefiningShape != null) {
        shapes = relatedProxy.DefiningShape.YieldThis();
      }

      diagram = null;
      foreach (var shape in shapes) {
        diagram = shape.Diagram;
        // An association diagram is replaced by the entity that owns it, but only if that owner is
        // itself a diagram. Otherwise diagram stays null and the loop moves on to the next shape.
        if (diagram.IsAssociationDiagram()) {
          // Don't accept association diagram as root. Try to get first element that owns this association diagram.
          var associationDiagram = diagram;
          diagram = null;
          if (associationDiagram.TryGetEntityFromAssociationDiagram(out var parentEntity)) {
            diagram = parentEntity as IDiagram;
          }
        }

        if (diagram != null) {
          return true;
        }
      }

      // Reached when there are no shapes or none of them resolved to a diagram.
      return false;
    }

    /// <inheritdoc />
    public override IEnumerable<ProxyBase> GetCandidates(
      ContextToken token, ProxyBase contextProxy, string filterText = null, int limit = 0) {
      // Current related proxies, keyed by primary key, used both for the occurrence limit and to
      // drop already related entities at the end.
      var existing = Get(token, contextProxy).ToDictionary(e => e.PrimaryKey, e => e);
      // A MaxOccurrence of zero or less means no limit. Example: with MaxOccurrence 3 and three
      // entities already related, no candidates are offered.
      if (existing.Count >= MaxOccurrence && MaxOccurrence > 0) {
        return Enumerable.Empty<ProxyBase>();
      }

      if (IsReadOnly(token, contextProxy)) {
        return Enumerable.Empty<ProxyBase>();
      }

      // The next steps collect the entity types the user may write. Release-cycle types are
      // swapped for their version type, so the search targets versions.
      var releaseBehaviour = token.Context.Behaviours.ReleaseBehaviour;
      var releaseCycleElementTypes = new Dictionary<string, ReleaseCycleElementType>();
      var adjustedTypes = new List<string>();

      IEnumerable<IEntity> candidates;

      foreach (var type in OrderedRelatedFilters.Select(f => f.Key)) {
        // Types the user may not write are left out of the search entirely.
        if (!CheckFilterAccessMode(type, FilterAccessMode.Write, token.User)) {
          continue;
        }

        var cet = releaseBehaviour.GetReleaseCycleElementType(type);
        if (cet == null) {
          adjustedTypes.Add(type);
        } else {
          // Container types are also recorded against the same release-cycle type, so the final
          // mapping step recognises candidates of container type too.
          if (cet.VersionContainerType != null || cet.ElementContainerType != null) {
            releaseCycleElementTypes[cet.VersionContainerType ?? cet.ElementContainerType] = cet;
          }

          // Example: a filter type T whose release-cycle type has version type V adds V to the
          // search types and records V, plus its container type if one exists.
          releaseCycleElementTypes[cet.VersionType] = cet;
          adjustedTypes.Add(cet.VersionType);
        }
      }

      // With no facet view configured, candidates come from a storage-wide search. Otherwise they
      // come from the data source of a facet view.
      if (string.IsNullOrWhiteSpace(FacetView)) {
        var method = token.Context.Method;

        // Plain text becomes a quoted prefix search, so abc turns into "abc*". Text that already
        // contains a quote or an asterisk is passed through unchanged.
        if (filterText != null && !(filterText.Contains("\"") || filterText.Contains("*"))) {
          filterText = "\"" + filterText + "*\"";
        }

        // Search types are resolved from the method's entity types. Unresolved ones are dropped,
        // and duplicates by name are removed.
        var dataCulture = ExternalServices.GetDataCulture();
        var distinctSearchTypes = OrderedRelatedFilters
                                    .Select(f => method.FindEntityType(f.Key).GetEntityType()).ExcludeNullValues()
                                    .DistinctBy(t => t.Name);

        // Searches both invariant and data-culture values. Paging is applied only when a positive
        // limit is given.
        candidates = token.Context.Storage.FindEntities(distinctSearchTypes,
                                                         typeStringFilter: adjustedTypes,
                                                         cultureFilter: StorageUtility.Yield(CultureInfo.InvariantCulture, dataCulture),
                                                         searchPattern: filterText,
                                                         paging: limit <= 0
                                                                   ? null
                                                                   : new Paging { PageSize = limit },
                                                         prependWildcard: PrependWildcard);
      } else {
        // When no limit is given, a first page of 30 is requested and marked as probably having
        // more pages.
        var paging = new Paging {
                                  Page = 1,
                                  PageSize = limit <= 0 ? 30 : limit,
                                  HasProbablyMorePages = limit <= 0
                                };

        Facet facet = null;
        // With no facet named, the first facet is taken that has this view and supports at least
        // one of the search types. A named facet that does not exist leaves facet null, which
        // yields no candidates.
        if (string.IsNullOrWhiteSpace(Facet)) {
          facet = token.Context.Rules.Facets.Values.FirstOrDefault(f => f.Type.FacetViews.ContainsKey(FacetView) &&
                                                                        f.Type.ElementTypesByTypeString.Keys
                                                                         .Intersect(adjustedTypes).Any());
        } else {
          token.Context.Rules.Facets.TryGetValue(Facet, out facet);
        }
        if (facet != null && facet.Type.FacetViews.TryGetValue(FacetView, out var view)) {
          // Candidate lookup works only on flat views, so a hierarchical view is treated as a
          // configuration error.
          if (view.DataSource.IsHierarchical) {
            throw new InvalidOperationException("There is a misconfiguration! The connected items context \"" + Key +
                                                "\" can not retrieve candidates from a hierarchical view!");
          }
          // The token is re-scoped to the chosen facet and view, because GetCandidatesInternal
          // queries the view on the token.
          var adjustedToken = new ContextToken(token.Context, token.Role, token.User, facet, view,
                                               token.CancellationToken);

          var proxies = GetCandidatesInternal(adjustedToken, contextProxy, paging, adjustedTypes, filterText);
          // Each result is replaced by its element container when it has one, so containers rather
          // than versions are offered.
          candidates = proxies.Select(p => {
            var vc = releaseBehaviour.GetElementContainer(p.PrimaryEntity); // can be null
            return vc ?? p.PrimaryEntity;
          });
        } else {
          candidates = Enumerable.Empty<IEntity>();
        }
      }

      // Candidates of release-cycle types the user cannot write are replaced by their version
      // container, then by their element container, and only as a last resort kept as they are.
      // Writable or non-release-cycle candidates pass through unchanged.
      candidates = candidates.Select(c => {
        if (!releaseCycleElementTypes.ContainsKey(c.Type)) {
          return c;
        }

        if (CheckFilterAccessMode(c.Type, FilterAccessMode.Write, token.User)) {
          return c;
        }

        var container = releaseBehaviour.GetVersionContainer(c);
        return container ?? (releaseBehaviour.GetElementContainer(c) ?? c);
      });

      // Entities that are already related are removed before wrapping. The whole pipeline is lazy
      // and runs only when the result is enumerated.
      return candidates.Except(existing.Select(p => p.Value.PrimaryEntity)).Select(e =>
        ProxyBase.Get(token.Context, e, null));
    }

    /// <summary>
    /// Returns null when the relation is empty. Otherwise it returns the localized display name and
    /// the key count, for example "Owners (2)". The count comes from stored keys, so keys whose
    /// entities no longer load still count.
    /// </summary>
    public string GetFilterStateText(ContextToken token, ProxyBase proxy, CultureInfo externalCulture = null) {
      return IsEmpty(token, proxy)
               ? null
               : string.Format("{0} ({1})", this.GetLocalizedDisplayName(token.Context.Storage, externalCulture),
                               this.GetOriginKeys(proxy).Count());
    }

    /// <inheritdoc />
    public override Framework.Method.KindType GetKind(Framework.Method.IMethod method, IEntity entity) {
      // When the entity's type is unknown, the context's own kind is used.
      var type = method.FindEntityType(entity);
      if (type == null) {
        return Kind;
      }

      // The relation attribute is matched case-insensitively among the type's attribute types.
      var attrTypeRef = type.OrderedAttributeTypes
                            .FirstOrDefault(a => a.Key.Equals(RelationAttribute,
                                                              StringComparison.OrdinalIgnoreCase));
      // For an overridable attribute, the type's kind provider may give a per-entity kind. Without
      // a provider or a matching entry, the declared attribute kind is used.
      if (attrTypeRef != null && attrTypeRef.Kind.HasFlag(KindType.Overridable)) {
        var kind = type.AttributeKindProvider?.GetAttributeKinds(method, entity)
                       .FirstOrDefault(a => a.Key.Key.Equals(RelationAttribute,
                                                             StringComparison.OrdinalIgnoreCase));
        return kind?.Value ?? attrTypeRef.Kind;
      }

      // An attribute missing from the type falls back to the context's kind.
      return attrTypeRef?.Kind ?? Kind;
    }

    /// <summary>
    ///   Gets the origin keys stored in the relation attribute of the given proxy.
    /// </summary>
    /// <param name="contextProxy">The context proxy.</param>
    public virtual IEnumerable<string> GetOriginKeys(ProxyBase contextProxy) {
      // Reads the stored keys from whichever object Location names. The result is empty when there
      // is no proxy, or no defining shape in shape mode.
      if (contextProxy == null) {
        return Enumerable.Empty<string>();
      }

      switch (Location) {
        case AttributeLocation.Shape: {
          if (contextProxy.DefiningShape == null) {
            return Enumerable.Empty<string>();
          }

          return GetOriginKeys(contextProxy.DefiningShape, RelationAttribute);
        }
        default: {
          // Element location, the default, reads from the primary entity with invariant as the
          // starting culture.
          return GetOriginKeys(contextProxy.PrimaryEntity, RelationAttribute);
        }
      }
    }

    /// <inheritdoc />
    public override FacetViewSelection GetSelection(ContextToken token, ProxyBase proxy,
                                                    EntityAdapter parentEntityAdapter,
                                                    EntityAdapter entityAdapter) {
      // Without an entity adapter there is nothing to navigate from, so base behaviour applies.
      if (entityAdapter == null) {
        return base.GetSelection(token, proxy, parentEntityAdapter, entityAdapter);
      }

      // The base selection is kept for its version key and selection keys, which the detail branch
      // reuses.
      var viewSelection = base.GetSelection(token, proxy, parentEntityAdapter, entityAdapter);

      // The parent adapter, when present, decides which facet and view are navigated to.
      var selection = parentEntityAdapter ?? entityAdapter;

      Facet facet = null;
      FacetView view = null;
      if (string.IsNullOrWhiteSpace(selection.FacetName) || !token.Context.Rules.Facets.TryGetValue(selection.FacetName, out facet)) {
        base.GetSelection(token, proxy, parentEntityAdapter, entityAdapter);
      }
      // A missing view key, or a view that cannot be found (including when facet is null), falls
      // back to the base selection.
      if (string.IsNullOrWhiteSpace(selection.FacetViewKey) || facet?.Type.FacetViews.TryGetValue(selection.FacetViewKey, out view) != true) {
        return base.GetSelection(token, proxy, parentEntityAdapter, entityAdapter);
      }

      var releaseCycleBehaviour = token.Context.Behaviours.ReleaseBehaviour;

      // When the parent is an element container, keys come from the proxy id alone, and shape,
      // diagram and variant are ignored.
      var parentIsElementContainer = releaseCycleBehaviour.IsElementContainer(selection.Proxy?.PrimaryEntity);
      string originKey = null;

      var facetKey = proxy.Id;
      // Otherwise the facet key starts from the selection's entity origin key. A diagram behind
      // the defining shape then overrides the facet key, the origin key, the facet and the view.
      // Example: a proxy shown through a shape on diagram D yields facet key and origin key
      // D.OriginKey, with D's facet and default view.
      if (!parentIsElementContainer) {
        facetKey = selection?.EntityOriginKey ?? facetKey;
        var diagram = proxy.DefiningShape?.Diagram;
        if (diagram != null) {
          facetKey = diagram.OriginKey;
          originKey = facetKey;
          facet = token.Context.Rules.DetermineFacet(diagram);
          view = ProxyBase.Get(token.Context, diagram, null).ElementType?.DefaultView;
        }
      }

      // The selection points at the defining shape when there is one, and otherwise at the facet
      // key.
      var selectionKey = parentIsElementContainer ? null : proxy.DefiningShape?.OriginKey;
      selectionKey = selectionKey ?? facetKey;

      var variationKey = parentIsElementContainer ? null : releaseCycleBehaviour.GetVariant(proxy.PrimaryEntity)?.Key;

      // Detail navigation needs a property grid. It uses the current view if it is one, else a
      // view named "Detail", else the first property grid view of the facet.
      if (Navigation == NavigationType.Detail) {
        var detailView = view.Type == FacetViewType.PropertyGrid
                           ? view
                           : facet.Type.FacetViews.TryGetValue("Detail", out var newDetailView)
                             ? newDetailView
                             : facet.Type.OrderedFacetViews.FirstOrDefault(v =>
                                                                             v.Type == FacetViewType.PropertyGrid);
        var detailToken = new ContextToken(proxy.Context, token.Role, token.User, facet, detailView,
                                           token.CancellationToken);
        return new FacetViewSelection(detailToken, facetKey, selectionKey, variationKey, viewSelection.VersionKey,
                                      viewSelection.SelectionKeys);
      }

      // Ordinary navigation passes the diagram's origin key, or null when no diagram was found.
      return new FacetViewSelection(new ContextToken(proxy.Context, token.Role, token.User, facet, view, token.CancellationToken),
                                    facetKey, selectionKey, variationKey, originKey);
    }

    /// <summary>
    /// Builds a filter from the user's own stored relation, so that only entities sharing one of
    /// the user's keys, or having none, are shown.
    /// </summary>
    ViewFilter IPersonalizable.GetViewFilter(ContextToken contextToken,
                                             IDictionary<string, IPersonalizable> userPersonizableProperties) {
      // This context counts as personalizable only when both PersonalizationKey and
      // RelationAttribute are set.
      if (contextToken == null || userPersonizableProperties.IsEmpty()) {
        return null;
      }

      IPersonalizable personalizable = this;
      if (!personalizable.IsPersonizable) {
        return null;
      }

      if (!userPersonizableProperties.TryGetValue(personalizable.PersonalizationKey, out var property)) {
        return null;
      }

      // The user's property must be a relation of this kind, because its RelationAttribute is read
      // from the user entity next.
      if (!(property is RelatedEntitiesContext relatedEntitiesContext)) {
        return null;
      }

      // Read from the user entity with the default culture resolution. An empty value disables
      // filtering.
      var userAttributeValueOriginKeys = GetOriginKeys(contextToken.User, relatedEntitiesContext.RelationAttribute);
      if (userAttributeValueOriginKeys.IsEmpty()) {
        return null;
      }

      // Loads each key and chooses the facet from the first loaded entity.
      var values = userAttributeValueOriginKeys.Select(ok => contextToken.Context.Storage.LoadByOriginKey<IEntity>(ok))
                                               .Select(e => ProxyBase.Get(contextToken.Context, e, null));
      var initFacet = contextToken.Context.Rules.DetermineFacet(values.FirstOrDefault()?.PrimaryEntity);
      IEnumerable<string> originKeys;
      if (initFacet != null) {
        var rcb = contextToken.Context.Behaviours.ReleaseBehaviour;
        // A privileged token on the facet's hierarchical view is used. The values are replaced by
        // the proxies GetProxiesOfRootPaths returns for them, and those are mapped to element
        // containers where one exists.
        var adjustedToken = ContextToken.CreatePrivilegedContextToken(
          ContextToken.CreateContextToken(initFacet, contextToken.Context, null, contextToken.User,
                                          initFacet.Type.HierarchicalView, contextToken.CancellationToken));
        values = adjustedToken.FacetView.DataSource.GetProxiesOfRootPaths(adjustedToken, values);
        originKeys = values.Select(p => p.PrimaryEntity)
                        .Select(e => rcb.GetElementContainer(e) ?? e)
                        .Select(e => e.OriginKey);
      } else {
        // Without a facet, the user's keys are used unchanged.
        originKeys = userAttributeValueOriginKeys;
      }

      // Each key is wrapped as "||key||" to match the stored format, so key A does not match a
      // stored key AB. Example: keys A and B give: contains "||A||", or contains "||B||", or
      // blank.
      var filters = originKeys.Select(f => new ViewAttributeFilter(RelationAttribute,
                                                                "||" + f + "||",
                                                                ViewAttributeFilter
                                                                .ViewAttributeFilterOperator.Contains));
      // The blank test keeps entities that have no relation set at all.
      filters = filters.Append(new ViewAttributeFilter(RelationAttribute,
                                                       null,
                                                       ViewAttributeFilter.ViewAttributeFilterOperator
                                                       .IsNullOrWhitespace));
      return Or.Combine(filters);
    }

    /// <inheritdoc />
    public override bool IsEmpty(ContextToken token, ProxyBase contextProxy) {
      // Checks stored keys only, so keys whose entities no longer exist still make the relation
      // non-empty.
      return GetOriginKeys(contextProxy).IsEmpty();
    }

    /// <inheritdoc />
    public override bool IsOfKindType(Framework.Method.IMethod method, IEntity entity, Framework.Method.KindType kindType) {
      // Only the relation attribute is validated for the requested kind.
      return method.ValidateAttributesOfKindType(entity, kindType, out _, null, RelationAttribute);
    }

    /// <inheritdoc />
    public bool Reset(ContextToken token, ProxyBase proxy) {
      // Removes each related proxy through Remove and returns true only if every removal
      // succeeded. An empty relation returns true.
      var proxiesToRemove = Get(token, proxy);
      var operationResults = new List<OperationResult>();
      foreach (var proxyToRemove in proxiesToRemove) {
        operationResults.Add(Remove(token, proxy, proxyToRemove));
      }

      return operationResults.All(r => r.Type == OperationResultType.Success);
    }

    /// <summary>
    ///   Set relation attribute to all links of this attribute type with given ids.
    /// </summary>
    /// <param name="contextProxy">Context proxy.</param>
    /// <param name="originKeys">The origin keys.</param>
    public virtual void SetOriginKeys(ProxyBase contextProxy, IEnumerable<string> originKeys) {
      // Writes the key list to the object Location names. Nothing happens without a proxy or a
      // relation attribute.
      if (contextProxy == null) {
        return;
      }

      if (string.IsNullOrEmpty(RelationAttribute)) {
        return;
      }

      switch (Location) {
        case AttributeLocation.Shape: {
          if (contextProxy.DefiningShape == null) {
            // In shape mode, a missing shape or an attribute not allowed on the shape is logged,
            // and the write is skipped.
            contextProxy.Context.EventLog.LogError(default(int),
                                                   "No shape found for " + RelationAttribute +
                                                   ".SetOriginKeys to set attribute to.");
            return;
          }

          if (!StorageUtility.IsAttributePossible(contextProxy.DefiningShape, RelationAttribute,
                                                  CultureInfo.InvariantCulture, out var finalCulture)) {
            contextProxy.Context.EventLog.LogError(default(int), "Relation attribute " + RelationAttribute +
                                                                 " not allowed on " +
                                                                 contextProxy.DefiningShape.Type +
                                                                 ".");
            return;
          }

          // The static overload resolves the culture again on its own before writing.
          SetOriginKeys(contextProxy.DefiningShape, RelationAttribute, originKeys);
          break;
        }
        default: {
          // Element location, the default, writes to the primary entity. Failures there are not
          // logged.
          SetOriginKeys(contextProxy.PrimaryEntity, RelationAttribute, originKeys);
          break;
        }
      }
    }

    /// <summary>
    /// Gets the candidates internal.
    /// </summary>
    /// <param name="token">The token.</param>
    /// <param name="contextProxy">The context proxy.</param>
    /// <param name="paging">The paging.</param>
    /// <param name="types">The types.</param>
    /// <param name="filterText">The filter text.</param>
    protected virtual IEnumerable<ProxyBase> GetCandidatesInternal(ContextToken token, ProxyBase contextProxy,
                                                                   Paging paging, IEnumerable<string> types,
                                                                   string filterText) {
      // Queries the token's view for the given types, taking released or last-in-process versions.
      // Subclasses can override this.
      return token.FacetView.DataSource.FindProxies(token, null, types, paging, filterText,
                                                    LastVersionStrategy.ReleasedOrLastInProcess);
    }

    /// <inheritdoc />
    protected override IEnumerable<ProxyBase> GetInternal(ContextToken token, ProxyBase contextProxy) {
      // Lazily turns stored keys into proxies. Blank keys, keys whose entity cannot be loaded, and
      // proxies that fail later checks are skipped rather than reported.
      foreach (var originKey in GetOriginKeys(contextProxy)) {
        if (string.IsNullOrWhiteSpace(originKey)) {
          continue;
        }

        var ele = token.Context.Storage.LoadByOriginKey<IEntity>(originKey);
        if (ele == null) {
          continue;
        }

        // Replaced by the version proxy chosen for the user's role. A null result drops the entry.
        var proxy = GetVersionProxyOrSelf(ProxyBase.Get(contextProxy.Context, ele, null), token,
                                          LastVersionStrategy.RelatedDetectFromRole);
        if (proxy == null) {
          continue;
        }

        if (!IsValidByPersonalized(token, proxy)) {
          continue;
        }

        // With diagram grouping and scope filtering enabled, an entity is also dropped when its
        // grouping diagram fails personalization. Entities with no grouping diagram are kept.
        if (!IgnoreScopeFilter && GroupBy == GroupMode.Diagram) {
          if (TryGetGroupingDiagram(proxy, out var diagram) && !IsValidByPersonalized(token, diagram)) {
            continue;
          }
        }

        // The user must be able to read the entity's type for it to appear.
        if (!CheckFilterAccessMode(proxy.PrimaryEntityType.Name, FilterAccessMode.Read)) {
          continue;
        }


        yield return proxy;
      }
    }

    /// <inheritdoc />
    protected override bool IsReadOnlyInternal(ContextToken token, ProxyBase contextProxy) {
      // Null token or proxy is treated as writable. Otherwise the token's view data source
      // decides.
      if (token == null) {
        return false;
      }

      if (contextProxy == null) {
        return false;
      }

      return token.FacetView.DataSource.IsReadOnly(token, contextProxy);
    }

    /// <inheritdoc />
    protected override OperationResult OnAdd(ContextToken token, ProxyBase contextProxy, ProxyBase relatedProxy) {
      // Both proxies are required. Otherwise an error result is returned and nothing is written.
      if (contextProxy == null || relatedProxy == null) {
        return new OperationResult(OperationResultType.Error);
      }

      var releaseCycleElementType =
        token.Context.Behaviours?.ReleaseBehaviour.GetReleaseCycleElementType(relatedProxy.PrimaryEntityType.Name);
      // When the user may not write the related entity's type and it is a release-cycle type, the
      // entity is switched: a container goes to its last version for the user's role, and a
      // version goes to its element container.
      if (!CheckFilterAccessMode(relatedProxy.PrimaryEntityType.Name, FilterAccessMode.Write, token.User)
          && releaseCycleElementType != null) {
        var rcb = token.Context.Behaviours.ReleaseBehaviour;

        var last = (rcb.IsElementContainer(relatedProxy.PrimaryEntity)
                      ? rcb.GetLastVersionEntity(relatedProxy.PrimaryEntity, token, LastVersionStrategy.DetectFromRole)
                      : rcb.GetElementContainer(relatedProxy.PrimaryEntity));

        // The switched entity must be writable too. A null result fails this check and returns an
        // error.
        if (!CheckFilterAccessMode(last?.Type, FilterAccessMode.Write, token.User)) {
          return new OperationResult(OperationResultType.Error, Resources.OpResult_InvalidOperation);
        }

        relatedProxy = ProxyBase.Get(token.Context, last, null);
      }

      // Union keeps the key list free of duplicates, so adding an already related entity leaves it
      // unchanged.
      SetOriginKeys(contextProxy, GetOriginKeys(contextProxy).Union(relatedProxy.OriginKey.YieldThis()));
      // For two-way relations, the context's key is also added to the related side under the same
      // Location rules.
      if (Direction == Direction.Both) {
        SetOriginKeys(relatedProxy, GetOriginKeys(relatedProxy).Union(contextProxy.OriginKey.YieldThis()));
      }

      return new OperationResult(OperationResultType.Success);
    }

    /// <inheritdoc />
    protected override OperationResult OnRemove(ContextToken token, ProxyBase contextProxy, ProxyBase relatedProxy) {
      if (contextProxy == null || relatedProxy == null) {
        return new OperationResult(OperationResultType.Error);
      }

      var releaseCycleElementType =
        token.Context.Behaviours?.ReleaseBehaviour.GetReleaseCycleElementType(relatedProxy.PrimaryEntityType.Name);
      // The same version and container switch as in OnAdd, so removal targets the entity that was
      // stored.
      if (!CheckFilterAccessMode(relatedProxy.PrimaryEntityType.Name, FilterAccessMode.Write, token.User)
          && releaseCycleElementType != null) {
        var rcb = token.Context.Behaviours.ReleaseBehaviour;
        var last = (rcb.IsElementContainer(relatedProxy.PrimaryEntity)
                      ? rcb.GetLastVersionEntity(relatedProxy.PrimaryEntity, token, LastVersionStrategy.DetectFromRole)
                      : rcb.GetElementContainer(relatedProxy.PrimaryEntity));

        if (!CheckFilterAccessMode(last?.Type, FilterAccessMode.Write, token.User)) {
          return new OperationResult(OperationResultType.Error, Resources.OpResult_InvalidOperation);
        }

        relatedProxy = ProxyBase.Get(token.Context, last, null);
      }

      // Except also removes duplicates from the remaining keys, so a list "A", "A", "B" minus B
      // becomes "A".
      SetOriginKeys(contextProxy, GetOriginKeys(contextProxy).Except(relatedProxy.PrimaryEntity.OriginKey.YieldThis()));
      // For two-way relations, the back-reference is removed from the related side as well.
      if (Direction == Direction.Both) {
        SetOriginKeys(relatedProxy, GetOriginKeys(relatedProxy).Except(contextProxy.OriginKey.YieldThis()));
      }

      return new OperationResult(OperationResultType.Success);
    }

    public override IEnumerable<IRelatedContextGroup> GetRelatedGroups(ContextToken token, ProxyBase contextProxy,
                                                                       ProxyBase relatedProxy) {
      // Chooses the group the related entity is shown under. Diagram and stereotype modes fall
      // back to an unassigned group when there is no match, and None yields no group.
      switch (GroupBy) {
        case GroupMode.Diagram: {
          if (TryGetGroupingDiagram(relatedProxy, out var diagram)) {
            return new ProxyBasedRelatedGroup(ProxyBase.Get(token.Context, diagram, null)).YieldThis();
          }

          return new UnassignedRelatedContextGroup(token.Context.Storage).YieldThis();
        }
        case GroupMode.Stereotype: {
          var stereoType = relatedProxy.GetStereoType();
          if (stereoType != null) {
            return new ProxyBasedRelatedGroup(stereoType).YieldThis();
          }

          return new UnassignedRelatedContextGroup(token.Context.Storage).YieldThis();
        }
        case GroupMode.Type: {
          return new RelatedEntityTypeRelatedContextGroup(relatedProxy).YieldThis();
        }
        default: {
          return Enumerable.Empty<IRelatedContextGroup>();
        }
      }
    }
  }
}
