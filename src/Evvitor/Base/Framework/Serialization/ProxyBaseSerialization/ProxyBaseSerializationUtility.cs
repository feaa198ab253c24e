/*
 * Extension methods on ContextToken that forward directly to ProxyBaseJsonSerializer and
 * ProxyBaseJsonDeserializer without changing any argument.
 */
#nullable enable

using System.Collections.Generic;
using Evvitor.Base.Framework.BusinessObjects;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;

namespace Evvitor.Base.Framework.Serialization.ProxyBaseSerialization
{
    public static class ProxyBaseSerializationUtility
    {
        /// <summary>
        /// Same defaults as the serializer's collection overload, so the output matches a direct
        /// call.
        /// </summary>
        public static string JsonFromProxies(this ContextToken token, IEnumerable<ProxyBase> proxies, HashSet<string>? expandRelated = null, HashSet<string>? select = null, bool includeCreationId = false, bool includeState = false, bool includeRootPath = false, 
            bool expandChildren = false, bool expandContent = false, bool includeIsRootNode = false, bool includeAttributes = true, bool includeRelated = true, bool includeChildren = true, bool includeContent = true)
        {
            return ProxyBaseJsonSerializer.ToJson(token, proxies, expandRelated, select, includeCreationId, includeState, includeRootPath, expandChildren,
                expandContent, includeIsRootNode, includeAttributes, includeRelated, includeChildren, includeContent);
        }

        public static string JsonFromProxy(this ContextToken token, ProxyBase proxy, HashSet<string>? expandRelated = null, HashSet<string>? select = null, bool includeCreationId = false, bool includeState = false, bool includeRootPath = false, 
            bool expandChildren = false, bool expandContent = false)
        {
            return ProxyBaseJsonSerializer.ToJson(token, proxy, expandRelated, select, includeCreationId, includeState, includeRootPath, expandChildren, expandContent);
        }

        /// <summary>
        /// The proxies out value and the returned error result both come straight from
        /// ProxyBaseJsonDeserializer.FromJson.
        /// </summary>
        public static OperationDataResult<IEnumerable<OperationError>> ProxiesFromJson(this ContextToken token, string json, out IEnumerable<ProxyBase> proxies)
        {
            return ProxyBaseJsonDeserializer.FromJson(token, json, out proxies);
        }
    }
}
