/*
 * Provides the shared core of a context: a lazily resolved operations service and company id,
 * per-thread read-only scopes, feature activation and deactivation, cached server lookups and
 * culture setup. Derived classes supply storage, keys, compilation and disposal through abstract
 * members. A feature change writes the activation attribute on the origin item, reloads the
 * activated feature ids from Storage, runs the feature converter and then calls Compile. Server
 * lookups check Cache first, fall back to the operations service and cache results for one hour.
 * InitializeCultures rebuilds the culture sets and stopwords from Storage and runs a stored
 * converter when the culture hash changes.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Threading;
using Evvitor.Base.Framework.Configuration;
using Evvitor.Base.Framework.FrameworkServices.BusinessObjects;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Editor;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Help;
using Evvitor.Base.Framework.FrameworkServices.Configuration.LayoutConfiguration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Localization;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Navigation;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Configuration.StorageConverter;
using Evvitor.Base.Framework.FrameworkServices.Services;
using Evvitor.Base.Framework.FrameworkServices.Storage;
using Evvitor.Base.Framework.FrameworkServices.Storage.ApplicationLayer;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Method;
using Evvitor.Base.Framework.Services.OperationsService;
using Evvitor.Base.Framework.Services.OperationsService.Models;

namespace Evvitor.Base.Framework.Services.ContextService
{
    /// <summary>
    /// Implementation of core logic necessary for the EvvitorWeb Context.
    /// </summary>
    public abstract class ContextBase : IContext
    {
        /// <summary>
        /// Deferred so that GetCompanyId, which reads the abstract Key, runs only after a derived
        /// constructor has finished. Lazy also keeps a null result, so the operations service is
        /// asked only once.
        /// </summary>
        private readonly Lazy<string> _lazyCompanyId;
        /// <summary>
        /// Resolved from ServiceLocator on first access. The result may be null, so every caller
        /// checks Value for null before using it.
        /// </summary>
        private readonly Lazy<IOperationsService> _lazyOperationsService;
        /// <summary>
        /// Used as a concurrent set of managed thread ids that are inside a read-only scope. The
        /// bool value is always false and is never read.
        /// </summary>
        private readonly ConcurrentDictionary<int, bool> _readOnlyScopes = new ConcurrentDictionary<int, bool>();
        /// <summary>
        /// Last known culture hash. It is loaded from Storage on the first InitializeCultures call
        /// and then kept in memory, so later calls compare against it without reading Storage
        /// again.
        /// </summary>
        private string _cultureHash;

        protected ContextBase(string initializationBaseUrl)
        {
            InitializationBaseUrl = initializationBaseUrl?.TrimEnd('/');
            _lazyOperationsService = new Lazy<IOperationsService>(
                () => ServiceLocator.Current.GetService<IOperationsService>());
            // Passing the method group defers the call to Key until CompanyId is first read.
            _lazyCompanyId = new Lazy<string>(GetCompanyId);
        }

        #region IEquatable<IContext> implementation

        public abstract bool Equals(IContext other);

        #endregion

        #region IContext implementation

        public IContext BaseContext { get; protected set; }

        public Behaviours Behaviours { get; protected set; }

        public AppCache Cache { get; protected set; }

        /// <summary>
        /// The first read triggers the operations service call, and later reads return the stored
        /// value, even when that value is null.
        /// </summary>
        public string CompanyId => _lazyCompanyId.Value;

        public ContextConfiguration Configuration { get; protected set; }

        public CultureInfo DefaultDataCulture { get; protected set; }

        public IDictionary<string, Facet> Facets { get; set; }

        /// <summary>
        /// Replaced wholesale by ActivateFeature and DeactivateFeature from
        /// Storage.GetActivatedFeatureIds, not edited in place.
        /// </summary>
        public HashSet<string> ActivatedFeatures { get; protected set; } = new HashSet<string>();

        public FileProtocols FileProtocols { get; set; }

        public HashSet<CultureInfo> DataCultures { get; protected set; } = new HashSet<CultureInfo>();

        public HashSet<CultureInfo> MandatoryCultures { get; protected set; } = new HashSet<CultureInfo>();

        public HashSet<CultureInfo> OptionalCultures { get; protected set; } = new HashSet<CultureInfo>();

        public HashSet<CultureInfo> ReportingCultures { get; private set; } = new HashSet<CultureInfo>();

        /// <summary>
        /// Gets an unused variable that may or may not be implemented by a facet down the line.
        /// It is currently being used as an identifier for a database.
        /// </summary>
        /// <value>The key.</value>
        public virtual string Id => CommonUtility.GetSHA512Hash(Storage?.ConnectionString ?? string.Empty);

        /// <summary>
        /// This is true only for the calling thread. Other threads on the same context are
        /// unaffected by a scope opened elsewhere.
        /// </summary>
        public bool IsReadOnly => _readOnlyScopes.ContainsKey(Thread.CurrentThread.ManagedThreadId);

        public LayoutConfig LayoutConfig { get; protected set; }

        public IMethod Method { get; protected set; }

        public Navigation Navigation { get; protected set; }

        public PluginConfigurations PluginConfigurations { get; protected set; }

        public PropertyCollection Properties { get; protected set; }

        public RenameableStrings RenameableStrings { get; protected set; }

        public Rules Rules { get; protected set; }

        public RuleSet RuleSet { get; protected set; }

        /// <summary>
        /// Stays null until InitializeCultures runs, which then sets either the loaded sets or an
        /// empty dictionary.
        /// </summary>
        public Dictionary<CultureInfo, StopwordSet> Stopwords { get; private set; }

        /// <summary>
        /// The suffix is appended directly, so EvvitorWebAppUrl has to end with a slash.
        /// </summary>
        public virtual string EvvitorWebApiBaseUrl => EvvitorWebAppUrl + "_api/";

        public string TemplateName { get; protected set; }

        public TextEditor TextEditorSettings { get; protected set; }

        public Theme Theme { get; protected set; }

        public TimeZoneInfo TimeZone { get; protected set; }

        public Views Views { get; protected set; }

        /// <summary>
        /// Derived classes can return false to make ActivateFeature skip Compile. DeactivateFeature
        /// compiles regardless of this value.
        /// </summary>
        protected virtual bool CompilationAfterFeatureStateChangeIsActivated => true;

        protected string InitializationBaseUrl { get; }

        public void ActivateFeature(ItemProxy featureItem)
        {
            // If the item already reads as activated (compared case-insensitively), the method
            // returns without any side effect.
            if ("AVTX_FEATURE_ACTIVATION_ACTIVATED".Equals(
                featureItem.GetAttributeValue<string>("ATX_FEATURE_ACTIVATION", CultureInfo.InvariantCulture),
                StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            var featureActivationAttribute = Method.AttributeTypes["ATX_FEATURE_ACTIVATION"];
            // The activated value must be among the values the attribute type allows for this
            // item. Otherwise the method returns without writing anything.
            var featureActivationAttributeIsAvailable = featureActivationAttribute.SelectableValues(featureItem)
                .Any(x => "AVTX_FEATURE_ACTIVATION_ACTIVATED".Equals(x.Name));
            if (!featureActivationAttributeIsAvailable)
            {
                return;
            }


            // The value is written to OriginItem rather than to the proxy, so the activation state
            // comes from the origin item.
            featureItem.OriginItem.SetAttributeValue(
                "ATX_FEATURE_ACTIVATION",
                CultureInfo.InvariantCulture,
                "AVTX_FEATURE_ACTIVATION_ACTIVATED");
            // The feature set is reloaded after the write, so that the converter and Compile see
            // the new state.
            ActivatedFeatures = Storage.GetActivatedFeatureIds();
            Features.RunConverter(this, featureItem, Features.FlagState.Activated);

            if (CompilationAfterFeatureStateChangeIsActivated)
            {
                Compile();
            }
        }

        /// <summary>
        /// Creates a read-only scope (for debugging purposes).
        /// This can be used to detect invalid attempts at writing to origin Items during read-only operations, as they will be recorded as EvvitorItemException when a COM Exception
        /// during Save occurs.
        /// USE WITH CAUTION, THIS IS HIGHLY PROHIBITED ON THE PRODUCTION SERVERS AS IT COULD DEGENERALIZE PERFORMANCE.
        /// </summary>
        /// <exception cref="InvalidOperationException">There was already a read-only scope created for the current thread.</exception>
        /// <returns>The resetting scope where the destructor will remove the read-only status from the current thread.</returns>
        public IDisposable CreateReadOnlyScope()
        {
            // TryAdd fails when the current thread already has a scope, so scopes cannot be nested
            // on one thread.
            if (!_readOnlyScopes.TryAdd(Thread.CurrentThread.ManagedThreadId, false))
            {
                throw new InvalidOperationException("There was already a read-only scope created for the current thread.");
            }

            // The removal uses the thread that disposes the scope. The scope must be disposed on
            // the thread that created it for IsReadOnly to clear there.
            return new ResetScope(
                () => _readOnlyScopes.TryRemove(Thread.CurrentThread.ManagedThreadId, out _));
        }

        public void DeactivateFeature(ItemProxy featureItem)
        {
            var featureActivationState = featureItem.GetAttributeValue<string>("ATX_FEATURE_ACTIVATION", CultureInfo.InvariantCulture);
            // If the item already reads as disabled, the method returns without any side effect.
            if ("AVTX_FEATURE_ACTIVATION_DISABLED".Equals(
                featureActivationState,
                StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            var featureActivationAttribute = Method.AttributeTypes["ATX_FEATURE_ACTIVATION"];
            var featureActivationAttributeIsAvailable = featureActivationAttribute.SelectableValues(featureItem)
                .Any(x => "AVTX_FEATURE_ACTIVATION_DISABLED".Equals(x.Name));
            if (!featureActivationAttributeIsAvailable)
            {
                return;
            }

            // When the attribute has never been set, the method only writes the disabled value. It
            // leaves ActivatedFeatures, the converter and Compile untouched.
            if (featureActivationState == null)
            {
                featureItem.OriginItem.SetAttributeValue(
                    "ATX_FEATURE_ACTIVATION",
                    CultureInfo.InvariantCulture,
                    "AVTX_FEATURE_ACTIVATION_DISABLED");
                return;
            }
            
            featureItem.OriginItem.SetAttributeValue(
                "ATX_FEATURE_ACTIVATION",
                CultureInfo.InvariantCulture,
                "AVTX_FEATURE_ACTIVATION_DISABLED");
            // The feature set is refreshed, then the Disabled converter runs, and Compile always
            // follows.
            ActivatedFeatures = Storage.GetActivatedFeatureIds();
            Features.RunConverter(this, featureItem, Features.FlagState.Disabled);
            Compile();
        }

        public void Dispose()
        {
            // Runs the derived disposal with disposing set to true and then skips finalization.
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        public ProductInstanceDto GetProductInstance(
            string clientProductInstanceId,
            string serverProductId,
            string productInstanceId)
        {
            // For arguments "c1", "s2", "p3" the key is "c1_s2_p3".
            var cacheKey = clientProductInstanceId + "_" + serverProductId + "_" + productInstanceId;
            if (Cache.TryGetValue(cacheKey, out var cachedObject))
            {
                // A cached null or a DTO with an empty Url is not returned. Such an entry falls
                // through to a fresh query of the operations service.
                if (cachedObject is ProductInstanceDto productInstanceDto
                    && !string.IsNullOrEmpty(productInstanceDto.Url))
                {
                    return productInstanceDto;
                }
            }

            // Without an operations service the method logs a warning on every call and caches
            // nothing.
            if (_lazyOperationsService.Value == null)
            {
                EventLog?.LogWarning(
                    0,
                    $"Operations service not maintained for {Id}. Service could not be resolved.");
                return null;
            }

            var servers = _lazyOperationsService.Value.GetServers(clientProductInstanceId, serverProductId);
            // Picks the server whose Id matches productInstanceId out of all servers listed for
            // the client and server product.
            var server = servers?.FirstOrDefault(x => x.Id == productInstanceId);
            if (servers == null || server == null)
            {
                // A null placeholder is cached for one hour. This suppresses repeated warnings for
                // the same key, but each call still queries the operations service.
                if (!Cache.ContainsKey(cacheKey))
                {
                    EventLog?.LogWarning(
                        0,
                        $"Service could not be acquired from operations service for {Id} with key " + Key);
                    Cache.AddOrUpdate(cacheKey, null, TimeSpan.FromHours(1));
                }

                return null;
            }

            // A successful result overwrites any null placeholder, and the one-hour expiry starts
            // again.
            Cache.AddOrUpdate(cacheKey, server, TimeSpan.FromHours(1));
            return server;
        }

        public ProductInstanceDto GetServer(string serverProductId)
        {
            // Uses this context's Key as the client product instance id.
            return GetServer(Key, serverProductId);
        }

        public ProductInstanceDto GetServer(string clientProductInstanceId, string serverProductId)
        {
            // The key order differs from GetProductInstance: serverProductId "s2" and client "c1"
            // give "s2_c1".
            var cacheKey = serverProductId + "_" + clientProductInstanceId;
            if (Cache.TryGetValue(cacheKey, out var cachedObject))
            {
                if (cachedObject is ProductInstanceDto productInstanceDto
                    && !string.IsNullOrEmpty(productInstanceDto.Url))
                {
                    return productInstanceDto;
                }
            }

            if (_lazyOperationsService.Value == null)
            {
                EventLog?.LogWarning(
                    0,
                    $"Operations service not maintained for {Id}. Service could not be resolved.");
                return null;
            }

            var servers = _lazyOperationsService.Value.GetServers(clientProductInstanceId, serverProductId);
            // An empty list is handled like a missing one: a warning is logged once per key and a
            // null placeholder is cached.
            if (servers == null || !servers.Any())
            {
                if (!Cache.ContainsKey(cacheKey))
                {
                    EventLog?.LogWarning(
                        0,
                        $"Service could not be acquired from operations service for {Id} with key " + Key);
                    Cache.AddOrUpdate(cacheKey, null, TimeSpan.FromHours(1));
                }

                return null;
            }

            // Only the first server the operations service returns is cached and handed back.
            Cache.AddOrUpdate(cacheKey, servers.First(), TimeSpan.FromHours(1));
            return servers.First();
        }

        public virtual IReadOnlyDictionary<string, ProductInstanceDto> GetServers()
        {
            var result = new Dictionary<string, ProductInstanceDto>();
            try
            {
                // A missing operations service yields an empty dictionary without a warning.
                if (_lazyOperationsService.Value == null)
                {
                    return result;
                }

                // Each product id goes through GetServer, so the per-key cache and null
                // placeholders apply here too.
                var ids = _lazyOperationsService.Value.GetProducts().Select(x => x.Id);
                foreach (var id in ids)
                {
                    var server = GetServer(Key, id);
                    if (server != null)
                    {
                        // A repeated product id makes Add throw. The catch below then logs it and
                        // returns the entries gathered so far.
                        result.Add(id, server);
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure is logged and swallowed, so callers always get a dictionary, which
                // may be partial.
                ex.LogException();
            }

            return result;
        }

        public virtual void InitializeCultures()
        {
            if (_cultureHash == null)
            {
                _cultureHash = Storage.GetObject<string>("CultureHash");
            }

            var dataCultures = new HashSet<CultureInfo>();
            var optionalCultures = new HashSet<CultureInfo>();
            var reportingCultures = new HashSet<CultureInfo>();
            var mandatoryCultures = new HashSet<CultureInfo>();

            CultureInfo defaultDataCulture = null;

            var cultureConfigItems = Storage.GetCultureConfigItems();
            // Each entry maps a culture to its configuration item, whose three flags decide which
            // sets the culture joins.
            foreach (var cultureConfigItem in cultureConfigItems)
            {
                var isDefaultCulture = cultureConfigItem.Value.GetAttributeValue<bool>("ATX_CULTURE_IS_DEFAULT");
                var isOptional = cultureConfigItem.Value.GetAttributeValue<bool>("ATX_IS_OPTIONAL");
                var addLanguageToReporting = cultureConfigItem.Value.GetAttributeValue<bool>("ATX_ADD_LANGUAGE_TO_REPORTING");

                dataCultures.Add(cultureConfigItem.Key);

                // When several items are flagged default, the last one in iteration order wins.
                // With none flagged, DefaultDataCulture stays null.
                if (isDefaultCulture)
                {
                    defaultDataCulture = cultureConfigItem.Key;
                }

                // Every culture lands in exactly one of OptionalCultures and MandatoryCultures.
                if (isOptional)
                {
                    optionalCultures.Add(cultureConfigItem.Key);
                }
                else
                {
                    mandatoryCultures.Add(cultureConfigItem.Key);
                }

                if (addLanguageToReporting)
                {
                    reportingCultures.Add(cultureConfigItem.Key);
                }
            }

            // The new sets are built locally and then assigned, so readers never see a half-filled
            // set.
            DataCultures = dataCultures;
            DefaultDataCulture = defaultDataCulture;
            MandatoryCultures = mandatoryCultures;
            OptionalCultures = optionalCultures;
            ReportingCultures = reportingCultures;

            var getStopwordsArgs = new GetStopwordsArgs(dataCultures);
            // If Storage.Execute reports failure, Stopwords becomes empty rather than null.
            Stopwords = Storage.Execute(getStopwordsArgs)
                ? getStopwordsArgs.Stopwords
                : new Dictionary<CultureInfo, StopwordSet>();

            // The hash input is the default LCID, a colon, then the sorted LCIDs. For default 1031
            // and cultures {1033, 1031} it is "1031:1031,1033", so the order in storage does not
            // matter.
            var languageHash = DefaultDataCulture == null
                ? null
                : CommonUtility.GetMD5Hash(
                    $"{DefaultDataCulture.LCID}:{string.Join(",", DataCultures.Select(x => x.LCID).OrderBy(x => x))}");
            // With no default culture the hash is null, and neither the converter nor the stored
            // hash is touched.
            if (languageHash != null && languageHash != _cultureHash)
            {
                // The converter is loaded from Storage by name and skipped if it is absent. The
                // new hash is stored afterwards, so it runs once per change.
                var languageChangedConverter = Storage.GetObject<Converter>("LanguageChanged");
                languageChangedConverter?.Run(Storage);
                Storage.SetObject("CultureHash", languageHash);
                _cultureHash = languageHash;
            }
        }

        public virtual void ResetValidity()
        {
        }

        public bool Save()
        {
            // Persists through the derived Storage and returns its result unchanged.
            return Storage.Save();
        }

        #endregion

        #region Abstact members

        public abstract bool CanSave { get; }

        public abstract IEventLog EventLog { get; }

        public abstract bool IsClosed { get; }

        public abstract bool IsValid { get; }

        public abstract string Key { get; }

        public abstract string Name { get; }

        public abstract RegionInfo Region { get; protected set; }

        /// <summary>
        /// Must be set before any of the feature, culture or Save members are called, since they
        /// use it without a null check.
        /// </summary>
        public abstract ApplicationLayerStorage Storage { get; protected set; }

        public abstract string StorageConnectionString { get; }

        public abstract string EvvitorWebAppUrl { get; }

        public abstract string EvvitorWebViewMode { get; }

        protected abstract string CollectionIdUrlPart { get; }

        protected abstract string StorageIdUrlPart { get; }

        public abstract void Compile();

        public abstract HelpIndex GetHelpIndex(CultureInfo culture);

        public abstract Strings GetStrings(CultureInfo culture);

        public abstract bool Open();

        public abstract string EvvitorWebFileProtocolDownloadUrl(ContextToken evvitorWebViewModeToken = null);

        public abstract bool? TryApplyTemplate(IEvvitorConfigurationTemplate template = null, LoadTemplateContentOptions options = null);

        /// <summary>
        /// Called by Dispose with true. It is the single place where derived classes release their
        /// resources.
        /// </summary>
        protected abstract void Dispose(bool disposing);

        #endregion
        
        /// <summary>
        /// Returns null when no operations service could be resolved.
        /// </summary>
        private string GetCompanyId() => _lazyOperationsService.Value?.GetCompanyId(this, Key);
    }
}
