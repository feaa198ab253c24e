/*
 * Narrows an element list to process variant detail items. A result from the base source is kept
 * only if two tests pass. Its element type key must be in the configured allowed list, or no list
 * is configured. Its primary type must also appear as parent or child in a hierarchical element
 * relation type. The same two tests gate both the list and the single-proxy lookup. The content
 * definition is rebuilt by merging the base definition with the "Detail" view's definition for the
 * facet type, with base entries first.
 */
using Evvitor.Base.Framework.BusinessObjects;
using Evvitor.Base.Framework.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.Services;
using Evvitor.Base.Framework.Services.ContextService;
using Evvitor.Base.Framework.Storage;
using System.Collections.Generic;
using System.Linq;

namespace Evvitor.Base.Framework.FrameworkServices.BusinessObjects
{
  public class ProcessVariantDetailDataSource : ElementsDataSource
  {
    /// <summary>
    /// Empty rather than null when no setting exists, so the Length checks below need no null
    /// guard.
    /// </summary>
    private readonly string[] _allowedElementTypes;

    /// <summary>
    /// Split() with no arguments splits on whitespace, so "Task Event" gives two keys. A missing
    /// setting or a null value gives an empty array.
    /// </summary>
    public ProcessVariantDetailDataSource(FacetViewDataSourceSettings settings) : base(settings) => _allowedElementTypes = (!settings.TryGetValue("AllowedElementTypes", out KeyValueSetting setting) ? null : setting?.Value?.Split()) ?? new string[0];

    protected override ContentDefinition GetContentDefinition(IContext context, Facet facet, FacetView facetView, out ViewDefinition viewDefinition)
    {
      ContentDefinition contentDefinition1 = base.GetContentDefinition(context, facet, facetView, out viewDefinition);
      // On success the out parameter now holds the Detail view instead of the one set by the base
      // call.
      if (context.Views.ViewDefinitions.TryGetValue("Detail", out viewDefinition))
      {
        ContentDefinition contentDefinition2 = viewDefinition.FindContentDefinition(facet.Type.Name);
        // Returns null, not the base definition, when either definition is missing.
        if (contentDefinition2 == null || contentDefinition1 == null)
          return null;
        // Key, limit and required license come from the Detail definition only.
        ContentDefinition contentDefinition3 = new ContentDefinition()
        {
          Key = contentDefinition2.Key,
          Limit = contentDefinition2.Limit,
          RequiredLicense = contentDefinition2.RequiredLicense
        };
        foreach (TypeRef typeRef in contentDefinition1.OrderedContentFilters)
          contentDefinition3.OrderedContentFilters.Add(typeRef);
        foreach (TypeRef typeRef in contentDefinition2.OrderedContentFilters)
          contentDefinition3.OrderedContentFilters.Add(typeRef);
        foreach (TypeRef typeRef in contentDefinition1.OrderedFilters)
          contentDefinition3.OrderedFilters.Add(typeRef);
        foreach (TypeRef typeRef in contentDefinition2.OrderedFilters)
          contentDefinition3.OrderedFilters.Add(typeRef);
        foreach (GroupRef groupRef in contentDefinition1.OrderedGroups)
          contentDefinition3.OrderedGroups.Add(groupRef);
        foreach (GroupRef groupRef in contentDefinition2.OrderedGroups)
          contentDefinition3.OrderedGroups.Add(groupRef);
        // Runs after the merge so that it sees every merged group reference.
        contentDefinition3.AfterDeserialization(context.Views.GroupDefinitions);
        return contentDefinition3;
      }
      return contentDefinition1;
    }

    protected override IEnumerable<ProxyBase> GetProxiesInternal(ContextToken token, ProxyBase proxy, Paging paging, IEnumerable<OrderByAttribute> sorting, ViewFilter filter, LastVersionStrategy lastVersionStrategy = LastVersionStrategy.DetectFromRole)
    {
      IEnumerable<ProxyBase> proxies = base.GetProxiesInternal(token, proxy, paging, sorting, filter, lastVersionStrategy);
      // A null result from the base passes through as null.
      return proxies?.Where(p => IsAllowedElementType(p) && GetHierarchicalElementRelationTypes().Any(rt => rt.ParentPrimaryType == p.PrimaryEntity.Type || rt.ChildPrimaryType == p.PrimaryEntity.Type));
    }

    protected override ProxyBase GetProxyInternal(ContextToken token, string id)
    {
      ProxyBase proxy = base.GetProxyInternal(token, id);
      if (proxy != null && (!IsAllowedElementType(proxy) || !GetHierarchicalElementRelationTypes().Any(rt => rt.ParentPrimaryType == proxy.PrimaryEntity.Type || rt.ChildPrimaryType == proxy.PrimaryEntity.Type)))
        proxy = null;
      return proxy;
    }

    /// <summary>
    /// When an allowed list is configured, containment depends only on the element type key and the
    /// base check is skipped.
    /// </summary>
    protected override bool IsContainedInThisInternal(ContextToken token, ProxyBase proxy) => _allowedElementTypes.Length != 0 ? IsAllowedElementType(proxy) : base.IsContainedInThisInternal(token, proxy);

    /// <summary>
    /// A null proxy is never allowed, and an empty list allows every element type.
    /// </summary>
    private bool IsAllowedElementType(ProxyBase proxy) => proxy != null && (_allowedElementTypes.Length == 0 || ((IEnumerable<string>) _allowedElementTypes).Contains(proxy.ElementType.Key));
  }
}
