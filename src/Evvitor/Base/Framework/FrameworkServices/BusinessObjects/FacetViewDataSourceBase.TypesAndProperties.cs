/*
 * Implements the public entry points of a facet view data source: each one checks or normalizes
 * its input, then hands off to overloads or internal methods elsewhere in the class, such as
 * CopyInternal, GetCountInternal and GetNavigationProxiesInternal. Several methods use the
 * context's release behaviour to swap element containers for version containers or last-version
 * entities, and some map results back afterwards. Element types come from the facet type's ordered
 * hierarchical relation types when the view is hierarchical and that list is non-empty; otherwise
 * they come from the view itself. ContentDefinition's content filters can then narrow them.
 */
using Evvitor;
using Evvitor.Base.Framework.BusinessObjects;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Services;
using Evvitor.Base.Framework.Storage;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Evvitor.Base.Framework.FrameworkServices.BusinessObjects
{
  public abstract partial class FacetViewDataSourceBase : IFacetViewDataSource
  {
    public ProxyBase Copy(ContextToken token, ProxyBase proxy, ProxyBase newParentProxy)
    {
      // Failure throws with the proxy id, the entity type name and the token instead of returning
      // null.
      if (!CanCopy(token, proxy))
        throw new InvalidOperationException(string.Format("The proxy {0} ({1}) cannot be copied by using token '{2}'.", proxy.Id, proxy.PrimaryEntityType.Name, token));
      return CopyInternal(token, proxy, newParentProxy);
    }

    public IEnumerable<ProxyBase> Filter(IEnumerable<ProxyBase> proxies, ContextToken token, ViewFilter filter = null) => Filter(proxies, token, filter, true);

    public IEnumerable<ProxyBase> FindProxies(ContextToken token, ProxyBase proxy, IEnumerable<string> types, Paging paging, string filterText, LastVersionStrategy lastVersionStrategy = LastVersionStrategy.DetectFromRole)
    {
      ReleaseCycleBehaviourBase releaseBehaviour = token.Context.Behaviours.ReleaseBehaviour;
      // Records only the version container types that were substituted. The unmapping step can
      // then tell substituted types apart from version container types the caller asked for
      // directly.
      HashSet<string> typesToReplace = new HashSet<string>();
      if (releaseBehaviour != null)
      {
        // Select is lazy, so typesToReplace fills only when types is enumerated. The unmapping
        // below relies on that enumeration happening before the result is enumerated.
        types = types.Select(type =>
        {
          var releaseCycleElementType = releaseBehaviour.GetReleaseCycleElementType(type);
          if (releaseCycleElementType != null && releaseCycleElementType.SupportsVariants && releaseCycleElementType.IsElementContainer(type))
          {
            typesToReplace.Add(releaseCycleElementType.VersionContainerType);
            return releaseCycleElementType.VersionContainerType;
          }
          return type;
        }); //replace all container types with their version container type
      }
      // Example: a caller passes element container type X whose version container type is XV. The
      // query runs for XV, and each returned proxy whose primary entity is an XV version container
      // is turned back into a proxy for its element container.
      var result = FindProxies(token, proxy, FindElementTypes(types), paging, filterText, lastVersionStrategy);
      if (releaseBehaviour != null) //unmap
      {
        result = result.Select(p =>
        {
          var releaseCycleElementType = releaseBehaviour.GetReleaseCycleElementType(p.PrimaryEntity);
          if (releaseCycleElementType != null && typesToReplace.Contains(releaseCycleElementType.VersionContainerType) && releaseCycleElementType.SupportsVariants && releaseCycleElementType.IsVersionContainer(p.PrimaryEntity))
          {
            return ProxyBase.Get(token.Context, releaseBehaviour.GetElementContainer(p.PrimaryEntity), null);
          }
          return p;
        });
      }
      return result;
    }

    public virtual IEnumerable<ElementType> GetAllFilterableElementTypes(ContextToken token) => GetInitialFilterableElementTypes(token);

    public ILookup<string, FacetViewProperty> GetAllPossibleApiProperties(ContextToken token)
    {
      // For hierarchical views this keeps only relations whose parent type is never a child
      // elsewhere. With relations A→B and B→C, only A→B survives, so the result is element type A.
      var elementTypes = FacetView.IsHierarchical && FacetView.FacetType.OrderedHierarchicalElementRelationTypes.IsNotEmpty() ? FacetView.FacetType.OrderedHierarchicalElementRelationTypes
        .Where(r => !FacetView.FacetType.OrderedHierarchicalElementRelationTypes.Any(c => c.ChildPrimaryType == r.ParentPrimaryType))
        .Select(e => Facet.Type.ElementTypesByPrimaryType[e.ParentPrimaryType]) : FacetView.GetElementTypes();

      //filter again
      elementTypes = UserUtility.GetValid(elementTypes, token, false, false, false);
      // A null ContentDefinition or empty filters keeps every type.
      elementTypes = elementTypes.Where(t => ContentDefinition == null || ContentDefinition.ContentFilters.IsEmpty() || ContentDefinition.ContentFilters.ContainsKey(t.Key));
      //returns all properties defined for elementtypes
      List<(string, FacetViewProperty)> properties = new List<(string, FacetViewProperty)>();
      foreach (var type in elementTypes)
      {
        // Each type gets a token extended with its key and primary entity type string, so
        // GetApiProperties yields that type's properties.
        ContextToken pToken = ContextToken.CreateContextTokenWithExtendedFilters(token, StorageUtility.Yield(type.Key, type.PrimaryMapping.EntityTypeString));
        foreach (var property in GetApiProperties(pToken))
        {
          properties.Add((property.Key, property.Value));
        }
      }
      // A lookup is used because the same property key can come from several element types, and
      // every occurrence is kept under that key.
      return properties.ToLookup(t => t.Item1, t => t.Item2);
    }

    public IDictionary<string, FacetViewProperty> GetApiProperties(ContextToken token)
    {
      IDictionary<string, FacetViewProperty> result;
      string message;
      // The message from TryGetApiProperties becomes the exception text.
      if (!TryGetApiProperties(token, out result, out message))
        throw new InvalidOperationException(message);
      return result;
    }

    public IEnumerable<ProxyBase> GetContentProxies(ContextToken token, ProxyBase proxy)
    {
      // The token is validated before the null check on proxy, so an invalid token with a null
      // proxy returns empty instead of throwing.
      if (!TryValidateToken(token, false, false))
        return Enumerable.Empty<ProxyBase>();
      if (proxy is null)
        throw new ArgumentNullException(nameof(proxy));
      IDiagram mappedDiagram = proxy.GetMappedDiagram();
      if (mappedDiagram is null)
        return Enumerable.Empty<ProxyBase>();
      // When the token's filters contain this feature marker, every shape is used. Otherwise only
      // structure-building shapes whose item kind is not CXN are used.
      IEnumerable<IShape> shapes = token.Filters.Contains("ExternalLayoutingFeature-0AC2BAD4-C09A-48FD-A443-ECF15ADABDFE") ? mappedDiagram.GetShapes() : mappedDiagram.GetShapes().Where(s => s.IsStructureBuilding() && !(s.Item.Kind == ItemKind.CXN));
      var result = new List<ProxyBase>();
      ReleaseCycleBehaviourBase releaseBehaviour = token.Context.Behaviours.ReleaseBehaviour;
      foreach (var shape in shapes)
      {
        // Element container shapes resolve to their last version entity, and the proxy keeps the
        // shape. Containers with no such entity are skipped.
        if (releaseBehaviour.TryGetReleaseCycleElementType(shape.Item?.Type, out var releaseCycleElementType) && releaseCycleElementType.IsElementContainer(shape.Item))
        {
          IEntity entity = token.Context.Behaviours.ReleaseBehaviour.GetLastVersionEntity(shape.Item, token);
          if (entity != null)
          {
            result.Add(ProxyBase.Get(token.Context, entity, shape));
          }
        }
        else
        {
          result.Add(ProxyBase.Get(token.Context, shape));
        }
      }
      return Select(result, token);
    }

    public int GetCount(ContextToken token, ViewFilter filter)
    {
      // An invalid token yields zero rather than an exception.
      if (!TryValidateToken(token, false, false))
        return 0;
      return GetCountInternal(token, filter);
    }

    public IEnumerable<ElementType> GetElementTypes(ContextToken token)
    {
      if (token is null)
        return Enumerable.Empty<ElementType>();

      // This reads the hierarchy from token.FacetView, not the instance's FacetView. Every
      // distinct parent and child primary type becomes an element type.
      var baseElementTypes = token.FacetView.IsHierarchical && token.FacetView.FacetType.OrderedHierarchicalElementRelationTypes.IsNotEmpty() ? token.FacetView.FacetType.OrderedHierarchicalElementRelationTypes
        .SelectMany(r => new[] { r.ParentPrimaryType, r.ChildPrimaryType }).Distinct()
        .Select(t => token.Facet.Type.ElementTypesByPrimaryType[t]) : token.FacetView.GetElementTypes();

      if (ContentDefinition is null)
        return baseElementTypes;

      // UserUtility.GetValid is applied only when content filters are present.
      return ContentDefinition.ContentFilters.IsEmpty() ? baseElementTypes : UserUtility.GetValid(baseElementTypes, token, false, false, false).Where(e => ContentDefinition.ContentFilters.ContainsKey(e.Key));
    }

    public virtual ProxyBase GetFallbackProxy(ContextToken token)
    {
      // When the token's facet view has a different data source, that data source answers instead.
      if (!Equals(token.FacetView.DataSource)) //if token data sources do not match a FacetView structure is displayed in a facet.
      {
        return token.FacetView.DataSource.GetFallbackProxy(token);
      }
      // Non-hierarchical sources have no fallback; hierarchical ones return the first root proxy,
      // or null when there is none.
      if (!IsHierarchical)
        return null;
      // Try root proxies
      return GetRootProxies(token, null, null).FirstOrDefault();
    }

    public virtual IEnumerable<ElementType> GetFilterableElementTypes(ContextToken token, string filterText)
    {
      // A blank filter returns the initial types unfiltered and unsorted.
      if (string.IsNullOrWhiteSpace(filterText))
        return GetInitialFilterableElementTypes(token);

      // Matching is a case-insensitive substring test on the localized display name, so "proc"
      // matches "Process"; the matches are sorted by display name.
      return GetInitialFilterableElementTypes(token).Select(e =>
          new { ElementType = e, DisplayName = e.GetLocalizedDisplayName(token.Context.Storage) })
        .Where(e => e.DisplayName.IndexOf(filterText, StringComparison.OrdinalIgnoreCase) >= 0)
        .OrderBy(e => e.DisplayName).Select(e => e.ElementType);
    }

    public IEnumerable<FacetViewProperty> GetGlobalProperties(ContextToken token) => GetProperties(token).Where(p => p.IsGlobal);

    public FacetViewGroup GetGroup(string key)
    {
      // A null or unknown key returns null instead of throwing.
      if (key is null || !_groups.ContainsKey(key))
        return null;
      return _groups[key];
    }

    public IEnumerable<FacetViewGroup> GetGroups(ContextToken token) => UserUtility.GetValid(_orderedGroups, token, false, false, false);

    public IEnumerable<HierarchicalElementRelationType> GetHierarchicalElementRelationTypes()
    {
      // A null relation list becomes an empty sequence.
      return FacetView.FacetType.OrderedHierarchicalElementRelationTypes ?? Enumerable.Empty<HierarchicalElementRelationType>();
    }

    /// <summary>
    /// Drops element types whose primary mapped entity type is a release container.
    /// </summary>
    public virtual IEnumerable<ElementType> GetInitialFilterableElementTypes(ContextToken token) => GetElementTypes(token).Where(e=>!token.Context.Behaviours.ReleaseBehaviour.IsContainer(RuleSetHelper.GetPrimaryMappedEntityType(e, token.Context).Name));

    public IDictionary<CandidateDirection, IEnumerable<IType>> GetInsertableDynamicTypes(ContextToken token, ProxyBase proxy)
    {
      // An invalid token or a null proxy yields an empty dictionary. The third validation argument
      // is true here, unlike in the read-only methods.
      if (!TryValidateToken(token, false, true) || proxy is null)
        return new Dictionary<CandidateDirection, IEnumerable<IType>>();

      return GetInsertableDynamicTypesInternal(token, proxy);
    }

    public IDictionary<string, IEnumerable<IType>> GetInsertableStaticTypes(ContextToken token)
    {
      if (!TryValidateToken(token, false, true))
        return new Dictionary<string, IEnumerable<IType>>();

      return GetInsertableStaticTypesInternal(token, false, true);
    }

    public IEnumerable<ProxyBase> GetNavigationProxies(ContextToken token, ProxyBase proxy)
    {
      if (!TryValidateToken(token, false, false) || proxy is null)
        return Enumerable.Empty<ProxyBase>();

      return GetNavigationProxiesInternal(token, proxy);
    }

    public IEnumerable<ProxyBase> GetOrphans(ContextToken token)
    {
      // Orphans need hierarchy support in the backing storage; without it this throws.
      if (!(token.Context.Storage.BackingStorage is IStorageHierarchySupport))
        throw new InvalidOperationException();
      var releaseBehaviour = token.Context.Behaviours.ReleaseBehaviour;
      // Takes the hierarchy's root entities and replaces versioned ones by their last version,
      // dropping nulls at each step. It keeps non-structure-node proxies whose primary type is a
      // parent or child in some hierarchical relation type.
      return token.Context.Storage.GetRootEntities(GetHierarchyName(token))
        .Select(entity => releaseBehaviour.IsUnderVersionManagement(entity) ? releaseBehaviour.GetLastVersionEntity(entity, token) : entity)
        .ExcludeNullValues().Select(entity => ProxyBase.Get(token.Context, entity, null))
        .ExcludeNullValues().Where(proxy => !proxy.IsStructureNode && FacetView.DataSource.GetHierarchicalElementRelationTypes().Any(hert => hert.ParentPrimaryType == proxy.PrimaryEntityType.Name || hert.ChildPrimaryType == proxy.PrimaryEntityType.Name));
    }
  }
}
