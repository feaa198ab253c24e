/*
 * Filters the base data source's auth tokens to those still active: the AT_VALID_UNTIL value, read
 * with the invariant culture, must not be earlier than the local current time, and the token's
 * primary entity must not be in the Deactivated role.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Evvitor.Base.Framework.BusinessObjects;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Storage;

namespace Evvitor.Base.Framework.FrameworkServices.BusinessObjects;

/// <summary> DataSource class for interim code in Ping operation. </summary>
public class ActiveAuthTokensDataSource : ElementsDataSource
{
  public ActiveAuthTokensDataSource(SettingsBase settings)
  :
  base(settings) { }

  protected override IEnumerable<ProxyBase> GetProxiesInternal(
      ContextToken token, ProxyBase? proxy, Paging paging,
      IEnumerable<OrderByAttribute>? sorting, ViewFilter? filter,
      LastVersionStrategy lastVersionStrategy = LastVersionStrategy.DetectFromRole)
  {
    var proxies = base.GetProxiesInternal(token, proxy, paging, sorting, filter, lastVersionStrategy);

    var activeTokens = proxies.Where(t =>
        Convert.ToDateTime(t.GetAttributeValue("AT_VALID_UNTIL", CultureInfo.InvariantCulture)) >=
        DateTime.Now && !UserUtility.IsInRole(t.PrimaryEntity, Role.Deactivated));

    // Count enumerates the filter once. The returned sequence is still lazy, so it runs again,
    // with a fresh DateTime.Now, when the caller enumerates it. TotalCount is overwritten with the
    // number that passed.
    paging.TotalCount = activeTokens.Count();

    return activeTokens;
  }
}
