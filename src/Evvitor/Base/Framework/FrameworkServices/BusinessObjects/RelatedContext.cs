using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Newtonsoft.Json;
using Evvitor.Base.Framework.BusinessObjects;
using Evvitor.Base.Framework.Exceptions;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;

namespace Evvitor.Base.Framework.FrameworkServices.BusinessObjects
{
    /// <summary>
    /// The value of a related context property: the proxies that the configured related context
    /// relates to one proxy, as seen through one context token. ItemsSource lists them as entity
    /// adapters; proxies that the configuration puts into groups (GetRelatedGroups) are listed as
    /// children of one adapter per group. The list is read once, on first use.
    /// </summary>
    public class RelatedContext
    {
        private readonly Lazy<List<EntityAdapter>> _itemsSource;

        public RelatedContext(RelatedContextBase configuration, ProxyBase proxy, ContextToken token)
        {
            if (configuration == null)
            {
                throw new ParameterException(nameof(configuration), ".ctor");
            }

            this.Configuration = configuration;
            this.Proxy = proxy;
            this.Token = token;
            this._itemsSource = new Lazy<List<EntityAdapter>>(this.CreateItemsSource);
        }

        [JsonIgnore]
        public RelatedContextBase Configuration { get; }

        /// <summary>
        /// The proxy the related proxies are related to.
        /// </summary>
        [JsonIgnore]
        public ProxyBase Proxy { get; }

        [JsonIgnore]
        public ContextToken Token { get; }

        public string Key => this.Configuration.Key;

        public bool IsEmpty => this.Configuration.IsEmpty(this.Token, this.Proxy);

        public bool CanRemove => this.Configuration.CanRemove(this.Token, this.Proxy);

        /// <summary>
        /// The ungrouped related proxies first, then one adapter per group with the group's
        /// proxies as children. Proxies and groups keep the order of the configuration's
        /// comparers, else the order in which the configuration returns them.
        /// </summary>
        public IEnumerable<EntityAdapter> ItemsSource => this._itemsSource.Value;

        private List<EntityAdapter> CreateItemsSource()
        {
            IEnumerable<ProxyBase> proxies = this.Configuration.Get(this.Token, this.Proxy);

            var proxyComparer = this.Configuration.CreateRelatedProxyComparer(this.Token, this.Proxy);
            if (proxyComparer != null)
            {
                proxies = proxies.OrderBy(p => p, proxyComparer);
            }

            var result = new List<EntityAdapter>();
            var groups = new List<IRelatedContextGroup>();
            var groupMembers = new Dictionary<string, List<ProxyBase>>();

            foreach (var relatedProxy in proxies)
            {
                var relatedGroups = this.Configuration.GetRelatedGroups(this.Token, this.Proxy, relatedProxy)?.ToList();
                if (relatedGroups == null || relatedGroups.Count == 0)
                {
                    result.Add(new EntityAdapter(this, relatedProxy));
                    continue;
                }

                // A proxy in several groups is listed in each of them.
                foreach (var group in relatedGroups)
                {
                    if (!groupMembers.TryGetValue(group.Key, out var members))
                    {
                        members = new List<ProxyBase>();
                        groupMembers.Add(group.Key, members);
                        groups.Add(group);
                    }

                    members.Add(relatedProxy);
                }
            }

            var groupComparer = this.Configuration.CreateRelatedContextGroupComparer(this.Token, this.Proxy);
            IEnumerable<IRelatedContextGroup> orderedGroups = groupComparer != null ? groups.OrderBy(g => g, groupComparer) : groups;

            result.AddRange(orderedGroups.Select(g => new EntityAdapter(this, g, groupMembers[g.Key])));

            return result;
        }

        /// <summary>
        /// One entry of a related context: a related proxy, or a group of related proxies
        /// (GroupKey set, the proxies in ChildAdapters).
        /// </summary>
        public class EntityAdapter
        {
            private readonly Lazy<string> _title;

            public EntityAdapter(RelatedContext context, ProxyBase proxy)
            {
                this.Context = context;
                this.Proxy = proxy;
                this.ChildAdapters = Enumerable.Empty<EntityAdapter>();
                this._title = new Lazy<string>(() => GetAdapterTitle(context, proxy));
            }

            public EntityAdapter(RelatedContext context, IRelatedContextGroup group, IEnumerable<ProxyBase> proxies)
            {
                this.Context = context;
                this.GroupKey = group.Key;
                this.ChildAdapters = proxies.Select(p => new EntityAdapter(context, p)).ToList();
                this._title = new Lazy<string>(() => group.GetDisplayName(ExternalServices.GetDataCulture()));
            }

            /// <summary>
            /// The related context the entry belongs to.
            /// </summary>
            [JsonIgnore]
            public RelatedContext Context { get; }

            /// <summary>
            /// The related proxy; null for a group.
            /// </summary>
            public ProxyBase Proxy { get; }

            /// <summary>
            /// The key of the group; null for a related proxy.
            /// </summary>
            public string GroupKey { get; }

            public IEnumerable<EntityAdapter> ChildAdapters { get; }

            public int ChildAdaptersCount => this.ChildAdapters.Count();

            /// <summary>
            /// The proxies of a group's entries.
            /// </summary>
            public IEnumerable<ProxyBase> Children => this.ChildAdapters.Select(a => a.Proxy);

            /// <summary>
            /// The related proxy's title, or the group's name; built on first use.
            /// </summary>
            public string Title => this._title.Value;

            public string EntityOriginKey => this.Proxy?.PrimaryEntity?.OriginKey;

            public string FacetName => this.Proxy?.FacetType?.Name;

            /// <summary>
            /// The view the related proxy is opened in: the related context's navigation view when
            /// the proxy's facet has it, else the default view of the proxy's element type.
            /// </summary>
            public string FacetViewKey
            {
                get
                {
                    var navigationView = this.Context?.Configuration.NavigationFacetView;
                    if (!string.IsNullOrWhiteSpace(navigationView) && this.Proxy?.FacetType?.FacetViews.ContainsKey(navigationView) == true)
                    {
                        return navigationView;
                    }

                    return this.Proxy?.ElementType?.DefaultView?.Key;
                }
            }

            /// <summary>
            /// The title of a related proxy as the related context's configuration builds it.
            /// </summary>
            public static string GetAdapterTitle(RelatedContext relatedContext, ProxyBase proxy)
            {
                if (relatedContext == null || proxy == null)
                {
                    return string.Empty;
                }

                return relatedContext.Configuration.GetRelatedTitle(relatedContext.Token, proxy);
            }
        }
    }
}
