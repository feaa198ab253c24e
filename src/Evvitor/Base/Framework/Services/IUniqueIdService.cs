/*
 * Answers whether an id can be generated for a proxy under a context token, in general or on
 * insert, and tries to generate it, reporting the outcome as a bool.
 */
using Evvitor.Base.Framework.BusinessObjects;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;

namespace Evvitor.Base.Framework.Services
{
	public interface IUniqueIdService
	{
		bool CanGenerateId(ProxyBase proxy, ContextToken token);
		bool CanGenerateIdOnInsert(ProxyBase proxy, ContextToken token);
		bool TryGenerateId(ProxyBase proxy, ContextToken token);
	}
}
