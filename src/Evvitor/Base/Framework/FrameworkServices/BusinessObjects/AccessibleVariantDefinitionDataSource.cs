/*
 * Narrows the variant definitions from the base data source to those the CanAccessVariant value
 * provider accepts for the current Context. The list and the single-item lookup both ask the same
 * provider instance about each proxy's primary entity. Any answer other than a boxed true counts
 * as no access.
 */
using System.Collections.Generic;
using System.Linq;
using Evvitor.Base.Framework.BusinessObjects;
using Evvitor.Base.Framework.Storage;

namespace Evvitor.Base.Framework.FrameworkServices.BusinessObjects;

public class AccessibleVariantDefinitionDataSource : VariantDefinitionDataSource
{
private readonly Method.ValueProviders.CanAccessVariant _vp;

public AccessibleVariantDefinitionDataSource(Configuration.SettingsBase settings) : base(settings) =>
    _vp = new Method.ValueProviders.CanAccessVariant();

protected override IEnumerable<ProxyBase> GetProxiesInternal(
    Configuration.Rules.ContextToken token, ProxyBase proxy, Paging? paging,
    IEnumerable<OrderByAttribute>? sorting, ViewFilter? filter,
    LastVersionStrategy lastVersionStrategy = LastVersionStrategy.DetectFromRole)
{
  var proxies = base.GetProxiesInternal(token, proxy, paging, sorting, filter, lastVersionStrategy);

  // Where is deferred, so the provider runs again each time the caller enumerates the result.
  return proxies.Where(p => _vp.GetValue(Context, p?.PrimaryEntity, null, null) is true);
}

protected override ProxyBase? GetProxyInternal(
    Configuration.Rules.ContextToken token, string id)
{
  var proxy = base.GetProxyInternal(token, id);

  // A null proxy passes a null entity to the provider, and unless that answers true the method
  // returns null, just as for a denied item.
  var isAccesible = _vp.GetValue(Context, proxy?.PrimaryEntity, null, null) is true;

  return isAccesible ? proxy : null;
}
}
