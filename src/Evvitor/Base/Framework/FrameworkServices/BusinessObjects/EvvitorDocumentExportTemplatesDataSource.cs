/*
 * Serves document export template settings as a flat list that cannot be edited. Both root-proxy
 * overloads route into GetProxies, whose internal step returns the configuration's document export
 * template proxies for the given proxy. Every structural edit check answers false, so changing
 * parent, consolidating, copying, inserting, moving and removing are all refused.
 */
using Evvitor.Base.Framework.BusinessObjects;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.Services;
using Evvitor.Base.Framework.Storage;
using System.Collections.Generic;

namespace Evvitor.Base.Framework.FrameworkServices.BusinessObjects
{
  public class EvvitorDocumentExportTemplatesDataSource : ElementsDataSource
  {
    public EvvitorDocumentExportTemplatesDataSource(SettingsBase settings) : base(settings)
    {
    }

    /// <summary>
    /// No permission is demanded to read the root entities, so any valid token can list the
    /// templates.
    /// </summary>
    protected override PermissionType RequiredGetRootEntitiesPermission => PermissionType.None;

    public override IEnumerable<ProxyBase> GetRootProxies(ContextToken token, ProxyBase proxy, Paging paging) => GetProxies(token, proxy, paging);

    public override IEnumerable<ProxyBase> GetRootProxies(ContextToken token, ProxyBase proxy, Paging paging, IEnumerable<OrderByAttribute> sorting, ViewFilter filter) => GetProxies(token, proxy, paging, sorting, filter);

    protected override bool CanChangeParentInternal(ContextToken token, ProxyBase proxy) => false;

    protected override bool CanConsolidateInternal(ContextToken token, ProxyBase proxy) => false;

    protected override bool CanCopyInternal(ContextToken token, ProxyBase proxy) => false;

    protected override bool CanInsertInternal(ContextToken token, ProxyBase proxy, string type) => false;

    protected override bool CanMoveInternal(ContextToken token, ProxyBase proxy, MoveAction moveAction) => false;

    /// <summary>
    /// Gives a definite false rather than null, so removal is never allowed for these entries.
    /// </summary>
    protected override bool? CanRemoveInternal(ContextToken token, ProxyBase proxy) => new bool?(false);

    /// <summary>
    /// Paging, sorting, filter and lastVersionStrategy are ignored, and the whole list is read from
    /// configuration on each call.
    /// </summary>
    protected override IEnumerable<ProxyBase> GetProxiesInternal(ContextToken token, ProxyBase proxy, Paging paging, IEnumerable<OrderByAttribute> sorting, ViewFilter filter, LastVersionStrategy lastVersionStrategy = LastVersionStrategy.DetectFromRole) => token.Context.Configuration.GetDocumentExportTemplateSettingsProxies(proxy);
  }
}
