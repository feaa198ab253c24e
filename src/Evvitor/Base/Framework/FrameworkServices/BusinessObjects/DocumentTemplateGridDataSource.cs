/*
 * Extends the grid data source for document templates. Inserting an item whose type is named
 * Template also creates a TemplateCoverPage, connects it to the new template and files it under
 * the template in the hierarchy. Removing an item first removes every item reachable through its
 * target links, then the item itself.
 */
using System.Collections.Generic;
using System.Linq;
using Evvitor.Base.Framework.BusinessObjects;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Services.ContextService;

namespace Evvitor.Base.Framework.FrameworkServices.BusinessObjects
{
  public class DocumentTemplateGridDataSource : GridDataSource
  {
    public DocumentTemplateGridDataSource(SettingsBase settings)
      : base(settings)
    {
    }

    public override ProxyBase Insert(ContextToken token, ProxyBase proxy, string type, string title)
    {
      var result = base.Insert(token, proxy, type, title);
      // A null result skips the cover page, and only a result whose element type is named Template
      // gets one.
      if (result?.ElementType.Name == "Template")
      {
        var templateCoverPage = ProxyBase.Create(token.Context, "TemplateCoverPage");
        // The cover page is linked twice: as a connection between the mapped items and as a
        // hierarchy child of the template. The hierarchy name comes from a default view token
        // built from the caller's token.
        result.GetMappedItem().Connect(templateCoverPage.GetMappedItem());
        token.Context.Storage.UpdateHierarchy(result.PrimaryEntity, templateCoverPage.PrimaryEntity, this.GetHierarchyName(ContextToken.CreateDefaultViewContextToken(token)));
      }
      return result;
    }

    public override bool Remove(FacetViewSelection selection)
    {
      var proxyToDelete = selection?.FacetView?.DataSource?.GetProxy(selection);
      // All descendants are collected before anything is deleted, so the links are walked while
      // still intact; they are removed in collected order and the selected item last.
      var childrenProxies = this.GetAllChildProxies(selection.Token.Context, proxyToDelete);
      foreach (var proxy in childrenProxies)
      {
        this.Remove(selection?.Token, proxy);
      }

      return this.Remove(selection?.Token, proxyToDelete);
    }

    private IEnumerable<ProxyBase> GetAllChildProxies(IContext context, ProxyBase proxy)
    {
      // Depth-first: each child is added before its own descendants, so if A links to B and B to
      // C, A yields B, C.
      var targetItems = proxy.GetMappedItem().GetTargetItems();
      if (!targetItems.Any())
      {
        return Enumerable.Empty<ProxyBase>();
      }

      var result = new List<ProxyBase>();

      foreach (var item in targetItems)
      {
        var proxyForTargetItem = ProxyBase.Get(context, item);
        result.Add(proxyForTargetItem);
        result.AddRange(GetAllChildProxies(context, proxyForTargetItem));
      }

      return result;
    }
  }
}
