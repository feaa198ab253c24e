using Evvitor.Base.Framework.Configuration;
using Evvitor.Base.Framework.FrameworkServices.BusinessObjects;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Editor;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Help;
using Evvitor.Base.Framework.FrameworkServices.Configuration.LayoutConfiguration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Localization;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Navigation;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Services;
using Evvitor.Base.Framework.FrameworkServices.Storage.ApplicationLayer;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Method;
using Evvitor.Base.Framework.Services.OperationsService.Models;
using Evvitor.Base.Framework.Storage.StorageCreation;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Web;

namespace Evvitor.Base.Framework.Services.ContextService
{
    /// <summary>
    /// Context working on a fixed storage. All members are delegated to an inner <see cref="FixedContext"/>.
    /// </summary>
    public sealed class FixedStorageContext : IStorageContext
    {
        /// <summary>
        /// Kept apart from the inner context so BaseContext has a value while the constructor runs.
        /// The inner context is built with "this", so it can call back into this object before
        /// _implementer is assigned.
        /// </summary>
        private readonly IContext _baseContext;

        /// <summary>
        /// Inner context to which all members are delegated.
        /// </summary>
        private readonly FixedContext _implementer;

        /// <summary>
        /// Initializes a new instance of the <see cref="FixedStorageContext"/> class.
        /// Applies the storage template and compiles the context.
        /// </summary>
        /// <param name="storageCollectionMetaData">Metadata of the storage collection.</param>
        /// <param name="storageMetaData">Metadata of this storage.</param>
        /// <param name="storage">Storing space.</param>
        /// <param name="baseContext">Previous context in the stack.</param>
        /// <param name="hooksDisabled">If true then all contexts except setup and storage context are disabled.</param>
        /// <param name="storageBaseUrl">Endpoint to which app can append file name.</param>
        public FixedStorageContext(StorageCollectionMetaData storageCollectionMetaData, StorageMetaData storageMetaData, IStorage storage, IContext baseContext = null,
            bool hooksDisabled = true, string storageBaseUrl = null)
        {
            // The metadata is assigned before the inner context is built.
            // EnableApplicationLayerStorage receives "this" and Compile reads StorageMetaData, so
            // both must already be set when they run.
            StorageCollectionMetaData = storageCollectionMetaData;
            StorageMetaData = storageMetaData;
            _baseContext = baseContext;

            // The same settings instance goes both to the storage and to the inner context, so
            // HooksDisabled reaches both layers from one object. With the default of true, only
            // the setup and storage contexts stay active. This lets tools work on a storage
            // without the rest of the business context.
            var applicationLayerStorageSettings = new ApplicationLayerStorageSettings
            {
                HooksDisabled = hooksDisabled
            };

            // The storage is wrapped with "this" as its owning context, not with the inner
            // context. Calls that come back from the application layer storage therefore pass
            // through this wrapper and reach the same metadata. A null storage throws here, before
            // anything is compiled.
            _implementer = new FixedContext(storage.EnableApplicationLayerStorage(this, applicationLayerStorageSettings), baseContext,
                applicationLayerStorageSettings, true, storageBaseUrl);

            // Compile runs as the last step of construction, after _implementer exists, because
            // Compile calls the inner context. A new instance is therefore already templated and
            // compiled. Callers should not call Compile again unless they want the template
            // applied a second time.
            Compile();
        }

        #region Properties

        /// <summary>
        /// Collection of activated features.
        /// </summary>
        public HashSet<string> ActivatedFeatures => _implementer.ActivatedFeatures;

        /// <summary>
        /// Preciouse context in the stack.
        /// </summary>
        public IContext BaseContext => _implementer?.BaseContext ?? _baseContext;

        /// <summary>
        /// Insance of the <see cref="FrameworkServices.Configuration.Behaviours"/> object
        /// containing information how the context components should behave in different scenarios.
        /// (<see cref="ContextConfiguration.Behaviours"/>)
        /// </summary>
        public Behaviours Behaviours => _implementer.Behaviours;

        /// <summary>
        /// Performs application cache management for all processes in the application.
        /// Use this for caching the values which are not dependent directly on the context,
        /// instead they are dependant on some external system.
        /// </summary>
        public AppCache Cache => _implementer.Cache;

        /// <summary>
        /// Indicates if save is possible.
        /// </summary>
        public bool CanSave => _implementer.CanSave;

        /// <summary>
        /// Returns the Id of the company in the database in which this user has rights.
        /// </summary>
        public string CompanyId => _implementer.CompanyId;

        /// <summary>
        /// The role the current user works with, as the registered context service reports it.
        /// </summary>
        public Role CurrentRole => ServiceLocator.Current.GetService<IContextService>().CurrentRole;

        /// <summary>
        /// The user the storage works for.
        /// </summary>
        public IUser CurrentUserEntity => Storage.CurrentUserEntity;

        /// <summary>
        /// The name of the user the storage works for.
        /// </summary>
        public string CurrentUserName => Storage.CurrentUserName;

        /// <summary>
        /// Instance of the <see cref="ContextConfiguration"/> object, containing
        /// the information necessary to open the context. (<see cref="ContextConfiguration"/>)
        /// </summary>
        public ContextConfiguration Configuration => _implementer.Configuration;

        /// <summary>
        /// Collection of data cultures.
        /// </summary>
        public HashSet<CultureInfo> DataCultures => _implementer.DataCultures;

        /// <summary>
        /// Default data culture.
        /// </summary>
        public CultureInfo DefaultDataCulture => _implementer.DefaultDataCulture;

        /// <summary>
        /// Instance of the <see cref="FrameworkServices.Configuration.EventLog"/> object used for logging the actions
        /// performed within the context. (<see cref="Context.EventLog"/>)
        /// </summary>
        public IEventLog EventLog => _implementer.EventLog;

        /// <summary>
        /// Collection of the facets added to the various types of business objects.
        /// </summary>
        public IDictionary<string, Facet> Facets
        {
            // This is the only property that can be written. Setting it replaces the facets on the
            // inner context, so both objects always share the same dictionary.
            get => _implementer.Facets;
            set => _implementer.Facets = value;
        }

        /// <summary>
        /// Instance of the <see cref="FrameworkServices.Configuration.FileProtocols"/> object
        /// related to this context. (<see cref="ContextConfiguration.FileProtocols"/>)
        /// </summary>
        public FileProtocols FileProtocols => _implementer.FileProtocols;

        /// <summary>
        /// Returns the Id of the context in the database in which this user has rights.
        /// </summary>
        public string Id => _implementer.Id;

        /// <summary>
        /// Indicates if the current context is closed.
        /// </summary>
        public bool IsClosed => _implementer.IsClosed;

        /// <summary>
        /// Indicates if the object collection is read-only.
        /// </summary>
        public bool IsReadOnly => _implementer.IsReadOnly;

        /// <summary>
        /// Indicates if the context is valid. The context is invalid if it was closed with the <see cref="Context.SeverityLevel.Error"/> severity.
        /// </summary>
        public bool IsValid => _implementer.IsValid;

        /// <summary>
        /// Unique context key.
        /// </summary>
        public string Key => _implementer.Key;
                
        /// <summary>
        /// Configuration on how to adjust the layout of the application.
        /// </summary>
        public LayoutConfig LayoutConfig => _implementer.LayoutConfig;

        /// <summary>
        /// Collection of mandatory cultures.
        /// </summary>
        public HashSet<CultureInfo> MandatoryCultures => _implementer.MandatoryCultures;

        /// <summary>
        /// Method of the context.
        /// </summary>
        public IMethod Method => _implementer.Method;

        /// <summary>
        /// Unique context name.
        /// </summary>
        public string Name => _implementer.Name;

        /// <summary>
        /// Contains information about available navigation items displayed on the main navigation bar.
        /// </summary>
        public Navigation Navigation => _implementer.Navigation;

        /// <summary>
        /// Colelction of the optional cultures.
        /// </summary>
        public HashSet<CultureInfo> OptionalCultures => _implementer.OptionalCultures;

        /// <summary>
        /// Collection of the plugin configurations.
        /// </summary>
        public PluginConfigurations PluginConfigurations => _implementer.PluginConfigurations;

        /// <summary>
        /// Instance of the <see cref="PropertyCollection"/>, containing the free context properties.
        /// </summary>
        public PropertyCollection Properties => _implementer.Properties;

        /// <summary>
        /// Instance of the context <see cref="RegionInfo"/> class.
        /// </summary>
        public RegionInfo Region => _implementer.Region;

        /// <summary>
        /// Instance of the <see cref="RenameableStrings"/> object, representing
        /// the predefined strings which can be rename.
        /// </summary>
        public RenameableStrings RenameableStrings => _implementer.RenameableStrings;

        /// <summary>
        /// Collection of reporting cultures.
        /// </summary>
        public HashSet<CultureInfo> ReportingCultures => _implementer.ReportingCultures;

        /// <summary>
        /// Instance of the rule processor, used to implement various rules in the framework.
        /// </summary>
        public Rules Rules => _implementer.Rules;

        /// <summary>
        /// Instance of the <see cref="FrameworkServices.Configuration.Rules.RuleSet"/> object containing information about
        /// the rule set for this context. (<see cref="ContextConfiguration.RuleSet"/>)
        /// </summary>
        public RuleSet RuleSet => _implementer.RuleSet;

        /// <summary>
        /// Collection of stopwords.
        /// </summary>
        public Dictionary<CultureInfo, StopwordSet> Stopwords => _implementer.Stopwords;

        /// <summary>
        /// Storing space.
        /// </summary>
        public ApplicationLayerStorage Storage => _implementer.Storage;

        /// <summary>
        /// Storage collection ID.
        /// </summary>
        public string StorageCollectionId => StorageCollectionMetaData?.Id;

        /// <summary>
        /// Storage collection metadata.
        /// </summary>
        public StorageCollectionMetaData StorageCollectionMetaData { get; }

        /// <summary>
        /// Connection string of the context storage.
        /// </summary>
        public string StorageConnectionString => _implementer.StorageConnectionString;

        /// <summary>
        /// Storage ID.
        /// </summary>
        public string StorageId => StorageMetaData?.Id;

        /// <summary>
        /// Storage metadata.
        /// </summary>
        public StorageMetaData StorageMetaData { get; }

        /// <summary>
        /// Contains the URL to the Evvitor web api service.
        /// </summary>
        public string EvvitorWebApiBaseUrl => _implementer.EvvitorWebApiBaseUrl;

        /// <summary>
        /// Contains the URL to evvitor web app.
        /// </summary>
        public string EvvitorWebAppUrl => _implementer.EvvitorWebAppUrl;

        /// <summary>
        /// Defines the way business object should be shown.
        /// </summary>
        public string EvvitorWebViewMode => _implementer.EvvitorWebViewMode;
            
        /// <summary>
        /// Name of the context template.
        /// </summary>
        public string TemplateName => _implementer.TemplateName;

        /// <summary>
        /// Parameters for text editors.
        /// </summary>
        public TextEditor TextEditorSettings => _implementer.TextEditorSettings;

        /// <summary>
        /// Instance of the <see cref="FrameworkServices.Configuration.Theme"/> object containing information about the
        /// visual theme related to this context. (<see cref="ContextConfiguration.Theme"/>)
        /// </summary>
        public Theme Theme => _implementer.Theme;

        /// <summary>
        /// Instance of the context <see cref="TimeZoneInfo"/> class.
        /// </summary>
        public TimeZoneInfo TimeZone => _implementer.TimeZone;

        /// <summary>
        /// Instance of the <see cref="FrameworkServices.Configuration.Views"/> object containing information about all
        /// views available within the context. (<see cref="ContextConfiguration.Views"/>)
        /// </summary>
        public Views Views => _implementer.Views;

        #endregion Properties

        #region Methods

        /// <summary>
        /// Activates feature defined in a feature item.
        /// </summary>
        /// <param name="featureItem">Storage item representing feature.</param>
        public void ActivateFeature(ItemProxy featureItem)
        {
            // Feature activation changes the inner context's ActivatedFeatures. This wrapper keeps
            // no copy of that set.
            _implementer.ActivateFeature(featureItem);
        }

        /// <summary>
        /// Compiles context.
        /// </summary>
        public void Compile()
        {
            // StorageMetaData is passed as the configuration template, so the template applied is
            // the one held by this storage's metadata. It is applied before the inner Compile so
            // the compiled configuration includes it. Its nullable result is ignored, so a
            // template that is not applied does not stop compilation. If StorageMetaData is null,
            // the null reaches the inner TryApplyTemplate as the default argument, and this call
            // does nothing to handle that case.
            TryApplyTemplate(StorageMetaData);

            // Compiling happens on the inner context. The wrapper itself has no compiled state.
            _implementer.Compile();
        }

        /// <summary>
        /// Creates a scope in which objects are read-only.
        /// </summary> 
        public IDisposable CreateReadOnlyScope()
        {
            // The scope comes from the inner context. Disposing it affects the inner context's
            // read-only state.
            return _implementer.CreateReadOnlyScope();
        }
   
        /// <summary>
        /// Deactivates feature defined in a feature item.
        /// </summary>
        /// <param name="featureItem">Storage item representing feature.</param>
        public void DeactivateFeature(ItemProxy featureItem)
        {
            // This is the counterpart of ActivateFeature and also changes only the inner context.
            _implementer.DeactivateFeature(featureItem);
        }

        /// <summary>
        /// Frees the resources held by the context and closes the context.
        /// </summary>
        public void Dispose()
        {
            // Only the inner context is disposed. The base context passed in is never disposed
            // here, because it belongs to whoever supplied it.
            _implementer.Dispose();
        }

        /// <summary>
        /// Determines whether the specified context is equal to the current context.
        /// </summary>
        /// <param name="other">The context to compare with the current context.</param>
        public bool Equals(IContext other)
        {
            // Equality is decided entirely by the inner context. Comparing the inner context with
            // this wrapper depends on how it compares against IContext, and this class does not
            // override object.Equals or GetHashCode.
            return _implementer.Equals(other);
        }

        /// <summary>
        /// Gets help index for a given culture.
        /// </summary>
        /// <param name="culture">Culture.</param>
        /// <returns>Returns help index.</returns>
        public HelpIndex GetHelpIndex(CultureInfo culture)
        {
            return _implementer.GetHelpIndex(culture);
        }

        /// <summary>
        /// Returns product instance.
        /// </summary>
        /// <param name="clientProductInstanceId">Id of the client application ptoduct instance.</param>
        /// <param name="serverProductId">Product ID.</param>
        /// <param name="productInstanceId">Product instance ID.</param>
        /// <returns>Product instance.</returns>
        public ProductInstanceDto GetProductInstance(string clientProductInstanceId, string serverProductId, string productInstanceId)
        {
            // The arguments pass through unchanged. Null handling belongs to the inner context.
            return _implementer.GetProductInstance(clientProductInstanceId, serverProductId, productInstanceId);
        }

        /// <summary>
        /// Gets cached server information.
        /// </summary>
        /// <param name="serverProductId">Server application product ID.</param>
        public ProductInstanceDto GetServer(string serverProductId)
        {
            // The server information is cached in the inner context, so every wrapper around the
            // same inner context sees the same entries.
            return _implementer.GetServer(serverProductId);
        }

        /// <summary>
        /// Gets cached server information.
        /// </summary>
        /// <param name="clientProductInstanceId">Client application product instance ID.</param>
        /// <param name="serverProductId">Server application product ID.</param>
        public ProductInstanceDto GetServer(string clientProductInstanceId, string serverProductId)
        {
            return _implementer.GetServer(clientProductInstanceId, serverProductId);
        }

        /// <summary>
        /// Gets cached server informations.
        /// </summary>
        public IReadOnlyDictionary<string, ProductInstanceDto> GetServers()
        {
            // The dictionary is returned straight from the inner context, with no copy made here.
            return _implementer.GetServers();
        }

        /// <summary>
        /// Gets strings in a given language.
        /// </summary>
        /// <param name="culture">Culture.</param>
        /// <returns>Returns strings.</returns>
        public Strings GetStrings(CultureInfo culture)
        {
            return _implementer.GetStrings(culture);
        }

        /// <summary>
        /// Initializes the cultures of the context so they can be used throughout the framework
        /// and the target application. Call this method once all required data and mutable cultures
        /// have been set before using them. (<see cref="ContextConfiguration.DataCultures"/>)
        /// </summary>
        public void InitializeCultures()
        {
            // The inner context's cultures are initialized. DataCultures, MandatoryCultures and
            // the other culture sets all read from there.
            _implementer.InitializeCultures();
        }

        /// <summary>
        /// Opens the context and warms up the caches. Warmed up caches will make the first response of the application much faster.
        /// </summary>
        /// <returns>Returns true if the context was successfully opened.</returns>
        public bool Open()
        {
            // Open is never called by the constructor. A new instance is compiled but not yet
            // open.
            return _implementer.Open();
        }

        /// <summary>
        /// Enables the context to be valid again, by default the context will be marked as invalid if it is closed with the <see cref="Context.SeverityLevel.Error"/> severity.
        /// </summary>
        public void ResetValidity()
        {
            // This resets validity on the inner context, and IsValid reflects the change
            // immediately.
            _implementer.ResetValidity();
        }

        /// <summary>
        /// Saves all changes made in all components of the context.
        /// </summary>
        /// <returns>Returns success status.</returns>
        public bool Save()
        {
            // The save goes through the inner context, which writes to the application layer
            // storage built in the constructor.
            return _implementer.Save();
        }

        /// <summary>
        /// Converts context storage connection string to file protocol download url.
        /// </summary>
        /// <param name="evvitorWebViewModeToken">Validity token of the <see cref="FeatureName.EvvitorWebViewMode">EvvitorWebViewMode</see> feature.
        /// When passed null, then the feature is not activated.</param>
        /// <returns>Returns file protocol download url.</returns>
        /// <exception cref="System.NullReferenceException">Exception is thrown if the <paramref name="evvitorWebViewModeToken"/> is null
        /// and the archive permissions are restricted.</exception>
        /// <exception cref="System.UriFormatException">Exception is thrown when url is in invalid format.</exception>
        public string EvvitorWebFileProtocolDownloadUrl(ContextToken evvitorWebViewModeToken = null)
        {
            // Null is a valid token and is passed through. The exceptions listed above come from
            // the inner context.
            return _implementer.EvvitorWebFileProtocolDownloadUrl(evvitorWebViewModeToken);
        }

        /// <summary>
        /// Tries to apply a configuration template to the context.
        /// </summary>
        public bool? TryApplyTemplate(IEvvitorConfigurationTemplate template = null, LoadTemplateContentOptions options = null)
        {
            // This is also called by Compile with StorageMetaData. Calling it directly applies a
            // template without recompiling.
            return _implementer.TryApplyTemplate(template, options);
        }

        #endregion Methods
    }
}
