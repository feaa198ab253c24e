/*
 * Object that gets serialized in place of a proxy list. It exposes the element count and one
 * ProxyBaseJsonAdapter per proxy, and every adapter shares a single settings instance built from
 * the constructor flags.
 */
using System;
using System.Collections.Generic;
using Evvitor.Base.Framework.BusinessObjects;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using System.Linq;

namespace Evvitor.Base.Framework.Serialization.ProxyBaseSerialization
{
    public class ProxyCollectionJsonAdapter
    {
        /// <summary>
        /// Wraps one proxy in a one-element collection with every include flag on. It does not set
        /// IncludeFacetName, unlike the other constructor.
        /// </summary>
        public ProxyCollectionJsonAdapter(ContextToken token, ProxyBase proxy, HashSet<string>? expandRelated = null, HashSet<string>? select = null, bool includeCreationId = false, bool includeState = false, bool includeRootPath = false,
            bool expandChildren = false, bool expandContent = false)
        {
            if (proxy == null)
            {
                throw new ArgumentNullException(nameof(proxy));
            }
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
            Elements = new[] { new ProxyBaseJsonAdapter(token, proxy, settings) };
        }

        public ProxyCollectionJsonAdapter(ContextToken token, IEnumerable<ProxyBase> proxies, HashSet<string>? expandRelated = null, HashSet<string>? select = null, bool includeCreationId = false, bool includeState = false, bool includeRootPath = false, 
            bool expandChildren = false, bool expandContent = false, bool includeIsRootNode = false, bool includeAttributes = true, bool includeRelated = true, bool includeChildren = true, bool includeContent = true)
        {
            if (proxies == null)
            {
                throw new ArgumentNullException(nameof(proxies));
            }

            // IncludeFacetName is always true here, whatever the caller passes.
            var settings = new ProxyBaseJsonAdapter.Settings
            {
                IncludeAttributes = includeAttributes,
                IncludeRelated = includeRelated,
                IncludeChildren = includeChildren,
                IncludeContent = includeContent,
                IncludeFacetName = true,
                ExpandChildren = expandChildren,
                ExpandContent = expandContent,
                ExpandRelated = expandRelated,
                IncludeIsRootNode = includeIsRootNode,
                Select = select,
                IncludeCreationId = includeCreationId,
                IncludeState = includeState,
                IncludeRootPath = includeRootPath
            };
            // The Select is lazy. Every enumeration, including each read of Count, creates new
            // adapters, and it reflects the current state of the passed sequence.
            Elements = proxies.Select(proxy => new ProxyBaseJsonAdapter(token, proxy, settings));
        }

        /// <summary>
        /// Counts by enumerating Elements, so it runs the projection above once more.
        /// </summary>
        public int Count => Elements.Count();

        public IEnumerable<ProxyBaseJsonAdapter> Elements { get; }
    }
}
