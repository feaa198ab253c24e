/*
 * Converts proxies to JSON strings through adapter objects, with one shared serializer
 * configuration. The collection overload wraps the proxies in a ProxyCollectionJsonAdapter and
 * passes every flag through. The single-proxy overload builds a ProxyBaseJsonAdapter directly.
 * Both use the same static Settings.
 */
using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Serialization;
using System.Collections.Generic;
using Evvitor.Base.Framework.BusinessObjects;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;

namespace Evvitor.Base.Framework.Serialization.ProxyBaseSerialization
{
    public static class ProxyBaseJsonSerializer
    {
        /// <summary>
        /// Unlike the single-proxy overload, this one lets the caller switch off attributes,
        /// related items, children or content. It also produces a collection wrapper rather than a
        /// bare element.
        /// </summary>
        public static string ToJson(ContextToken token, IEnumerable<ProxyBase> proxies, HashSet<string>? expandRelated = null, HashSet<string>? select = null, bool includeCreationId = false, bool includeState = false, bool includeRootPath = false, 
            bool expandChildren = false, bool expandContent = false, bool includeIsRootNode = false, bool includeAttributes = true, bool includeRelated = true, bool includeChildren = true, bool includeContent = true)
        {
            if (token == null)
            {
                throw new ArgumentNullException(nameof(token));
            }

            if (proxies == null)
            {
                throw new ArgumentNullException(nameof(proxies));
            }

            return JsonConvert.SerializeObject(new ProxyCollectionJsonAdapter(token, proxies, expandRelated: expandRelated, select: select, includeCreationId:includeCreationId,
                includeState: includeState, includeRootPath: includeRootPath, expandChildren: expandChildren, expandContent: expandContent, includeIsRootNode: includeIsRootNode, 
                includeAttributes: includeAttributes, includeRelated: includeRelated, includeChildren: includeChildren, includeContent: includeContent), 
                Settings);
        }

        public static string ToJson(ContextToken token, ProxyBase proxy, HashSet<string>? expandRelated = null, HashSet<string>? select = null, bool includeCreationId = false, bool includeState = false, bool includeRootPath = false, 
            bool expandChildren = false, bool expandContent = false)
        {
            if (token == null)
            {
                throw new ArgumentNullException(nameof(token));
            }

            if (proxy == null)
            {
                throw new ArgumentNullException(nameof(proxy));
            }
            // Attributes, related items, children and content are always included for a single
            // proxy. The facet name and root-node flags are left at their defaults.
            var settings = new ProxyBaseJsonAdapter.Settings
            {
                IncludeAttributes = true,
                IncludeRelated = true,
                IncludeChildren = true,
                IncludeContent = true,
                ExpandChildren = expandChildren,
                ExpandContent = expandContent,
                ExpandRelated = expandRelated,
                Select = select,
                IncludeCreationId = includeCreationId,
                IncludeState = includeState,
                IncludeRootPath = includeRootPath
            };
            return JsonConvert.SerializeObject(new ProxyBaseJsonAdapter(token, proxy, settings), 
                Settings);
        }

        /// <summary>
        /// Built once and shared by every call. Changes made to this instance affect all later
        /// serialization.
        /// </summary>
        public static JsonSerializerSettings Settings { get; } = SetupSerializer();

        /// <summary>
        /// OverrideSpecifiedNames camel-cases even names given explicitly in JsonProperty
        /// attributes. Null values are omitted, and enums are written as their names rather than
        /// numbers.
        /// </summary>
        private static JsonSerializerSettings SetupSerializer()
        {
            var settings = new JsonSerializerSettings
            {
                ContractResolver = new DefaultContractResolver
                {
                    NamingStrategy = new CamelCaseNamingStrategy
                    {
                        ProcessDictionaryKeys = true,
                        ProcessExtensionDataNames = true,
                        OverrideSpecifiedNames = true
                    }
                },
                NullValueHandling = NullValueHandling.Ignore,
            };
            settings.Converters.Add(new StringEnumConverter());
            return settings;
        }
    }
}
