/*
 * Extension helpers for application-layer storage. Primary keys are wrapped in and unwrapped from
 * PrimaryKeyProxy. A storage base URL is built from the context's web app URL and the entity's
 * AT_ID. SingleOrDefault variants are lenient only for an ApplicationLayerStorage whose
 * ForceValidation is off: they return the first element and log a warning instead of throwing.
 * Every other storage gets standard LINQ behaviour.
 */
using Evvitor.Base.Framework.BusinessObjects;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Evvitor.Base.Framework.FrameworkServices.Storage.ApplicationLayer
{
    public static class ApplicationLayerStorageUtility
    {

        /// <summary>
        /// Only keys that are PrimaryKeyProxy instances can be unwrapped; any other key throws.
        /// </summary>
        public static IPrimaryKey ConvertFromPrimaryKeyProxy(this IPrimaryKey source)
        {
            if (!(source is PrimaryKeyProxy proxy))
            {
                throw new InvalidOperationException();
            }

            return proxy.OriginPrimaryKey;
        }

        /// <summary>
        /// Rejecting an existing proxy keeps proxies from being nested inside one another.
        /// </summary>
        public static IPrimaryKey ConvertToPrimaryKeyProxy(this IPrimaryKey source, ApplicationLayerStorage als)
        {
            if (source is PrimaryKeyProxy)
            {
                throw new InvalidOperationException();
            }

            return PrimaryKeyProxy.Get(als, source);
        }

        public static string GetStorageBaseUrl(this ProxyBase storageProxy)
        {
            var context = storageProxy.Context;
            var evvitorWebApp = string.Empty;

            // AT_ID is read with the invariant culture before the type check, so it is read even
            // when the entity type is then rejected.
            var id = StorageUtility.GetAttributeValue<string>(storageProxy.PrimaryEntity, "AT_ID", System.Globalization.CultureInfo.InvariantCulture);

            evvitorWebApp = context.EvvitorWebAppUrl;

            // Storage entities replace the "_admin" segment with the id, while collections replace
            // "_sysadmin". When the segment is absent, the URL comes back unchanged.
            if (storageProxy.PrimaryEntity.Type == "OTX_STORAGE")
            {
                evvitorWebApp = evvitorWebApp.Replace("_admin", id);
            }
            else if (storageProxy.PrimaryEntity.Type == "OTX_STORAGE_COLLECTION")
            {
                evvitorWebApp = evvitorWebApp.Replace("_sysadmin", id);
            }
            else
            {
                throw new InvalidOperationException("");
            }

            return evvitorWebApp;
        }

        public static T SingleOrDefault<T>(this IEnumerable<T> source, IStorage storage)
        {
            if (storage is ApplicationLayerStorage als && !als.ForceValidation)
            {
                // Only two elements are pulled, which is enough to tell single from multiple
                // without reading the whole sequence.
                var enumerator = source.GetEnumerator();

                T first = default;

                if (enumerator.MoveNext())
                {
                    first = enumerator.Current;
                }

                // A second element would make the standard SingleOrDefault throw; here the first
                // element is kept and a warning is logged instead.
                if (enumerator.MoveNext())
                {
                    LoggingUtility.LogWarning(ExternalServices.SystemEventLog, 0, "SingleOrDefault would fail in ForceValidation environment. Returned is first value {DebugInfo}. Call stack:\r\n{StackTrace}",
                        GetDebugInfo(), ReflectionHelpers.GetStackTrace(". "));
                }

                return first;

                string GetDebugInfo()
                {
                    if (first is IEntity entity)
                    {
                        // This enumerates source a second time, and only in the warning case, to
                        // list every entity's OriginKey.
                        var all = string.Join(", ", source.OfType<IEntity>().Select(e => e.OriginKey));
                        return StorageUtility.GetDebuggingName(entity, true) + " (OriginKey: " + entity.OriginKey + ", All: " + all + ")";
                    }

                    return first?.ToString() ?? "null";
                }
            }

            // Outside the lenient case, more than one element throws as usual.
            return source.SingleOrDefault();
        }

        public static T SingleOrDefault<T>(this IEnumerable<T> source, Func<T, bool> predicate, IStorage storage)
        {
            if (storage is ApplicationLayerStorage als && !als.ForceValidation)
            {
                // Filtering first and then delegating gives the same first-match-wins leniency.
                return SingleOrDefault(source.Where(predicate), storage);
            }

            return source.SingleOrDefault(predicate);
        }

    }
}
