/*
 * Builds a read-only context directly over a storage. The constructor wraps the storage with
 * application layer features, records the base context and the template name, and normally
 * compiles at once. Compile resets the per-culture caches and loads every configuration object
 * from the storage. It runs the registered IContextCompilation services in four phases around that
 * loading and the Configure call. Help indexes and strings are then loaded lazily per culture LCID
 * and cached until the next Compile or disposal. Dispose sets Storage to null, which is what makes
 * IsClosed true and IsValid false.
 */
using Evvitor.Base.Framework.FrameworkServices.BusinessObjects;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Editor;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Help;
using Evvitor.Base.Framework.FrameworkServices.Configuration.LayoutConfiguration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Localization;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Navigation;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using static Evvitor.Base.Framework.FrameworkServices.ExternalServices;
using Evvitor.Base.Framework.FrameworkServices.Services;
using Evvitor.Base.Framework.FrameworkServices.Storage.ApplicationLayer;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Security;
using Evvitor.Base.Framework.Services.Hooks;
using Evvitor.Base.Framework.Services.OperationsService.Models;
using Evvitor.Base.Framework.Services.OperationsService;
using Evvitor.Base.Framework.Utilities;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Diagnostics;
using System.Dynamic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Collections.Immutable;
using Evvitor.Base.Framework.Method;
using Evvitor.Base.Framework.Configuration;
using System.Configuration;

namespace Evvitor.Base.Framework.Services.ContextService;

/// <summary>
/// A context that uses a <see cref="IStorage" /> directly without further behavior settings. It is used to
/// load configuration objects.
/// </summary>
public class FixedContext : ContextBase
{
    /// <summary>
    /// This field may be used as workaround if the storage could not be determined from the context (eg. as part of an API response)
    /// </summary>
    private readonly string _storageBaseUrl;

    /// <summary>
    /// Guards _isApplyingTemplate so that only one TryApplyTemplate call at a time gets past the
    /// check and applies a template.
    /// </summary>
    private readonly object _lock = new();

    private bool _disposedValue;
    private IEventLog _eventLog;
    /// <summary>
    /// Per-LCID cache for help indexes; each Compile replaces it with an empty one and Dispose sets
    /// it to null.
    /// </summary>
    private ThreadsafeDictionary<int, HelpIndex> _helpIndizes;
    /// <summary>
    /// True while a template is being applied; a concurrent or reentrant TryApplyTemplate call
    /// returns true instead of applying it a second time.
    /// </summary>
    private bool _isApplyingTemplate;
    private ThreadsafeDictionary<int, Strings> _strings;

    /// <summary>
    /// Shorthand constructor that only turns the hooksDisabled flag into application layer
    /// settings.
    /// </summary>
    public FixedContext(IStorage storage, IContext baseContext = null, bool hooksDisabled = true) : this(storage,
        baseContext, new ApplicationLayerStorageSettings { HooksDisabled = hooksDisabled })
    {
    }

    public FixedContext(IStorage storage,
        IContext baseContext,
        ApplicationLayerStorageSettings settings,
        bool skipCompile = false,
        string storageBaseUrl = "") : base(null)
    {
        if (storage == null)
        {
            // Checked first because the wrapping and the template lookup below both call into the
            // storage.
            throw new ArgumentNullException(nameof(storage));
        }

        // Fallback log, used by EventLog when the current thread has no log of its own.
        _eventLog = SystemEventLog.ForContext(this);

        // The Storage property holds the wrapped storage, not the argument, so later calls go
        // through the application layer.
        Storage = storage.EnableApplicationLayerStorage(this, settings);

        BaseContext = baseContext;

        _storageBaseUrl = storageBaseUrl;
        
        Storage.TryGetEvvitorConfigurationTemplate(out var template);
        // With no template in the storage the name is the empty string rather than null.
        TemplateName = template != null ? template.Name : String.Empty;

        // With skipCompile the configuration properties stay unset until the caller runs Compile.
        if (!skipCompile)
        {
            Compile();
        }
        ActivatedFeatures = baseContext?.ActivatedFeatures ?? new HashSet<string>();
    }

    public override bool CanSave
    {
        // This context is never saved.
        get => false;
    }

    public override IEventLog EventLog
    {
        // A log registered for the current thread takes precedence over the context's own log.
        get => LoggingUtility.GetThreadSpecificEventLog(this) ?? _eventLog;
    }

    public override bool IsClosed
    {
        // Storage is only null after Dispose, so this doubles as the disposed flag.
        get => Storage == null;
    }

    public override bool IsValid
    {
        get => false == IsClosed;
    }

    public override string Key
    {
        // Null when there is no base context.
        get => BaseContext?.Key;
    }

    public override string Name
    {
        // After disposal Storage is null, so reading this throws a NullReferenceException.
        get => Storage.ConnectionString;
    }

    public override RegionInfo Region { get; protected set; }

    public override ApplicationLayerStorage Storage { get; protected set; }

    public override string StorageConnectionString
    {
        get => Storage.ConnectionString;
    }

    public override string EvvitorWebApiBaseUrl
    {
        get => BaseContext?.EvvitorWebApiBaseUrl;
    }

    public override string EvvitorWebAppUrl
    {
        // The default argument is an empty string, not null. The base context's URL is used when
        // the given URL is null or empty.
        get => string.IsNullOrEmpty(_storageBaseUrl)
            ? BaseContext?.EvvitorWebAppUrl ?? _storageBaseUrl
            : _storageBaseUrl;
    }

    public override string EvvitorWebViewMode
    {
        get => BaseContext?.EvvitorWebViewMode;
    }

    protected override string CollectionIdUrlPart => null;

    protected override string StorageIdUrlPart => null;

    /// <summary>
    /// Template changes are not supported on this type; every call throws.
    /// </summary>
    public static bool ChangeTemplate(IEvvitorConfigurationTemplate template)
    {
        throw new NotSupportedException();
    }

    public override void Compile()
    {
        // The caches are reset before the null check, so strings and help indexes loaded for a
        // previous configuration are dropped in either case.
        _helpIndizes = new ThreadsafeDictionary<int, HelpIndex>();
        _strings = new ThreadsafeDictionary<int, Strings>();

        if (Storage == null)
        {
            return;
        }

        // Materialised once so that all four phases call the same set of services, in the same
        // order.
        var configurations = ServiceLocator.Current.GetAllServices<IContextCompilation>().ToList();

        foreach (var configuration in configurations)
        {
            configuration.OnCompiling(this);
        }

        // The previous cache is disposed before it is replaced, so repeated Compile calls do not
        // leave old caches behind.
        Cache?.Dispose();
        Cache = new AppCache();

        RenameableStrings = Storage.GetObject<RenameableStrings>();
        Method = Storage.GetObject<IMethod>();

        ActivatedFeatures = Storage.GetActivatedFeatureIds();

        RuleSet = Storage.GetObject<RuleSet>();
        // A storage without a rule set leaves RuleSet null, and no initialization happens.
        RuleSet?.Initialize();

        // Cultures come from the base context when there is one, and from the base implementation
        // otherwise.
        InitializeCultures();

        Configuration = new ContextConfiguration(this);

        // Objects missing from the storage are replaced by fresh empty instances; Views, Method,
        // RenameableStrings and RuleSet are not and may stay null.
        Properties = Storage.GetObject<PropertyCollection>() ?? new PropertyCollection();
        Navigation = Storage.GetObject<Navigation>() ?? new Navigation();
        LayoutConfig = Storage.GetObject<LayoutConfig>() ?? new LayoutConfig();
        PluginConfigurations = Storage.GetObject<PluginConfigurations>() ?? new PluginConfigurations();
        TextEditorSettings = Storage.GetObject<TextEditor>() ?? new TextEditor();
        FileProtocols = Storage.GetObject<FileProtocols>() ?? new FileProtocols();
        Theme = Storage.GetObject<Theme>() ?? new Theme();
        Behaviours = Storage.GetObject<Behaviours>() ?? new Behaviours { Storage = Storage };
        Views = Storage.GetObject<Views>();
        TimeZone = Storage.GetStorageTimeZone();
        Region = Storage.GetStorageRegion();

        // Rules are built while attribute creation in the storage is switched off; the scope ends
        // once Facets has been copied from them.
        using (Storage.DisableCreateAttributes())
        {
            Rules = new Rules(this);
            Facets = Rules.Facets;
        }

        // The phases run in this order: OnConfiguring, then Configure, then OnConfigured, then
        // OnCompiled.
        foreach (var configuration in configurations)
        {
            configuration.OnConfiguring(this);
        }

        this.Configure();

        foreach (var configuration in configurations)
        {
            configuration.OnConfigured(this);
        }

        foreach (var configuration in configurations)
        {
            configuration.OnCompiled(this);
        }
    }

    public override bool Equals(IContext other)
    {
        // Reference equality; two contexts over the same storage are still not equal.
        return this == other;
    }

    public override HelpIndex GetHelpIndex(CultureInfo culture)
    {
        // Cached per LCID but loaded by the two-letter language name, so en-US and en-GB get
        // separate cache entries that hold the same "en" object.
        return culture == null
            ? null
            : _helpIndizes.GetOrAdd(culture.LCID,
                _ => Storage.GetObject<HelpIndex>(culture.TwoLetterISOLanguageName), true, true);
    }

    /// <summary>
    /// Example with default data culture en-US and no strings stored: de-DE falls back to en-US,
    /// en-US falls back to the invariant culture, and the invariant fallback is given null.
    /// </summary>
    public override Strings GetStrings(CultureInfo culture)
    {
        // Returns null before the first Compile and after disposal. When no strings exist for a
        // culture, the fallback resolves lazily on each use against the default data culture, for the
        // default data culture against the invariant strings, which fall back to nothing.
        return culture == null || _strings == null
            ? null
            : _strings.GetOrAdd(culture.LCID,
                _ => Storage.GetObject<Strings>(culture.TwoLetterISOLanguageName) ??
                     new FallbackStrings(culture.LCID == CultureInfo.InvariantCulture.LCID ? null : () =>
                         GetStrings(culture.LCID == DefaultDataCulture?.LCID ? CultureInfo.InvariantCulture : DefaultDataCulture)), false, true);
    }

    public override void InitializeCultures()
    {
        if (BaseContext == null)
        {
            base.InitializeCultures();
            return;
        }

        // The culture sets are copied as references, so this context shares the same HashSet
        // objects with its base context.
        DefaultDataCulture = BaseContext?.DefaultDataCulture;
        DataCultures       = BaseContext?.DataCultures;
        MandatoryCultures  = BaseContext?.MandatoryCultures;
        OptionalCultures   = BaseContext?.OptionalCultures;
    }

    /// <inheritdoc />
    public override bool Open()
    {
        // Contexts of this type are created ready to use, and opening is not supported.
        throw new NotSupportedException();
    }

    public override string EvvitorWebFileProtocolDownloadUrl(ContextToken evvitorWebViewModeToken = null)
    {
        // Null when there is no base context.
        return BaseContext?.EvvitorWebFileProtocolDownloadUrl(evvitorWebViewModeToken);
    }

    public override bool? TryApplyTemplate(
        IEvvitorConfigurationTemplate template = null,
        LoadTemplateContentOptions options = null)
    {
        // Returns false unless the context is open and the storage holds the string
        // "IsTestStorage" equal to "True"; the comparison is ordinal and case-sensitive.
        if (false == this.IsValid || false == bool.TrueString.Equals(Storage.GetObject<string>("IsTestStorage")))
        {
            return false;
        }

        lock (_lock)
        {
            if (_isApplyingTemplate)
            {
                return true;
            }

            _isApplyingTemplate = true;
        }

        // The using declaration disposes this scope on every exit from the method, including the
        // returns and the catch, and its action clears the flag.
        using var resetScope = new ResetScope(() => _isApplyingTemplate = false);
        try
        {
            EvvitorConfigurationTemplate storageTemplate = null;
            // IsValid is checked again because the storage may have been disposed since the first
            // check.
            if (this.IsValid && (template != null || Storage.TryGetEvvitorConfigurationTemplate(out storageTemplate)))
            {
                // An explicit template takes precedence over the storage's own; metadata is passed
                // only when this instance is an IStorageContext, and null otherwise.
                return (template ?? storageTemplate).LoadTemplateContent(BaseContext, Storage, (this as IStorageContext)?.StorageMetaData, options);
            }
        }
        catch (Exception e)
        {
            e.LogException(0, null, TraceEventType.Error, false);
            // Any failure while applying is logged and reported as false rather than thrown.
            return false;
        }

        // Null means the method found no template to apply.
        return null;
    }

    protected override void Dispose(bool disposing)
    {
        if (false == _disposedValue)
        {
            if (disposing)
            {
                // Clears the metadata kept for this context; this runs only when Dispose is called
                // explicitly, not from a finalizer.
                VariantMetaData.Clear(this);
                HookMetaData.Clear(this);

                Cache?.Dispose();
                _helpIndizes?.Clear();
                _strings?.Clear();
            }

            // The references are cleared on both paths, so a second Dispose does nothing because
            // of _disposedValue.
            Cache = null;
            Configuration = null;
            Storage = null;

            _eventLog = null;
            _helpIndizes = null;
            _isApplyingTemplate = false;
            _strings = null;

            _disposedValue = true;
        }
    }
}
