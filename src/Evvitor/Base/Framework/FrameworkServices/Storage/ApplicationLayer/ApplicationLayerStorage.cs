/*
 * Sits between callers and a backing IStorage. On the way in it swaps proxy keys, entities, users,
 * shapes and files for their origin objects, and on the way out it wraps backing results in proxy
 * types bound to this wrapper. While ForceValidation is on, it also checks requests against the
 * context's method model, and it fills generated attribute values through CreateAttributes. Delete
 * expands a request into dependent diagrams, connections, placeholders and dynamic attributes
 * before one batch delete. Execute routes query commands either to the backing storage or to
 * in-memory fallbacks. Shared state includes the proxy cache, the transaction proxy map and
 * per-thread guards for deferred attribute creation and handler re-entry.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Threading;
using Evvitor.Base.Framework.Exceptions;
using Evvitor.Base.Framework.FrameworkServices.BusinessObjects;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Localization;
using Evvitor.Base.Framework.FrameworkServices.Permissions.Utilities;
using Evvitor.Base.Framework.FrameworkServices.Services;
using Evvitor.Base.Framework.FrameworkServices.Storage.BulkOperations;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Method;
using Evvitor.Base.Framework.Services;
using Evvitor.Base.Framework.Services.ContextService;
using Evvitor.Base.Framework.Services.Hooks;
using Evvitor.Base.Framework.Storage;
using Evvitor.Base.Framework.Utilities;
using SystemValueGenerator = Evvitor.Base.Framework.Method.SystemValueGenerator;

namespace Evvitor.Base.Framework.FrameworkServices.Storage.ApplicationLayer
{
    /// <summary>
    /// Decorates a backing IStorage: every storable handed out is wrapped in a proxy, and every
    /// proxy handed in is unwrapped to its origin object before it reaches the backing store.
    /// Method-model checks apply only while ForceValidation is true.
    /// </summary>
    public class ApplicationLayerStorage
        : IStorageHierarchySupport, IStorage, IDisposable, IStorageBacking, IStorageBulkImport, IDisposable<IStorage>
    {
        /// <summary>
        /// Origin key that GetSystemUser uses to look for a persisted system user. The in-memory
        /// SystemUser reports the same value as its OriginKey, so both kinds of system user share
        /// one key.
        /// </summary>
        public const string SYSTEM_USER_ORIGINKEY = "D899223B-5896-4E5E-89CD-2281FB6A683A";

        /// <summary>
        /// Fallback system user, built once in the constructor and returned by GetSystemUser
        /// whenever no persisted user with SYSTEM_USER_ORIGINKEY can be loaded.
        /// </summary>
        private readonly IUser _systemUser;

        /// <summary>
        /// Three-state switch behind ForceValidation. EnableForceValidation stores true and
        /// DisableForceValidation stores false. Null, set by the constructor and by
        /// ResetForceValidation, defers to the method's own flag. It is a plain instance field, so
        /// a change applies at once to every thread that uses this storage.
        /// </summary>
        private bool? _forceValidationOverride;

        /// <summary>
        /// Guards OnAttributeChange against re-entry, keyed by entity primary key and then
        /// attribute type. The storage is shared by the requests of its context, so each thread
        /// has its own Dictionary, created lazily; a change on another thread is no re-entry.
        /// </summary>
        private readonly ThreadLocal<Dictionary<IPrimaryKey, HashSet<string>>> _workingChangingEventHandlerSempaphore
            = new ThreadLocal<Dictionary<IPrimaryKey, HashSet<string>>>();

        /// <summary>
        /// Keyed by managed thread id. While a thread has an entry, CreateAttributes only records
        /// the entity key with an OR-ed creation flag and defers the real work until the owning
        /// scope is released.
        /// </summary>
        private readonly
            ThreadsafeDictionary<int, ConcurrentDictionary<IPrimaryKey, bool>>
            _disableCreateAttributesScope
                    = new ThreadsafeDictionary<int, ConcurrentDictionary<IPrimaryKey, bool>>();

        /// <summary>
        /// Maps backing transaction ids to their proxies, so that BeginTransaction and
        /// GetTransaction return the same proxy for one backing transaction.
        /// </summary>
        private readonly
            ThreadsafeDictionary<Guid, TransactionProxy>
            _transactions
                    = new ThreadsafeDictionary<Guid, TransactionProxy>();

        /// <summary>
        /// Only backingStorage is checked for null. Context and settings are stored as given, and a
        /// null settings object simply makes HooksDisabled read false.
        /// </summary>
        internal ApplicationLayerStorage(
            IStorage backingStorage,
            IContext context,
            ApplicationLayerStorageSettings settings)
        {
            if (backingStorage == null) { throw new
                ParameterException(nameof(backingStorage), ".ctor"); }

            // When the backing store raises Disposing, this wrapper re-raises it with itself as
            // the sender and argument, so listeners see the wrapper rather than the inner store.
            if (backingStorage is IDisposable<IStorage> disposable)
            {
                disposable.Disposing
                    += (s, e) =>
                        Disposing?.Invoke(
                                            this,
                                            this
                                            );
            }

            // The SystemUser only keeps a reference to this wrapper here. It reads Context.Method
            // later, when GetAttribute or GetAttributes is called, so building it before Context
            // is assigned is harmless.
            _systemUser = new SystemUser(this);
            _forceValidationOverride = null;

            Settings = settings;

            // Starts empty. GetPrimaryKeyByOriginKey only reads it and RunBulkImport clears it.
            OriginKeyMisses = new HashSet<string>();

            BackingStorage = backingStorage;

            // If subscribing to the backing events throws, the exception is logged and swallowed.
            // Context then stays null, and any later member that reads Context.Method will fail.
            try
            {
                // Forwards backing change notifications with the original sender, not this
                // wrapper.
                BackingStorage.StorageChanged
                    += (s, e) =>
                        {
                            // Subscribers are checked each time a change arrives, so handlers
                            // attached to this wrapper after construction still receive forwarded
                            // notifications.
                            if (StorageChanged != null)
                            {
                                StorageChanged(
                                                s,
                                                e
                                                );
                            }
                        };
                Context = context;
            }
            catch (Exception ex)
            {
                // Logged with the MethodNotReadable resource text. The constructor then returns
                // normally, so callers get a wrapper that is usable only for members that never
                // touch Context.
                LoggingUtility
                    .LogException(
                                   ex,
                                   exceptionInfo: Resources.MethodNotReadable
                                   );
            }
        }

        /// <summary>
        /// This wrapper raises it only through the handler wired in the constructor, and only when
        /// the backing storage implements IDisposable&lt;IStorage&gt;. Dispose here only disposes
        /// the backing storage, which in turn triggers that forwarding.
        /// </summary>
        public event
            EventHandler<IStorage>
            Disposing;

        /// <summary>
        /// Unlike Disposing, forwarded events keep the backing storage's own sender and arguments,
        /// so handlers do not see this wrapper as the sender.
        /// </summary>
        public event
            StorageChangedEventHandler
            StorageChanged;

        /// <summary>
        /// Assigned once in the constructor and checked there for null. Most members pass their
        /// unwrapped arguments to it.
        /// </summary>
        public IStorage BackingStorage { get; }

        /// <summary>
        /// False whenever the backing storage does not implement IStorageBulkImport. RunBulkImport
        /// throws NotImplementedException in exactly that case, so callers can test this first.
        /// </summary>
        public bool CanRunBulkImport
        {
            get
            {
                return
                    BackingStorage
                    is IStorageBulkImport clazz
                    && clazz.CanRunBulkImport;
            }
        }

        public string ConnectionString
        {
            get
            {
                return
                    BackingStorage
                    .ConnectionString;
            }
        }

        /// <summary>
        /// Set only in the constructor, and left null when subscribing to StorageChanged failed
        /// there. Many members read Context.Method, Context.Behaviours or Context.EventLog without
        /// a null check.
        /// </summary>
        public IContext Context { get; }

        /// <summary>
        /// Resolved through the service locator on every read, and null when no IUserService is
        /// registered. DisableCreateAttributes and CreateAttributes use it as their default user,
        /// and Delete reads it once per batch.
        /// </summary>
        public IUser CurrentUserEntity
        {
            get
            {
                return
                    ServiceLocator
                    .Current
                    .GetService<IUserService>()
                    ?.CurrentUserEntity;
            }
        }

        /// <summary>
        /// Used as the default user name for CreateAttributes and for CurrentUser system values
        /// when no name is passed in. It is null when no IUserService is registered.
        /// </summary>
        public string CurrentUserName
        {
            get
            {
                return
                    ServiceLocator
                    .Current
                    .GetService<IUserService>()
                    ?.CurrentUserName;
            }
        }

        /// <summary>
        /// Gates the per-entity service hooks in Delete and RaiseEvents. A null Settings counts as
        /// hooks enabled.
        /// </summary>
        public bool HooksDisabled
        {
            get
            {
                return
                    Settings?.HooksDisabled
                    ?? false;
            }
        }

        public bool IsEmpty
        {
            get
            {
                return
                    BackingStorage
                    .IsEmpty;
            }
        }

        public bool IsInTransaction
        {
            get
            {
                return
                    BackingStorage
                    .IsInTransaction;
            }
        }

        /// <summary>
        /// The backing storage's own region wins. The external default is used only when the
        /// backing storage returns null.
        /// </summary>
        public RegionInfo Region
        {
            get
            {
                return
                    BackingStorage
                    .GetStorageRegion()
                    ?? ExternalServices
                       .GetDefaultRegion();
            }
        }

        public int SchemaVersion
        {
            get
            {
                return
                    BackingStorage
                    .SchemaVersion;
            }
        }

        /// <summary>
        /// Only the constructor assigns it in this class. HooksDisabled is the only member here
        /// that reads it.
        /// </summary>
        public ApplicationLayerStorageSettings Settings { get; private set; }

        /// <summary>
        /// Same fallback rule as Region: the backing time zone, otherwise the external default.
        /// GetTimeZone does the same per user.
        /// </summary>
        public TimeZoneInfo TimeZone
        {
            get
            {
                return
                    BackingStorage
                    .GetStorageTimeZone()
                    ?? ExternalServices
                       .GetDefaultTimeZone();
            }
        }

        /// <summary>
        /// Origin keys listed here skip the backing lookup in GetPrimaryKeyByOriginKey and return
        /// null. RunBulkImport clears this set.
        /// </summary>
        internal HashSet<string> OriginKeyMisses { get; private set; }

        /// <summary>
        /// Caches proxies by origin primary key. Entries must be removed whenever the backing
        /// object is deleted or re-imported, so that a stale proxy is never reused.
        /// </summary>
        internal ConcurrentDictionary<IPrimaryKey, PrimaryKeyProxy> PrimaryKeyProxyMapping { get; }
            = new ConcurrentDictionary<IPrimaryKey, PrimaryKeyProxy>();

        /// <summary>
        /// An explicit Enable/Disable override wins. Otherwise the method's flag is used, and with
        /// no method loaded the value is false.
        /// </summary>
        internal bool ForceValidation
        {
            // Example: with no override and a loaded method whose flag is true, the result is
            // true. After DisableForceValidation it is false whatever the method says, and after
            // ResetForceValidation the method decides again.
            get
            {
                return
                    _forceValidationOverride
                    ?? TryGetFromMethod(
                                         m => m.ForceValidation
                                         );
            }
        }

        /// <summary>
        /// Each key is unwrapped on its own. A key that is not a PrimaryKeyProxy is passed on as it
        /// is, so a proxy slave and an origin master can be mixed in one call.
        /// </summary>
        public bool AddPermissionRedirect(
            IPrimaryKey slaveKey,
            IPrimaryKey masterKey
            )
        {
            return
                BackingStorage
                .AddPermissionRedirect(
                                        slaveKey is PrimaryKeyProxy oslaveKey
                                            ? oslaveKey.OriginPrimaryKey
                                            : slaveKey,
                                        masterKey is PrimaryKeyProxy omasterKey
                                            ? omasterKey.OriginPrimaryKey
                                            : masterKey
                                        );
        }

        public bool AddPermissionRedirects(
            RedirectSlaveToMasters<IPrimaryKey> slaveToMasterRedirects
            )
        {
            // Slave keys are unwrapped to origin keys before they go to the backing store. In the
            // reverse direction, keys that are not already proxies are wrapped, and null stays
            // null.
            return
                BackingStorage
                .AddPermissionRedirects(
                                         slaveToMasterRedirects
                                         .ApplyKeyConverter(
                                                                pk =>
                                                                pk is PrimaryKeyProxy oslave
                                                                    ? oslave.OriginPrimaryKey
                                                                    : pk,
                                                                pk =>
                                                                pk is PrimaryKeyProxy
                                                                    ? pk
                                                                    : ToPrimaryKeyProxy(pk)
                                                                )
                                         );

            PrimaryKeyProxy ToPrimaryKeyProxy(IPrimaryKey pk)
            {
                if (pk == null) { return null; }
                return PrimaryKeyProxy.Get(this, pk);
            }
        }

        /// <summary>
        /// Returns one proxy per backing transaction id. The proxy stays in _transactions until
        /// RemoveTransaction drops it, and GetTransaction and TryRaiseEvents look it up by the same
        /// id, so events queued during the transaction land on this proxy.
        /// </summary>
        public ITransaction BeginTransaction()
        {
            ITransaction transaction = BackingStorage.BeginTransaction();

            // When the backing storage hands back no transaction, null is returned and nothing is
            // registered.
            if (transaction == null) { return null; }

            // Finding the id already registered means the backing store handed back an existing
            // transaction. The existing proxy is reused through GetOrAdd, so the call still
            // succeeds and only a warning is logged.
            if (_transactions.TryGetValue(transaction.Id, out TransactionProxy trans))
            {
                LoggingUtility.LogWarning(Context.EventLog, eventId: 0, "BeginTransaction for a known transaction called. Possibly a mix of levels.");
            }

            // The factory runs only when the id is new. Its argument is ignored because the
            // backing transaction is captured from the enclosing method.
            return _transactions.GetOrAdd(
                key: transaction.Id,
                valueFactory: unused => new TransactionProxy(
                                                              this,
                                                              transaction
                                                              )
                );
        }

        /// <summary>
        /// The key sequence is projected lazily for the backing call, and keys that are not proxies
        /// pass unchanged.
        /// </summary>
        public bool ClearPermissions(IEnumerable<IPrimaryKey> entityPrimaryKeys)
        {
            return
                BackingStorage
                .ClearPermissions(
                                   entityPrimaryKeys
                                   .Select(k => k is PrimaryKeyProxy oldK ? oldK.OriginPrimaryKey : k)
                                   );
        }

        public void CopyPermissionsFromUserToUser(
            IUser sourceUser,
            IUser targetUser,
            IEnumerable<IEntity> withdrawnEntities
            )
        {
            // Example: a UserProxy whose OriginUser is null falls back to the proxy itself through
            // the ??, so only a null argument makes the call a no-op.
            IUser source = ((sourceUser as UserProxy)?.OriginUser) ?? sourceUser;
            IUser target = ((targetUser as UserProxy)?.OriginUser) ?? targetUser;

            // When either user is null, the call does nothing and throws nothing.
            if (source != null && target != null)
            {
                // withdrawnEntities goes through CheckNull before it is projected. Entities that
                // are not EntityProxy instances are passed on unchanged.
                BackingStorage
                .CopyPermissionsFromUserToUser(
                                                source,
                                                target,
                                                withdrawnEntities
                                                .CheckNull()
                                                .Select(e => e is EntityProxy eProxy ? eProxy.OriginEntity : e)
                                                );
            }
        }

        /// <summary>
        /// No argument is unwrapped or changed here. The filters and type lists go to the backing
        /// storage exactly as given.
        /// </summary>
        public int Count(
            ViewFilter attributeFilter,
            CultureInfo culture,
            IEnumerable<Type> entityTypeFilter,
            IEnumerable<string> typeStringFilter)
        {
            return
                BackingStorage
                .Count(
                        attributeFilter,
                        culture,
                        entityTypeFilter,
                        typeStringFilter
                        );
        }

        /// <summary>
        /// The scope object comes back unchanged from the backing storage, so its lifetime is
        /// managed entirely there.
        /// </summary>
        public IDisposable CreateLoadReferencedEntitiesScope(
            LoadReferencesDepth depth
            )
        {
            return
                BackingStorage
                .CreateLoadReferencedEntitiesScope(
                                                    depth
                                                    );
        }

        /// <summary>
        /// Validates the request, then creates the attribute on the origin entity and returns an
        /// AttributeProxy. Example: with validation on, a type "application/x-example" passes
        /// TryTestAttributeTypeForEntity early and skips the method block below.
        /// </summary>
        public IAttribute CreateTransientAttribute(
                IEntity entity,
                string type,
                CultureInfo culture)

        {
            // These two checks run before TryTestAttributeTypeForEntity sees the arguments. A null
            // entity or blank type therefore raises ParameterException here, not that method's
            // MethodValidationException.
            if (entity == null) { throw new ParameterException(nameof(entity), $"{nameof(CreateTransientAttribute)}"); }

            if (string.IsNullOrWhiteSpace(type)) { throw new ParameterException(nameof(type), $"{nameof(CreateTransientAttribute)}"); }

            // A null culture becomes invariant before validation. With validation on, only
            // invariant attribute types therefore accept a call without a culture.
            if (culture == null) { culture = CultureInfo.InvariantCulture; }

            // This call throws on any violation, so the ForceValidation block below repeats checks
            // already made for non-"application/" types. That block also rejects
            // dynamic-attribute-free entity types whose attribute type is missing.
            TryTestAttributeTypeForEntity(
                                            entity,
                                            type,
                                            culture,
                                            allowCultureChange: false,
                                            out CultureInfo _,
                                            throwExceptions: true
                                            );

            IEntity originEntity = entity is EntityProxy proxyEntity
                                    ? proxyEntity.OriginEntity
                                    : entity;

            // Three kinds of type skip the method check: types starting with "application/"
            // (compared case-insensitively), dynamic attribute types of the entity, and all types
            // when validation is off.
            if (ForceValidation
                && !type.StartsWith(
                                                        "application/",
                                                        StringComparison.OrdinalIgnoreCase
                                                        )
                && !StorageUtility.GetAllDynamicAttributeTypes(
                                                                entity
                                                                ).ContainsKey(
                                                                               type
                                                                               )
                )
            {
                // Always looks the type up in Context.Method and for the origin entity.
                // TryTestAttributeTypeForEntity, called above, prefers the proxy's own method
                // instead.
                IEntityType entityType =
                        MethodHelper
                        .FindEntityType(
                                     Context.Method,
                                     originEntity
                                     );

                if (entityType == null)
                {
                    throw new MissingEntityTypeException(originEntity.Type);
                }
                else
                {
                    if (!entityType.AttributeTypes.ContainsKey(type))
                    {
                        throw new MissingMethodEntityAttributeException(entityType, type);
                    }

                    else
                    {
                        IAttributeType attributeType =
                                    entityType.AttributeTypes[type];

                        // Culture must match invariance in both directions. An invariant type
                        // needs the invariant LCID, and a culture-specific type must not use it.
                        if (
                                attributeType.IsInvariantCulture
                                && culture.LCID != CultureInfo.InvariantCulture.LCID
                                || !attributeType.IsInvariantCulture
                                && culture.LCID == CultureInfo.InvariantCulture.LCID
                            )
                        {
                            throw new CultureConflictedException(
                                                                  attributeType,
                                                                  culture
                                                                  );
                        }
                    }
                }
            }

            // The backing attribute is created for the origin entity. Passing entity as
            // EntityProxy keeps the link to the caller's proxy, or passes null when a raw entity
            // was given.
            return
                new AttributeProxy(
                    this,
                    BackingStorage
                    .CreateTransientAttribute(
                                                originEntity,
                                                type,
                                                culture
                                                ),
                    entityProxy: entity as EntityProxy
                    );
        }

        /// <summary>
        /// With validation on and no method loaded, TryGetFromMethod yields false, so the call
        /// throws MissingMethodEntryException for the shape's type. With validation off, shape.Type
        /// is never read here.
        /// </summary>
        public IAttributeDisplay CreateTransientAttributeDisplay(
                    IShape shape,
                    string type
                    )
        {
            // Only the shape type is validated here. The attribute display type string is passed
            // through unchecked.
            if (ForceValidation
                && !TryGetFromMethod(
                                      m => m.ShapeTypes.ContainsKey(shape.Type)
                                      )
                )
            {
                throw
                    new MissingMethodEntryException<IShapeType>(
                                                                 shape.Type
                                                                 );
            }

            // The backing display is created on the origin shape. A shape that is not a ShapeProxy
            // is used directly.
            IShape originShape = shape is ShapeProxy proxyShape
                                    ? proxyShape.OriginShape
                                    : shape;

            return
                new AttributeDisplayProxy(
                    this,
                    BackingStorage
                    .CreateTransientAttributeDisplay(
                                                      originShape,
                                                      type
                                                      )
                    );
        }

        /// <summary>
        /// This creator and the other simple creators down to CreateTransientUserGroup do no method
        /// check. Each one wraps the new backing object in its matching proxy type.
        /// </summary>
        public IDiagram CreateTransientDiagram()
        {
            return
                new DiagramProxy(
                    this,
                    BackingStorage
                    .CreateTransientDiagram()
                    );
        }

        /// <summary>
        /// Name and data go to the backing storage unchanged. Neither is checked here.
        /// </summary>
        public IFile CreateTransientFile(string name, byte[] data)
        {
            return
                new FileProxy(
                    this,
                    BackingStorage.CreateTransientFile(
                        name: name,
                        data: data
                        )
                    );
        }

        public IFolder CreateTransientFolder()
        {
            return
                new FolderProxy(
                    this,
                    BackingStorage
                        .CreateTransientFolder()
                    );
        }

        /// <summary>
        /// Context.Method must be loaded for this overload. Unlike ForceValidation, this lookup
        /// does not go through TryGetFromMethod, so it reads Context.Method directly.
        /// </summary>
        public IFontStyle CreateTransientFontStyle(string fontStyleKey)
        {
            // A key that is unknown to the method produces a plain transient font style tagged
            // with that key, but only when validation is off. With validation on, the key is
            // rejected, and a null key is reported as "NO_TYPE".
            if (!Context.Method.FontTypes.TryGetValue(
                                                       fontStyleKey,
                                                       out IFontType originFontType
                                                       )
                )
            {
                if (ForceValidation)
                {
                    throw new MissingEntityTypeException(
                                                          fontStyleKey ?? "NO_TYPE"
                                                          );
                }

                // The fallback uses the parameterless overload, so the backing storage creates the
                // object and only its OriginKey is set afterwards.
                IFontStyle fontStyle = CreateTransientFontStyle();

                fontStyle.OriginKey = fontStyleKey;

                return fontStyle;
            }
            else
            {
                // A known key is wrapped directly: the method's IFontType becomes the proxy's
                // origin, and no storage object is created.
                return new FontStyleProxy(this, originFontType);
            }
        }

        public IFontStyle CreateTransientFontStyle()
        {
            return
                new FontStyleProxy(
                    this,
                    BackingStorage
                    .CreateTransientFontStyle()
                    );
        }

        /// <summary>
        /// The kind is passed through unchecked. ReplaceInterfacesWithPlaceholders creates its
        /// placeholder items with ItemKind.OBJ through this method.
        /// </summary>
        public IItem CreateTransientItem(ItemKind kind)
        {
            return
                new ItemProxy(
                    this,
                    BackingStorage
                    .CreateTransientItem(kind)
                    );
        }

        public ILane CreateTransientLane()
        {
            return
                new LaneProxy(
                    this,
                    BackingStorage
                    .CreateTransientLane()
                    );
        }

        public IShape CreateTransientShape()
        {
            return
                new ShapeProxy(
                    this,
                    BackingStorage
                    .CreateTransientShape()
                    );
        }

        /// <summary>
        /// The name goes to the backing storage unchanged.
        /// </summary>
        public IUser CreateTransientUser(string name)
        {
            return
                    new UserProxy(
                        this,
                        BackingStorage
                        .CreateTransientUser(name)
                        );
        }

        public IUserGroup CreateTransientUserGroup()
        {
            return
                    new UserGroupProxy(
                        this,
                        BackingStorage
                        .CreateTransientUserGroup()
                        );
        }

        /// <summary>
        /// Deletes one storable and everything it drags along: release-cycle and association
        /// diagrams, entities linked through item bubbles, and dynamic attributes that stop being
        /// valid. Entities themselves are removed only at the end, in one batch through
        /// Delete(IEnumerable).
        /// </summary>
        public void Delete(IPrimaryKey primaryKey)
        {
            // Keyed by each entity's own PrimaryKey, so an entity that is reached twice, for
            // example as an owner diagram and through item bubble logic, is queued only once.
            Dictionary<IPrimaryKey, IEntity> entitiesToDelete = new();

            // idempotent and does handle duplicate entries
            Action<IEntity> add = (e) =>
            {
                if (e != null && !entitiesToDelete.ContainsKey(e.PrimaryKey))
                {
                    entitiesToDelete.Add(e.PrimaryKey, e);
                }
            };

            // This origin key is what the proxy cache and the backing delete use. A key that is
            // not a proxy is treated as already being an origin key.
            IPrimaryKey originPrimaryKey = primaryKey is PrimaryKeyProxy proxy
                                            ? proxy.OriginPrimaryKey
                                            : primaryKey;

            // Loads through the proxy-aware path, so loadedStorable is a proxy or null and the
            // type checks below match proxy types.
            IStorable loadedStorable = Load(primaryKey);

            #region 1. Handle singular deletion

            // Writable auto attributes are cleared by setting their value to null instead of
            // deleting the storable.
            if (loadedStorable is AttributeProxy attrProxy
                && attrProxy.OriginAttribute is IAutoAttribute autoAttribute
                && autoAttribute.CanWrite)
            {
                // Setting value is enough to delete an attribute value by permanent or internal auto attributes
                autoAttribute.Value = null;
            }
            else
            {
                // Non-entities such as attributes and displays are deleted immediately. Entities
                // are only collected here and deleted in step 5, so the bubble logic can still
                // read them first.
                if (!(loadedStorable is IEntity))
                {
                    // The cached PrimaryKeyProxy for this key is dropped first, so no cached proxy
                    // outlives the object it pointed to.
                    DictionaryUtility.TryRemove(
                                                PrimaryKeyProxyMapping,
                                                originPrimaryKey
                                                );

                    // A key that loads nothing gives a null loadedStorable. Null is not IEntity,
                    // so the backing delete is still attempted with the origin key.
                    BackingStorage.Delete(originPrimaryKey);
                }
            }

            // The version graph is updated before the diagram itself is deleted in step 5, while
            // its links can still be read.
            if (loadedStorable is IDiagram origin)
            {
                StorageUtility
                    .RemoveFromVersionGraph(
                                            origin,
                                            this
                                            );

                // Release-cycle and association diagrams belong to their owner diagram. Deleting
                // one of them directly must not cascade back, while deleting the owner takes both
                // with it.
                if (!origin.IsReleaseCycleDiagram() && !origin.IsAssociationDiagram())
                {
                    // add ignores nulls, so a diagram without a release-cycle or association
                    // diagram adds nothing here.
                    add(origin.GetReleaseCycleDiagram());
                    add(origin.GetAssociationDiagram());
                }
            }

            #endregion

            #region 2. Handle induced attributes

            // Only these attributes are re-evaluated in step 4. The lookup must run while the
            // items and their connections still exist.
            List<IAttribute> inducedAttrs = new();

            // bubble

            if (loadedStorable is IItem origItem)
            {
                // get connections

                IEnumerable<IItem> origAndConnItems = (origItem.Kind == ItemKind.CXN)
                    ? origItem.GetSourceItems().Union(origItem.GetTargetItems())
                    : StorageUtility.YieldThis(origItem);

                // build item bubble

                Dictionary<IPrimaryKey, IItem> itemBubble = new();

                // Example: deleting connection C from item A to item B puts A and B in
                // origAndConnItems. The bubble then holds A, B and every item connected to either
                // of them. For a non-connection item X, it holds X and X's connected items.
                foreach (IItem sourceOrTargetItem in origAndConnItems)
                {
                    if (!itemBubble.ContainsKey(sourceOrTargetItem.PrimaryKey))
                    {
                        itemBubble.Add(sourceOrTargetItem.PrimaryKey, sourceOrTargetItem);
                    }

                    var connectedItems = sourceOrTargetItem.GetConnectedItems();

                    foreach (IItem connectedItem in connectedItems)
                    {
                        if (!itemBubble.ContainsKey(connectedItem.PrimaryKey))
                        {
                            itemBubble.Add(connectedItem.PrimaryKey, connectedItem);
                        }
                    }
                }

                // Induced attributes are gathered over the whole bubble before anything is
                // deleted. Step 4 checks each one again after the single-object deletion above has
                // changed the graph.
                inducedAttrs
                    .AddRange(
                                StorageUtility
                                .InducedDynamicAttributes(
                                                           this,
                                                           itemBubble.Values
                                                           )
                            );
            }

            // shapes

            if (loadedStorable is IShape origShape)
            {
                // A deleted shape may change the diagram's generated values. Errors are tolerated
                // so that the delete still goes through.
                CreateAttributes(
                                  origShape.Diagram,
                                  isCreation: false,
                                  continueOnError: true
                                  );
            }
            #endregion

            #region 3. Mark entities for deletion

            // Entities loaded above, such as items, shapes and diagrams, are queued here. A
            // non-entity becomes null through the as cast, and add ignores it.
            add(loadedStorable as IEntity);

            #endregion

            #region 4. Delete induced dynamic attributes

            foreach (IAttribute attr in inducedAttrs)
            {
                // An attribute whose entity is about to be deleted anyway is skipped. An attribute
                // that is still valid after the change is kept.
                if (
                    !entitiesToDelete
                    .ContainsKey(
                                  attr.EntityKey
                                  )
                                  &&
                    !StorageUtility
                    .IsValidDynamicAttributeType(
                                                  attr.Entity,
                                                  attr.Type
                                                  )
                    )
                {
                    // Recursive call with the attribute key. Attributes are not entities, so they
                    // are deleted on the spot.
                    Delete(attr.PrimaryKey);
                }
            }

            #endregion

            #region 5. Execute Entity Deletion

            // Delete(IEnumerable) returns at once for an empty set, so deleting a single attribute
            // or display ends after the earlier steps.
            Delete(entitiesToDelete.Values);

            #endregion
        }

        /// <summary>
        /// Expands the given entities into a bubble of dependent diagrams, connections and
        /// free-text elements, deletes them all, drops their cached proxies, and then points
        /// version containers away from any deleted current version.
        /// </summary>
        public void Delete(IEnumerable<IEntity> entitiesToDelete)
        {
            // Returns before the placeholder step, so an empty request opens no transaction and
            // touches no shape.
            if (entitiesToDelete.IsEmpty()) { return; } // nothing to do

            // Must run before deletion while interface shapes are still linked. Shapes turned into
            // placeholders survive the delete and are kept out of the overview cleanup.
            IEnumerable<IShape>
                IsInterface = ReplaceInterfacesWithPlaceholders(entitiesToDelete);
            // Read once, so every overview update in step 4 uses the same user, even if the
            // current user changes during deletion.
            IUser
                user = CurrentUserEntity;

            // Context.Behaviours is dereferenced without a check. A null ReleaseBehaviour only
            // leaves the overview list empty.
            ReleaseCycleBehaviourBase releaseBehaviour = Context.Behaviours.ReleaseBehaviour;
            // Materialized with ToList before deletion, because containers and variant data can no
            // longer be read once the entities are gone.
            IEnumerable<EntityAndContainer> overviewEntitiesToClear
                = releaseBehaviour == null
                    ? Enumerable.Empty<EntityAndContainer>()
                    : entitiesToDelete
                       .Except(IsInterface)
                       .Select(
                                etd => new EntityAndContainer
                                {
                                    Entity = etd,
                                    Containers
                                    = releaseBehaviour.GetContainers(etd),
                                    Variant
                                    = releaseBehaviour.GetVariantMetaData(
                                                                              Context,
                                                                              etd
                                                                              )
                                })
                       .Where(
                               ewc => ewc
                                      .Containers
                                      .VersionHoldingContainer != null
                               )
                       .ToList();

            // A HashSet, so entities reachable from several requested entities are deleted once.
            // Duplicates are detected by the entity types' own equality.
            HashSet<IEntity>
                entityBubble = new();

            #region 1. build entity bubble

            // The loop runs over the requested entities only, not over the growing bubble. A
            // diagram or item added to the bubble is therefore not expanded again in turn.
            foreach (IEntity entity in entitiesToDelete)
            {
                // build the bubble
                entityBubble.Add(entity);

                if (entity.TryGetAssociationDiagram(
                                                     out IDiagram assocDiagram
                                                     )
                    )
                {
                    entityBubble.Add(assocDiagram);

                    // Only connections whose every shape lies on this association diagram are
                    // added. A connection that also appears on another diagram survives.
                    entityBubble
                    .UnionWith(
                               assocDiagram
                               .GetShapes()
                               .Where(
                                       s => s
                                            .Item
                                            ?.Kind == ItemKind.CXN
                                            && s
                                               .Item
                                               .GetShapes()
                                               .All(
                                                     s2 => assocDiagram
                                                           .Equals(
                                                                   s2.Diagram
                                                                   )
                                                     )
                                       )
                               .Select(s => s.Item)
                               );
                }

                // Unlike the association case, every item shown on the release-cycle diagram is
                // added, whether or not it also appears elsewhere.
                if (entity.TryGetReleaseCycleDiagram(
                                                      out IDiagram vtcDiagram
                                                      )
                    )
                {
                    entityBubble.Add(vtcDiagram);
                    entityBubble.UnionWith(vtcDiagram.GetShapes().Select(s => s.Item));
                }

                if (entity.TryGetFreeTextElements(out IEnumerable<IEntity> freeTextElements))
                {
                    entityBubble.UnionWith(freeTextElements);
                }

                // Delete hooks run per entity before the backing delete, while the entities can
                // still be read.
                if (!HooksDisabled)
                {
                    (entity as EntityProxy).TryRunServiceHooks(
                                                               "AVTX_EVENT_ELEMENT_DELETED"
                                                               );
                }
            }

            #endregion

            #region 2. mark entities for deletion

            // From here on, the whole bubble, not only the requested entities, is the deletion
            // set.
            entitiesToDelete = entityBubble;

            // Origin keys are captured before deletion, because the proxy cache is keyed by origin
            // keys and the entities may no longer expose them afterwards.
            IPrimaryKey[]
                beforeDeleteKeys = entitiesToDelete
                                   .Select(
                                     e => e is EntityProxy ep
                                             ? ep.OriginEntity.PrimaryKey
                                             : e.PrimaryKey
                                           )
                                   .ToArray();

            #endregion

            #region 3. execute deletion

            // One batch call with origin entities. Proxies are unwrapped, and null entries left in
            // the bubble are dropped first.
            BackingStorage
                .Delete(
                         entitiesToDelete
                         .CheckNull()
                         .ExcludeNullValues()
                         .Select(
                                  e => e is EntityProxy ep
                                        ? ep.OriginEntity
                                        : e
                                  )
                         );

            // TryRemove does nothing for keys that never had a cached proxy, so entities without
            // cache entries are harmless here.
            foreach (IPrimaryKey pk in beforeDeleteKeys)
            {
                DictionaryUtility.TryRemove(
                                            PrimaryKeyProxyMapping,
                                            pk
                                            );
            }

            #endregion

            #region 4. clear owned overview attributes

            // When a deleted entity was the version a container pointed to as current for editors
            // or viewers, the pointer moves to the next in-process or released version, or becomes
            // empty.
            foreach (EntityAndContainer ewc in overviewEntitiesToClear)
            {
                // The stored key is compared with the deleted entity's OriginKey using
                // OrdinalIgnoreCase. For example, an upper-case stored key still matches a
                // lower-case origin key.
                string currentVersionEditor = ewc.Containers
                                              .VersionHoldingContainer
                                              .GetAttributeValue<string>(
                                                                          "application/x-attribute.editor-current-version-key",
                                                                          CultureInfo.InvariantCulture
                                                                          );

                if (StringComparer.OrdinalIgnoreCase.Equals(
                                                            currentVersionEditor,
                                                            ewc.Entity.OriginKey
                                                            )
                )
                {
                    // Prefers an in-process version and otherwise falls back to the last released
                    // one for this user and variant.
                    IEntity currentEditable = releaseBehaviour.GetInProcessOrDefault(
                                                                                      user,
                                                                                      ewc.Variant,
                                                                                      ewc.Containers.VersionHoldingContainer,
                                                                                      lastReleased => releaseBehaviour.GetReleasedOrDefault(
                                                                                                                                            user,
                                                                                                                                            ewc.Variant,
                                                                                                                                            lastReleased
                                                                                                                                            )
                                                                                      );

                    // could be null -> empty string

                    ewc.Containers
                                                                                .VersionHoldingContainer
                                                                                .SetAttributeValue(
                                                                                                    "application/x-attribute.editor-current-version-key",
                                                                                                    CultureInfo.InvariantCulture,
                                                                                                    currentEditable?.OriginKey
                                                                                                    ?? string.Empty
                                                                                                    );
                }

                string currentVersionViewer = ewc.Containers
                                              .VersionHoldingContainer
                                              .GetAttributeValue<string>(
                                                                          "application/x-attribute.viewer-current-version-key",
                                                                          CultureInfo.InvariantCulture
                                                                          );

                if (StringComparer.OrdinalIgnoreCase.Equals(
                                                            currentVersionViewer,
                                                            ewc.Entity.OriginKey
                                                            )
                )
                {
                    // The viewer pointer only ever moves to a released version, never to an
                    // in-process one, unlike the editor pointer above.
                    IEntity currentViewable = releaseBehaviour.GetReleasedOrDefault(
                                                                                     user,
                                                                                     ewc.Variant,
                                                                                     ewc.Containers.VersionHoldingContainer
                                                                                     );

                    // could be null -> empty string

                    ewc.Containers
                                                                                .VersionHoldingContainer
                                                                                .SetAttributeValue(
                                                                                                    "application/x-attribute.viewer-current-version-key",
                                                                                                    CultureInfo.InvariantCulture,
                                                                                                    currentViewable?.OriginKey
                                                                                                    ?? string.Empty
                                                                                                    );
                }
            }
            #endregion
        }

        /// <summary>
        /// Defers attribute generation on the calling thread until the returned scope is disposed.
        /// Only the outermost scope on a thread replays the deferred entities, so nested scopes
        /// just share its set.
        /// </summary>
        public IDisposable DisableCreateAttributes(
                            ContextToken token = null,
                            bool continueOnError = false,
                            bool createAttributesAfterwards = true
                            )
        {
            // The user is fixed now: the token's user if one is given, otherwise the current user
            // at this moment. The deferred replay later runs under that user, whoever is current
            // at release time.
            return
                    new DisableCreateAttributesScope(
                                                      this,
                                                      Thread.CurrentThread.ManagedThreadId,
                                                      token?.User ?? CurrentUserEntity,
                                                      continueOnError,
                                                      createAttributesAfterwards
                                                      );
        }

        /// <summary>
        /// Sets the storage-wide override to false and returns this for chaining.
        /// ResetForceValidation returns control to the method's flag.
        /// </summary>
        public ApplicationLayerStorage DisableForceValidation()
        {
            _forceValidationOverride = false;

            return this;
        }

        /// <summary>
        /// Disposing the backing storage is what raises this wrapper's Disposing event, through the
        /// handler wired in the constructor, when the backing storage supports it.
        /// </summary>
        public void Dispose() { BackingStorage?.Dispose(); }

        public void DropObject(string key)
        {
            BackingStorage.DropObject(key);
        }

        public void DropObject(Type objectType, string key)
        {
            BackingStorage.DropObject(objectType, key);
        }

        /// <summary>
        /// Sets the storage-wide override to true, so method checks apply even when the method's
        /// own flag is off or no method is loaded.
        /// </summary>
        public ApplicationLayerStorage EnableForceValidation()
        {
            _forceValidationOverride = true;

            return this;
        }

        /// <summary>
        /// The type tests run in a fixed order and the first match wins. For example, an args
        /// object that implements both IFindArgs and IViewArgs is handled as a find. Both
        /// ICacheUserPermissionsCommand and IGetReferenceCountArgs go to private Execute overloads.
        /// </summary>
        public bool Execute(ICommandArgs args)
        {
            if (args is IFindArgs findArgs)
            {
                return Search(findArgs);
            }

            if (args is IViewArgs viewArgs)
            {
                return Search(viewArgs);
            }

            if (args is IGroupArgs groupArgs)
            {
                return Search(groupArgs);
            }

            if (args is ISearchArgs searchArgs)
            {
                return Search(searchArgs);
            }

            if (args is ICustomSearchArgs customSearchArgs)
            {
                return Search(customSearchArgs);
            }

            if (args is IConnectedItemsArgs connectedItemsArgs)
            {
                return Search(connectedItemsArgs);
            }

            if (args is IConnectionAndConnectedItemsArgs connectedItemsAndConnectionsArgs)
            {
                return Search(connectedItemsAndConnectionsArgs);
            }

            if (args is IConnectedShapesArgs connectedShapesArgs)
            {
                return Search(connectedShapesArgs);
            }

            if (args is IViaShapesConnectedItemsArgs viaShapesArgs)
            {
                return Search(viaShapesArgs);
            }

            if (args is IConnectionItemsArgs connectionItemsArgs)
            {
                return Search(connectionItemsArgs);
            }

            if (args is IGetStopwordsArgs getStopwordArgs)
            {
                return Search(getStopwordArgs);
            }

            if (args is IMyInfoCountArgs myInfoArgs)
            {
                return Search(myInfoArgs);
            }

            if (args is ILinkedToFileArgs linkedToFileArgs)
            {
                return Search(linkedToFileArgs);
            }

            if (args is IGetOriginKeysArgs getOriginKeysArgs)
            {
                return Search(getOriginKeysArgs);
            }

            if (args is ICacheUserPermissionsCommand cacheUserPermsArgs)
            {
                return Execute(cacheUserPermsArgs);
            }

            if (args is IGetReferenceCountArgs getReferenceCountArgs)
            {
                return Execute(getReferenceCountArgs);
            }

            // Command types not listed above go to the backing store unchanged, so any proxies
            // inside them are not unwrapped.
            return
                BackingStorage.Execute(
                                                           args
                                                           );
        }

        public IPrimaryKey FromKeyString(string key)
        {
            // FromKeyString is called twice on the backing store, once to test for null and once
            // to wrap the result.
            return
                BackingStorage
                .FromKeyString(key) == null
                    ? null
                    : PrimaryKeyProxy.Get(
                                            this,
                                            BackingStorage
                                            .FromKeyString(key)
                                            );
        }

        /// <summary>
        /// Attaches this storage to any application objects that do not have one yet. The objects
        /// are modified in place and the same dictionary is returned.
        /// </summary>
        public IDictionary<string, StorageObject> GetAllObjects()
        {
            IDictionary<string, StorageObject> objects = BackingStorage.GetAllObjects();

            foreach (var o in objects)
            {
                TryInitializeApplicationObject(o.Value);
            }

            return objects;
        }

        public IAttributeChangingEventHandler GetAttributeChangingEventHandler(
                                                                                 IEntity entity,
                                                                                 string attributeType
                                                                                 )
        {
            // Change handlers come from the method, so with validation off no handler exists and
            // values pass through unchanged.
            if (!ForceValidation) { return null; }

            // The entity is passed as given, proxy or not, and the type is looked up in
            // Context.Method.
            var entityType
                = MethodHelper.FindEntityType(
                                               Context.Method,
                                               entity
                                               );

            // A null entity type or a missing attribute ref ends the null-conditional chain, so
            // the method returns null.
            var attributeTypeRef = entityType?.AttributeTypeRefs.GetValue(
                                                                           attributeType
                                                                           );

            // GetInstance is called on every lookup, with this storage's Context.
            return
                    attributeTypeRef
                    ?.ChangingEventHandlerDefinition
                    ?.GetInstance(
                                   Context
                                   );
        }

        /// <summary>
        /// Results are wrapped through GetProxy, so backing entities of a kind without a proxy type
        /// come back as null elements.
        /// </summary>
        public IEnumerable<IEntity> GetChildEntities(
            IEntity parent,
            string hierarchyName,
            int depth = 1)
        {
            return
                BackingStorage
                .GetChildEntities(
                                   parent is EntityProxy p
                                       ? p.OriginEntity
                                       : parent,
                                   hierarchyName,
                                   depth
                                   )
                .Select(e => GetProxy(e));
        }

        /// <summary>
        /// Items without an ATX_LCID value (default -1) are skipped. Two items with the same LCID
        /// make ToDictionary throw.
        /// </summary>
        public Dictionary<CultureInfo, IItem> GetCultureConfigItems()
        {
            // Example: items with ATX_LCID 1031 and 1033 and one item without the attribute give
            // two entries, keyed by the CultureInfo of each LCID.
            return
                    StorageFindEntitiesUtility
                    .UseViewArgs(this)
                    .AppendEntityType<IItem>()
                    .WithTypeStrings("OTX_CONFIG_CULTURE")
                    .Execute()
                    .OfType<IItem>()
                    .Select(
                            x => (
                                    lcid: x.GetAttributeValue<int>(
                                                                    "ATX_LCID",
                                                                    defaultValue: -1
                                                                    ),
                                    item: x
                                    )
                        )
                    .Where(x => x.lcid != -1)
                    .ToDictionary(
                                    x => CultureInfo.GetCultureInfo(
                                                                     x.lcid
                                                                     ),
                                    x => x.item
                                    );
        }

        /// <summary>
        /// Null when the backing storage lacks hierarchy support. Otherwise TryGet wraps the
        /// backing hierarchy in a HierarchyProxy.
        /// </summary>
        public IReadonlyStorageHierarchy GetHierarchy()
        {
            return
                    (BackingStorage as IStorageHierarchySupport)
                    ?.GetHierarchy()
                    .TryGet(
                             x => new HierarchyProxy(
                                                     this,
                                                     x
                                                     )
                            );
        }

        public string GetName()
        {
            return BackingStorage.GetName();
        }

        /// <summary>
        /// The object is returned as the backing storage gives it. If it is an application object
        /// without a storage, this wrapper is attached to it first.
        /// </summary>
        public object GetObject(
            Type objectType,
            string key)
        {
            return TryInitializeApplicationObject(
                                                   BackingStorage
                                                   .GetObject(objectType, key)
                                                 );
        }

        /// <summary>
        /// The parent comes back through GetProxy, so a missing parent or an unproxyable kind gives
        /// null.
        /// </summary>
        public IEntity GetParentEntity(
            IEntity entity,
            string hierarchyName)
        {
            return
                GetProxy(
                         BackingStorage
                         .GetParentEntity(
                                           entity is EntityProxy p
                                               ? p.OriginEntity
                                               : entity,
                                           hierarchyName
                                           )
                         );
        }

        /// <summary>
        /// Every master key is wrapped with PrimaryKeyProxy.Get, including keys the caller never
        /// passed as proxies.
        /// </summary>
        public IEnumerable<IPrimaryKey> GetPermissionRedirectMasters(IPrimaryKey slaveKey)
        {
            return
                BackingStorage
                .GetPermissionRedirectMasters(
                                               slaveKey is PrimaryKeyProxy oslaveKey
                                                ? oslaveKey.OriginPrimaryKey
                                                : slaveKey
                                               )
                .Select(pkm => PrimaryKeyProxy.Get(this, pkm));
        }

        /// <summary>
        /// A null result from the backing storage stays null. Otherwise the converters run opposite
        /// to SetPermissions: the first wraps keys into proxies and the second unwraps them. A null
        /// userPrimaryKeys list is passed on as null.
        /// </summary>
        public UserPermissions<IPrimaryKey>
            GetPermissions(
                            IPrimaryKey entityPrimaryKey,
                            IEnumerable<IPrimaryKey> userPrimaryKeys
                            )
        {
            return
                BackingStorage
                .GetPermissions(
                                 entityPrimaryKey
                                 is PrimaryKeyProxy poriginEntityPrimaryKey
                                    ? poriginEntityPrimaryKey.OriginPrimaryKey
                                    : entityPrimaryKey,
                                 userPrimaryKeys
                                 ?.Select(
                                           upk => upk
                                                 is PrimaryKeyProxy pupk
                                                    ? pupk.OriginPrimaryKey
                                                    : upk
                                           )
                                 )?.ApplyKeyConverter(
                                                      pk => ApplicationLayerStorageUtility
                                                            .ConvertToPrimaryKeyProxy(
                                                                                       pk,
                                                                                       this
                                                                                       ),
                                                      pk => ApplicationLayerStorageUtility
                                                            .ConvertFromPrimaryKeyProxy(pk)
                                                      )
                                                  .AsReadOnly();
        }

        public IPrimaryKey GetPrimaryKeyByOriginKey(string originKey)
        {
            IPrimaryKey primaryKey = default;

            // A key listed in OriginKeyMisses returns null without asking the backing store.
            // Nothing in this class adds to the set; RunBulkImport only clears it.
            if (!OriginKeyMisses.Contains(originKey))
            {
                // Only backing keys that are found are wrapped below. A key that is not found
                // returns null.
                primaryKey = BackingStorage.GetPrimaryKeyByOriginKey(originKey);
            }

            if (primaryKey != null)
            {
                return PrimaryKeyProxy.Get(this, primaryKey);
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Each root entity is wrapped through GetProxy, so unproxyable kinds become null elements.
        /// </summary>
        public IEnumerable<IEntity> GetRootEntities(string hierarchyName)
        {
            return
                BackingStorage
                .GetRootEntities(hierarchyName)
                .Select(e => GetProxy(e));
        }

        /// <summary>
        /// Root folders are wrapped in FolderProxy directly, not through GetProxy.
        /// </summary>
        public IEnumerable<IFolder> GetRootFolders()
        {
            return
                BackingStorage
                .GetRootFolders()
                .Select(folder => new FolderProxy(this, folder));
        }

        /// <summary>
        /// The child is unwrapped. The path entities come back through GetProxy.
        /// </summary>
        public IEnumerable<IEntity> GetRootPathEntities(
            IEntity childEntity,
            string hierarchyName)
        {
            return
                BackingStorage
                .GetRootPathEntities(
                                      childEntity is EntityProxy p
                                        ? p.OriginEntity
                                        : childEntity,
                                      hierarchyName
                                      )
                .Select(e => GetProxy(e));
        }

        public IUser GetSystemUser()
        {
            // A persisted system user takes precedence. Otherwise the in-memory SystemUser is
            // returned, which holds every role and is privileged.
            var exists = StorageUtility
                        .TryLoadByOriginKey<IUser>(
                                                this,
                                                SYSTEM_USER_ORIGINKEY,
                                                out IUser systemUser
                                                );

            if (!exists) { return _systemUser; }

            // The loaded user is returned through AsPrivileged, mirroring the in-memory
            // SystemUser, whose IsPrivileged is always true.
            return systemUser.AsPrivileged();
        }

        /// <summary>
        /// HandleDefaultValueGenerator uses this to convert date defaults. A null user is passed to
        /// the backing storage as it is.
        /// </summary>
        public TimeZoneInfo GetTimeZone(IUser user)
        {
            return
                BackingStorage.GetStorageTimeZone(user)
                ?? ExternalServices.GetDefaultTimeZone();
        }

        /// <summary>
        /// Returns the proxy registered for the backing storage's current transaction. If none is
        /// registered, one is created with a warning, and null is returned when no transaction is
        /// open.
        /// </summary>
        public ITransaction GetTransaction()
        {
            return GetTransactionProxy();
        }

        /// <summary>
        /// Does nothing when the backing storage has no hierarchy support. The source hierarchy and
        /// the key set are passed unchanged.
        /// </summary>
        public void ImportHierarchy(
            IStorageHierarchySupport sourceStorageHierarchy,
            HashSet<IPrimaryKey> relevantKeys = null
            )
        {
            (BackingStorage as IStorageHierarchySupport)
            ?.ImportHierarchy(
                                    sourceStorageHierarchy,
                                    relevantKeys
                                    );
        }

        /// <summary>
        /// rootNodes is projected with Select directly, so it must not be null. Proxies in it are
        /// unwrapped, and other entities pass as they are.
        /// </summary>
        public bool IsContainedInHierarchy(
            IEntity entity,
            string hierarchyName,
            IEnumerable<IEntity> rootNodes
            )
        {
            return
                    BackingStorage
                    .IsContainedInHierarchy(
                                             entity is EntityProxy p
                                             ? p.OriginEntity
                                             : entity,
                                             hierarchyName,
                                             rootNodes.Select(
                                                              x => x is EntityProxy
                                                                    ? ((EntityProxy)x).OriginEntity
                                                                    : x
                                                              )
                                             );
        }

        public bool IsPermitted(
            IPrimaryKey entityPrimaryKey,
            IUser user,
            PermissionType permissionType
            )
        {
            // A null user is never permitted. Privileged users bypass the backing check entirely.
            if (user == null) { return false; }

            // This shortcut also lets the in-memory SystemUser through without the backing storage
            // ever seeing it.
            if (user.IsPermittedEverywhereOrPrivileged())
            {
                return true;
            }

            return
                BackingStorage
                .IsPermitted(
                                entityPrimaryKey is PrimaryKeyProxy pkp
                                ? pkp.OriginPrimaryKey
                                : entityPrimaryKey,
                                user is UserProxy up
                                ? up.OriginUser
                                : user,
                                permissionType
                                );
        }

        public IStorable Load(IPrimaryKey primaryKey)
        {
            if (primaryKey == null) { return null; }

            IStorable storable = null;

            // A key that is not a proxy loads itself, which lets foreign keys such as
            // SystemUserPrimaryKey resolve. The result is still wrapped.
            storable = primaryKey is PrimaryKeyProxy originKey
                        ? BackingStorage
                        .Load(originKey.OriginPrimaryKey)
                        : primaryKey.Load();

            // GetProxy gives null for storable kinds without a proxy type, so Load can return null
            // even when the backing storage found an object.
            return
                GetProxy(storable);
        }

        public void Maintain()
        {
            BackingStorage.Maintain();
        }

        /// <summary>
        /// Null entries are dropped by ExcludeNullValues before unwrapping, so a list holding only
        /// nulls sends an empty sequence.
        /// </summary>
        public bool RemovePermissionRedirects(IEnumerable<IPrimaryKey> slaveKeys)
        {
            return
                BackingStorage
                .RemovePermissionRedirects(
                                            slaveKeys.CheckNull().ExcludeNullValues()
                                            .Select(
                                                        slaveKey => slaveKey is PrimaryKeyProxy pkp
                                                        ? pkp.OriginPrimaryKey
                                                        : slaveKey
                                                        )
                                            );
        }

        /// <summary>
        /// Clears the override, so ForceValidation follows the loaded method's flag again, or is
        /// false without a method.
        /// </summary>
        public ApplicationLayerStorage ResetForceValidation()
        {
            _forceValidationOverride = null;

            return this;
        }

        public OperationDataResult<IEnumerable<IEntity>> RunBulkImport(
            BulkData importData,
            IEventLog log = null
            )
        {
            // The whole import runs in one scope and commits only if no exception occurs. Imported
            // keys are evicted from the proxy cache and the miss set is cleared, so later reads
            // see the new data.
            using (var scope = new TransactionScope(this))
            {
                // The capability check runs inside the scope, so an unsupported backing storage
                // leaves the scope uncommitted when NotImplementedException propagates.
                if (!(BackingStorage is IStorageBulkImport s))
                {
                    throw new NotImplementedException();
                }

                var opResult = s
                               .RunBulkImport(importData, log);

                foreach (IEntity entity in opResult.Data)
                {
                    // The data still holds backing entities at this point, so their keys match the
                    // origin-keyed proxy cache.
                    DictionaryUtility
                        .TryRemove(
                                    PrimaryKeyProxyMapping,
                                    entity.PrimaryKey
                                    );
                }
                OriginKeyMisses.Clear();

                // The results are wrapped only after the cache eviction, so the caller receives
                // fresh proxies for every imported entity.
                opResult.SetData(
                                 opResult.Data
                                 .Select(
                                          e => GetProxy(e)
                                         )
                                 );
                scope.Commit();

                return opResult;
            }
        }

        /// <summary>
        /// An unattached application object gets this wrapper as its storage before it reaches the
        /// backing storage. A StorageObject is unwrapped only for that check and is passed on
        /// whole.
        /// </summary>
        public void SetObject(
             Type objectType,
             string key,
             object o)
        {
            BackingStorage.SetObject(
                                      objectType,
                                      key,
                                      TryInitializeApplicationObject(o)
                                      );
        }

        /// <summary>
        /// The first converter unwraps proxies to origin keys and the second wraps origin keys into
        /// proxies, the reverse of GetPermissions. The optional users list has its proxies
        /// unwrapped, and other keys pass unchanged.
        /// </summary>
        public bool SetPermissions(
            EntityUserPermissions<IPrimaryKey> grantedPermissions,
            IEnumerable<IPrimaryKey> users = null
            )
        {
            return
                BackingStorage
                .SetPermissions(

                                 grantedPermissions.ApplyKeyConverter(
                                                                      pk => ApplicationLayerStorageUtility
                                                                            .ConvertFromPrimaryKeyProxy(pk),
                                                                      pk => ApplicationLayerStorageUtility
                                                                            .ConvertToPrimaryKeyProxy(
                                                                                pk,
                                                                                this
                                                                                )
                                                                      ),
                                 users?.Select(
                                               u => (u as PrimaryKeyProxy)?.OriginPrimaryKey
                                                    ?? u
                                               )
                                );
        }

        public void StoreWithDependencies(IStorable transientStorable)
        {
            // A calculated attribute stores its underlying storables. If it is also a proxy, it is
            // stored a second time as such.
            if (transientStorable
                is CalculatedAttribute calculatedAttribute)
            {
                StoreWithDependencies(
                                      calculatedAttribute.Storables
                                      );
            }

            // A storable that is neither a CalculatedAttribute nor a StorableProxy is ignored, so
            // nothing reaches the backing storage for it.
            if (transientStorable is StorableProxy storableProxy)
            {
                BackingStorage
                        .StoreWithDependencies(
                                                storableProxy.OriginStorable
                                                );
            }
        }

        public void StoreWithDependencies(IEnumerable<IStorable> transientStorables)
        {
            // Plain storables that are not proxies are left out here. Only proxies and the
            // contents of calculated attributes reach the backing storage.
            IEnumerable<IStorable> stdStorables = transientStorables
                .OfType<StorableProxy>()
                .Select(p => p.OriginStorable);

            // Storables from calculated attributes may be proxies or raw objects, so both are
            // unwrapped before the Union.
            IEnumerable<IStorable> calcAtrStorables = transientStorables
                .OfType<CalculatedAttribute>()
                .SelectMany(c => c.Storables);

            // Union also removes duplicates, so a storable passed directly and held by a
            // calculated attribute as well is stored once.
            BackingStorage
                .StoreWithDependencies(
                                        stdStorables.Union(
                                            calcAtrStorables.Select(
                                                                    s => s is StorableProxy p
                                                                            ? p.OriginStorable
                                                                            : s)
                                            )
                                        );
        }

        /// <summary>
        /// Returns default(T), which is false for bool, when no method is loaded or no selector is
        /// given. Context itself must not be null.
        /// </summary>
        public T TryGetFromMethod<T>(Func<IMethod, T> getMethod)
        {
            if (Context.Method != null && getMethod != null)
            {
                return getMethod(Context.Method);
            }

            return default;
        }

        /// <summary>
        /// Both parent and child are unwrapped independently, and the backing storage's result is
        /// returned as it is.
        /// </summary>
        public bool UpdateHierarchy(IEntity parent, IEntity child, string hierarchyName)
        {
            return
                    BackingStorage
                    .UpdateHierarchy(
                                      parent is EntityProxy p
                                      ? p.OriginEntity
                                      : parent,
                                      child is EntityProxy c
                                      ? c.OriginEntity
                                      : child,
                                      hierarchyName
                                      );
        }

        /// <summary>
        /// entities is projected directly, so it must not be null. Proxies are unwrapped to their
        /// origin entities.
        /// </summary>
        public void WithdrawAllSpecialPermissionsForEntities(IEnumerable<IEntity> entities)
        {
            BackingStorage
            .WithdrawAllSpecialPermissionsForEntities(
                                                       entities.Select(
                                                                       e => e is EntityProxy eProxy
                                                                            ? eProxy.OriginEntity
                                                                            : e
                                                                       )
                                                       );
        }

        /// <summary>
        /// Users are unwrapped on the way in. The affected entities come back through GetProxy.
        /// </summary>
        public IEnumerable<IEntity> WithdrawAllSpecialPermissionsForUsers(IEnumerable<IUser> users)
        {
            return
                BackingStorage
                .WithdrawAllSpecialPermissionsForUsers(
                                                        users.Select(
                                                                     u => u is UserProxy uProxy
                                                                        ? uProxy.OriginUser
                                                                        : u
                                                                     )
                                                        )
                .Select(e => GetProxy(e));
        }

        /// <summary>
        /// Fills default, display-name and system-generated attribute values for an entity in one
        /// transaction. Events are raised afterwards, or queued on the open transaction.
        /// </summary>
        internal IEnumerable<IStorable> CreateAttributes(
            IEntity entity,
            bool isCreation = false,
            bool continueOnError = false,
            string currentUserName = null,
            IUser currentUser = null
            )
        {
            // Inside a disable scope on this thread, the call only records the entity. A creation
            // flag stays true once set: for example, update followed by create gives true.
            if (_disableCreateAttributesScope
                .TryGetValue(
                              Thread.CurrentThread.ManagedThreadId,
                              out ConcurrentDictionary<IPrimaryKey, bool> value
                              )
                )
            {
                value
                    .AddOrUpdate(
                                  entity.PrimaryKey,
                                  isCreation,
                                  (_, existingIsCreation) =>
                                  existingIsCreation | isCreation
                                  );

                // An empty result here means nothing was generated yet. The storables are produced
                // when the owning scope replays the entity.
                return Enumerable.Empty<IStorable>();
            }

            List<IStorable> storables = new();

            // Generation, storing and auto-transitions share one scope and commit together. An
            // exception before Commit leaves the scope uncommitted.
            using (TransactionScope scope = new(this))
            {
                // Explicit user first, otherwise the current user from the user service, which may
                // also be null.
                currentUser = currentUser
                                      ?? CurrentUserEntity;

                // Generation works on the origin entity, while the auto-transitions and events
                // below still receive the caller's entity.
                IEntity originEntity = (entity is EntityProxy eProxy)
                                        ? eProxy.OriginEntity
                                        : entity;

                // The private overload appends to storables and may recurse into diagrams that
                // show an updated item, so the list can hold values for several entities.
                CreateAttributes(
                                  originEntity,
                                  isCreation,
                                  storables,
                                  continueOnError,
                                  currentUserName
                                  ?? CurrentUserName,
                                  currentUser
                                  );

                // Generated values are stored only for persistent entities. For transient ones
                // they stay attached and are saved with the entity.
                if (storables.Count > 0
                    && originEntity != null
                    && originEntity.IsPersistent
                    )
                {
                    BackingStorage
                        .StoreWithDependencies(storables);
                }

                // Auto-transitions run inside the same scope and fall back to the system user when
                // no user is known.
                Context?.Behaviours?.ReleaseBehaviour?.ExecuteAutoTransitions(entity, currentUser ?? GetSystemUser());

                scope.Commit();
            }

            // Runs after the scope is disposed. If an enclosing backing transaction is still open,
            // the event is queued on its proxy instead of firing now.
            TryRaiseEvents(entity, isCreation);

            return storables;
        }

        /// <summary>
        /// Returns null for storable kinds that have no proxy, and existing proxies unchanged. The
        /// proxy is not taken from PrimaryKeyProxyMapping.
        /// </summary>
        internal IStorable GetProxy(IStorable storable)
        {
            if (storable == null) { return null; }

            if (storable is StorableProxy)
            {
                return storable;
            }

            // Displays are tested before attributes, so an object implementing both interfaces
            // becomes an AttributeDisplayProxy.
            if (storable is IAttributeDisplay ad)
            {
                return new AttributeDisplayProxy(this, ad);
            }

            if (storable is IAttribute a)
            {
                // Attributes wrapped here carry no entity proxy, unlike those from
                // CreateTransientAttribute.
                return new AttributeProxy(this, a, entityProxy: null);
            }

            if (storable is IEntity e)
            {
                return GetProxy(e);
            }

            // Any other storable kind yields null, and callers such as Load pass that null on.
            return null;
        }

        /// <summary>
        /// The order matters when a backing object implements several interfaces: the first match
        /// decides the proxy type.
        /// </summary>
        internal IEntity GetProxy(IEntity entity)
        {
            if (entity == null) { return null; }

            if (entity is EntityProxy) { return entity; }

            // Example: a backing object implementing both IDiagram and IShape becomes a
            // DiagramProxy, because the diagram test comes first.
            if (entity is IDiagram d)
            {
                return new DiagramProxy(this, d);
            }

            if (entity is IFolder fo)
            {
                return new FolderProxy(this, fo);
            }

            if (entity is IFontStyle fs)
            {
                return new FontStyleProxy(this, fs);
            }

            if (entity is IItem i)
            {
                return new ItemProxy(this, i);
            }

            if (entity is ILane l)
            {
                return new LaneProxy(this, l);
            }

            if (entity is IShape s)
            {
                return new ShapeProxy(this, s);
            }

            if (entity is IUser u)
            {
                return new UserProxy(this, u);
            }

            if (entity is IUserGroup ug)
            {
                return new UserGroupProxy(this, ug);
            }

            if (entity is IFile fi)
            {
                return new FileProxy(this, fi);
            }

            // Entity kinds not listed above yield null.
            return null;
        }

        /// <summary>
        /// Returns the value to store. This is the method handler's result, or the input unchanged
        /// when no handler exists or when the same entity and attribute type is already inside its
        /// handler on this thread.
        /// </summary>
        internal object OnAttributeChange(
            IEntity entity,
            IAttribute attribute,
            object inputValue,
            HashSet<IEntity> changedEntities = null
            )
        {
            var changeHandler
                    = GetAttributeChangingEventHandler(
                                                        entity,
                                                        attribute.Type
                                                        );

            if (changeHandler == null)
            {
                return inputValue;
            }

            // store dependecy information to prevent loop

            if (_workingChangingEventHandlerSempaphore.Value is null)
            {
                // One dictionary per thread, created on that thread's first handled change.
                _workingChangingEventHandlerSempaphore.Value
                    = new Dictionary<IPrimaryKey, HashSet<string>>();
            }

            // Each entity key has its own set. Example: while A's type X is being handled, a
            // change to B's X runs its handler, but a nested change to A's X returns its input at
            // once.
            if (!_workingChangingEventHandlerSempaphore.Value.ContainsKey(entity.PrimaryKey))
            {
                _workingChangingEventHandlerSempaphore.Value.Add(
                                                            entity.PrimaryKey,
                                                            new HashSet<string>()
                                                            );
            }

            // If this entity and attribute type is already inside its handler, a nested change
            // returns the input unchanged instead of recursing.
            if (_workingChangingEventHandlerSempaphore.Value[entity.PrimaryKey].Contains(attribute.Type))
            {
                return inputValue;
            }
            else
            {
                _workingChangingEventHandlerSempaphore.Value[entity.PrimaryKey].Add(attribute.Type);
            }

            // delegate where the loop may exists

            try
            {
                // The handler receives the attribute's current value, the proposed input and the
                // optional set of changed entities, all for this entity, type and culture.
                return changeHandler
                    .OnValueChange(
                                   entity,
                                   attribute.Type,
                                   attribute.Culture,
                                   attribute.Value,
                                   inputValue,
                                   changedEntities
                                   );
            }
            finally
            {
                // Cleared in finally so that a throwing handler does not block later changes to
                // the same attribute.
                _workingChangingEventHandlerSempaphore.Value[entity.PrimaryKey].Remove(attribute.Type);
            }
        }

        /// <summary>
        /// TryRaiseEvents calls it when no transaction is open. The creation flag picks the hook
        /// name.
        /// </summary>
        internal void RaiseEvents(IEntity entity, bool isCreation)
        {
            if (!HooksDisabled)
            {
                if (isCreation)
                {
                    (entity as EntityProxy).TryRunServiceHooks(
                                                               "AVTX_EVENT_ELEMENT_CREATED"
                                                               );
                }
                else
                {
                    (entity as EntityProxy).TryRunServiceHooks(
                                                               "AVTX_EVENT_ELEMENT_UPDATED"
                                                               );
                }
            }

            // Only items notify the external system, and only in a sysadmin context. This happens
            // even when hooks are disabled.
            if (Context is ISysAdminContext sysAdminContext
                && entity is IItem item)
            {
                sysAdminContext.UpdateExternalSystem(item);
            }
        }

        /// <summary>
        /// Returns false when the id is not registered, for example when the proxy was already
        /// removed.
        /// </summary>
        internal bool RemoveTransaction(TransactionProxy transaction)
        {
            return
                _transactions.TryRemove(
                                        transaction.Id,
                                        out TransactionProxy _
                                        );
        }

        /// <summary>
        /// Returns false, or throws when throwExceptions is set, when the attribute type is not
        /// allowed for the entity under the method. With allowCultureChange, the culture is
        /// adjusted to the type's invariance instead of being rejected.
        /// </summary>
        internal bool TryTestAttributeTypeForEntity(
            IEntity entity,
            string type,
            CultureInfo culture,
            bool allowCultureChange,
            out CultureInfo validatedCulture,
            bool throwExceptions = false
            )
        {
            // validatedCulture starts as the caller's culture. The early returns for a null
            // entity, a blank type, validation off and application/ types therefore hand back the
            // input culture unchanged, even when it is null.
            validatedCulture = culture;

            if (entity == null)
            {
                if (throwExceptions)
                {
                    throw new MethodValidationException(
                        "Parameter entity is null in TestAttributeTypeForEntity.");
                }

                return false;
            }

            if (string.IsNullOrWhiteSpace(type))
            {
                if (throwExceptions)
                {
                    throw new MethodValidationException("Parameter type is null or white space in TestAttributeTypeForEntity.");
                }
                return false;
            }

            // From here on, a null culture counts as invariant. With allowCultureChange, this
            // adjusted value can reach validatedCulture below.
            if (culture == null) { culture = CultureInfo.InvariantCulture; }

            if (!ForceValidation) { return true; }

            if (type.StartsWith("application/", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            IAttributeType
                attributeType
                        = null;

            var consumerEntity = entity.TryCast<EntityProxy>();
            // The proxy's own method takes precedence over the context method.
            var method = consumerEntity?.Method ?? Context.Method;

            #region Only proceed for automatic attributes

            // ATC_ types are dynamic and are looked up on the proxy. A non-proxy entity with an
            // ATC_ type skips the lookup and leaves attributeType null.
            if (!type.StartsWith("ATC_", StringComparison.OrdinalIgnoreCase))
            {
                // The entity type is looked up for the origin entity but in the method chosen
                // above, which may be the proxy's rather than the context's.
                IEntity originEntity = entity is EntityProxy proxyEntity
                                        ? proxyEntity.OriginEntity
                                        : entity;

                IEntityType entityType
                    = MethodHelper
                    .FindEntityType(
                                     method,
                                     originEntity
                                     );

                if (entityType == null)
                {
                    if (throwExceptions)
                    {
                        throw new MissingEntityTypeException(originEntity.Type);
                    }

                    return false;
                }

                if (!entityType.AttributeTypes.ContainsKey(type))
                {
                    if (throwExceptions)
                    {
                        throw new MissingMethodEntityAttributeException(entityType, type);
                    }

                    return false;
                }

                attributeType = entityType
                                                .AttributeTypes[type];
            }
            else if (consumerEntity != null)
            {
                // Dynamic types come from the proxy itself, not from the method. An ATC_ type the
                // proxy does not offer is rejected.
                ReadOnlyDictionary<string, IAttributeType>
                    dynamicTypes
                        = consumerEntity
                        .GetDynamicAttributeTypes();

                if (!dynamicTypes
                        .ContainsKey(type)
                    )
                {
                    if (throwExceptions)
                    {
                        throw new WrongDynamicAttributeException(entity, type);
                    }

                    return false;
                }
                attributeType = dynamicTypes[type];
            }

            #endregion

            #region Check culture

            // Example with allowCultureChange: an invariant type asked for a specific culture
            // yields InvariantCulture and true. A culture-specific type keeps the given culture,
            // even when that is invariant, and still returns true.
            if (allowCultureChange)
            {
                if (attributeType == null)
                {
                    // problematic case, if no data cached

                    validatedCulture = culture;
                }
                else
                {
                    validatedCulture =
                        attributeType.IsInvariantCulture
                        ? CultureInfo.InvariantCulture
                        : culture;
                }
            }
            else
            {
                // attributeType can be null here, namely for an ATC_ type on a non-proxy entity,
                // and then this line throws NullReferenceException.
                if (attributeType.IsInvariantCulture
                    && culture.LCID != CultureInfo.InvariantCulture.LCID
                    || !attributeType.IsInvariantCulture
                    && culture.LCID == CultureInfo.InvariantCulture.LCID
                    )
                {
                    if (throwExceptions)
                    {
                        throw new CultureConflictedException(
                                                              attributeType,
                                                              culture
                                                              );
                    }
                    return false;
                }
            }

            #endregion

            return true;
        }

        /// <summary>
        /// Recursive worker. For updated items it also regenerates values on diagrams that contain
        /// the item through structure-building shapes, always with continueOnError set for those
        /// diagrams.
        /// </summary>
        private void CreateAttributes(
            IEntity entity,
            bool isCreation,
            List<IStorable> storables,
            bool continueOnError = false,
            string currentUserName = null,
            IUser currentUser = null
            )
        {
            // A null entity adds nothing and does not throw, even without continueOnError.
            if (entity == null) { return; }

            try
            {
                // Generation needs both validation and a typed entity. An entity with a blank Type
                // gets nothing from this method, because the diagram pass below also requires a
                // typed item.
                if (ForceValidation && !string.IsNullOrWhiteSpace(entity.Type))
                {
                    IEntityType entityType
                        = MethodHelper
                        .FindEntityType(
                                         Context.Method,
                                         entity
                                         );

                    if (entityType == null)
                    {
                        throw new MissingEntityTypeException(entity.Type);
                    }

                    // Read once per entity. Every culture-specific attribute type gets one value
                    // per culture in this set.
                    HashSet<CultureInfo> dataCultures = Context.DataCultures;

                    // The ordered list fixes the order in which values are generated and appended
                    // to storables.
                    foreach (AttributeTypeRef attrTypeRef in entityType.OrderedAttributeTypes)
                    {
                        // Attribute refs whose type is missing from the method are skipped
                        // silently.
                        if (!TryGetFromMethod(m => m.AttributeTypes.ContainsKey(attrTypeRef.Key)))
                        {
                            continue;
                        }

                        // Looked up by the ref's key. Below, the type's Key selects existing
                        // values and its Name is used for writing new ones.
                        IAttributeType attrType = TryGetFromMethod(m => m.AttributeTypes[attrTypeRef.Key]);

                        // A null culture list means no culture filter, so this holds the values of
                        // every culture for this type.
                        IEnumerable<IAttribute> existingAttributes
                            = entity.GetAttributes(
                                                    StorageUtility.YieldThis(attrType.Key),
                                                    null
                                                    );

                        // Invariant types get exactly one value, in the invariant culture. All
                        // other types get one value per data culture.
                        IEnumerable<CultureInfo> cultures
                            = attrType.IsInvariantCulture
                                ? _invariantDataCultureArray
                                : (IEnumerable<CultureInfo>)dataCultures;

                        // Generators of any other kind match none of the three branches and
                        // produce nothing here.
                        ValueGenerator valueGenerator = attrTypeRef.ValueGenerator;

                        if (valueGenerator is DefaultValueGenerator defaultValueGenerator)
                        {
                            if (isCreation)
                            {
                                // Existing values are keyed by LCID. Two attributes in the same
                                // culture would make ToDictionary throw, and that throw is
                                // swallowed only when continueOnError is set.
                                HandleDefaultValueGenerator(
                                                             storables,
                                                             entity,
                                                             attrType,
                                                             existingAttributes.ToDictionary(a => a.Culture.LCID),
                                                             cultures,
                                                             defaultValueGenerator,
                                                             currentUser
                                                             );
                            }
                        }
                        else if (valueGenerator is DisplayNameValueGenerator)
                        {
                            if (isCreation)
                            {
                                HandleDisplayNameValueGenerator(
                                                                 storables,
                                                                 entity,
                                                                 entityType,
                                                                 attrType,
                                                                 existingAttributes.ToDictionary(a => a.Culture.LCID)
                                                                 );
                            }
                        }
                        else if (valueGenerator is SystemValueGenerator systemValueGenerator)
                        {
                            // System values are handled on creation and on update alike. The
                            // handler decides from the generator's OnCreate and OnChange flags.
                            HandleSystemValueGenerator(
                                                        isCreation,
                                                        storables,
                                                        entity,
                                                        currentUserName,
                                                        currentUser,
                                                        attrType,
                                                        systemValueGenerator
                                                        );
                        }
                    }

                    // Dynamic defaults are filled on every call, creation or update, but only for
                    // cultures that still have no value.
                    if (entity is EntityProxy entityProxy)
                    {
                        foreach (KeyValuePair<string, IAttributeType> dynamicType in entityProxy.GetDynamicAttributeTypes())
                        {
                            IEnumerable<CultureInfo> dynamicCultures
                                = dynamicType.Value.IsInvariantCulture
                                    ? _invariantDataCultureArray
                                    : (IEnumerable<CultureInfo>)Context.DataCultures;

                            foreach (CultureInfo culture in dynamicCultures)
                            {
                                if (entity.GetAttribute(dynamicType.Key, culture) == null
                                    && dynamicType.Value is DynamicAttributeType dynamicAttributeType)
                                {
                                    // A null default leaves the culture empty, and no storable is
                                    // added for it.
                                    object defaultValue = dynamicAttributeType.GetDefaultValue(culture);

                                    if (defaultValue != null)
                                    {
                                        storables.AddRange(
                                                            StorageUtility.SetTransientAttributeValue(
                                                                                                       entity,
                                                                                                       dynamicType.Key,
                                                                                                       culture,
                                                                                                       defaultValue
                                                                                                       )
                                                            );
                                    }
                                }
                            }
                        }
                    }
                }

                // Updating an item can change the generated values of diagrams that show it.
                // Interface and unknown shape refs are excluded.
                if (ForceValidation
                    && !isCreation
                    && entity is IItem item
                    && !string.IsNullOrWhiteSpace(item.Type)
                    && Context.Method.ItemTypes.TryGetValue(item.Type, out IItemType itemType))
                {
                    // Example: an item type whose two diagram mappings both list shape key S as
                    // structure-building yields S once, thanks to Distinct.
                    string[] structureShapeTypes = itemType
                        .OrderedDiagramMappings
                        .SelectMany(m => m.OrderedShapes)
                        .Where(
                                s => s.IsStructureBuilding
                                     && !CommonUtility.HasAnyFlag(
                                                                   s.Type,
                                                                   ShapeRefType.Interface,
                                                                   ShapeRefType.Unknown
                                                                   )
                                )
                        .Select(s => s.Key)
                        .Distinct()
                        .ToArray();

                    // Association diagrams are left out, and each diagram is processed once even
                    // when the item appears on it in several shapes.
                    IEnumerable<IDiagram> diagrams = item
                        .GetShapes(structureShapeTypes)
                        .Select(s => s.Diagram)
                        .ExcludeAssociationDiagrams()
                        .DistinctBy(d => d.PrimaryKey);

                    foreach (IDiagram diagram in diagrams)
                    {
                        // The diagram's values are appended to the same storables list, so they
                        // are stored with the item's values in the caller's single transaction.
                        CreateAttributes(
                                          diagram,
                                          false,
                                          storables,
                                          true,
                                          currentUserName,
                                          currentUser
                                          );
                    }
                }
            }
            catch (Exception)
            {
                // With continueOnError, any exception is swallowed, and storables gathered before
                // it are kept and stored by the caller.
                if (!continueOnError)
                {
                    throw;
                }
            }
        }

        /// <summary>
        /// Returns false without calling the backing storage when it does not support the command.
        /// Otherwise a fresh command carries the origin user.
        /// </summary>
        private bool Execute(ICacheUserPermissionsCommand command)
        {
            if (!StorageFindEntitiesUtility.SupportsCommand<ICacheUserPermissionsCommand>(BackingStorage))
            {
                return false;
            }

            CacheUserPermissionsCommand originCommand
                = new CacheUserPermissionsCommand(
                                                   command.User is UserProxy userProxy
                                                       ? userProxy.OriginUser
                                                       : command.User
                                                   );

            return BackingStorage.Execute(originCommand);
        }

        private bool Execute(IGetReferenceCountArgs args)
        {
            if (!StorageFindEntitiesUtility.SupportsCommand<IGetReferenceCountArgs>(BackingStorage))
            {
                return false;
            }

            // A new command is built so the caller's args keep their proxy. Only Count is copied
            // back, and only on success.
            GetReferenceCount originCommand = new GetReferenceCount
            {
                Direction = args.Direction,
                ReferencedEntity = args.ReferencedEntity is EntityProxy entityProxy
                                       ? entityProxy.OriginEntity
                                       : args.ReferencedEntity,
                ReferenceStorableTypes = args.ReferenceStorableTypes,
                ReferenceTypes = args.ReferenceTypes,
                ReferencingStorableTypes = args.ReferencingStorableTypes,
                ReferencingTypes = args.ReferencingTypes
            };

            if (BackingStorage.Execute(originCommand))
            {
                args.Count = originCommand.Count;

                return true;
            }

            return false;
        }

        /// <summary>
        /// Registers a proxy for a backing transaction it has not seen, for example one begun
        /// directly on the backing storage. Later calls then receive that same proxy.
        /// </summary>
        private TransactionProxy GetTransactionProxy()
        {
            ITransaction originTransaction = BackingStorage.GetTransaction();

            if (originTransaction == null) { return null; }

            if (!_transactions.TryGetValue(originTransaction.Id, out TransactionProxy transaction))
            {
                LoggingUtility.LogWarning(Context.EventLog, eventId: 0, "Unknown transaction requested. Possibly a mix of levels.");

                transaction = _transactions.GetOrAdd(
                    key: originTransaction.Id,
                    valueFactory: unused => new TransactionProxy(
                                                                  this,
                                                                  originTransaction
                                                                  )
                    );
            }

            return transaction;
        }

        /// <summary>
        /// Only cultures without a value are filled. Unparsable text quietly falls back to the
        /// type's default, for example "abc" as Integer becomes 0.
        /// </summary>
        private void HandleDefaultValueGenerator(
            List<IStorable> storables,
            IEntity entity,
            IAttributeType attrType,
            Dictionary<int, IAttribute> existingValues,
            IEnumerable<CultureInfo> cultures,
            DefaultValueGenerator defaultValueGenerator,
            IUser user = null
            )
        {
            foreach (CultureInfo culture in cultures)
            {
                // Existing values are matched by LCID, so a culture that already has a value keeps
                // it.
                if (existingValues.ContainsKey(culture.LCID)) { continue; }

                // A localized generator supplies text per LCID. Otherwise one Value serves every
                // culture.
                string defaultValue = defaultValueGenerator is LocalizedDefaultValueGenerator localizedGenerator
                                        ? localizedGenerator.GetValue(culture.LCID)
                                        : defaultValueGenerator.Value;

                object value;

                switch (attrType.DataType)
                {
                    case AttributeDataType.Boolean:
                        // A failed parse leaves false. bool.TryParse accepts true or false in any
                        // letter case.
                        bool.TryParse(defaultValue, out bool boolValue);
                        value = boolValue;
                        break;

                    case AttributeDataType.Integer:
                        // Parsed with the invariant culture and no thousands separators: "-42"
                        // gives -42, while "1,000" fails and gives 0.
                        int.TryParse(defaultValue, NumberStyles.Integer, CultureInfo.InvariantCulture, out int intValue);
                        value = intValue;
                        break;

                    case AttributeDataType.Float:
                        // Invariant culture, so "1.5" gives 1.5, while "1,5" fails and gives 0.
                        double.TryParse(defaultValue, NumberStyles.Float, CultureInfo.InvariantCulture, out double doubleValue);
                        value = doubleValue;
                        break;

                    case AttributeDataType.Date:
                        // A failed parse leaves DateTime.MinValue, which is still passed on to the
                        // conversion.
                        DateTime.TryParse(defaultValue, CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out DateTime dateValue);
                        // Parsed as local time, then converted to the user's storage time zone or
                        // the default zone.
                        value = TimeZoneInfo.ConvertTime(dateValue, GetTimeZone(user));
                        break;

                    case AttributeDataType.Timespan:
                        // Example: "01:30:00" gives one and a half hours, and unparsable text
                        // gives TimeSpan.Zero.
                        TimeSpan.TryParse(defaultValue, CultureInfo.InvariantCulture, out TimeSpan timeSpanValue);
                        value = timeSpanValue;
                        break;

                    default:
                        // Any other data type is converted from the raw text through the proxy's
                        // storage conversion, with the culture and the entity.
                        value = AttributeProxy.ConvertToStorageValue(
                                                                      attrType.DataType,
                                                                      attrType,
                                                                      culture,
                                                                      this,
                                                                      defaultValue,
                                                                      null,
                                                                      entity
                                                                      );
                        break;
                }

                // Written under attrType.Name, while existing values were read by attrType.Key.
                storables.AddRange(
                                    StorageUtility.SetTransientAttributeValue(
                                                                               entity,
                                                                               attrType.Name,
                                                                               culture,
                                                                               value
                                                                               )
                                    );
            }
        }

        /// <summary>
        /// Fills only the current UI culture, and only when that culture is mandatory in the
        /// context and still has no value. The value is the entity type's localized display name,
        /// and other cultures get nothing.
        /// </summary>
        private void HandleDisplayNameValueGenerator(
            List<IStorable> storables,
            IEntity entity,
            IEntityType entityType,
            IAttributeType attrType,
            Dictionary<int, IAttribute> existingValues
            )
        {
            if (Context.MandatoryCultures.Contains(CultureInfo.CurrentUICulture)
                && !existingValues.ContainsKey(CultureInfo.CurrentUICulture.LCID))
            {
                storables.AddRange(
                                    StorageUtility.SetTransientAttributeValue(
                                                                               entity,
                                                                               attrType.Name,
                                                                               CultureInfo.CurrentUICulture,
                                                                               FrameworkServicesLocalizationUtility.GetLocalizedDisplayName(
                                                                                                                                             entityType,
                                                                                                                                             this,
                                                                                                                                             CultureInfo.CurrentUICulture,
                                                                                                                                             CultureVariant.Standard
                                                                                                                                             )
                                                                               )
                                    );
            }
        }

        /// <summary>
        /// Computes one invariant-culture value from the generator type when the creation or update
        /// flag allows it. It drops the value in viewer role when the generator asks for that, and
        /// otherwise appends the result to storables.
        /// </summary>
        private void HandleSystemValueGenerator(
            bool isCreation,
            List<IStorable> storables,
            IEntity entity,
            string currentUserName,
            IUser currentUser,
            IAttributeType attrType,
            SystemValueGenerator systemValueGenerator
            )
        {
            if (isCreation)
            {
                if (!systemValueGenerator.OnCreate) { return; }
            }
            else
            {
                // Every update, whatever the generator's flags, marks the entity as no longer an
                // unmodified copy.
                StorageUtility.SetSystemAttributeValue(entity, "application/x-attribute.is-unmodified-copy", false);

                if (!systemValueGenerator.OnChange) { return; }
            }

            // hasValue stays false when the data type does not fit the generator type, and then
            // nothing is written.
            object value = null;
            bool hasValue = false;
            AttributeDataType dataType = attrType.DataType;

            switch (systemValueGenerator.Type)
            {
                case SystemValueGeneratorType.NewGuid:
                    if (IsTextDataType(dataType))
                    {
                        // Format "N" gives 32 hexadecimal digits without hyphens.
                        value = Guid.NewGuid().ToString("N");
                        hasValue = true;
                    }
                    break;

                case SystemValueGeneratorType.NewShortenGuid:
                    if (IsTextDataType(dataType))
                    {
                        value = GuidUtility.ToShortGuidString(Guid.NewGuid());
                        hasValue = true;
                    }
                    break;

                case SystemValueGeneratorType.CurrentUser:
                    if (IsTextDataType(dataType))
                    {
                        // The explicit name wins. Otherwise the user service's current name is
                        // used, which may be null and is still written.
                        value = currentUserName ?? CurrentUserName;
                        hasValue = true;
                    }
                    else if (dataType == AttributeDataType.LinkedEntity)
                    {
                        string userOriginKey = (currentUser ?? CurrentUserEntity)?.OriginKey;

                        // Linked-entity values are written as "||" + origin key + "||". With no
                        // user the value is null, and null is still written.
                        value = userOriginKey == null
                                    ? null
                                    : "||" + userOriginKey + "||";
                        hasValue = true;
                    }
                    break;

                case SystemValueGeneratorType.CurrentComputerName:
                    if (IsTextDataType(dataType))
                    {
                        // The name of the machine running this code, not the client's.
                        value = Environment.MachineName;
                        hasValue = true;
                    }
                    break;

                case SystemValueGeneratorType.CurrentDateTime:
                    if (dataType == AttributeDataType.MultiLineText
                        || dataType == AttributeDataType.Date
                        || dataType == AttributeDataType.Timestamp
                        || dataType == AttributeDataType.Timestamp)
                    {
                        // Stored as UTC. No time-zone conversion happens here, unlike date
                        // defaults.
                        value = DateTime.UtcNow;
                        hasValue = true;
                    }
                    break;
            }

            // In viewer role, generated values are dropped and the call stack is logged, so
            // viewing does not write values such as timestamps.
            if (hasValue && systemValueGenerator.ProhibitChangeByViewer)
            {
                // The service is looked up only when a value exists and the generator forbids
                // viewer changes. Without a context service, the value is kept.
                IContextService contextService = ServiceLocator.Current.GetService<IContextService>();

                if (contextService != null && contextService.CurrentRole == Role.Viewer)
                {
                    LoggingUtility.LogWarning(
                                               Context.EventLog,
                                               0,
                                               "(in VIEWER mode) the system value generator for attribute type {AttributeType} is trying to set a value on entity with origin key {OriginKey}. Call stack:",
                                               attrType.Name,
                                               entity.OriginKey
                                               );
                    LoggingUtility.LogWarning(
                                               Context.EventLog,
                                               0,
                                               ReflectionHelpers.GetStackTrace(". ")
                                               );

                    hasValue = false;
                }
            }

            if (hasValue)
            {
                storables.AddRange(
                                    StorageUtility.SetTransientAttributeValue(
                                                                               entity,
                                                                               attrType.Name,
                                                                               CultureInfo.InvariantCulture,
                                                                               value
                                                                               )
                                    );
            }

            // Only MultiLineText and Html count as text for these generators.
            bool IsTextDataType(AttributeDataType type)
            {
                return type == AttributeDataType.MultiLineText
                       || type == AttributeDataType.MultiLineText
                       || type == AttributeDataType.Html;
            }
        }

        /// <summary>
        /// Interface shapes of deleted items that sit on surviving diagrams are rewired to a new
        /// placeholder item, so that the diagrams keep their connections. Where the method has no
        /// placeholder type, the shape is deleted and its connections are healed instead. Returns
        /// the rewired shapes.
        /// </summary>
        private IEnumerable<IShape> ReplaceInterfacesWithPlaceholders(IEnumerable<IEntity> entities)
        {
            if (entities == null) { return Enumerable.Empty<IShape>(); }

            ReleaseCycleBehaviourBase releaseBehaviour = Context.Behaviours.ReleaseBehaviour;

            // Without a release behaviour, no shape is rewired or deleted, and Delete then clears
            // no overviews either.
            if (releaseBehaviour == null) { return Enumerable.Empty<IShape>(); }

            HashSet<IEntity> entitiesHashSet = new HashSet<IEntity>(entities);

            // Only shapes of the deleted items themselves are considered, and only those whose
            // shape and diagram are not being deleted as well.
            List<IShape> interfaceShapes = entities
                .SelectMany(e => e is IItem item ? item.GetShapes() : Enumerable.Empty<IShape>())
                .Where(
                        s => !entitiesHashSet.Contains(s)
                             && !entitiesHashSet.Contains(s.Diagram)
                             && ShapeUtility.HasShapeRefType(s, ShapeRefType.Interface)
                        )
                .ToList();

            List<IShape> placeholderShapes = new List<IShape>();

            // All rewiring commits together. An exception part way leaves the scope uncommitted.
            using (TransactionScope scope = new TransactionScope(this))
            {
                foreach (IShape interfaceShape in interfaceShapes)
                {
                    // The placeholder shape type is looked up per diagram type, so one diagram may
                    // get a placeholder while another deletes the shape and heals its connections.
                    if (MethodHelper.FindItemType(
                                                   Context.Method,
                                                   "STX_PROCESS_INTERFACE_PLACEHOLDER",
                                                   interfaceShape.Diagram.Type
                                                   ) == null)
                    {
                        ShapeUtility.DeleteAndHealStructureBuildingConnections(interfaceShape);

                        continue;
                    }

                    // Created through this wrapper, so the placeholder is a proxy and is stored
                    // through StoreWithDependencies below.
                    IItem placeholder = CreateTransientItem(ItemKind.OBJ);

                    placeholder.Type = "OTX_PROCESS_INTERFACE_PLACEHOLDER";

                    // The last subjacent version of the original item supplies the name. If there
                    // is none, the name falls back to the localized word.
                    IEntity subjacentVersionEntity = releaseBehaviour
                                                     .GetSubjacentVersionEntities(interfaceShape.Item)
                                                     .LastOrDefault();

                    // The name is evaluated per culture: the last subjacent version's AT_NAME,
                    // otherwise the localized word "Interface".
                    Func<CultureInfo, object> nameFactory
                        = culture => (subjacentVersionEntity == null
                                         ? null
                                         : StorageUtility.GetAttributeValue(subjacentVersionEntity, "AT_NAME", culture))
                                     ?? Context.GetStrings(culture).Localize("Interface");

                    StorageUtility.SetAttributeValue(placeholder, "AT_NAME", nameFactory);

                    // The edge lists are copied with ToList because rewiring changes them during
                    // enumeration.
                    foreach (IShape sourceShape in interfaceShape.GetSourceShapes().ToList())
                    {
                        // Each neighbour swaps its edge from the original item to the placeholder,
                        // so the connection survives at the item level.
                        IItem sourceItem = sourceShape.Item;
                        sourceItem.RemoveTargetItem(interfaceShape.Item);
                        sourceItem.AddTargetItem(placeholder);
                    }

                    foreach (IShape targetShape in interfaceShape.GetTargetShapes().ToList())
                    {
                        IItem targetItem = targetShape.Item;
                        targetItem.RemoveSourceItem(interfaceShape.Item);
                        targetItem.AddSourceItem(placeholder);
                    }

                    // The shape is pointed at the placeholder and retyped only after its edges
                    // have been moved.
                    interfaceShape.Item = placeholder;
                    interfaceShape.Type = "STX_PROCESS_INTERFACE_PLACEHOLDER";

                    // Storing the placeholder proxy sends its origin item, with dependencies, to
                    // the backing storage inside this scope.
                    StoreWithDependencies(placeholder);

                    placeholderShapes.Add(interfaceShape);
                }

                scope.Commit();
            }

            return placeholderShapes;
        }

        /// <summary>
        /// Temporarily swaps a UserProxy for its origin user. Any other user object is passed as it
        /// is.
        /// </summary>
        private bool Search(IMyInfoCountArgs myInfoCountArgs)
        {
            IUser assignedTo = myInfoCountArgs.AssignedTo;

            if (assignedTo is UserProxy userProxy)
            {
                myInfoCountArgs.AssignedTo = userProxy.OriginUser;
            }

            bool result = BackingStorage.Execute(myInfoCountArgs);

            // The caller's user object is restored after the backing call.
            myInfoCountArgs.AssignedTo = assignedTo;

            return result;
        }

        private bool Search(IGetOriginKeysArgs args)
        {
            if (StorageFindEntitiesUtility.SupportsCommand<IGetOriginKeysArgs>(BackingStorage))
            {
                GetOriginKeysArgs originArgs
                    = new GetOriginKeysArgs(
                                             args.PrimaryKeys
                                             .Select(x => x is PrimaryKeyProxy pkp ? pkp.OriginPrimaryKey : x)
                                             );

                bool result = BackingStorage.Execute(originArgs);

                if (result)
                {
                    // Result keys are wrapped with PrimaryKeyProxy.Get, so callers get proxy keys
                    // even when they passed origin keys.
                    args.Result = originArgs.Result
                                  .ToDictionary(
                                                 x => (IPrimaryKey)PrimaryKeyProxy.Get(this, x.Key),
                                                 x => x.Value
                                                 );
                }

                return result;
            }

            // Fallback without backing support: keys that do not load to an entity make GetValue
            // return null, and reading OriginKey from it then throws.
            Dictionary<IPrimaryKey, IEntity> entities = args.PrimaryKeys
                                                        .Select(x => x.Load())
                                                        .OfType<IEntity>()
                                                        .ToDictionary(x => x.PrimaryKey);

            // The fallback keys are the caller's keys as given, and entities are matched to them
            // by their own PrimaryKey.
            args.Result = args.PrimaryKeys
                          .ToDictionary(
                                         x => x,
                                         x => entities.GetValue(x).OriginKey
                                         );

            return true;
        }

        /// <summary>
        /// With backing support, the file is unwrapped and the results are wrapped, and a null
        /// SearchResult stays null.
        /// </summary>
        private bool Search(ILinkedToFileArgs args)
        {
            EntityQuerySupport querySupport = new EntityQuerySupport();

            if (BackingStorage.Execute(querySupport)
                && querySupport.SupportedCommandTypes.Contains(typeof(ILinkedToFileArgs)))
            {
                LinkedToFileArgs originArgs
                    = new LinkedToFileArgs(
                                            args.File is FileProxy fileProxy
                                                ? fileProxy.OriginalFile
                                                : args.File
                                            );

                bool result = BackingStorage.Execute(originArgs);

                args.SearchResult = originArgs.SearchResult
                                    ?.Select(e => GetProxy(e))
                                    .AsReadOnly();

                return result;
            }

            if (args == null) { return false; }

            // Without backing support, every LinksValue attribute type is searched for the file's
            // origin key across items and diagrams, with PermissionType.None.
            IEnumerable<string> linkAttributeTypes = Context.Method.AttributeTypesByDataType
                                                     .GetValue(AttributeDataType.LinksValue)
                                                     .Select(a => a.Key);

            args.SearchResult = StorageFindEntitiesUtility.FindEntities<IItem, IDiagram>(
                                                                                          this,
                                                                                          null,
                                                                                          null,
                                                                                          linkAttributeTypes,
                                                                                          null,
                                                                                          args.File.OriginKey,
                                                                                          true,
                                                                                          null,
                                                                                          null,
                                                                                          PermissionType.None
                                                                                          );

            return true;
        }

        /// <summary>
        /// Without backing support, the command still succeeds, with an empty stopword dictionary.
        /// </summary>
        private bool Search(IGetStopwordsArgs args)
        {
            EntityQuerySupport querySupport = new EntityQuerySupport();

            if (BackingStorage.Execute(querySupport)
                && querySupport.SupportedCommandTypes.Contains(typeof(IGetStopwordsArgs)))
            {
                return BackingStorage.Execute(args);
            }

            args.Stopwords = new Dictionary<CultureInfo, StopwordSet>();

            return true;
        }

        /// <summary>
        /// Both items must be ItemProxy instances. Otherwise the result is empty and the call
        /// reports false.
        /// </summary>
        private bool Search(IConnectionItemsArgs args)
        {
            ItemProxy item1 = args?.Item1 as ItemProxy;
            ItemProxy item2 = args?.Item2 as ItemProxy;

            if (item1 == null || item2 == null)
            {
                args.SearchResult = Enumerable.Empty<IItem>();

                return false;
            }

            EntityQuerySupport querySupport = new EntityQuerySupport();

            // The backing query runs only outside a transaction and for persistent items.
            // Otherwise the result is computed in memory, so uncommitted changes are visible.
            if (!BackingStorage.IsInTransaction
                && item1.IsPersistent
                && item2.IsPersistent
                && BackingStorage.Execute(querySupport)
                && querySupport.SupportedCommandTypes.Contains(typeof(IConnectionItemsArgs)))
            {
                ConnectionItemsQuery query
                    = new ConnectionItemsQuery(
                                                item1.OriginItem,
                                                item2.OriginItem,
                                                args.Direction,
                                                args.ConnectionTypes
                                                );

                bool result = BackingStorage.Execute(query);

                args.SearchResult = result
                                        ? query.SearchResult.Select(i => new ItemProxy(this, i))
                                        : Enumerable.Empty<IItem>();

                return result;
            }

            HashSet<IItem> connections = new HashSet<IItem>();

            // Example: A targets connection C, and C targets B. With Item1 A, Item2 B and
            // Direction Target, the result is C. Direction Source looks from Item2 to Item1
            // instead.
            if (args.Direction.In(Direction.Target, Direction.Both))
            {
                connections.UnionWith(
                                       item1.GetTargetItems()
                                       .Where(
                                               connectionsFromSource => connectionsFromSource.GetTargetItems().Contains(item2)
                                                                        && (args.ConnectionTypes.IsEmpty()
                                                                            || connectionsFromSource.Type.In(args.ConnectionTypes))
                                               )
                                       );
            }

            if (args.Direction.In(Direction.Source, Direction.Both))
            {
                connections.UnionWith(
                                       item2.GetTargetItems()
                                       .Where(
                                               connectionsFromSource => connectionsFromSource.GetTargetItems().Contains(item1)
                                                                        && (args.ConnectionTypes == null
                                                                            || args.ConnectionTypes.IsEmpty()
                                                                            || connectionsFromSource.Type.In(args.ConnectionTypes))
                                               )
                                       );
            }

            args.SearchResult = connections;

            return true;
        }

        private bool Search(IGroupArgs args)
        {
            return BackingStorage.Execute(args);
        }

        /// <summary>
        /// The shape must be a ShapeProxy. Otherwise the result is empty and the call reports
        /// false.
        /// </summary>
        private bool Search(IConnectedShapesArgs args)
        {
            ShapeProxy shape = args?.Shape as ShapeProxy;

            if (shape == null)
            {
                args.SearchResult = Enumerable.Empty<IShape>();

                return false;
            }

            EntityQuerySupport querySupport = new EntityQuerySupport();

            if (!BackingStorage.IsInTransaction
                && shape.IsPersistent
                && BackingStorage.Execute(querySupport)
                && querySupport.SupportedCommandTypes.Contains(typeof(IConnectedShapesArgs)))
            {
                ConnectedShapesQuery query
                    = new ConnectedShapesQuery(
                                                shape.OriginShape,
                                                args.Direction,
                                                args.ShapeTypes,
                                                args.EdgeTypes,
                                                args.Limit
                                                );

                bool result = BackingStorage.Execute(query);

                args.SearchResult = result
                                        ? query.SearchResult.Select(s => new ShapeProxy(this, s))
                                        : Enumerable.Empty<IShape>();

                return result;
            }

            HashSet<IShape> connectedShapes = new HashSet<IShape>();

            // Walks shape to edge to connected shape. Edges are filtered by EdgeTypes and the far
            // ends by ShapeTypes, and each connected shape is kept once.
            if (args.Direction.In(Direction.Source, Direction.Both))
            {
                foreach (IShape edge in shape.GetSourceShapes(args.EdgeTypes))
                {
                    foreach (IShape connectedShape in edge.GetSourceShapes(args.ShapeTypes))
                    {
                        connectedShapes.Add(connectedShape);
                    }
                }
            }

            if (args.Direction.In(Direction.Target, Direction.Both))
            {
                foreach (IShape edge in shape.GetTargetShapes(args.EdgeTypes))
                {
                    foreach (IShape connectedShape in edge.GetTargetShapes(args.ShapeTypes))
                    {
                        connectedShapes.Add(connectedShape);
                    }
                }
            }

            // A limit of 0 or less means no limit.
            if (args.Limit > 0)
            {
                args.SearchResult = connectedShapes.Take(args.Limit);
            }
            else
            {
                args.SearchResult = connectedShapes;
            }

            return true;
        }

        /// <summary>
        /// Returns the utility's success flag. Each result pairs a connection with the connected
        /// item, both wrapped in ItemProxy.
        /// </summary>
        private bool Search(IConnectionAndConnectedItemsArgs args)
        {
            if (args == null) { return false; }

            ItemProxy item = args.Item as ItemProxy;

            if (item == null)
            {
                args.SearchResultWithConnections = Array.Empty<ConnectionAndConnected<IItem>>();

                return false;
            }

            // The projection is lazy, so the proxies are created when the caller enumerates the
            // result.
            args.SearchResultWithConnections = StorageUtility
                                               .GetConnectionAndConnectedItems(
                                                                                item.OriginItem,
                                                                                args.Direction,
                                                                                args.ConnectedTypes,
                                                                                args.ConnectionTypes,
                                                                                out bool result,
                                                                                args.Limit
                                                                                )
                                               .Select(
                                                        tuple => new ConnectionAndConnected<IItem>(
                                                                                                    new ItemProxy(this, tuple.Connection),
                                                                                                    new ItemProxy(this, tuple.Connected)
                                                                                                    )
                                                        );

            return result;
        }

        /// <summary>
        /// Same pattern as the connection variant: an ItemProxy is required, and the connected
        /// items are wrapped lazily.
        /// </summary>
        private bool Search(IConnectedItemsArgs args)
        {
            if (args == null) { return false; }

            ItemProxy item = args.Item as ItemProxy;

            if (item == null)
            {
                args.SearchResult = Enumerable.Empty<IItem>();

                return false;
            }

            args.SearchResult = StorageUtility
                                .GetConnectedItems(
                                                    item.OriginItem,
                                                    args.Direction,
                                                    args.ConnectedTypes,
                                                    args.ConnectionTypes,
                                                    out bool result,
                                                    args.Limit
                                                    )
                                .Select(i => new ItemProxy(this, i));

            return result;
        }

        private bool Search(IViaShapesConnectedItemsArgs args)
        {
            if (args == null) { return false; }

            if (args.Items == null)
            {
                args.SearchResult = Enumerable.Empty<IItem>();

                return false;
            }

            // A lazy projection that is run again by each later use. Entries that are not proxies
            // become null and fail the Any check below.
            IEnumerable<ItemProxy> items = args.Items.Select(i => i as ItemProxy);

            if (items.Any(ip => ip == null))
            {
                args.SearchResult = Enumerable.Empty<IItem>();

                return false;
            }

            EntityQuerySupport querySupport = new EntityQuerySupport();

            if (!BackingStorage.IsInTransaction
                && items.All(i => i.IsPersistent)
                && BackingStorage.Execute(querySupport)
                && querySupport.SupportedCommandTypes.Contains(typeof(IViaShapesConnectedItemsArgs)))
            {
                ViaShapesConnectedItemsQuery query
                    = new ViaShapesConnectedItemsQuery(
                                                        items.Select(i => i.OriginItem),
                                                        args.Direction,
                                                        args.ConnectedShapeOrItemTypes,
                                                        args.ConnectionShapeOrItemTypes,
                                                        args.Paging
                                                        );

                bool result = BackingStorage.Execute(query);

                args.SearchResult = result
                                        ? query.SearchResult.Select(i => new ItemProxy(this, i))
                                        : Enumerable.Empty<IItem>();

                return result;
            }

            // Defaults: page size 1073741823 when the size is not positive, page 1 when the page
            // is not positive. Example: size 10, page 3 skips 20 and takes 10.
            Paging paging = args.Paging ?? new Paging();

            if (paging.PageSize <= 0L)
            {
                paging.PageSize = 1073741823L;
            }

            if (paging.Page <= 0L)
            {
                paging.Page = 1L;
            }

            HashSet<IItem> connectedItems = new HashSet<IItem>();
            // An empty filter accepts every shape. Otherwise a shape passes when either its own
            // type or its item's type is listed.
            ICollection<string> relationFilter = args.ConnectionShapeOrItemTypes.ToHashSet();
            ICollection<string> relatedFilter = args.ConnectedShapeOrItemTypes.ToHashSet();

            Func<IShape, bool> isRelation
                = c => relationFilter.IsEmpty()
                       || relationFilter.Contains(c.Type)
                       || relationFilter.Contains(c.Item.Type);

            Func<IShape, bool> isRelated
                = c => relatedFilter.IsEmpty()
                       || relatedFilter.Contains(c.Type)
                       || relatedFilter.Contains(c.Item.Type);

            // Walks shape to relation shape to related shape in both directions, over every shape
            // of every given item, collecting each related item once.
            foreach (IShape shape in items
                                     .SelectMany(i => i.GetShapes())
                                     .OrderBy(s => s.Diagram.OriginKey))
            {
                foreach (IShape relationShape in shape.GetSourceShapes().Where(isRelation))
                {
                    foreach (IShape relatedShape in relationShape.GetSourceShapes().Where(isRelated))
                    {
                        connectedItems.Add(relatedShape.Item);
                    }
                }

                foreach (IShape relationShape in shape.GetTargetShapes().Where(isRelation))
                {
                    foreach (IShape relatedShape in relationShape.GetTargetShapes().Where(isRelated))
                    {
                        connectedItems.Add(relatedShape.Item);
                    }
                }
            }

            args.SearchResult = connectedItems
                                .Skip((int)paging.PageSize * ((int)paging.Page - 1))
                                .Take((int)paging.PageSize);

            if (args.Paging != null)
            {
                // Written only when the caller passed a Paging object. Example: 25 results, size
                // 10, page 2 gives true because 25 > 20.
                args.Paging.HasProbablyMorePages = connectedItems.Count > paging.PageSize * paging.Page;
            }

            return true;
        }

        private bool Search(ISearchArgs searchArgs)
        {
            // Proxies are swapped for origins only for the backing call and restored afterwards,
            // so the caller's args keep their proxies.
            EntityProxy selectedEntity = searchArgs.Paging?.SelectedEntity as EntityProxy;

            if (selectedEntity != null)
            {
                searchArgs.Paging.SelectedEntity = selectedEntity.OriginEntity;
            }

            // Only a successful search has its results wrapped. On failure, SearchResult stays as
            // the backing storage left it.
            bool result = BackingStorage.Execute(searchArgs);

            if (result)
            {
                searchArgs.SearchResult = searchArgs.SearchResult
                                          .Select(e => GetProxy(e))
                                          .AsReadOnly();
            }

            if (selectedEntity != null)
            {
                searchArgs.Paging.SelectedEntity = selectedEntity;
            }

            return result;
        }

        /// <summary>
        /// Unlike the other searches, there is nothing to unwrap here. Only support is checked, and
        /// successful results are wrapped.
        /// </summary>
        private bool Search(ICustomSearchArgs customSearchArgs)
        {
            if (!StorageFindEntitiesUtility.SupportsCommand<ICustomSearchArgs>(BackingStorage))
            {
                return false;
            }

            bool result = BackingStorage.Execute(customSearchArgs);

            if (result)
            {
                customSearchArgs.SearchResult = customSearchArgs.SearchResult
                                                .Select(e => GetProxy(e))
                                                .AsReadOnly();
            }

            return result;
        }

        private bool Search(IFindArgs findArgs)
        {
            // Both values are swapped for origin entities only for the backing call, but only the
            // selected entity is restored afterwards.
            EntityProxy selectedEntity = findArgs.Paging?.SelectedEntity as EntityProxy;
            EntityProxy hierarchyParent = findArgs.Hierarchy?.Parent as EntityProxy;

            if (selectedEntity != null)
            {
                findArgs.Paging.SelectedEntity = selectedEntity.OriginEntity;
            }

            if (hierarchyParent != null)
            {
                // The hierarchy parent is not restored after the call, so it stays the origin
                // entity.
                findArgs.Hierarchy.Parent = hierarchyParent.OriginEntity;
            }

            // The type check below runs only when at least one container kind is requested and
            // type strings are given.
            bool isElementContainerSearch = findArgs?.ItemKindFilter?.Contains(ItemKind.ElementContainer) ?? false;
            bool isVersionContainerSearch = findArgs?.ItemKindFilter?.Contains(ItemKind.VersionContainer) ?? false;
            ICollection<string> typeStringFilterHashSet = findArgs?.TypeStringFilter?.ToHashSet();

            // Rejects filters that ask for a version type together with its own element or version
            // container type. Mixing containers of different element types is allowed.
            if ((isElementContainerSearch || isVersionContainerSearch)
                && typeStringFilterHashSet.IsNotEmpty()
                && typeStringFilterHashSet.Any(
                    typeString =>
                    {
                        // Example: a version type V with element container type E. The filter {V,
                        // E} with kind ElementContainer throws, while {E} alone or {V} alone
                        // passes.
                        ReleaseCycleElementType elementType
                            = Context.Behaviours.ReleaseBehaviour.GetReleaseCycleElementType(typeString);

                        if (elementType == null) { return false; }

                        if (elementType.VersionType == typeString)
                        {
                            return isElementContainerSearch && typeStringFilterHashSet.Contains(elementType.ElementContainerType)
                                   || isVersionContainerSearch && typeStringFilterHashSet.Contains(elementType.VersionContainerType);
                        }

                        if (isVersionContainerSearch && elementType.VersionContainerType == typeString)
                        {
                            return typeStringFilterHashSet.Contains(elementType.VersionType);
                        }

                        return isElementContainerSearch
                               && elementType.ElementContainerType == typeString
                               && typeStringFilterHashSet.Contains(elementType.VersionType);
                    }))
            {
                throw new InvalidOperationException("Searching for version containers and element containers of the same release cycle element type is not supported!");
            }

            findArgs.AttributeFilter?.GetKeywordFilter();

            bool result = BackingStorage.Execute(findArgs);

            if (result)
            {
                findArgs.SearchResult = findArgs.SearchResult
                                        .Select(e => GetProxy(e))
                                        .AsReadOnly();
            }

            if (selectedEntity != null)
            {
                findArgs.Paging.SelectedEntity = selectedEntity;
            }

            return result;
        }

        private bool Search(IViewArgs viewArgs)
        {
            // This is the args object sent to the backing storage: either the caller's args or a
            // copy with a culture filled in.
            IViewArgs viewQuery = viewArgs;
            EntityProxy selectedEntity = viewArgs.Paging?.SelectedEntity as EntityProxy;
            EntityProxy hierarchyParent = viewArgs.Hierarchy?.Parent as EntityProxy;

            if (selectedEntity != null)
            {
                viewArgs.Paging.SelectedEntity = selectedEntity.OriginEntity;
            }

            // As in the find search, the hierarchy parent stays the origin entity after the call.
            if (hierarchyParent != null)
            {
                viewArgs.Hierarchy.Parent = hierarchyParent.OriginEntity;
            }

            // A null culture is replaced by the default data culture in a copied query, so the
            // caller's args are left unmodified.
            if (viewArgs != null && viewArgs.Culture == null)
            {
                viewQuery = new EntityViewQuery(
                                                 viewArgs.OrderByTypes,
                                                 viewArgs.Paging,
                                                 viewArgs.EntityTypeFilter,
                                                 viewArgs.TypeStringFilter,
                                                 viewArgs.AttributeFilter,
                                                 ExternalServices.GetDataCulture(),
                                                 viewArgs.ItemKindFilter,
                                                 viewArgs.ContextToken,
                                                 viewArgs.LastVersionStrategy,
                                                 viewArgs.PermissionType,
                                                 viewArgs.Hierarchy
                                                 );
            }

            // The same container mixing check as in the find search, applied to the caller's args.
            bool isElementContainerSearch = viewArgs?.ItemKindFilter?.Contains(ItemKind.ElementContainer) ?? false;
            bool isVersionContainerSearch = viewArgs?.ItemKindFilter?.Contains(ItemKind.VersionContainer) ?? false;
            ICollection<string> typeStringFilterHashSet = viewArgs?.TypeStringFilter?.ToHashSet();

            if ((isElementContainerSearch || isVersionContainerSearch)
                && typeStringFilterHashSet.IsNotEmpty()
                && typeStringFilterHashSet.Any(
                    typeString =>
                    {
                        ReleaseCycleElementType elementType
                            = Context.Behaviours.ReleaseBehaviour.GetReleaseCycleElementType(typeString);

                        if (elementType == null) { return false; }

                        if (elementType.VersionType == typeString)
                        {
                            return isElementContainerSearch && typeStringFilterHashSet.Contains(elementType.ElementContainerType)
                                   || isVersionContainerSearch && typeStringFilterHashSet.Contains(elementType.VersionContainerType);
                        }

                        if (isVersionContainerSearch && elementType.VersionContainerType == typeString)
                        {
                            return typeStringFilterHashSet.Contains(elementType.VersionType);
                        }

                        return isElementContainerSearch
                               && elementType.ElementContainerType == typeString
                               && typeStringFilterHashSet.Contains(elementType.VersionType);
                    }))
            {
                throw new InvalidOperationException("Searching for version containers and element containers of the same release cycle element type is not supported!");
            }

            // View queries must not contain keyword filters. Find queries prepare them instead.
            viewQuery.AttributeFilter?.ThrowIfContainsKeywordFilter();

            bool result = BackingStorage.Execute(viewQuery);

            if (result)
            {
                // Results are read from viewQuery but written to the caller's viewArgs, so a
                // copied query still delivers to the caller.
                viewArgs.SearchResult = viewQuery.SearchResult
                                        .Select(e => GetProxy(e))
                                        .AsReadOnly();
            }

            // The copy shares the caller's Paging object, so this restore also covers the copied
            // query.
            if (selectedEntity != null)
            {
                viewArgs.Paging.SelectedEntity = selectedEntity;
            }

            return result;
        }

        /// <summary>
        /// Returns the input itself, so a StorageObject stays a StorageObject, and an object that
        /// already has a storage keeps it.
        /// </summary>
        private object TryInitializeApplicationObject(object o)
        {
            if (o == null) { return null; }

            object applicationObject = o is StorageObject storageObject
                                        ? storageObject.Object
                                        : o;

            if (applicationObject is IApplicationObject initializable
                && initializable.Storage == null)
            {
                initializable.Storage = this;
            }

            return o;
        }

        /// <summary>
        /// Inside a transaction, events are queued on its proxy for later. Otherwise they fire
        /// immediately.
        /// </summary>
        private void TryRaiseEvents(IEntity entity, bool isCreation)
        {
            // Looking up the proxy also registers one for an unknown backing transaction, so
            // events never fire immediately while a backing transaction is open.
            TransactionProxy transaction = GetTransactionProxy();

            if (transaction != null)
            {
                transaction.AddOrUpdateEvent(entity, isCreation);

                return;
            }

            RaiseEvents(entity, isCreation);
        }

        /// <summary>
        /// Shared single-element culture list, used wherever an attribute type is culture
        /// invariant.
        /// </summary>
        private static readonly CultureInfo[] _invariantDataCultureArray
            = new[] { CultureInfo.InvariantCulture };

        /// <summary>
        /// The message states whether the type is invariant and gives the rejected culture's LCID.
        /// </summary>
        public class CultureConflictedException : MethodValidationException
        {
            public CultureConflictedException(
                                                IAttributeType type,
                                                CultureInfo culture)
                : base(
                        "The attribute type '{0}' is {1}. The given culture {2} is not allowed!",
                        type.Name,
                        type.IsInvariantCulture ? "culture invariant" : "culture specific",
                        culture.LCID
                        )
            { }
        }

        /// <summary>
        /// The message is formatted with string.Format, so literal braces in a message must be
        /// doubled.
        /// </summary>
        public class MethodValidationException : ApplicationException
        {
            public MethodValidationException(
                string message,
                params object[] args)
                : base(string.Format(message, args)) { }
        }

        public class MissingEntityTypeException : MethodValidationException
        {
            public MissingEntityTypeException(string type)
                :
                base(
                     "The entity type '{0}' could not be found in method!",
                     type
                     )
            { }
        }

        public class MissingMethodEntityAttributeException : MethodValidationException
        {
            public MissingMethodEntityAttributeException(
                                                            IEntityType entityType,
                                                            string attributeKey)
                :
                base(
                     "The entity type {0} has not associated attribute type with key '{1}' could not be found in method!",
                     entityType.Name,
                     attributeKey
                     )
            { }
        }

        /// <summary>
        /// Type keeps the missing key, for example the shape type rejected by
        /// CreateTransientAttributeDisplay.
        /// </summary>
        public class MissingMethodEntryException<TMethodEntry>
            :
                MethodValidationException
            where TMethodEntry : IMethodEntry
        {
            public MissingMethodEntryException(string key)
                :
                base(
                     "The {0} with key '{1}' could not be found in method!",
                     typeof(TMethodEntry).Name,
                     key
                     )
            {
                Type = key;
            }

            public string Type { get; private set; }
        }

        /// <summary>
        /// Thrown only for ATC_ types that a proxy's dynamic attribute types do not contain.
        /// </summary>
        public class WrongDynamicAttributeException : MethodValidationException
        {
            public WrongDynamicAttributeException(
                                                   IEntity entity,
                                                   string attributeKey)
                :
                base(
                     "The entity with Origin Key {0} has not assoicated "
                     +
                     "an dynamic attribute type with key '{1}' could not be found in method!",
                     entity.OriginKey,
                     attributeKey
                     )
            { }
        }

        /// <summary>
        /// Only the scope that created the thread's entry removes it and replays the deferred
        /// entities. Keys that no longer load to an entity are skipped.
        /// </summary>
        private class DisableCreateAttributesScope : ResetScope
        {
            private readonly bool _continueOnError;
            private readonly bool _createAttributesAfterwards;
            /// <summary>
            /// True only for the outermost scope on its thread, the one whose factory created the
            /// entry.
            /// </summary>
            private readonly bool _created;
            private readonly IUser _currentUser;
            private readonly ApplicationLayerStorage _storage;
            private readonly int _threadId;

            public DisableCreateAttributesScope(
                                                 ApplicationLayerStorage storage,
                                                 int threadId,
                                                 IUser currentUser,
                                                 bool continueOnError,
                                                 bool createAttributesAfterwards)
            {
                {
                    // created becomes true only if this scope's factory ran, which marks it as the
                    // outermost scope on its thread.
                    bool created = false;

                    // we use lazy loading, because we normally use this in the frontend
                    // -> website is the thread that is initializing
                    // and so we can pick up the information in ReleaseScope

                    storage
                        ._disableCreateAttributesScope
                        .GetOrAdd(
                                  threadId,
                                  _ => { created = true; return new ConcurrentDictionary<IPrimaryKey, bool>(); }
                                  );

                    _created = created;
                }

                _storage = storage;
                // ReleaseScope is handed to the ResetScope base class as its reset action.
                _reset = ReleaseScope;
                _currentUser = currentUser;
                _continueOnError = continueOnError;
                _threadId = threadId;
                _createAttributesAfterwards = createAttributesAfterwards;
            }

            private void ReleaseScope()
            {
                // Removing the entry first ends the deferral, so the CreateAttributes calls below
                // do real work instead of recording again.
                if (_created
                    // its the thread that initialized the scope, remove everything
                    && _storage._disableCreateAttributesScope
                        .TryRemove(
                                   _threadId,
                                   out ConcurrentDictionary<IPrimaryKey, bool> createAttributesList
                                   )
                    && _createAttributesAfterwards)
                {
                    foreach (var entity in createAttributesList)
                    {
                        // Entities are loaded again by key, so the replay sees their current
                        // state. The recorded flag chooses creation or update.
                        if (entity.Key.Load() is IEntity originEntity)
                        {
                            // The stored user and name are passed explicitly, so the replay does
                            // not depend on who is current at release time.
                            _storage.CreateAttributes(
                                                      originEntity,
                                                      entity.Value,
                                                      _continueOnError,
                                                      currentUserName: _currentUser?.Name,
                                                      currentUser: _currentUser
                                                      );
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Holds what Delete must read before the backing delete: the entity, its containers and
        /// its variant data.
        /// </summary>
        private class EntityAndContainer
        {
            public IEntity Entity { get; set; }

            public VariantMetaData Variant { get; set; }

            internal ReleaseCycleBehaviourBase.Containers Containers { get; set; }
        }

        /// <summary>
        /// In-memory privileged user with fixed names and all roles. Setters and custom data throw
        /// NotSupportedException.
        /// </summary>
        private class SystemUser : IUser
        {
            private readonly List<IAttribute> _attributes;
            private readonly ApplicationLayerStorage _storage;
            private SystemUserPrimaryKey _primaryKey;

            public SystemUser(ApplicationLayerStorage storage)
            {
                _storage = storage;
                _attributes = new List<IAttribute>();
                // Two name attributes and six role flags, all set to true, make up the whole
                // attribute list.
                _attributes
                    .Add(
                            new StaticAttribute(
                                                 _storage,
                                                 this,
                                                 "ATX_FIRST_NAME",
                                                 "Evvitor"
                                                 )
                            );
                _attributes
                    .Add(
                            new StaticAttribute(
                                                 _storage,
                                                 this,
                                                 "ATX_LAST_NAME",
                                                 "System"
                                                 )
                            );
                _attributes
                    .Add(
                            new StaticAttribute(
                                                 _storage,
                                                 this,
                                                 "ATX_ROLE_ADMINISTRATOR",
                                                 true
                                                 )
                            );
                _attributes
                    .Add(
                            new StaticAttribute(
                                                 _storage,
                                                 this,
                                                 "ATX_ROLE_ARCHITECT",
                                                 true
                                                 )
                            );
                _attributes
                    .Add(
                            new StaticAttribute(
                                                 _storage,
                                                 this,
                                                 "ATX_ROLE_ANALYZER",
                                                 true
                                                 )
                            );
                _attributes
                    .Add(
                            new StaticAttribute(
                                                 _storage,
                                                 this,
                                                 "ATX_ROLE_APPROVER",
                                                 true
                                                 )
                            );
                _attributes
                    .Add(
                            new StaticAttribute(
                                                 _storage,
                                                 this,
                                                 "ATX_ROLE_EDITOR",
                                                 true
                                                 )
                            );
                _attributes
                    .Add(
                            new StaticAttribute(
                                                 _storage,
                                                 this,
                                                 "ATX_ROLE_VIEWER",
                                                 true
                                                 )
                            );

                _primaryKey = new SystemUserPrimaryKey(this);
            }

            public bool IsPersistent
            {
                get
                {
                    return false;
                }
            }

            public bool IsPrivileged
            {
                get
                {
                    return true;
                }
            }

            public bool IsTransient
            {
                get
                {
                    return true;
                }
            }

            /// <summary>
            /// The setters of these fixed values throw NotSupportedException instead of ignoring
            /// the write.
            /// </summary>
            public string Name
            {
                get { return "SYSTEM"; }
                set { throw new NotSupportedException(); }
            }

            public string OriginApp
            {
                get { return "Evvitor"; }
                set { throw new NotSupportedException(); }
            }

            public string OriginKey
            {
                get { return SYSTEM_USER_ORIGINKEY; }
                set { throw new NotSupportedException(); }
            }

            public string Password
            {
                get { return null; }
                set { throw new NotSupportedException(); }
            }

            public IPrimaryKey PrimaryKey
            {
                get
                {
                    return _primaryKey;
                }
            }

            public IEntity ReleaseVersionEntity
            {
                get { return null; }
                set { throw new NotSupportedException(); }
            }

            public IStorage Storage
            {
                get
                {
                    return _storage;
                }
            }

            public string Type
            {
                get { return "UTX_SYSTEM"; }
                set { throw new NotSupportedException(); }
            }

            public object AddOrUpdateCustomData(
                string key,
                Func<string, object> addValueFactory,
                Func<string, object, object> updateValueFactory)
            {
                throw new NotSupportedException();
            }

            public void AddUserGroup(IUserGroup userGroup)
            {
                throw new NotSupportedException();
            }

            /// <summary>
            /// Types are compared with the method's entry comparer, so a method must be loaded.
            /// Cultures are compared with ==, which for CultureInfo is reference equality, unlike
            /// the LCID comparison in GetAttributes.
            /// </summary>
            public IAttribute GetAttribute(string type, CultureInfo culture)
            {
                return _attributes
                    .FirstOrDefault(a =>
                                    _storage.Context.Method.MethodEntryComparer.Equals(type, a.Type) &&
                                    a.Culture == culture);
            }

            public IEnumerable<IAttribute> GetAttributes(
                IEnumerable<string> types,
                IEnumerable<CultureInfo> cultures)
            {
                // A null type list or culture list means no filter on that side.
                var typeHashSet = types == null ? null : new HashSet<string>(types, _storage.Context.Method.MethodEntryComparer);
                var lcidHashSet = cultures == null ? null : new HashSet<int>(cultures.Select(c => c.LCID));

                return _attributes
                    .Where(a =>
                            (typeHashSet == null || typeHashSet.Contains(a.Type)) &&
                            (lcidHashSet == null || lcidHashSet.Contains(a.Culture.LCID)));
            }

            public object GetCustomData(string key)
            {
                throw new NotSupportedException();
            }

            public object GetOrAddCustomData(string key, Func<string, object> valueFactory)
            {
                throw new NotSupportedException();
            }

            /// <summary>
            /// Returns every user group the storage finds, not a stored membership list.
            /// </summary>
            public IEnumerable<IUserGroup> GetUserGroups()
            {
                return
                    _storage
                    .FindEntities<IUserGroup>();
            }

            public void RemoveCustomData(string key)
            {
                throw new NotSupportedException();
            }

            /// <summary>
            /// Removing a group always reports false, while adding one throws.
            /// </summary>
            public bool RemoveUserGroup(IUserGroup userGroup)
            {
                return false;
            }

            /// <summary>
            /// Every SystemUserPrimaryKey is equal to every other and compares as 0 with it. Any
            /// other key compares as greater.
            /// </summary>
            private class SystemUserPrimaryKey : IPrimaryKey
            {
                private SystemUser _user;

                internal SystemUserPrimaryKey(SystemUser user)
                {
                    _user = user;
                }

                public IStorage Storage
                {
                    get
                    {
                        return _user.Storage;
                    }
                }

                /// <summary>
                /// Example: comparing with a key of any other type returns 1, and comparing with
                /// another system user key returns 0.
                /// </summary>
                public int CompareTo(object obj)
                {
                    if (!(obj is SystemUserPrimaryKey)) { return 1; }

                    return 0;
                }

                public int CompareTo(IPrimaryKey other)
                {
                    if (!(other is SystemUserPrimaryKey))
                    {
                        return 1;
                    }

                    return 0;
                }

                public bool Equals(IPrimaryKey other)
                {
                    return other is SystemUserPrimaryKey;
                }

                /// <summary>
                /// Returns the owning in-memory user, so no storage is consulted.
                /// </summary>
                public IStorable Load()
                {
                    return _user;
                }

                /// <summary>
                /// A fixed key string, the same for every instance.
                /// </summary>
                public string ToKeyString()
                {
                    return "___SYSTEM_USER_PRIMARY_KEY___";
                }
            }
        }
    }
}
