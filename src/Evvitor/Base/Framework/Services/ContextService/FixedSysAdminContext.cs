/*
 * Sealed ISysAdminContext that hands nearly every member to a FixedContext built over the same
 * storage, with no base context. The members it implements itself open storage collection
 * contexts, cache them by id, and maintain the databases that live in a pool. Each collection
 * context is found through the registered IStorageSelectionService. It is created once, has its
 * template applied and is compiled inside a lock, and is then reused by later lookups. Features,
 * cultures, configuration and the template are handled entirely by the inner context.
 */
using Evvitor.Base.Framework.Exceptions;
using Evvitor.Base.Framework.FrameworkServices.BusinessObjects;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Editor;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Help;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Navigation;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Localization;
using Evvitor.Base.Framework.FrameworkServices.Services;
using Evvitor.Base.Framework.FrameworkServices.Storage.ApplicationLayer;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Services.OperationsService.Models;
using Evvitor.Base.Framework.Storage.StorageCreation;
using Evvitor.Base.Framework.Utilities;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Dynamic;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using Evvitor.Base.Framework.FrameworkServices.Configuration.LayoutConfiguration;
using Evvitor.Base.Framework.Method;
using Evvitor.Base.Framework.Configuration;
using System.Collections.Immutable;

namespace Evvitor.Base.Framework.Services.ContextService;

/// <summary>
/// A context that uses a <see cref="IStorage" /> directly without further behavior settings. It is used to
/// load configuration objects.
/// </summary>
public sealed class FixedSysAdminContext : ISysAdminContext
{
    /// <summary>
    /// Receives every forwarded call; it is built with a null base context, so everything that
    /// depends on a base context comes back empty.
    /// </summary>
    private readonly FixedContext _implementer;

    /// <summary>
    /// A cache for already opened collection contexts.
    /// </summary>
    private readonly Dictionary<string, IStorageCollectionContext> _storageCollectionContexts = new();

    /// <summary>
    /// Initializes a new instance of this class.
    /// </summary>
    /// <param name="storage">The storage to use. It will be decorated to enable application layer features.</param>
    /// <param name="hooksDisabled">Whether hooks are disabled or not. Hooks are disabled by default with high performance in mind.</param>
    public FixedSysAdminContext(IStorage storage, bool hooksDisabled = true)
    {
        var settings = new ApplicationLayerStorageSettings
        {
            HooksDisabled = hooksDisabled
        };
        // The storage is first enabled with this wrapper as its context, and FixedContext enables
        // it again for itself, with the same settings both times; because skipCompile is left
        // false, the context compiles here.
        _implementer = new FixedContext(storage.EnableApplicationLayerStorage(this, settings), null, settings);
    }

    /// <inheritdoc />
    public HashSet<string> ActivatedFeatures
    {
        get => _implementer.ActivatedFeatures;
    }

    /// <inheritdoc />
    public IContext BaseContext
    {
        // Always null, which is also true of the inner context, so Key, EvvitorWebApiBaseUrl and
        // EvvitorWebViewMode return null.
        get => null;
    }

    /// <inheritdoc />
    public Behaviours Behaviours
    {
        get => _implementer.Behaviours;
    }

    /// <inheritdoc />
    public AppCache Cache
    {
        get => _implementer.Cache;
    }

    /// <inheritdoc />
    public bool CanSave
    {
        // Always false, because the inner FixedContext never saves.
        get => _implementer.CanSave;
    }

    /// <inheritdoc />
    public string CompanyId
    {
        get => _implementer.CompanyId;
    }

    /// <inheritdoc />
    public ContextConfiguration Configuration
    {
        get => _implementer.Configuration;
    }

    /// <inheritdoc />
    public HashSet<CultureInfo> DataCultures
    {
        get => _implementer.DataCultures;
    }

    /// <inheritdoc />
    public CultureInfo DefaultDataCulture
    {
        get => _implementer.DefaultDataCulture;
    }

    /// <inheritdoc />
    public IEventLog EventLog
    {
        get => _implementer.EventLog;
    }

    /// <inheritdoc />
    public IDictionary<string, Facet> Facets
    {
        get => _implementer.Facets;
        // The only setter on this type; it writes straight to the inner context's Facets.
        set => _implementer.Facets = value;
    }

    /// <inheritdoc />
    public FileProtocols FileProtocols
    {
        get => _implementer.FileProtocols;
    }

    /// <inheritdoc />
    public string Id
    {
        get => _implementer.Id;
    }

    /// <inheritdoc />
    public bool IsClosed
    {
        get => _implementer.IsClosed;
    }

    /// <inheritdoc />
    public bool IsReadOnly
    {
        get => _implementer.IsReadOnly;
    }

    /// <inheritdoc />
    public bool IsValid
    {
        get => _implementer.IsValid;
    }

    /// <inheritdoc />
    public string Key
    {
        get => _implementer.Key;
    }

    /// <inheritdoc />
    public LayoutConfig LayoutConfig
    {
        get => _implementer.LayoutConfig;
    }

    /// <inheritdoc />
    public HashSet<CultureInfo> MandatoryCultures
    {
        get => _implementer.MandatoryCultures;
    }

    /// <inheritdoc />
    public IMethod Method
    {
        get => _implementer.Method;
    }

    /// <inheritdoc />
    public string Name
    {
        get => _implementer.Name;
    }

    /// <inheritdoc />
    public Navigation Navigation
    {
        get => _implementer.Navigation;
    }

    /// <inheritdoc />
    public HashSet<CultureInfo> OptionalCultures
    {
        get => _implementer.OptionalCultures;
    }

    /// <inheritdoc />
    public PluginConfigurations PluginConfigurations
    {
        get => _implementer.PluginConfigurations;
    }

    /// <inheritdoc />
    public PropertyCollection Properties
    {
        get => _implementer.Properties;
    }

    /// <inheritdoc />
    public RegionInfo Region
    {
        get => _implementer.Region;
    }

    /// <inheritdoc />
    public RenameableStrings RenameableStrings
    {
        get => _implementer.RenameableStrings;
    }

    /// <inheritdoc />
    public HashSet<CultureInfo> ReportingCultures
    {
        get => _implementer.ReportingCultures;
    }

    /// <inheritdoc />
    public Rules Rules
    {
        get => _implementer.Rules;
    }

    /// <inheritdoc />
    public RuleSet RuleSet
    {
        get => _implementer.RuleSet;
    }

    /// <inheritdoc />
    public Dictionary<CultureInfo, StopwordSet> Stopwords
    {
        get => _implementer.Stopwords;
    }

    /// <inheritdoc />
    public ApplicationLayerStorage Storage
    {
        get => _implementer.Storage;
    }

    /// <inheritdoc />
    public string StorageConnectionString
    {
        get => _implementer.StorageConnectionString;
    }

    /// <inheritdoc />
    public string EvvitorWebApiBaseUrl
    {
        get => _implementer.EvvitorWebApiBaseUrl;
    }

    /// <inheritdoc />
    public string EvvitorWebAppUrl
    {
        // Traced: the inner context has an empty base URL and no base context, so the expression
        // is null ?? "" and this returns the empty string.
        get => _implementer.EvvitorWebAppUrl;
    }

    /// <inheritdoc />
    public string EvvitorWebViewMode
    {
        get => _implementer.EvvitorWebViewMode;
    }

    /// <inheritdoc />
    public string TemplateName
    {
        get => _implementer.TemplateName;
    }

    /// <inheritdoc />
    public TextEditor TextEditorSettings
    {
        get => _implementer.TextEditorSettings;
    }

    /// <inheritdoc />
    public Theme Theme
    {
        get => _implementer.Theme;
    }

    /// <inheritdoc />
    public TimeZoneInfo TimeZone
    {
        get => _implementer.TimeZone;
    }

    /// <inheritdoc />
    public Views Views
    {
        get => _implementer.Views;
    }

    /// <inheritdoc />
    public void ActivateFeature(ItemProxy featureItem)
    {
        _implementer.ActivateFeature(featureItem);
    }

    /// <inheritdoc />
    public void Compile()
    {
        // Recompiles the inner context only; collection contexts already in the cache keep their
        // own compiled state.
        _implementer.Compile();
    }

    /// <inheritdoc />
    public IDisposable CreateReadOnlyScope()
    {
        return _implementer.CreateReadOnlyScope();
    }

    /// <inheritdoc />
    public void DeactivateFeature(ItemProxy featureItem)
    {
        _implementer.DeactivateFeature(featureItem);
    }

    /// <inheritdoc />
    public void Dispose()
    {
        _implementer.Dispose();
    }

    /// <inheritdoc />
    public bool Equals(IContext other)
    {
        return _implementer.Equals(other);
    }

    /// <inheritdoc />
    public HelpIndex GetHelpIndex(CultureInfo culture)
    {
        return _implementer.GetHelpIndex(culture);
    }

    /// <inheritdoc />
    public ProductInstanceDto GetProductInstance(string clientProductInstanceId, string serverProductId, string productInstanceId)
    {
        return _implementer.GetProductInstance(clientProductInstanceId, serverProductId, productInstanceId);
    }

    /// <inheritdoc />
    public ProductInstanceDto GetServer(string serverProductId)
    {
        return _implementer.GetServer(serverProductId);
    }

    /// <inheritdoc />
    public ProductInstanceDto GetServer(string clientProductInstanceId, string serverProductId)
    {
        return _implementer.GetServer(clientProductInstanceId, serverProductId);
    }

    /// <inheritdoc />
    public IReadOnlyDictionary<string, ProductInstanceDto> GetServers()
    {
        return _implementer.GetServers();
    }

    /// <inheritdoc />
    public IStorageCollectionContext GetStorageCollectionContext(IEntity entity)
    {
        // Only IItem entities are accepted; anything else throws an ArgumentException.
        var item = entity as IItem ?? throw new ArgumentException(nameof(entity));

        // Without a registered storage selection service no collection can be resolved, so this
        // fails at once.
        var storageSelectionService = ServiceLocator.Current.GetService<IStorageSelectionService>() ??
                                      throw new InvalidOperationException($"There was no {nameof(IStorageSelectionService)} registered.");

        // The AT_ID attribute is the cache key, while the metadata is looked up through the item's
        // OriginKey.
        var id = item.GetAttributeValue<string>("AT_ID");
        var metadata = StorageCollectionMetaData.Get(this, item.OriginKey);
        // A collection that the selection service cannot resolve is an error, not a null result.
        if (!storageSelectionService.TryGetStorageCollection(metadata, out var storage))
        {
            throw new InvalidOperationException($"The requested storage collection with id {id} was not found in storage collection {Id}.");
        }

        // This URL only reaches the new context on the first request for an id; later calls return
        // the cached context, whatever URL they carry.
        var storageCollectionUrl = entity.GetAttributeValue<string>("ATX_BASE_URL");

        // Each context is built once per id and reused after that. The plain Dictionary is not
        // synchronised by itself, so access to it is serialised with a lock.
        lock (_storageCollectionContexts) return _storageCollectionContexts.GetOrAdd(id, _ =>
        {
            // The template step and Compile both run inside the lock, so other callers wait until
            // the new context is fully ready before they get it.
            var storageCollectionContext = new FixedCollectionContext(metadata, storage, this, true, storageCollectionUrl);
            storageCollectionContext.TryApplyTemplate();
            storageCollectionContext.Compile();
            return storageCollectionContext;
        });
    }

    /// <inheritdoc />
    public IStorageCollectionContext GetStorageCollectionContext(string id)
    {
        // Null, empty or whitespace ids are rejected before any lookup happens.
        if (string.IsNullOrWhiteSpace(id))
        {
            throw new ParameterException(nameof(id), nameof(GetStorageCollectionContext));
        }

        var storageSelectionService = ServiceLocator.Current.GetService<IStorageSelectionService>();
        if (storageSelectionService is null)
        {
            throw new InvalidOperationException($"There was no {nameof(IStorageSelectionService)} registered.");
        }

        // The metadata is looked up by the id itself; the entity overload looks it up by the
        // item's OriginKey.
        var metadata = StorageCollectionMetaData.Get(this, id);
        if (!storageSelectionService.TryGetStorageCollection(metadata, out var storage))
        {
            throw new InvalidOperationException($"The requested storage collection with id {id} was not found in storage collection {Id}.");
        }

        // Shares the cache with the entity overload, and passes no base URL when it creates the
        // context.
        lock (_storageCollectionContexts) return _storageCollectionContexts.GetOrAdd(id, _ =>
        {
            var storageCollectionContext = new FixedCollectionContext(metadata, storage, this, true, null);
            storageCollectionContext.TryApplyTemplate();
            storageCollectionContext.Compile();
            return storageCollectionContext;
        });
    }

    /// <inheritdoc />
    public bool MaintainPool(IItem pool)
    {
        if (pool == null)
        {
            // A null pool throws rather than being reported through the boolean result.
            throw new ParameterException(nameof(pool), nameof(MaintainPool));
        }

        // The first failure is logged and the method returns false, so the storages after it are
        // not maintained.
        try
        {
            // Every created storage collection and tenant storage whose database lives in the pool
            // gets its database maintained.
            foreach (var storageCollection in StorageCollectionMetaData.Get(this).Where(c => c.IsCreated))
            {
                // Opens and caches a context for every created collection, even when none of its
                // storages live in this pool.
                var storageCollectionContext = GetStorageCollectionContext(storageCollection.Id);
                // A collection's own database is maintained only when its pool key matches the
                // pool's origin key.
                if (pool.OriginKey == storageCollection.PoolKey)
                {
                    storageCollectionContext.Storage.Maintain();
                }

                // The tenant storages are checked separately, because they can live in a different
                // pool from their collection.
                foreach (var storage in StorageMetaData.Get(storageCollectionContext).Where(s => s.IsCreated && pool.OriginKey == s.PoolKey))
                {
                    storageCollectionContext.GetStorageContext(storage.Id).Storage.Maintain();
                }
            }
        }
        catch (Exception e)
        {
            e.LogException();
            return false;
        }

        return true;
    }

    /// <inheritdoc />
    public bool UpdateExternalSystem(IItem item)
    {
        // The update is handed to the utility with this context passed in.
        return ExternalSystemUtility.UpdateExternalSystem(this, item);
    }

    /// <inheritdoc />
    public Strings GetStrings(CultureInfo culture)
    {
        return _implementer.GetStrings(culture);
    }

    /// <inheritdoc />
    public void InitializeCultures()
    {
        _implementer.InitializeCultures();
    }

    /// <inheritdoc />
    public bool Open()
    {
        return _implementer.Open();
    }

    /// <inheritdoc />
    public void ResetValidity()
    {
        _implementer.ResetValidity();
    }

    /// <inheritdoc />
    public bool Save()
    {
        return _implementer.Save();
    }

    /// <inheritdoc />
    public string EvvitorWebFileProtocolDownloadUrl(ContextToken evvitorWebViewModeToken = null)
    {
        return _implementer.EvvitorWebFileProtocolDownloadUrl(evvitorWebViewModeToken);
    }

    /// <inheritdoc />
    public bool? TryApplyTemplate(IEvvitorConfigurationTemplate template = null, LoadTemplateContentOptions options = null)
    {
        // Forwarded as is, so the inner context's test-storage check and its one-at-a-time guard
        // apply here too.
        return _implementer.TryApplyTemplate(template, options);
    }
}
