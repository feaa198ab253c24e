namespace Evvitor.Base.Framework.Services.ContextService;

using System;
using System.Collections.Generic;
using Evvitor.Base.Framework.FrameworkServices;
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
using Evvitor.Base.Framework.Services.OperationsService.Models;
using Evvitor.Base.Framework.Storage.StorageCreation;

/// <summary>
/// Represents a context for managing fixed collection data storage.
/// </summary>
public sealed class FixedCollectionContext : IStorageCollectionContext
{
    /// <summary>
    /// The base context this context depends on.
    /// </summary>
    private readonly IContext _baseContext;

    /// <summary>
    /// The implementer context that provides the actual functionality.
    /// </summary>
    private readonly FixedContext _implementer;

    /// <summary>
    /// Temporary cache for storage contexts that wrap connected storages.
    /// </summary>
    private readonly Dictionary<string, IStorageContext> _storageContexts = [];

    /// <summary>
    /// Initializes a new instance of the <see cref="FixedCollectionContext"/> class.
    /// </summary>
    /// <param name="metadata">The storage collection metadata.</param>
    /// <param name="storage">The storage instance.</param>
    /// <param name="baseContext">The base context.</param>
    /// <param name="hooksDisabled">Whether or not hooks are disabled.</param>
    /// <param name="storageBaseUrl">The storage base URL.</param>
    public FixedCollectionContext(StorageCollectionMetaData metadata, IStorage storage, IContext? baseContext = null, bool hooksDisabled = true, string? storageBaseUrl = null)
    {
        // Stored before the implementer is built, because StorageCollectionId and the
        // storage-context methods read it. The storage enabled below also receives this instance,
        // which may query it during setup.
        StorageCollectionMetaData = metadata;
        // Kept separately so that BaseContext can still answer if the implementer is not yet
        // assigned, for example when it is read during construction.
        _baseContext = baseContext;

        // Hooks are disabled by default. Storage contexts created later copy the value from
        // Storage.HooksDisabled, so they inherit whatever was chosen here.
        ApplicationLayerStorageSettings settings = new()
        {
            HooksDisabled = hooksDisabled
        };

        // The storage is switched to the application layer with this instance as its owner, so the
        // wrapped storage's context is this collection context rather than the inner implementer.
        // The same settings object goes to both the storage and the implementer, which keeps their
        // HooksDisabled value in agreement.
        _implementer = new FixedContext(storage.EnableApplicationLayerStorage(this, settings), baseContext, settings, storageBaseUrl: storageBaseUrl);
        // Compiled once at construction, so every property read through the implementer sees a
        // compiled context; calling Compile again later repeats this step on the same implementer.
        _implementer.Compile();
    }

    /// <summary>
    /// Alle für dieses Backend produktiv genutzten Features.
    /// </summary>
    public HashSet<string> ActivatedFeatures => _implementer.ActivatedFeatures;

    /// <summary>
    /// Gets the base context this context depends on.
    /// May be <c>null</c> if none.
    /// </summary>
    public IContext? BaseContext => _implementer?.BaseContext ?? _baseContext;

    /// <summary>
    /// Behaviours settings.
    /// </summary>
    public Behaviours Behaviours => _implementer.Behaviours;

    /// <summary>
    /// This context cache during the live-time of the context.
    /// </summary>
    public AppCache Cache => _implementer.Cache;

    /// <summary>
    /// Is storage generation mode active? If so, the storage must not be changed.
    /// </summary>
    public bool CanSave => _implementer.CanSave;

    /// <summary>
    /// Die client bezüglich dieses Kontextes.
    /// </summary>
    public string CompanyId => _implementer.CompanyId;

    /// <summary>
    /// The context configuration.
    /// </summary>
    public ContextConfiguration Configuration => _implementer.Configuration;

    /// <summary>
    /// Datenverarbeitungskulturen.
    /// </summary>
    public HashSet<System.Globalization.CultureInfo> DataCultures { get => _implementer.DataCultures; }

    /// <summary>
    /// Die Standard-Datenverarbeitungskultur.
    /// </summary>
    public System.Globalization.CultureInfo DefaultDataCulture { get => _implementer.DefaultDataCulture; }

    /// <summary>
    /// Gets the event log.
    /// </summary>
    public IEventLog EventLog => _implementer.EventLog;

    /// <summary>
    /// The perspectives for this context.
    /// </summary>
    public IDictionary<string, Facet>? Facets { get => _implementer.Facets; set => _implementer.Facets = value; }

    /// <summary>
    /// File Protocols Settings.
    /// </summary>
    public FileProtocols FileProtocols => _implementer.FileProtocols;

    /// <summary>
    /// Gets the unique identifier for this object.
    /// </summary>
    public string Id => _implementer.Id;

    /// <summary>
    /// Is this context closed? If so, there maybe no valid data on this context.
    /// </summary>
    public bool IsClosed => _implementer.IsClosed;

    /// <summary>
    /// Indicates the state of the context for updating.
    /// </summary>
    public bool IsReadOnly => _implementer.IsReadOnly;

    /// <summary>
    /// Is this context at a valid initialization state?
    /// </summary>
    public bool IsValid => _implementer.IsValid;

    /// <summary>
    /// Lizenzschlüssel, wird für die Modulenverwaltung-Abrechnung genutzt.
    /// </summary>
    public string Key => _implementer.Key;

    /// <summary>
    /// Die Layout-Konfiguration.
    /// </summary>
    public LayoutConfig LayoutConfig => _implementer.LayoutConfig;

    /// <summary>
    /// Verpflichtende Kulturen.
    /// </summary>
    public HashSet<System.Globalization.CultureInfo> MandatoryCultures { get => _implementer.MandatoryCultures; }

    /// <summary>
    /// Prozesse im Backend.
    /// </summary>
    public Evvitor.Base.Framework.Method.IMethod Method => _implementer.Method;

    /// <summary>
    /// Name dieses Backends.
    /// </summary>
    public string Name => _implementer.Name;

    /// <summary>
    /// Die Seitennavigation.
    /// </summary>
    public Navigation Navigation => _implementer.Navigation;

    /// <summary>
    /// Optionale Kulturen.
    /// </summary>
    public HashSet<System.Globalization.CultureInfo> OptionalCultures { get => _implementer.OptionalCultures; }

    /// <summary>
    /// Die Plugin-Konfiguration.
    /// </summary>
    public PluginConfigurations PluginConfigurations => _implementer.PluginConfigurations;

    /// <summary>
    /// <see cref="Type"/>-agnostic property collection.
    /// </summary>
    public PropertyCollection Properties => _implementer.Properties;

    /// <summary>
    /// Die Region.
    /// </summary>
    public System.Globalization.RegionInfo Region => _implementer.Region;

    /// <summary>
    /// Umbennungen von Strings.
    /// </summary>
    public RenameableStrings RenameableStrings => _implementer.RenameableStrings;

    /// <summary>
    /// Berichtswesenkulturen.
    /// </summary>
    public HashSet<System.Globalization.CultureInfo> ReportingCultures { get => _implementer.ReportingCultures; }

    /// <summary>
    /// Die Geschäftslogik (Regeln).
    /// </summary>
    public FrameworkServices.BusinessObjects.Rules Rules => _implementer.Rules;

    /// <summary>
    /// Die Regeln für Berechtigungen und Sperren.
    /// </summary>
    public RuleSet RuleSet => _implementer.RuleSet;

    /// <summary>
    /// Get the stopwords from all different cultures for this context.
    /// </summary>
    public Dictionary<System.Globalization.CultureInfo, StopwordSet> Stopwords => _implementer.Stopwords;

    /// <summary>
    /// The backend specific implementation of <see cref="IStorage"/>.
    /// </summary>
    public ApplicationLayerStorage Storage => _implementer.Storage;

    /// <summary>
    /// Gets the id of the selected storage collection for this context.
    /// </summary>
    public string StorageCollectionId => StorageCollectionMetaData.Id;

    /// <summary>
    /// Gets the meta data of the selected storage collection for this context.
    /// </summary>
    public StorageCollectionMetaData StorageCollectionMetaData { get; }

    /// <summary>
    /// Die ausgewählte Speicher-ConnectionString.
    /// </summary>
    public string StorageConnectionString => _implementer.StorageConnectionString;

    /// <summary>
    /// Gets the EvvitorWeb backend base URL.
    /// </summary>
    public string EvvitorWebApiBaseUrl => _implementer.EvvitorWebApiBaseUrl;

    /// <summary>
    /// Gets the EvvitorWeb app base URL.
    /// </summary>
    public string EvvitorWebAppUrl => _implementer.EvvitorWebAppUrl;

    /// <summary>
    /// Gets the EvvitorWeb view mode parameter.
    /// The view mode (tag/value) containing the (de)activated feature tags.
    /// Typically: [Wirksam]{KF_NAME} [eq] 'Feature A', 'Feature B', 'Feature C'
    /// </summary>
    public string EvvitorWebViewMode => _implementer.EvvitorWebViewMode;

    /// <summary>
    /// The current template name on this entire context.
    /// Defaults to '[default]' if no template was set.
    /// </summary>
    public string TemplateName => _implementer.TemplateName;

    /// <summary>
    /// Einstellungen die sich auf die Inhaltebearbeitung beziehen.
    /// </summary>
    public TextEditor TextEditorSettings => _implementer.TextEditorSettings;

    /// <summary>
    /// Die Theme-Konfiguration.
    /// </summary>
    public Theme Theme => _implementer.Theme;

    /// <summary>
    /// Die Zeitzone für die Datumszeit Attribute der Entitäten.
    /// </summary>
    public System.TimeZoneInfo TimeZone => _implementer.TimeZone;

    /// <summary>
    /// The views (sets) of this context.
    /// </summary>
    public Views Views { get => _implementer.Views; }

    /// <summary>
    /// Diese Methode aktiviert ein Feature-Item.
    /// Über diese Methode wird die A_F_ACTIVE-Liste von I_FEATURE aktualisiert.
    /// Ist danach IS_F_ACTIVE === true.
    /// Siehe auch IFeatureItem.
    /// </summary>
    /// <param name="featureItem">The feature item.</param>
    public void ActivateFeature(ItemProxy featureItem) => _implementer.ActivateFeature(featureItem);

    /// <summary>
    /// Compiles the context.
    /// </summary>
    public void Compile() => _implementer.Compile();

    /// <summary>
    /// Creates a <see cref="IDisposable"/> read-only scope for the method to use.
    /// </summary>
    public IDisposable CreateReadOnlyScope() => _implementer.CreateReadOnlyScope();

    /// <summary>
    /// Diese Methode inaktiviert ein Feature-Item.
    /// Über diese Methode wird die A_F_ACTIVE-Liste von I_FEATURE aktualisiert.
    /// Ist danach IS_F_ACTIVE === false.
    /// Siehe auch IFeatureItem.
    /// </summary>
    /// <param name="featureItem">The feature item.</param>
    public void DeactivateFeature(ItemProxy featureItem) => _implementer.DeactivateFeature(featureItem);

    /// <summary>
    /// Dispose this context and cleanup.
    /// </summary>
    public void Dispose()
    {
        // Storage contexts are disposed before the implementer, because each was built with this
        // instance as its parent and still refers to its storage while it cleans up.
        foreach (KeyValuePair<string, IStorageContext> entry in _storageContexts)
        {
            entry.Value.Dispose();
        }

        // Clearing the cache after disposing keeps a second Dispose call from disposing the same
        // storage contexts again. Any later GetStorageContext call would then build fresh contexts
        // over an implementer that has already been disposed.
        _storageContexts.Clear();
        _implementer.Dispose();
    }

    /// <summary>
    /// Indicates whether the current object is equal to another object of the same type.
    /// </summary>
    /// <param name="other">An object to compare with this object.</param>
    /// <returns>
    /// true if the current object is equal to the <paramref name="other" /> parameter; otherwise, false.
    /// </returns>
    public bool Equals(IContext? other) => _implementer.Equals(other);

    /// <summary>
    /// Getter for the help configuration.
    /// </summary>
    /// <param name="culture">The culture in which the content should be loaded.</param>
    /// <returns>
    /// Die geladene Hilfe.
    /// </returns>
    public HelpIndex GetHelpIndex(System.Globalization.CultureInfo culture) => _implementer.GetHelpIndex(culture);

    /// <summary>
    /// Get product instance.
    /// </summary>
    /// <param name="clientProductInstanceId">The id of the product instance of EvvitorWeb client used. Only used for debugging purposes.</param>
    /// <param name="serverProductId">The id of the EvvitorWeb, the dump was created for.</param>
    /// <param name="productInstanceId">The product instance id to get from the server.</param>
    /// <returns>
    /// The requested <see cref="ProductInstanceDto"/>.
    /// </returns>
    public ProductInstanceDto GetProductInstance(string clientProductInstanceId, string serverProductId, string productInstanceId) => _implementer.GetProductInstance(clientProductInstanceId, serverProductId, productInstanceId);

    /// <summary>
    /// Get All servers.
    /// </summary>
    /// <param name="serverProductId">The ID of the product to get the server.</param>
    /// <returns>The <see cref="ProductInstanceDto"/>.</returns>
    public ProductInstanceDto GetServer(string serverProductId) => _implementer.GetServer(serverProductId);

    /// <summary>
    /// Get specific server.
    /// </summary>
    /// <param name="clientProductInstanceId">The id of the product instance of EvvitorWeb client used. Only used for debugging purposes.</param>
    /// <param name="serverProductId">Server product ID.</param>
    /// <returns>
    /// The requested <see cref="ProductInstanceDto"/>.
    /// </returns>
    public ProductInstanceDto GetServer(string clientProductInstanceId, string serverProductId) => _implementer.GetServer(clientProductInstanceId, serverProductId);

    /// <summary>
    /// Get the list of servers.
    /// </summary>
    /// <returns>
    /// A dictionary whose keys are the IDs of the servers.
    /// </returns>
    public IReadOnlyDictionary<string, ProductInstanceDto>? GetServers() => _implementer.GetServers();

    /// <summary>
    /// Gets the storage context for a given item that represents the storage selection.
    /// </summary>
    /// <param name="tenantEntity">The item that represents the storage selection..</param>
    /// <returns>
    /// The storage context.
    /// </returns>
    public IStorageContext GetStorageContext(IEntity tenantEntity)
    {
        // Only items carry what StorageMetaData.Get needs. Any other entity kind is rejected up
        // front, before the service lookup.
        if (tenantEntity is not IItem tenantItem)
        {
            throw new ArgumentException(nameof(tenantEntity));
        }

        // The selection service is resolved from the service locator on every call rather than
        // held in a field. Registration order therefore only has to be complete by the first
        // storage request, not by construction time.
        IStorageSelectionService storageSelectionService = ServiceLocator.Current.GetService<IStorageSelectionService>() ?? throw new InvalidOperationException($"There was no {nameof(IStorageSelectionService)} registered.");
        // AT_ID is used both as the cache key and in the not-found message. The null-forgiving
        // operator means a missing id is not checked here, and a null key would fail when it
        // reaches the cache.
        string storageId = tenantEntity.GetAttributeValue<string>("AT_ID")!;
        // ATX_BASE_URL may be absent. In that case the storage context is created without its own
        // base URL.
        string? storageUrl = tenantEntity.GetAttributeValue<string>("ATX_BASE_URL");
        StorageMetaData storageMetaData = StorageMetaData.Get(this, tenantItem);

        // A storage that is missing from the collection is an error rather than a null result, so
        // callers can rely on always getting back a usable context.
        if (!storageSelectionService.TryGetStorage(StorageCollectionMetaData, storageMetaData, out IStorage? storage))
        {
            throw new InvalidOperationException($"The requested storage with id {storageId} was not found in storage collection {Id}.");
        }

        // The cache key is the AT_ID attribute, not the whole metadata, so a later call for the
        // same id returns the context built on the first call, with that call's storage URL and
        // hooks setting. A storage is resolved through the selection service on every call, even
        // when a cached context exists, so an unknown storage id still throws here rather than
        // returning a stale entry.
        lock (_storageContexts) return _storageContexts.GetOrAdd(storageId, _ => new FixedStorageContext(StorageCollectionMetaData, storageMetaData, storage, this, hooksDisabled: Storage.HooksDisabled, storageUrl));
    }

    /// <summary>
    /// Gets the storage context for a given storage id.
    /// </summary>
    /// <param name="tenant">The given tenant, that represents the storage selection.</param>
    /// <returns>
    /// The storage context.
    /// </returns>
    /// <exception cref="ParameterException">If <paramref name="tenant"/> is <c>null</c> or whitespace.</exception>
    /// <exception cref="InvalidOperationException">If <see cref="FrameworkServices.Services.ServiceLocator.Current"/> could not provide an <see cref="IStorageSelectionService"/>.</exception>
    /// <exception cref="InvalidOperationException">If the storage registry did not provide a storage with the given <paramref name="tenant"/>.</exception>
    public IStorageContext GetStorageContext(string tenant)
    {
        // Rejecting blank tenants keeps empty or whitespace keys out of the cache and out of the
        // metadata lookup.
        if (string.IsNullOrWhiteSpace(tenant))
        {
            throw new Exceptions.ParameterException(nameof(tenant), nameof(GetStorageContext));
        }

        IStorageSelectionService storageSelectionService = ServiceLocator.Current.GetService<IStorageSelectionService>() ?? throw new InvalidOperationException($"There was no {nameof(IStorageSelectionService)} registered.");
        // Metadata is derived from the tenant string alone here, whereas the entity overload reads
        // it from the item, so both paths must agree on ids for the cache to be shared.
        StorageMetaData storageMetaData = StorageMetaData.Get(this, tenant);

        if (!storageSelectionService.TryGetStorage(StorageCollectionMetaData, storageMetaData, out IStorage? storage))
        {
            throw new InvalidOperationException($"The requested storage with id {tenant} was not found in storage collection {Id}.");
        }

        // Cached under the tenant string as given, so "A" and "a" are separate entries unless the
        // dictionary's comparer says otherwise. This overload passes no storage URL, so a context
        // first created here keeps no base URL even if a later entity-based call for the same id
        // would supply one.
        lock (_storageContexts) return _storageContexts.GetOrAdd(tenant, _ => new FixedStorageContext(StorageCollectionMetaData, storageMetaData, storage, this, hooksDisabled: Storage.HooksDisabled));
    }

    /// <summary>
    /// Getter for a localized strings for a given culture.
    /// </summary>
    /// <param name="culture">The culture in which the content should be loaded.</param>
    /// <returns>
    /// The strings.
    /// </returns>
    public Strings GetStrings(System.Globalization.CultureInfo culture) => _implementer.GetStrings(culture);

    /// <summary>
    /// Sets the data cultures and is changing the entire behavior of the context!!!.
    /// </summary>
    public void InitializeCultures() => _implementer.InitializeCultures();

    /// <summary>
    /// Performs the open operation. This should
    /// change the <see cref="IsValid"/> and <see cref="IsClosed"/> values.
    /// Should not be called from other code than from <see cref="IContextService"/>.
    /// </summary>
    /// <returns>
    /// <c>true</c> if succeeded, otherwise <c>false</c>.
    /// </returns>
    public bool Open() => _implementer.Open();

    /// <summary>
    /// Die Kontextvalidierung zurücksetzen.
    /// </summary>
    public void ResetValidity() => _implementer.ResetValidity();

    /// <summary>
    /// Performs the save operation. This should simply save the current context.
    /// Should not be called from other code than from plugin IPreContextSavePlugIn.
    /// </summary>
    /// <returns>
    /// <c>true</c> if succeeded, otherwise <c>false</c>.
    /// </returns>
    public bool Save() => _implementer.Save();

    /// <summary>
    /// Download-Url des Dateiprotokolls, auf den aktuellen Webservice zugeschnitten.
    /// </summary>
    /// <param name="evvitorWebViewModeToken">The view mode token.</param>
    /// <returns>The URL.</returns>
    public string EvvitorWebFileProtocolDownloadUrl(ContextToken? evvitorWebViewModeToken = null) => _implementer.EvvitorWebFileProtocolDownloadUrl(evvitorWebViewModeToken);

    /// <summary>
    /// Versucht ein Template auf den Kontext anzuwenden.
    /// </summary>
    /// <param name="template">Das Template, welches hinzugefügt werden soll. (Default: null).</param>
    /// <param name="options">Optionen.</param>
    /// <returns>
    /// If nothing was done: null,
    /// If succeeded: true,
    /// If failed: false.
    /// </returns>
    public bool? TryApplyTemplate(Configuration.IEvvitorConfigurationTemplate? template = null, LoadTemplateContentOptions? options = null) => _implementer.TryApplyTemplate(template, options);
}
