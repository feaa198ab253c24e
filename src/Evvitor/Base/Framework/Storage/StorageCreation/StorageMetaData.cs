/*
 * Wraps stored storage items (type OTX_STORAGE) as metadata objects and caches them in a static
 * two-level map: first by storage connection string, then by the item's AT_ID value. The static
 * Get overloads fill that cache on demand. The collection overload loads every storage item of a
 * context at once; the id and item overloads add single entries. Instances keep only origin keys
 * and reload the item on each property access, so state changes go straight to storage. Instances
 * also read converter definitions from a linked configuration template and build the JSON payload
 * sent to external systems through proxies and context tokens.
 */
using Serilog;
using Evvitor.Base.Framework.BusinessObjects;
using Evvitor.Base.Framework.Configuration;
using Evvitor.Base.Framework.Exceptions;
using Evvitor.Base.Framework.FrameworkServices;
using Evvitor.Base.Framework.FrameworkServices.BusinessObjects;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Serialization;
using Evvitor.Base.Framework.FrameworkServices.Services;
using Evvitor.Base.Framework.FrameworkServices.Storage;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Method;
using Evvitor.Base.Framework.Security;
using Evvitor.Base.Framework.Serialization.ProxyBaseSerialization;
using Evvitor.Base.Framework.Services;
using Evvitor.Base.Framework.Services.ContextService;
using Evvitor.Base.Framework.Storage;
using Evvitor.Base.Framework.Utilities;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Web.Configuration;
using System.Xml.Serialization;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Threading;
using Converter = Evvitor.Base.Framework.FrameworkServices.Configuration.StorageConverter.Converter;

namespace Evvitor.Base.Framework.Storage.StorageCreation
{
    public class StorageMetaData : IDisplayName, IDescription, IEvvitorConfigurationTemplate
    {
        private const string CONFIG_TEMPLATE_CONNECTION = "CTX_USE_TEMPLATE";
        private const string CONFIG_TEMPLATE_TYPE_NAME = "OTX_CONFIGURATION_TEMPLATE";

        private const string DONE_ID_KEY = "StorageMetaDataDoneUpdateIds";
        private const string ID_ATTRIBUTE = "AT_ID";

        private const string TYPE_NAME = "OTX_STORAGE";

        // <StorageConnectionString, <StorageId, StorageMetaData>>
        private static readonly ThreadsafeDictionary<string, ThreadsafeDictionary<string, StorageMetaData>> _storageInformation =
            new ThreadsafeDictionary<string, ThreadsafeDictionary<string, StorageMetaData>>();

        private readonly IContextService _contextService;

        private readonly IAttributeType _descAttribute;

        private readonly Lazy<IEventLog> _eventLogLazy;

        private readonly IAttributeType _nameAttribute;
        private readonly IAttributeType _validUntilAttribute;

        /// <summary>
        /// Only origin keys are kept; Item and CreatedBy reload from Context.Storage on every
        /// access, so each read sees the current stored state.
        /// </summary>
        private string _createdByOriginKey;
        private string _itemOriginKey;

        protected StorageMetaData(IStorageCollectionContext context, IItem item)
        {
            _contextService = ServiceLocator.Current.GetService<IContextService>();
            Context = context;
            _nameAttribute = context.Method.AttributeTypes["AT_NAME"];
            _validUntilAttribute = context.Method.AttributeTypes["AT_VALID_UNTIL"];
            _descAttribute = context.Method.AttributeTypes["AT_DESC"];
            _itemOriginKey = item.OriginKey;
            // Created on first use of EventLog; the private constructor never sets it, so EventLog
            // on an Empty instance throws.
            _eventLogLazy = new Lazy<IEventLog>(() => ExternalServices.SystemEventLog.ForContext(this));

            _createdByOriginKey = item.GetAttributeValue<string>("AT_CRT_BY");
            Id = item.GetAttributeValue<string>(ID_ATTRIBUTE);
        }

        /// <summary>
        /// Backs Empty: no Context, so Item is null and IsValid is false, while Id reads "empty".
        /// </summary>
        private StorageMetaData()
        {
            _contextService = ServiceLocator.Current.GetService<IContextService>();
            Id = "empty";
        }

        /// <summary>
        /// Each access builds a new instance; two Empty values are never the same reference.
        /// </summary>
        public static StorageMetaData Empty => new StorageMetaData();

        /// <summary>
        /// The checks run in order and the first one that fails returns false. An item already
        /// created, a missing pool key in Pool mode, or a non-unique item stops the check before
        /// the template filename is looked at.
        /// </summary>
        public bool CanCreated
        {
            get
            {
                if (IsCreated)
                {
                    return false;
                }

                // A missing EVVITOR_WEB_DB_MODE setting counts as Pool mode, which makes a pool
                // key required.
                string dbMode = WebConfigurationManager.AppSettings["EVVITOR_WEB_DB_MODE"] ?? "Pool";
                // The comparison ignores case, so a setting of "pool" also requires ATX_POOL; any
                // other mode skips the pool check.
                if (dbMode.Equals("Pool", StringComparison.OrdinalIgnoreCase) && string.IsNullOrEmpty(PoolKey))
                {
                    return false;
                }

                if (!StorageUtility.IsUnique(Item, Context.Method))
                {
                    return false;
                }

                return this.HasValidTemplateFilename(Context);
            }
        }

        public IStorageCollectionContext Context { get; private set; }

        public IUser CreatedBy => StorageUtility.LoadByOriginKey<IUser>(Context.Storage, _createdByOriginKey);

        public string Description => GetDescription(null);

        public IEventLog EventLog => _eventLogLazy.Value;

        public string Filename
        {
            get
            {
                // Template is resolved anew each time, walking the item's link graph.
                var item = Template;
                if (item == null)
                {
                    return null;
                }

                // Try to get template filename directly from bound template site
                var templateFilename = item.GetAttributeValue<string>("application/x-attribute.system-template-filename", CultureInfo.InvariantCulture);
                if (!string.IsNullOrWhiteSpace(templateFilename))
                {
                    return templateFilename;
                }

                // If there is no template filename, try to get it from links
                var linksValue = item.GetAttributeValue("ATX_STORAGE_TEMPLATE", (LinksValue)null);
                // When there are no links, the default link value is passed on rather than
                // returning null here.
                var link = linksValue?.Links?.FirstOrDefault() ?? default;
                return FileSystemUtility.GetProtocolFilename(Context.FileProtocols, link);
            }
        }

        public string Id { get; private set; }

        /// <summary>
        /// Reading has a side effect: when ATX_STORAGE_CREATED is true, the getter also marks the
        /// item not deletable and fully read-only if it isn't already, so created storages stay
        /// locked even if those flags were cleared.
        /// </summary>
        public bool IsCreated
        {
            get
            {
                var result = Item.GetAttributeValue<bool>("ATX_STORAGE_CREATED");
                if (result && !Item.GetAttributeValue<bool>("application/x-attribute.is-not-deletable"))
                {
                    Item.SetAttributeValue("application/x-attribute.is-not-deletable", result);
                }
                if (result && Item.GetAttributeValue<ReadOnlyContext>("application/x-attribute.readonly-context") != ReadOnlyContext.All)
                {
                    Item.SetAttributeValue("application/x-attribute.readonly-context", ReadOnlyContext.All);
                }
                return result;
            }
            set
            {
                // The setter writes all three flags together; setting false unlocks the item
                // (read-only None, deletable) as well as clearing the created flag.
                Item.SetAttributeValue("application/x-attribute.readonly-context", (ReadOnlyContext)(value ? ReadOnlyContext.All : ReadOnlyContext.None));
                Item.SetAttributeValue("application/x-attribute.is-not-deletable", value);
                Item.SetAttributeValue("ATX_STORAGE_CREATED", value);
            }
        }

        public bool IsValid
        {
            get
            {
                // Unavailable or has no unique id
                if (Item == null)
                {
                    return false;
                }

                // The type must match OTX_STORAGE ignoring case; an item of another type is
                // invalid even when its id is unique.
                if (!TYPE_NAME.Equals(Item.Type, StringComparison.InvariantCultureIgnoreCase))
                {
                    return false;
                }

                // Check if tenant Id is not unique - no 'isvalid' flag needed at all...
                return StorageUtility.IsUnique(Item, Context.Method);
            }
        }

        public IItem Item => Context == null ? null : StorageUtility.LoadByOriginKey<IItem>(Context.Storage, _itemOriginKey);

        public virtual string Key => _itemOriginKey;

        public string Name
        {
            // Interpolation turns a null value into an empty string, so Name never returns null
            // while Item exists.
            get => $"{Item.GetAttributeValue(_nameAttribute)}";
            internal set => Item.SetAttributeValue(_nameAttribute.Key, value);
        }

        public string PoolKey
        {
            get => Item.GetAttributeValue<string>("ATX_POOL", CultureInfo.InvariantCulture);
            // The pool can be assigned only once: once ATX_POOL holds non-whitespace text, any
            // further set throws, even with the same value.
            set
            {
                if (!String.IsNullOrWhiteSpace(PoolKey))
                {
                    throw new InvalidOperationException("A pool was already associated with the storage collection " + Id + ".");
                }

                Item.SetAttributeValue("ATX_POOL", CultureInfo.InvariantCulture, value);
            }
        }

        public string TemplateId => Template?.OriginKey;

        public string Title => Name;

        public int? UsersLimit
        {
            get => Item.GetAttributeValue<int?>("application/x-attribute.oauth-users-limit", CultureInfo.InvariantCulture);
            set => Item.SetAttributeValue("application/x-attribute.oauth-users-limit", CultureInfo.InvariantCulture, value);
        }

        public DateTime? ValidUntil
        {
            get => Item.GetAttributeValue<DateTime?>(_validUntilAttribute.Key, CultureInfo.InvariantCulture);
            set => Item.SetAttributeValue(_validUntilAttribute.Key, CultureInfo.InvariantCulture, value);
        }

        /// <summary>
        /// Returns null when there is no system administration context or when the origin key in
        /// ATX_WEBJOBS_SERVICE finds no item there; the settings item is reloaded on every read.
        /// </summary>
        public WebJobsServiceSettings WebJobsServiceSettings
        {
            get
            {
                var serviceLocator = ServiceLocator.Current;
                var contextService = serviceLocator.GetService<IContextService>();
                var systemAdministrationContext = contextService.SysAdminContext;

                var webJobsServiceSettingsItem = systemAdministrationContext != null
                    ? StorageUtility.LoadByOriginKey<IItem>(systemAdministrationContext.Storage, Item.GetAttributeValue<string>("ATX_WEBJOBS_SERVICE", CultureInfo.InvariantCulture))
                    : null;

                if (webJobsServiceSettingsItem == null)
                {
                    return null;
                }

                return new WebJobsServiceSettings(webJobsServiceSettingsItem);
            }
        }

        /// <summary>
        /// Two hops: first the item's targets of the template-connection type, then their targets
        /// of the template type. The first match wins, and null means no template is bound.
        /// </summary>
        private IItem Template => Item.GetTargetItems()
                .Where(i => Context.Method.MethodEntryComparer.Equals(i.Type, CONFIG_TEMPLATE_CONNECTION))
                .SelectMany(i => i.GetTargetItems()
                    .Where(t => Context.Method.MethodEntryComparer.Equals(t.Type, CONFIG_TEMPLATE_TYPE_NAME)))
                .FirstOrDefault();

        /// <summary>
        /// Contexts that are not storage collection contexts give an empty sequence instead of an
        /// error. The first call for a connection string loads all storage items of that collection
        /// into the cache.
        /// </summary>
        public static IEnumerable<StorageMetaData> Get(IContext context)
        {
            if (context is IStorageCollectionContext storageCollectionContext)
            {
                if (context is not IStorageCollectionContext)
                {
                    throw new ParameterException(nameof(context), "StorgageMetaData.Get: context must be IStorageCollectionContext", nameof(Get));
                }

                var storages = _storageInformation.GetOrAdd(context.StorageConnectionString, _ => CreateMetaDataCollectionDict(storageCollectionContext));
                return storages.Values;
            }

            return Enumerable.Empty<StorageMetaData>();
        }

        /// <summary>
        /// A null context or blank id gives null; a non-collection context throws. A cache miss
        /// runs a storage query filtered on AT_ID and keeps only the first item whose id matches
        /// ignoring case. If nothing matches, the factory throws an ArgumentException.
        /// </summary>
        public static StorageMetaData Get(IContext context, string id)
        {
            if (context == null || String.IsNullOrWhiteSpace(id))
            {
                return null;
            }

            if (context is not IStorageCollectionContext storageCollectionContext)
            {
                throw new ParameterException(nameof(context), "StorgageMetaData.Get: context must be IStorageCollectionContext", nameof(Get));
            }

            var storages = _storageInformation.GetOrAdd(
                storageCollectionContext.StorageConnectionString, _ => CreateMetaDataCollectionDict(storageCollectionContext));
            return storages.GetOrAdd(id,
                k =>
                {
                    var storageItem = context.Storage.FindEntities(
                        new[] { new OrderByAttribute(ID_ATTRIBUTE, true, AttributeDataType.SingleLineText, true), },
                        -1,
                        new[] { typeof(IItem) },
                        new[] { TYPE_NAME },
                        new ViewAttributeFilter(ID_ATTRIBUTE, id, ViewAttributeFilter.ViewAttributeFilterOperator.Equals),
                        CultureInfo.InvariantCulture,
                        null).OfType<IItem>().FirstOrDefault(i => id.Equals(i.GetAttributeValue<string>(ID_ATTRIBUTE), StringComparison.OrdinalIgnoreCase));

                    return storageItem == null
                        ? throw new ArgumentException($"The storage for tenant {k} can not be found in storage collection {storageCollectionContext.StorageCollectionMetaData.Id}.", nameof(id))
                        : new StorageMetaData(storageCollectionContext, storageItem);
                }, false);
        }

        /// <summary>
        /// Keys the cache by the item's AT_ID. If another item with the same AT_ID is already
        /// cached, the primary keys differ and null is returned instead of that other item's
        /// metadata.
        /// </summary>
        public static StorageMetaData Get(IContext context, IItem item)
        {
            if (context == null || item == null)
            {
                return null;
            }

            if (context is not IStorageCollectionContext storageCollectionContext)
            {
                throw new ParameterException(nameof(context), "StorgageMetaData.Get: context must be IStorageCollectionContext", nameof(Get));
            }

            string key = item.GetAttributeValue<string>(ID_ATTRIBUTE);
            if (String.IsNullOrWhiteSpace(key))
            {
                return null;
            }

            var storages = _storageInformation.GetOrAdd(storageCollectionContext.StorageConnectionString, _ => CreateMetaDataCollectionDict(storageCollectionContext));
            // On a miss the given item becomes the cached entry; on a hit the existing entry is
            // kept and compared below.
            var metaData = storages.GetOrAdd(key, _ => new StorageMetaData(storageCollectionContext, item));

            if (!metaData.Item.PrimaryKey.Equals(item.PrimaryKey))
            {
                return null;
            }

            return metaData;
        }

        public static bool TryGet(IContext context, IItem item, out StorageMetaData storageMetaData)
        {
            storageMetaData = Get(context, item);
            return storageMetaData != null;
        }

        /// <summary>
        /// Both removals must succeed for true. The outer entry for the collection id is removed
        /// first, so even when storageId is absent the whole collection's cache has already been
        /// dropped.
        /// </summary>
        public static bool TryRemove(string storageCollectionId, string storageId, out StorageMetaData metaData)
        {
            metaData = null;

            return _storageInformation.TryRemove(storageCollectionId, out var stores) && stores.TryRemove(storageId, out metaData);
        }

        private static ThreadsafeDictionary<string, StorageMetaData> CreateMetaDataCollectionDict(IStorageCollectionContext context)
        {
            // Ids compare ignoring case, so "Tenant1" and "tenant1" share one entry. When items
            // share an AT_ID, the first one found is kept.
            var metaDatas = new ThreadsafeDictionary<string, StorageMetaData>(StringComparer.OrdinalIgnoreCase);
            foreach (var item in context.Storage.FindEntities<IItem>(null, new[] { TYPE_NAME }, null, null, null, null, PermissionType.None))
            {
                var key = item.GetAttributeValue<string>(ID_ATTRIBUTE);
                metaDatas.GetOrAdd(key, _ => new StorageMetaData(context, item));
            }

            return metaDatas;
        }

        public bool ApplyConverters(IStorage storage)
        {
            var result = false;
            foreach (var converter in GetConverters())
            {
                // The non-short-circuiting |= runs every converter even after one reports true;
                // the result is true if any did.
                result |= converter.Run(storage, DONE_ID_KEY);
            }

            return result;
        }

        /// <summary>
        /// Returns true whenever the cache entry is removed, even if the stored item no longer
        /// exists. Only when the item exists is it deleted and the instance cleared, after which
        /// Item returns null and later calls to Delete return false.
        /// </summary>
        public bool Delete()
        {
            if (Context != null && _storageInformation.TryGetValue(Context.StorageConnectionString, out var storages) && storages.TryRemove(Id))
            {
                var item = Item;
                if (item != null)
                {
                    item.Storage.Delete(item.PrimaryKey);
                    _itemOriginKey = null;
                    _createdByOriginKey = null;
                    Id = null;
                    Context = null;
                }

                return true;
            }

            return false;
        }

        public IEnumerable<Converter> GetConverters()
        {
            var converters = new List<Converter>();
            if (Item == null)
            {
                return converters;
            }

            // Looks the template up through GetConnectedItem with the same type names Template
            // uses.
            var templateItem = Item.GetConnectedItem(CONFIG_TEMPLATE_TYPE_NAME, CONFIG_TEMPLATE_CONNECTION);
            if (templateItem == null)
            {
                return converters;
            }

            var links = templateItem.GetAttributeValue<LinksValue>("ATX_LINKS", CultureInfo.InvariantCulture);
            var fileSystemBehaviour = Context.Behaviours.FileSystemBehaviour;

            if (fileSystemBehaviour == null || links == null)
            {
                return converters;
            }

            // Links whose FileProtocolKey has no registered protocol setting are skipped silently;
            // each other link must hold an XML-serialized converter, or deserialization throws.
            foreach (var link in links.Links)
            {
                if (Context.FileProtocols.Settings.TryGetValue(link.FileProtocolKey, out var fileProtocolSetting))
                {
                    var fileProtocol = fileProtocolSetting.GetInstance();
                    using var stream = fileProtocol.GetAsStream(link.Locator);
                    var serializer = new XmlSerializer(typeof(Converter));
                    var converter = (Converter)serializer.Deserialize(stream);
                    // Each converter runs against this collection's storage, not against the
                    // storage passed to ApplyConverters.
                    converter.Storage = Context.Storage;
                    converters.Add(converter);
                }
            }

            return converters;
        }

        public string GetDescription(CultureInfo culture)
        {
            return $"{Item.GetAttributeValue(_descAttribute, culture)}";
        }

        public string GetDisplayName(CultureInfo culture = null)
        {
            // For example, a name of "Acme" and an Id of "t1" display as "Acme (t1)".
            return $"{Item.GetAttributeValue(_nameAttribute, culture)} ({Id})";
        }

        /// <summary>
        /// False when no system administration context exists or the payload can't be prepared.
        /// Otherwise the result of the HTTP event request, with the attribute keys of the external
        /// system item passed along for URL, method, headers and basic auth.
        /// </summary>
        public bool RaiseExternalSystemEvent(IItem externalSystem, string eventType)
        {
            ISysAdminContext sysAdministrationContext = ServiceLocator.Current.GetService<IContextService>()?.SysAdminContext;
            if (sysAdministrationContext == null)
            {
                return false;
            }

            ProxyBase proxy = ProxyBase.Get(sysAdministrationContext, externalSystem);

            if (!PrepareExternalSystemEvent(externalSystem, out var callerProxy, out var json))
            {
                return false;
            }

            return WebRequestUtility.CreateEventHttpRequest(callerProxy, eventType, externalSystem, json, "ATX_REQUEST_URL", "ATX_REQUEST_HTTP_METHOD", "ATX_REQUEST_HTTP_HEADERS", "ATX_REQUEST_BASIC_AUTH_USERNAME", "ATX_REQUEST_BASIC_AUTH_PASSWORD", proxy);
        }

        // Generate information the external system needs to get additional informations about the storage that needs to interact with it
        private bool PrepareExternalSystemEvent(IItem externalSystem, out ProxyBase proxy, out string json)
        {
            proxy = null;
            json = string.Empty;

            ISysAdminContext sysAdministrationContext = _contextService?.SysAdminContext;
            if (sysAdministrationContext == null)
            {
                return false;
            }

            // Both facets must exist with a "Detail" view; without them no tokens can be built,
            // and the event is not sent.
            if (!Context.Rules.Facets.TryGetValue("Storages", out var storageFacet) ||
                !storageFacet.Type.FacetViews.TryGetValue("Detail", out var storageFacetView))
            {
                return false;
            }

            if (!sysAdministrationContext.Rules.Facets.TryGetValue("ExternalSystems", out var externalSystemFacet) ||
                !externalSystemFacet.Type.FacetViews.TryGetValue("Detail", out var externalSystemFacetView))
            {
                return false;
            }

            // Creating both of those contextTokens is necessary to generate a proxy out of it
            ContextToken callerToken = ContextToken.CreateContextToken(externalSystemFacet, sysAdministrationContext, Role.Editor, sysAdministrationContext.Storage.GetSystemUser(), externalSystemFacetView, CancellationToken.None);
            ProxyBase callerProxy = callerToken.FacetView.DataSource.GetProxy(callerToken, externalSystem.OriginKey);
            // The caller token's filters are extended using its own proxy, while the storage token
            // below is extended without one.
            callerToken = ContextToken.CreateContextTokenWithExtendedFilters(callerToken, callerProxy, "ExternalSystemEvents");

            ContextToken contextToken = ContextToken.CreateContextToken(storageFacet, Context, Role.Editor, Context.Storage.GetSystemUser(), storageFacetView, CancellationToken.None);
            // The storage proxy is what RaiseExternalSystemEvent hands on to the request, and it
            // is also serialized into the payload.
            proxy = contextToken.FacetView.DataSource.GetProxy(contextToken, _itemOriginKey);
            contextToken = ContextToken.CreateContextTokenWithExtendedFilters(contextToken, "ExternalSystemEvents");

            json = new ExternalSystemToStorageAssignment(contextToken, proxy, callerToken, callerProxy).ToJson();


            return true;
        }

        /// <summary>
        /// Produces an object with "externalSystem" and "storage" members, each holding the JSON of
        /// the corresponding proxy.
        /// </summary>
        private class ExternalSystemToStorageAssignment
        {
            public ExternalSystemToStorageAssignment(ContextToken storageToken, ProxyBase storage, ContextToken externalSystemsToken, ProxyBase externalSystem)
            {
                // JRaw embeds the already serialized proxy JSON as-is, so it appears as nested
                // objects instead of escaped strings.
                Storage = new JRaw(ProxyBaseSerializationUtility.JsonFromProxy(storageToken, storage, null, null, false, false, false, false, false));
                ExternalSystem = new JRaw(ProxyBaseSerializationUtility.JsonFromProxy(externalSystemsToken, externalSystem, null, null, false, false, false, false, false));
            }

            [JsonProperty("externalSystem", NullValueHandling = NullValueHandling.Ignore)]
            public JRaw ExternalSystem { get; }

            [JsonProperty("storage", NullValueHandling = NullValueHandling.Ignore)]
            public JRaw Storage { get; }

            public string ToJson() {
                return JsonConvert.SerializeObject(this);
            }
        }
    }
}
