using System.Collections.Generic;

using Evvitor.Base.Framework.BusinessObjects;

namespace Evvitor.Base.Framework.FrameworkServices.Configuration.Rules
{
	/// <summary>
	/// Short forms of <see cref="IFacetViewDataSource"/> calls.
	/// </summary>
	public static class FacetViewDataSourceExtensions
	{
		/// <summary>
		/// The whole root level of the data source: no result proxy and no paging.
		/// </summary>
		public static IEnumerable<ProxyBase> GetRootProxies(this IFacetViewDataSource dataSource, ContextToken token)
		{
			return dataSource.GetRootProxies(token, null, null);
		}
	}
}
