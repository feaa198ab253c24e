namespace Evvitor.Base.WebUtilities
{
	using System;
	using System.Collections.Concurrent;
	using System.Collections.Generic;
	using System.Diagnostics;
	using System.Globalization;
	using System.Linq;
	using System.Web;
	using Evvitor.Base.Framework;
	using Evvitor.Base.Framework.Configuration;
	using Evvitor.Base.Framework.Exceptions;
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
	using Evvitor.Base.Framework.Method;
	using Evvitor.Base.Framework.Security.Connections;
	using Evvitor.Base.Framework.Services;
	using Evvitor.Base.Framework.Services.ContextService;
	using Evvitor.Base.Framework.Services.Hooks;
	using Evvitor.Base.Framework.Storage;
	using Evvitor.Base.Framework.Storage.StorageCreation;
	using Evvitor.Base.Framework.Utilities;

	/// <summary>
	/// Context of a evvitor storage.
	/// </summary>
	public abstract partial class StorageContext : ContextBase
	{
		#region Private Fields

		/// <summary>
		/// Guards only the _isApplyingTemplate flag, so that one thread at a time can start
		/// applying a template.
		/// </summary>
		private readonly object _lock = new();
		private bool _compilationAfterFeatureStateChangeIsActivated;
		private bool _disposedValue;
		private IEventLog _eventLog;
		private ThreadsafeDictionary<int, HelpIndex> _helpIndizes;
		private bool _isApplyingTemplate;
		private bool _isCompiling;
		/// <summary>
		/// Compile locks on it; after Dispose it is null again.
		/// </summary>
		private object _isCompilingChangeLock;
		private bool? _isValid;
		private RegionInfo _regionInfo;
		private ApplicationLayerStorage _storage;
		private string _storageConnectionString;
		private ThreadsafeDictionary<int, Strings> _strings;
		#endregion Private Fields

		#region Protected Constructors

		/// <summary>Initializes a new instance of the <see cref="StorageContext"/> class, using the specified storage connection.</summary>
		/// <param name="baseContext"> The base context. </param>
		protected StorageContext(StorageContext baseContext)
			: this(baseContext?.StorageProvider)
		{
			// The chained constructor reads baseContext?.StorageProvider, so a null base context
			// first fails there with the provider message; this check only runs when a base
			// context was given.
			BaseContext = baseContext ?? throw new ParameterException(nameof(baseContext), ".ctor");
		}

		/// <summary> Initializes a new instance of the <see cref="StorageContext" /> class, using the specified storage connection. </summary>
		/// <param name="provider">The storage provider for the storage.</param>
		/// <param name="baseContext"> Base context is the context of the primary storage. </param>
		/// <exception cref="ParameterException">Is thrown when one of the arguments provided to a method is null.</exception>
		protected StorageContext(IStorageProvider provider, StorageContext baseContext)
			: this(provider)
		{
			BaseContext = baseContext ?? throw new ParameterException(nameof(baseContext), ".ctor");
		}

		/// <summary> Initializes a new instance of the <see cref="StorageContext" /> class, using the specified storage connection. </summary>
		/// <param name="provider">The storage provider for the storage.</param>
		/// <exception cref="ParameterException">Is thrown when one of the arguments provided to a method is null.</exception>
		private StorageContext(IStorageProvider provider)
			: this()
		{
			StorageProvider = provider ?? throw new ParameterException(nameof(provider), ".ctor");
		}

		/// <summary> Initializes a new instance of the <see cref="StorageContext" /> class without a storage provider (the system administration context). </summary>
		/// <remarks> Outside a request no base URL is known, so EvvitorWebAppUrl starts with the collection part, as for FixedContext. </remarks>
		protected StorageContext()
			: base(null)
		{
			_isCompilingChangeLock = new object();
			// Compile clears the cache at its end, so it has to exist before the first storage is set.
			Cache = new AppCache();
		}

		#endregion Protected Constructors

		#region Public Properties

		/// <summary> Gets the evvitor application. </summary>
		/// <value>The application.</value>
		public WebApplication Application { get; internal set; }

		/// <summary>Gets a value indicating whether can the items of this context be saved.</summary>
		/// <value><c>true</c> if can the items of this context be saved; otherwise, <c>false</c>.</value>
		public override bool CanSave
			=> IsValid && StorageUtility.NeedsExplicitSaving(Storage);

		/// <summary>Gets the event log.</summary>
		/// <value>The event log.</value>
		public override IEventLog EventLog
		{
			get
			{
				// Stays null while the context is invalid, so the log is retried on every access
				// until the context becomes valid.
				if (_eventLog is null && IsValid)
				{
					_eventLog = ExternalServices.SystemEventLog.ForContext(this);
				}

				// A thread-specific log always takes precedence over the context's own log.
				return LoggingUtility.GetThreadSpecificEventLog(this) ?? _eventLog;
			}
		}

		/// <summary>Gets a value indicating whether the context was (already?) closed.</summary>
		/// <value><c>true</c> if is close; otherwise, <c>false</c>.</value>
		public override bool IsClosed => Storage is null;

		/// <summary>Gets a value indicating whether the storage is valid; usually the connection string can be used to open the storage.</summary>
		/// <value><c>true</c> if is valid; otherwise, <c>false</c>.</value>
		public override bool IsValid
			=> (!_isValid.HasValue || _isValid.Value) && Storage is not null;

		/// <summary>Gets the name of the evvitor: StorageName for only evvitor Collections.</summary>
		/// <value>The name of evvitor.</value>
		public override string Name
			=> Properties.GetProperty("Title", IsValid ? Storage.GetName() : string.Empty);

		/// <summary> Gets or sets the region. </summary>
		/// <value>The region.</value>
		public override RegionInfo Region
		{
			// An explicitly set region wins; otherwise the storage region, or the default region
			// while the context is invalid.
			get => _regionInfo ?? (IsValid ? Storage.Region : ExternalServices.GetDefaultRegion());
			protected set => _regionInfo = value;
		}

		/// <summary> Gets or sets the storage; setting a different storage recompiles the context. </summary>
		public override ApplicationLayerStorage Storage
		{
			get => _storage;
			protected set
			{
				// Assigning the same storage again is a no-op, so it does not recompile.
				if (!EqualityComparer<ApplicationLayerStorage>.Default.Equals(_storage, value))
				{
					_storage = value;
					// Kept separately so that StorageConnectionString and Equals still work after
					// the storage is replaced by null.
					_storageConnectionString = value?.ConnectionString;
					Compile();
				}
			}
		}

		/// <summary>Gets the connection string of the storage.</summary>
		/// <value>The storage connection string.</value>
		public override string StorageConnectionString => _storageConnectionString;

		/// <summary> Gets the storage provider. </summary>
		/// <value> The storage provider. </value>
		public IStorageProvider StorageProvider { get; }

		/// <summary> Gets evvitor web application URL. </summary>
		/// <value> The absolute url to evvitor web application. </value>
		public override string EvvitorWebAppUrl => DynamicBaseUrl + "/" + CollectionIdUrlPart + "/" + StorageIdUrlPart + "/";

		#endregion Public Properties

		#region Protected Properties

		/// <summary> Activates dynamic compilation after feature state change. </summary>
		/// <value> True if activates dynamic compilation after feature state change, false if not. </value>
		protected override bool CompilationAfterFeatureStateChangeIsActivated => _compilationAfterFeatureStateChangeIsActivated;

		/// <summary>Gets the dynamic base URL.</summary>
		/// <value>The dynamic base URL.</value>
		protected string DynamicBaseUrl
			=> (HttpContext.Current is HttpContext context ? Helper.GetBaseUrl(context)?.TrimEnd('/') : null)
			   ?? InitializationBaseUrl;

		#endregion Protected Properties

		#region Public Methods and Operators

		/// <summary>Compiles the configuration of this context from the storage.</summary>
		public override void Compile()
		{
			// A closed context has nothing to compile.
			if (Storage == null)
			{
				return;
			}

			// Double-checked flag: only the call that flips _isCompiling from false to true owns
			// the compilation and later resets the flag. Nested or concurrent calls still run the
			// whole body, but they neither own nor clear the flag.
			var startsTheCompilation = false;
			if (!_isCompiling)
			{
				lock (_isCompilingChangeLock)
				{
					if (!_isCompiling)
					{
						_isCompiling = true;
						startsTheCompilation = true;
					}
				}
			}

			// Materialized once so the same set of services gets every notification, from
			// OnCompiling to OnCompiled.
			var compilationServices = ServiceLocator.Current.GetAllServices<IContextCompilation>().ToList();
			foreach (var compilationService in compilationServices)
			{
				compilationService.OnCompiling(this);
			}

			var systemUser = Storage.GetSystemUser();
			FileProtocols = IsValid ? StorageUtility.GetObject<FileProtocols>(Storage) : new FileProtocols();
			// Runs on its own thread so that the user and context services registered below do not
			// leak into the caller's service registrations.
			ThreadManager.RunInNewThread(
				() =>
				{
					ServiceLocator.Current.RegisterInstance<IUserService>(new FixedUserService(systemUser.Name, systemUser));

					ServiceLocator.Current.RegisterInstance<IContextService>(new FixedContextService(this, () => Role.Viewer));
					// While the template is applied, feature state changes must not trigger a
					// recompile; the reset scope turns that behaviour back on even on an early
					// return, but only for the owning compilation.
					using (new ResetScope(() =>
					{
						if (startsTheCompilation)
						{
							_compilationAfterFeatureStateChangeIsActivated = true;
						}
					}))
					{
						if (startsTheCompilation)
						{
							_compilationAfterFeatureStateChangeIsActivated = false;
						}

						bool? appliedTemplate = TryApplyTemplate();
						// Null means no template was applied. That, like false, makes the context
						// keep _isValid as returned and skip configuration, so a storage without a
						// template never gets its configuration loaded here.
						if (appliedTemplate is not true)
						{
							_isValid = appliedTemplate;
							return;
						}
					}

					// Caches are replaced before the storage check so that stale per-culture
					// strings and help are dropped even if the storage is gone.
					_helpIndizes = new();
					_strings = new();
					if (Storage is null)
					{
						return;
					}

					var template = StorageUtility.GetObject<EvvitorConfigurationTemplate>(Storage);
					TemplateName = template == null ? string.Empty : template.Name;
					RenameableStrings = StorageUtility.GetObject<RenameableStrings>(Storage);
					Method = StorageUtility.GetObject<IMethod>(Storage);
					ActivatedFeatures = Storage.GetActivatedFeatureIds();
					RuleSet = StorageUtility.GetObject<RuleSet>(Storage);
					// RuleSet is not null-coalesced like the objects below it, so the storage must
					// provide one or this line throws.
					RuleSet.Initialize();
					// Cultures are initialized before ContextConfiguration is built and before the
					// per-culture objects are read.
					InitializeCultures();
					Configuration = new ContextConfiguration(this);
					Properties = StorageUtility.GetObject<PropertyCollection>(Storage) ?? new();
					Navigation = StorageUtility.GetObject<Evvitor.Base.Framework.FrameworkServices.Configuration.Navigation.Navigation>(Storage) ?? new();
					LayoutConfig = StorageUtility.GetObject<LayoutConfig>(Storage) ?? new();
					PluginConfigurations = StorageUtility.GetObject<PluginConfigurations>(Storage) ?? new();
					TextEditorSettings = StorageUtility.GetObject<TextEditor>(Storage) ?? new();
					FileProtocols = StorageUtility.GetObject<FileProtocols>(Storage) ?? new();
					Theme = StorageUtility.GetObject<Theme>(Storage) ?? new();
					Theme.SetContext(this);
					Behaviours = StorageUtility.GetObject<Behaviours>(Storage) ?? new() { Storage = Storage };
					Views = StorageUtility.GetObject<Views>(Storage);
					TimeZone = Storage.TimeZone;
					Region = Storage.Region;
					Rules = new(this);

					// OnConfiguring runs after all storage objects are loaded but before
					// ContextUtility.Configure; OnConfigured runs after it.
					foreach (var service in compilationServices)
					{
						service.OnConfiguring(this);
					}

					ContextUtility.Configure(this);
					foreach (var service in compilationServices)
					{
						service.OnConfigured(this);
					}

					// Cleared last so that no cached value computed from the previous
					// configuration survives.
					Cache.Clear();
				});

			foreach (var compilationService in compilationServices)
			{
				compilationService.OnCompiled(this);
			}

			// Only the owner resets the flag, so a nested Compile cannot end the outer one early.
			if (startsTheCompilation && _isCompiling)
			{
				lock (_isCompilingChangeLock)
				{
					if (startsTheCompilation && _isCompiling)
					{
						_isCompiling = false;
					}
				}
			}
		}

		/// <summary>
		/// Takes a connection request of another system: a new element of the requested target type
		/// keeps the request, the requesting address (AT_ID, where the answer goes), the requester's
		/// token (its source token) and a token of its own side.
		/// </summary>
		public ConnectionRequestResponse Request(ConnectionRequest request)
		{
			using (var transactionScope = new TransactionScope(Storage))
			{
				var item = Storage.CreateTransientItem(ItemKind.OBJ).EnsureOriginKey();
				item.Type = request.TargetType;
				item.SetAttributeValue("AT_ID", CultureInfo.InvariantCulture, request.SourceUrl);
				item.SetAttributeValue(StorageAttributes.CONNECTION_REQUEST_REQUEST, request);
				item.SetAttributeValue(StorageAttributes.CONNECTION_SOURCE_TOKEN, request.SourceToken);
				item.SetAttributeValue(StorageAttributes.CONNECTION_TARGET_TOKEN, item.CreateToken());
				Storage.StoreWithDependencies(item);
				transactionScope.Commit();
			}

			return new ConnectionRequestResponse { RequestKey = request.RequestKey };
		}

		/// <summary>
		/// Takes the answer to a connection request sent from here. Only the requesting element,
		/// proven by the source token it sent, keeps the answer and the answering side's token (its
		/// target token); otherwise the result is null.
		/// </summary>
		public ConnectionRespondResponse Respond(ConnectionRespond respond)
		{
			var entity = Storage.LoadByOriginKey<IEntity>(respond.SourceKey);
			if (entity == null || respond.SourceToken == null || respond.SourceToken != entity.GetAttributeValue<string>(StorageAttributes.CONNECTION_SOURCE_TOKEN))
			{
				return null;
			}

			using (var transactionScope = new TransactionScope(Storage))
			{
				entity.SetAttributeValue(StorageAttributes.CONNECTION_REQUEST_RESPONSE, respond);
				entity.SetAttributeValue(StorageAttributes.CONNECTION_TARGET_TOKEN, respond.TargetToken);
				entity.SetAttributeValue(respond.IsAccepted ? StorageAttributes.CONNECTION_REQUEST_ACCEPTED : StorageAttributes.CONNECTION_REQUEST_DECLINED, true);
				transactionScope.Commit();
			}

			return new ConnectionRespondResponse { SourceKey = respond.SourceKey };
		}

		/// <summary> Compares the two objects based on their storage connection string.</summary>
		/// <param name="other">An object to compare with this object.</param>
		/// <returns>A value indicating if the objects are equal by comparing the connection string for the storage.</returns>
		public override bool Equals(IContext other)
		{
			// Identity is the connection string alone; two contexts that both lack a connection
			// string compare equal.
			return other is not null && StorageConnectionString == other.StorageConnectionString;
		}

		/// <summary>Gets a list of help strings for a given language.</summary>
		/// <param name="culture">Culture to get strings for.</param>
		/// <returns> A list of help strings. </returns>
		public override HelpIndex GetHelpIndex(CultureInfo culture)
		{
			// Null until a compile reaches the configuration step, so help is only available after
			// a successful compilation.
			if (_helpIndizes is null || culture is null)
			{
				return null;
			}

			// Keyed by LCID but loaded by two-letter language, so for example en-US and en-GB each
			// cache their own copy of the same "en" index.
			return _helpIndizes.GetOrAdd(culture.LCID, _ => StorageUtility.GetObject<HelpIndex>(Storage, culture.TwoLetterISOLanguageName), true, true);
		}

		/// <summary>Gets a list of translatable strings for a given language.</summary>
		/// <param name="culture">Culture to get strings for.</param>
		/// <returns> A list of translatable strings or null if this context has some errors. </returns>
		public override Strings GetStrings(CultureInfo culture)
		{
			return (_strings is null || culture is null) ? null : _strings.GetOrAdd(
				culture.LCID,
				lcid => StorageUtility.GetObject<Strings>(Storage, culture.TwoLetterISOLanguageName) ?? new FallbackStrings(culture.LCID == FrameworkServicesLocalizationUtility.FALLBACK_CULTURE.LCID ? null : () => GetStrings(FrameworkServicesLocalizationUtility.FALLBACK_CULTURE)),
				false,
				true);
		}

		/// <summary>Open the storage as base for this context.</summary>
		/// <returns>A value indicating if the storage was opened successfully.</returns>
		public override bool Open()
		{
			// Returns false if the storage is already open, so it cannot be told apart from a
			// failure.
			if (Storage != null)
			{
				return false;
			}

			try
			{
				Storage = StorageProvider.OpenStorage(StorageConnectionString)
					.EnableApplicationLayerStorage(this);
				// Setting Storage triggers Compile synchronously before this returns.
				return Storage != null;
			}
			catch (Exception ex)
			{
				LoggingUtility.LogException(ex);
				return false;
			}
		}

		/// <summary>Reset cached validity for recompilation, apply new template on top.</summary>
		public override void ResetValidity() => _isValid = null;

		/// <summary>Try to apply a given evvitor configuration template or the evvitor configuration template object in the storage.</summary>
		/// <param name="template">Evvitor configuration template to apply to the evvitor storage.</param>
		/// <param name="options">The options that decides what content of the template to apply.</param>
		/// <returns>Value is null, if no attempt to apply a template was made or the content was already applied, otherwise it returns a value indicating if the template was applied successfully.</returns>
		public override bool? TryApplyTemplate(IEvvitorConfigurationTemplate template = null, LoadTemplateContentOptions options = null)
		{
			lock (_lock)
			{
				// A nested or concurrent apply returns true, so Compile continues as if the
				// template had been applied.
				if (_isApplyingTemplate)
				{
					return true;
				}

				_isApplyingTemplate = true;
			}

			// The flag is always cleared, including on the exception path and on the null result.
			using (new ResetScope(() => _isApplyingTemplate = false))
			{
				try
				{
					EvvitorConfigurationTemplate storageTemplate = null;
					// An explicit template takes precedence over the one stored in the storage.
					if (IsValid && (template != null || StorageUtility.TryGetEvvitorConfigurationTemplate(Storage, out storageTemplate)))
					{
						return EvvitorConfigurationTemplateUtility.LoadTemplateContent(
							template ?? storageTemplate,
							BaseContext,
							Storage,
							(this as IStorageContext)?.StorageMetaData,
							options);
					}
				}
				catch (Exception ex)
				{
					LoggingUtility.LogException(ex);
					return false;
				}

				// Reached when the context is invalid or there is no template to apply.
				return null;
			}
		}
		#endregion Public Methods and Operators

		#region Internal Methods and Operators

		internal static StorageContext Create(IStorageProvider provider, StorageCollectionMetaData storageCollectionInfo, IStorage storage)
		{
			if (provider == null)
			{
				throw new ParameterException(nameof(provider), nameof(Create));
			}

			if (storage == null)
			{
				throw new ParameterException(nameof(storage), nameof(Create));
			}

			// The instance created is always a StorageCollectionContext, whatever the declared
			// return type.
			var context = new StorageCollectionContext(provider, storageCollectionInfo);

			// Runs on a separate thread with a fixed reader context, so the compile triggered by
			// setting Storage sees this context as current.
			ThreadManager.RunInNewThread(
				() =>
				{
					ServiceLocator.Current.RegisterInstance<IContextService>(new FixedContextService(context, () => Role.Viewer));

					context.Storage = storage.EnableApplicationLayerStorage(context);
					// Overwrites the value copied from the enabled storage with the raw storage's
					// connection string.
					context._storageConnectionString = storage.ConnectionString;
				});

			return context;
		}

		#endregion Internal Methods and Operators

		#region Protected Methods

		protected override void Dispose(bool disposing)
		{
			// Idempotent: a second Dispose does nothing.
			if (!_disposedValue)
			{
				if (disposing)
				{
					WebApplication.Unload(this);
					VariantMetaData.Clear(this);
					HookMetaData.Clear(this);
					Cache?.Dispose();
					_helpIndizes?.Clear();
					_strings?.Clear();
				}

				// Fields are reset even when disposing is false, leaving the context closed
				// (Storage is null) and not valid.
				Cache = null;
				Configuration = null;
				_compilationAfterFeatureStateChangeIsActivated = false;
				_eventLog = null;
				_helpIndizes = null;
				_isApplyingTemplate = false;
				_isCompiling = false;
				_isCompilingChangeLock = null;
				_isValid = null;
				_regionInfo = null;
				_storage = null;
				_storageConnectionString = null;
				_strings = null;

				_disposedValue = true;
			}
		}
		#endregion Protected Methods
	}
}
