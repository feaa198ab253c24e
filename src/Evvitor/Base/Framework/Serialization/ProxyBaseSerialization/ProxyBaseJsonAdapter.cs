/*
 * Turns a ProxyBase into a tree of objects that Newtonsoft.Json can write, with each adapter
 * filling its own values in the constructor. ResolveProperties always runs first, and each
 * optional section (stereotype, attributes, related, children, versions, content, root path,
 * display names) runs only when its Settings flag is set. Children, content, related items,
 * versions and root path hold nested adapters. Each nested adapter gets a new Settings built from
 * the parent's, so depth, expansion and resource type shift level by level. The JsonProperty Order
 * values fix the key order, and the ShouldSerialize methods leave empty sections out of the
 * output.
 */
using Newtonsoft.Json;
using Evvitor.Base.Framework.BusinessObjects;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Method;
using Evvitor.Base.Framework.Storage;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Evvitor.Base.Framework.Serialization.ProxyBaseSerialization
{
    public class ProxyBaseJsonAdapter
    {
        /// <summary>
        /// Settings for this level only; nested adapters never share it but get freshly built
        /// instances.
        /// </summary>
        private readonly Settings _settings;
        public ProxyBaseJsonAdapter(ContextToken token, ProxyBase proxy, Settings settings)
        {
            Proxy = proxy ?? throw new ArgumentNullException(nameof(proxy));
            OriginalToken = token ?? throw new ArgumentNullException(nameof(token));
            // Every data source lookup in this class goes through the expanded token, while nested
            // adapters receive OriginalToken so each derives its own expansion for its own proxy.
            ExpandedToken = ContextToken.CreateContextTokenWithExtendedFilters(OriginalToken, proxy);
            _settings = settings ?? throw new ArgumentNullException(nameof(settings));
            // Copies just the resource type, URI generator and creation id flag; every other flag
            // keeps the Settings defaults.
            EmptySettings = new Settings()
            {
                CurrentResourceType = _settings.CurrentResourceType,
                ExpansionUriGenerator = _settings.ExpansionUriGenerator,
                IncludeCreationId = _settings.IncludeCreationId
            };

            // Runs unconditionally and before the optional sections; it can throw
            // InvalidOperationException, in which case no adapter is produced.
            ResolveProperties();

            if (_settings.IncludeStereoType)
            {
                ResolveStereotype();
            }

            if (_settings.IncludeAttributes)
            {
                ResolveAttributes();
            }

            if (_settings.IncludeRelated)
            {
                ResolveRelated();
            }

            if (_settings.IncludeChildren)
            {
                //Depth check
                if ((_settings.IncludeChildrenDepth == -1 || _settings.IncludeChildrenDepth > 0))
                {
                    ResolveChildren();
                }
            }

            if (_settings.IncludeVersions)
            {
                ResolveVersions();
            }

            if (_settings.IncludeContent)
            {
                ResolveContent();
            }

            if (_settings.IncludeRootPath)
            {
                ResolveRootPath();
            }
			
			if (_settings.IncludeDisplayNames)
			{
				ResolveDisplayNames();
			}
        }

        #region Properties

        /// <summary>
        /// Order makes Id (0), VersionId (1), CreationId (2), Type (3) and State (4) lead the JSON,
        /// with nested collections near the end.
        /// </summary>
        [JsonProperty(Order = 100)]
        public IDictionary<string, AttributeJsonAdapter> Attributes { get; set; }

        [JsonProperty(Order = 300)]
        public IEnumerable<ProxyBaseJsonAdapter> Children { get; set; }

        [JsonProperty(Order = 400)]
        public IEnumerable<ProxyBaseJsonAdapter> Content { get; set; }

        [JsonProperty(Order = 2)]
        public string CreationId { get; set; }

        [JsonProperty(Order = 40)]
        public IDictionary<int, string> DisplayNames { get; set; }

        [JsonIgnore]
        public Settings EmptySettings { get; }

        [JsonIgnore]
        public ContextToken ExpandedToken { get; }

        [JsonProperty(Order = 9)]
        public string ExpandUri { get; set; }

        public string FacetName { get; private set; }

        [JsonProperty(Order = 0)]
        public string Id { get; set; }

        /// <summary>
        /// Stays null unless IncludeIsRootNode is set; there is no ShouldSerialize method, so
        /// whether a null is written depends on the serializer's null handling.
        /// </summary>
        [JsonProperty(Order = 599)]
        public bool? IsRootNode { get; set; }

        [JsonIgnore]
        public ContextToken OriginalToken { get; }

        [JsonIgnore]
        public ProxyBase Proxy { get; }

        /// <summary>
        /// Written under the key "Related"; the ShouldSerializeRelatedContexts method still matches
        /// because Newtonsoft pairs it by member name.
        /// </summary>
        [JsonProperty(PropertyName = "Related", Order = 200)]
        public IDictionary<string, IEnumerable<ProxyBaseJsonAdapter>> RelatedContexts { get; set; }

        [JsonProperty(Order = 600)]
        public IEnumerable<ProxyBaseJsonAdapter> RootPath { get; set; }

        [JsonProperty(Order = 4)]
        public string State { get; set; }

        [JsonProperty(Order = 50)]
        public string Stereotype { get; set; }

        [JsonProperty(Order = 3)]
        public string Type { get; set; }

        [JsonProperty(Order = 1)]
        public string VersionId { get; set; }

        [JsonProperty(Order = 400)]
        public IEnumerable<ProxyBaseJsonAdapter> Versions { get; set; }

        #endregion Properties

        #region Serialization Control

        /// <summary>
        /// Newtonsoft calls these ShouldSerialize plus member-name methods, and a false result
        /// omits the key, so null and empty sections never appear in the JSON.
        /// </summary>
        public bool ShouldSerializeAttributes()
        {
            return Attributes?.Count > 0;
        }

        public bool ShouldSerializeChildren()
        {
            // The comparison with true turns a null collection into false instead of a null bool.
            return Children?.IsNotEmpty() == true;
        }

        public bool ShouldSerializeContent()
        {
            return Content?.IsNotEmpty() == true;
        }

        public bool ShouldSerializeDisplayNames()
        {
            return DisplayNames?.IsNotEmpty() == true;
        }

        public bool ShouldSerializeExpandUri()
        {
            return !string.IsNullOrWhiteSpace(ExpandUri);
        }

        public bool ShouldSerializeFacetName()
        {
            return !string.IsNullOrWhiteSpace(FacetName);
        }

        public bool ShouldSerializeRelatedContexts()
        {
            return RelatedContexts?.Count > 0;
        }

        public bool ShouldSerializeRootPath()
        {
            return RootPath?.IsNotEmpty() == true;
        }

        public bool ShouldSerializeVersionId()
        {
            return !string.IsNullOrWhiteSpace(VersionId);
        }

        public bool ShouldSerializeVersions()
        {
            return Versions?.IsNotEmpty() == true;
        }
        #endregion Serialization Control

        #region Private Methods

        /// <summary>
        /// Keeps only properties whose group item is an Attribute and, when Select is set, whose
        /// key is listed, with case ignored. It sorts by key and drops attributes with no non-null
        /// value in any culture. Keys that differ only by case would make ToDictionary throw.
        /// </summary>
        private void ResolveAttributes()
        {
            Attributes = ExpandedToken.FacetView.DataSource
                .GetApiProperties(ExpandedToken)
                .Where(property => property.Value.GroupItem is FrameworkServices.Configuration.Attribute
                        && (_settings.Select == null || _settings.Select.Contains(property.Key, StringComparer.OrdinalIgnoreCase)))
                .OrderBy(property => property.Key)
                .Select(property => new
                {
                    Key = property.Key,
                    Value = new AttributeJsonAdapter(ExpandedToken, Proxy, property.Value.GroupItem.Key, _settings.Cultures)
                })
                .Where(attribute => attribute.Value.ValuesByLcid.Any(v => v.Value != null))
                .ToDictionary(attribute => attribute.Key, attribute => attribute.Value, StringComparer.OrdinalIgnoreCase);
        }

        private void ResolveChildren()
        {
            // Children get attributes and related data only when ExpandChildren is set, and their
            // expansion facet is this token's facet and view. Depth drops by one per level: a
            // depth of 2 gives children depth 1, grandchildren depth 0, and those never resolve
            // children.
            var settings = new Settings()
            {
                Cultures = _settings.Cultures,
                CurrentResourceType = Settings.ResourceType.Children,
                ExpansionUriGenerator = _settings.ExpansionUriGenerator,
                ExpansionFacetType = ExpandedToken.Facet.Type,
                ExpansionFacetView = ExpandedToken.FacetView,
                IncludeCreationId = _settings.IncludeCreationId,
                IncludeState = _settings.IncludeState,
                IncludeAttributes = _settings.ExpandChildren,
                IncludeRelated = _settings.ExpandChildren,
                IncludeDisplayNames = _settings.IncludeDisplayNames,
                IncludeChildrenDepth = _settings.IncludeChildrenDepth == -1 ? -1 : Math.Max(0, _settings.IncludeChildrenDepth - 1),
            };
            // Derived from the decremented depth so the constructor's depth check and the flag
            // agree at the next level.
            settings.IncludeChildren = settings.IncludeChildrenDepth == -1 || settings.IncludeChildrenDepth > 0;

            // A non-hierarchical data source yields no children. The Select is deferred, so child
            // adapters are only built when the sequence is enumerated.
            Children = ExpandedToken.FacetView.DataSource.IsHierarchical ?
                ExpandedToken.FacetView.DataSource
                    .GetProxies(ExpandedToken, Proxy)
                    .Select(proxy => new ProxyBaseJsonAdapter(OriginalToken, proxy, settings)) :
                Enumerable.Empty<ProxyBaseJsonAdapter>();
        }

        private void ResolveContent()
        {
            // IncludeState and IncludeStereoType are not set here and keep their default of true.
            // ExpandRelated passes through only when ExpandContent is on, otherwise it is null.
            var settings = new Settings()
            {
                Cultures = _settings.Cultures,
                CurrentResourceType = Settings.ResourceType.Content,
                ExpansionUriGenerator = _settings.ExpansionUriGenerator,
                IncludeCreationId = _settings.IncludeCreationId,
                IncludeAttributes = _settings.ExpandContent,
                IncludeRelated = _settings.ExpandContent,
				IncludeDisplayNames = _settings.IncludeDisplayNames,
                ExpandRelated = _settings.ExpandContent ? _settings.ExpandRelated : null
            };

            Content = ExpandedToken.FacetView.DataSource
                .GetContentProxies(ExpandedToken, Proxy)
                .Select(proxy => new ProxyBaseJsonAdapter(OriginalToken, proxy, _settings.ResolveSettingsForContent?.Invoke(proxy, settings) ?? settings));
        }

        private void ResolveDisplayNames()
        {
            // Uses the context's data cultures keyed by LCID, not Settings.Cultures. Two cultures
            // with the same LCID would make ToDictionary throw.
            DisplayNames = OriginalToken.Context.DataCultures.ToDictionary(c => c.LCID, c => Proxy.GetName(null, false, c));
        }

        private void ResolveProperties()
        {
            var releaseBehavior = ExpandedToken.Context.Behaviours.ReleaseBehaviour;
            // A null element type means the entity is outside release management and goes down the
            // creation id branch below.
            var releaseCycleElementType = releaseBehavior.GetReleaseCycleElementType(Proxy.PrimaryEntity);

            // Prefers the element type and falls back to the primary entity type. A missing API
            // name is logged, but construction continues with Type left null.
            Type = ((ILocalizedDisplayName)Proxy.ElementType ?? Proxy.PrimaryEntityType).GetApiName(ExpandedToken.Context.Storage);
            if (Type == null)
            {
                var message = $"Type has no mandatory ApiName (Proxy: {Proxy}, ElementType: {Proxy.ElementType}, PrimaryEntityType: {Proxy.PrimaryEntityType})";
                LoggingUtility.LogError(Proxy.Context.EventLog, 0, message);
            }

            // Default identity; replaced below by the container key for versioned release
            // entities.
            Id = Proxy.PrimaryEntity.OriginKey;

            if (releaseCycleElementType == null)
            {
                // CreationId is only ever set on this non-release path, so release-managed
                // entities never carry one.
                CreationId = _settings.IncludeCreationId ? StorageUtility.GetAttributeValue<string>(Proxy.PrimaryEntity, "application/x-attribute.creation-id", Proxy.PrimaryEntity.OriginKey, CultureInfo.InvariantCulture) : null;
            }
            else
            {
                // A release-managed proxy must be a version entity, otherwise the whole adapter
                // construction fails.
                if (!releaseCycleElementType.IsVersionEntity(Proxy.PrimaryEntity))
                {
                    throw new InvalidOperationException("The current proxy " + Proxy.OriginKey + " of type " + Proxy.PrimaryEntity.Type + " is not a version entity for release cycle element type " + releaseCycleElementType.Key + ".");
                }

                // For versioned types Id becomes the container's key and VersionId the version's
                // own key, so all versions of one element share an Id. Types without version
                // support keep the origin key as Id and get no VersionId.
                if (releaseCycleElementType.SupportsVersions)
                {
                    Id = releaseBehavior.GetElementContainerOriginKey(Proxy.PrimaryEntity);

                    VersionId = Proxy.PrimaryEntity.OriginKey;
                    if (_settings.IncludeState)
                    {
                        var currentStateValue = releaseBehavior.GetCurrentState(Proxy.PrimaryEntity);
                        // Maps the raw state to the API name of the matching method value type,
                        // and keeps the raw value when there is no match or it is null.
                        State = currentStateValue != null && ExpandedToken.Context.Method.ValueTypes.TryGetValue(currentStateValue, out var state) ? state.GetApiName(ExpandedToken.Context.Storage) : currentStateValue;
                    }
                }
            }

            // Without attributes the element only carries a link for fetching the full data. The
            // generator is tried first; the built URL is the fallback and needs both a facet type
            // and a view, for example base + "rest/facets/T/views/V/elements/K".
            if (!_settings.IncludeAttributes)
            {
                var expansionFacetType = _settings.ExpansionFacetType ?? Proxy.FacetType;
                ExpandUri = _settings.ExpansionUriGenerator?.Invoke(ExpandedToken, Proxy, _settings.CurrentResourceType);

                var expansionFacetView = _settings.ExpansionFacetView ?? expansionFacetType?.ApiView;

                if (ExpandUri == null && expansionFacetType != null && expansionFacetView != null)
                {
                    ExpandUri = $"{ExpandedToken.Context.EvvitorWebApiBaseUrl}rest/facets/{expansionFacetType.ApiName}/views/{expansionFacetView.ApiName}/elements/{Proxy.PrimaryEntity.OriginKey}";
                }
            }

            if (_settings.IncludeFacetName && Proxy.FacetType != null)
            {
                FacetName = Proxy.FacetType.ApiName;
            }

            // Asks the data source about this proxy only when requested, so the property otherwise
            // stays null.
            if (_settings.IncludeIsRootNode)
            {
                IsRootNode = ExpandedToken.FacetView.DataSource.IsRootNode(ExpandedToken, Proxy);
            }
        }

        private void ResolveRelated()
        {
            // Related items get attributes only when ExpandRelated is non-null. IncludeRelated is
            // left false, so related items never list their own related contexts, and Select is
            // passed down unchanged.
            var settings = new Settings()
            {
                Cultures = _settings.Cultures,
                CurrentResourceType = Settings.ResourceType.Related,
                ExpandRelated = _settings.ExpandRelated,
                Select = _settings.Select,
                ExpansionUriGenerator = _settings.ExpansionUriGenerator,
                IncludeCreationId = _settings.IncludeCreationId,
                IncludeState = _settings.IncludeState,
                IncludeAttributes = _settings.ExpandRelated != null,
                IncludeDisplayNames = _settings.IncludeDisplayNames
            };

            // Same key filtering as ResolveAttributes but for related context group items.
            // Contexts whose item sequence is empty are dropped, and the values stored are
            // deferred queries that build adapters when enumerated.
            RelatedContexts = ExpandedToken.FacetView.DataSource
                .GetApiProperties(ExpandedToken)
                .Where(property => property.Value.GroupItem is RelatedContextBase
                        && (_settings.Select == null || _settings.Select.Contains(property.Key, StringComparer.OrdinalIgnoreCase)))
                .OrderBy(property => property.Key)
                .Select(property => new
                {
                    Key = property.Key,
                    Items = ((RelatedContextBase)property.Value.GroupItem).Get(ExpandedToken, Proxy)
                        .Select(relatedProxy => new ProxyBaseJsonAdapter(OriginalToken, relatedProxy, settings))
                })
                .Where(relatedContext => relatedContext.Items.IsNotEmpty())
                .ToDictionary(relatedContext => relatedContext.Key, relatedContext => relatedContext.Items, StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Skip(1) leaves out the first proxy returned by GetRootPath. Path elements get no
        /// attributes, so each carries an ExpandUri into this token's facet view.
        /// </summary>
        private void ResolveRootPath()
        {
            RootPath = ExpandedToken.FacetView.DataSource.IsHierarchical ?
                ExpandedToken.FacetView.DataSource
                    .GetRootPath(ExpandedToken, Proxy)
                    .Skip(1)
                    .Select(proxy => new ProxyBaseJsonAdapter(OriginalToken, proxy, new Settings()
                    {
                        Cultures = _settings.Cultures,
                        CurrentResourceType = _settings.CurrentResourceType,
                        ExpansionUriGenerator = _settings.ExpansionUriGenerator,
                        ExpansionFacetType = ExpandedToken.Facet.Type,
                        ExpansionFacetView = ExpandedToken.FacetView,
                        IncludeCreationId = _settings.IncludeCreationId,
                        IncludeState = _settings.IncludeState,
                        IncludeIsRootNode = _settings.IncludeIsRootNode,
                        IncludeDisplayNames = _settings.IncludeDisplayNames
                    })) :
                Enumerable.Empty<ProxyBaseJsonAdapter>();
        }

        private void ResolveStereotype()
        {
            var stereotype = Proxy.GetStereoType();
            if (stereotype != null)
            {
                // The stereotype is written as its "AT_ID" attribute read with the invariant
                // culture; if there is no stereotype, the property stays null.
                Stereotype = StorageUtility.GetAttributeValue<string>(stereotype.PrimaryEntity, "AT_ID", stereotype.OriginKey, CultureInfo.InvariantCulture);
            }
        }

        private void ResolveVersions()
        {
            var releaseBehavior = ExpandedToken.Context.Behaviours.ReleaseBehaviour;
            // Leaves Versions null, and so unserialized, for entities outside version management.
            if (!releaseBehavior.IsUnderVersionManagement(Proxy.PrimaryEntity))
            {
                return;
            }

            // State is always included for versions, whatever the parent's setting; the remaining
            // flags mirror the parent.
            var settings = new Settings()
            {
                Cultures = _settings.Cultures,
                CurrentResourceType = Settings.ResourceType.Versions,
                ExpansionUriGenerator = _settings.ExpansionUriGenerator,
                ExpansionFacetType = ExpandedToken.Facet.Type,
                ExpansionFacetView = ExpandedToken.FacetView,
                IncludeCreationId = _settings.IncludeCreationId,
                IncludeState = true,
                IncludeAttributes = _settings.IncludeAttributes,
                IncludeRelated = _settings.IncludeRelated,
                IncludeContent = _settings.IncludeContent,
                IncludeDisplayNames = _settings.IncludeDisplayNames,
                ExpandContent = _settings.ExpandContent,
                ResolveSettingsForContent = _settings.ResolveSettingsForContent
            };

            if (_settings.ResolveSettingsForVersions != null)
            {
                // The hook receives the built settings and its result replaces them entirely.
                settings = _settings.ResolveSettingsForVersions(settings);
            }

            // A set, so a proxy reached twice (for example by two strategies) appears once,
            // according to ProxyBase equality.
            var versions = new HashSet<ProxyBase>();
            // With no strategies every version from the data source is listed; otherwise only the
            // last version found per strategy is listed.
            if (_settings.IncludeKnownVersionStrategies.IsEmpty())
            {
                versions.UnionWith(ExpandedToken.FacetView.DataSource.GetVersions(new FacetViewSelection(ExpandedToken, Proxy.Id)));
            }
            else
            {
                foreach (var strategy in _settings.IncludeKnownVersionStrategies)
                {
                    // Strategies that find no last version, or whose entity yields no proxy, add
                    // nothing.
                    var lastVersion = releaseBehavior.GetLastVersionEntity(Proxy.PrimaryEntity, ExpandedToken, strategy);
                    if (lastVersion != null)
                    {
                        var proxy = ProxyBase.Get(Proxy.Context, lastVersion, null);
                        if (proxy != null)
                        {
                            versions.Add(proxy);
                        }
                    }
                }
            }

            // Deferred: adapters are rebuilt from the set each time Versions is enumerated.
            Versions = versions.Select(proxy => new ProxyBaseJsonAdapter(OriginalToken, proxy, settings));
        }

        #endregion Private Methods

        /// <summary>
        /// Controls what one adapter level resolves. Defaults include creation id, facet name,
        /// state and stereotype, with a children depth of 1; every other flag starts false and
        /// every hook or filter starts null.
        /// </summary>
        public class Settings
        {
            /// <summary>
            /// One shared instance with the default values; its setters still allow changes to it.
            /// </summary>
            public static Settings Empty { get; } = new Settings();

            public IEnumerable<CultureInfo> Cultures { get; set; }
            public ResourceType CurrentResourceType { get; set; }
            public bool ExpandChildren { get; set; }
            public bool ExpandContent { get; set; }
            public HashSet<string> ExpandRelated { get; set; }
            public FacetType ExpansionFacetType { get; set; }
            public FacetView ExpansionFacetView { get; set; }
            public Func<ContextToken, ProxyBase, ResourceType, string> ExpansionUriGenerator { get; set; }
            public bool IncludeAttributes { get; set; }
            public bool IncludeChildren { get; set; }
            /// <summary>
            /// -1 means unlimited, 0 means none, and n means n levels below this one.
            /// </summary>
            public int IncludeChildrenDepth { get; set; } = 1;
            public bool IncludeContent { get; set; }
            public bool IncludeCreationId { get; set; } = true;
            public bool IncludeDisplayNames { get; set; }
            public bool IncludeFacetName { get; set; } = true;
            public bool IncludeIsRootNode { get; set; }
            public IEnumerable<LastVersionStrategy> IncludeKnownVersionStrategies { get; set; }
            public bool IncludeRelated { get; set; }
            public bool IncludeRootPath { get; set; }
            public bool IncludeState { get; set; } = true;
            public bool IncludeStereoType { get; set; } = true;
            public bool IncludeVersions { get; set; }
            /// <summary>
            /// Called once per content proxy with the derived content settings; a null result keeps
            /// those settings.
            /// </summary>
            public Func<ProxyBase, Settings, Settings> ResolveSettingsForContent { get; set; }
            public Func<Settings, Settings> ResolveSettingsForVersions { get; set; }
            public HashSet<string> Resources { get; set; }
            /// <summary>
            /// When null, every attribute and related context is included; otherwise keys are
            /// matched case-insensitively.
            /// </summary>
            public HashSet<string> Select { get; set; }

            /// <summary>
            /// Passed to ExpansionUriGenerator so it can tell which kind of nested collection an
            /// element belongs to.
            /// </summary>
            public enum ResourceType
            {
                None,
                Related,
                Content,
                Children,
                Versions
            }
        }
    }
}
