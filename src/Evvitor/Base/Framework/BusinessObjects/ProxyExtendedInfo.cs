using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;

namespace Evvitor.Base.Framework.BusinessObjects
{
	/// <summary>
	/// The summary of one proxy that a data source sends when extended info is asked for
	/// (ProxyBase.GetExtendedInfo); it reads the same members as <see cref="ProxyInfoBase"/>.
	/// </summary>
	public class ProxyExtendedInfo : ProxyInfoBase
	{
		public ProxyExtendedInfo(ProxyBase proxy, ContextToken token)
			: base(proxy, token)
		{
		}

		public ProxyExtendedInfo(ProxyBase proxy, FacetViewSelection selection)
			: base(proxy, selection)
		{
		}
	}
}
