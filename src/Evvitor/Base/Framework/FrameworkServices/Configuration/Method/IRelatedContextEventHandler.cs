/*
 * Two callbacks with identical parameters, one for adding and one for removing a related proxy.
 * Each receives the RelatedContextBase, the token, the context proxy and the related proxy.
 */
using Evvitor.Base.Framework.BusinessObjects;
using Evvitor.Base.Framework.Method;

namespace Evvitor.Base.Framework.FrameworkServices.Configuration.Method
{
	public interface IRelatedContextEventHandler
	{
		void OnAdded( RelatedContextBase relatedContextBase, Rules.ContextToken token, ProxyBase contextProxy, ProxyBase relatedProxy );

		void OnRemoved( RelatedContextBase relatedContextBase, Rules.ContextToken token, ProxyBase contextProxy, ProxyBase relatedProxy );
	}
}
