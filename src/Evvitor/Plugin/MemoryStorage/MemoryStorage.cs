namespace Evvitor.Plugin.MemoryStorage
{
	using System;
	using System.Collections.Generic;
	using System.Diagnostics;
	using System.Globalization;
	using System.IO;
	using System.IO.Packaging;
	using System.Linq;
	using System.Reflection;
	using System.Runtime.CompilerServices;
	using System.Text.RegularExpressions;
	using System.Threading;
	using System.Threading.Tasks;

	using Evvitor.Base.Framework;
	using Evvitor.Base.Framework.FrameworkServices;
	using Evvitor.Base.Framework.FrameworkServices.Configuration;
	using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
	using Evvitor.Base.Framework.FrameworkServices.Permissions;
	using Evvitor.Base.Framework.FrameworkServices.Permissions.Utilities;
	using Evvitor.Base.Framework.FrameworkServices.Services;
	using Evvitor.Base.Framework.FrameworkServices.Storage;
	using Evvitor.Base.Framework.FrameworkServices.Storage.Hierarchies;
	using Evvitor.Base.Framework.FrameworkServices.Utilities;
	using Evvitor.Base.Framework.Exceptions;
	using Evvitor.Base.Framework.Services;
	using Evvitor.Base.Framework.Services.ContextService;
	using Evvitor.Base.Framework.Storage;
	using Evvitor.Base.Framework.Utilities;

	/// <summary>
	/// A implementation of a <see cref="IStorage"/> inside a memory that can handle changes made by different thread-id's in the same system as transaction.
	/// </summary>
	[Serializable]
	internal sealed class MemoryStorage : IStorageHierarchySupport, IStorageSaving
	{
		/// <summary>
		/// The URI for the mappings
		/// </summary>
		internal static readonly Uri MappingsUri = PackUriHelper.CreatePartUri(new Uri("/Objects/mappings.xml", UriKind.Relative));

		/// <summary>
		/// The uri for the permission redirects
		/// </summary>
		internal static readonly Uri PermissionRedirectUri = PackUriHelper.CreatePartUri(new Uri("/Objects/permissionredirects.json", UriKind.Relative));

		/// <summary>
		/// The uri for the permissions
		/// </summary>
		internal static readonly Uri PermissionsUri = PackUriHelper.CreatePartUri(new Uri("/Objects/permissions.json", UriKind.Relative));
		internal static readonly Uri StorageUri = PackUriHelper.CreatePartUri(new Uri("Storage.xml", UriKind.Relative));
		private const string MAPPINGS_URI = "/Objects/mappings.xml";
		private const string PERMISSIONREDIRECTS_URI = "/Objects/permissionredirects.json";
		private const string PERMISSIONS_URI = "/Objects/permissions.json";

		#region constants
		private const string PROP_COMPRESSEDREADING = "compressedreading";
		private const string PROP_FILENAME = "filename";
		private const string PROP_NOBACKUP = "nobackup";
		private const string PROP_TEMPORARY = "temporary";
		private const string PROP_WITHOUT_FILE_WRITING = "withoutfilewriting";
		private const string STORAGE_URI = "Storage.xml";

		#endregion constants

		/// <summary>
		/// One shared array is reused when reading relation attributes, instead of allocating one
		/// per call.
		/// </summary>
		private static readonly CultureInfo[] _invariantDataCultureArray = new CultureInfo[] { CultureInfo.InvariantCulture };

		#region fields

		private readonly List<CultureInfo> _allEncounteredCultures;
		/// <summary>
		/// These parent-to-children maps use dictionaries as sets, and the value is always null.
		/// Entries without a parent sit under the virtual keys, and an inner set is removed once it
		/// becomes empty.
		/// </summary>
		private readonly Dictionary<MemoryPrimaryKey, Dictionary<MemoryAttributeDisplayPrimaryKey, object>> _attributeDisplayKeys;
		private readonly Dictionary<MemoryPrimaryKey, Dictionary<MemoryAttributePrimaryKey, object>> _attributeKeys;
		private readonly Dictionary<MemoryPrimaryKey, Dictionary<MemoryPrimaryKey, object>> _childDiagrams;
		private readonly Dictionary<MemoryPrimaryKey, Dictionary<MemoryPrimaryKey, object>> _childFolders;
		private readonly Dictionary<MemoryPrimaryKey, Dictionary<MemoryPrimaryKey, object>> _childItems;
		/// <summary>
		/// Weak references keep this map from holding primary keys alive. A collected target makes
		/// GetPrimaryKeyByOriginKey return null, and lookups ignore case.
		/// </summary>
		private readonly Dictionary<string, WeakReference> _originKeys;
		/// <summary>
		/// Maps a typed key to its serialized text and type. Objects saved in the package enter
		/// this cache only on first access.
		/// </summary>
		private readonly Dictionary<string, (string, Type)> _serializedStorageObjects;
		private readonly Dictionary<MemoryPrimaryKey, MemoryStorable> _storables;
		/// <summary>
		/// This caches reflected dependency properties per concrete type, keyed by full type name.
		/// </summary>
		private readonly Dictionary<string, List<PropertyInfo>> _storageDependencyMarkedProperties;

		/// <summary>
		/// The trash bin folder key
		/// </summary>
		private readonly MemoryPrimaryKey _trashBinFolderKey;

		private readonly MemoryPrimaryKey _virtualDiagramKey;
		private readonly MemoryPrimaryKey _virtualItemKey;
		private readonly MemoryPrimaryKey _virtualRootFolderKey;
		private readonly Dictionary<MemoryPrimaryKey, Dictionary<MemoryPrimaryKey, object>> _diagramShapes;
		private readonly Dictionary<MemoryPrimaryKey, Dictionary<MemoryPrimaryKey, object>> _diagramLanes;
		private readonly ManyToManyRelationCollection<MemoryPrimaryKey, IItem, MemoryPrimaryKey, IDiagram> _itemDiagramLinkRelations;
		private readonly Dictionary<MemoryPrimaryKey, Dictionary<MemoryPrimaryKey, object>> _itemShapes;
		private readonly ManyToManyRelationCollection<MemoryPrimaryKey, IItem, MemoryPrimaryKey, IItem> _itemRelations;
		private readonly ManyToManyRelationCollection<MemoryPrimaryKey, IShape, MemoryPrimaryKey, IShape> _shapeRelations;
		private readonly ManyToManyRelationCollection<MemoryPrimaryKey, IUser, MemoryPrimaryKey, IUserGroup> _userToUserGroupRelations;
		/// <summary>
		/// Files marked here are deleted from the package on save. Marking a file twice keeps the
		/// first entry.
		/// </summary>
		private readonly Dictionary<MemoryPrimaryKey, StorageFile> _filesToDeleteOnSave = new Dictionary<MemoryPrimaryKey, StorageFile>();
		/// <summary>
		/// There is at most one transaction per managed thread id.
		/// </summary>
		private readonly ThreadsafeDictionary<int, MemoryTransaction> _transactions = new ThreadsafeDictionary<int, MemoryTransaction>();
		private bool _backupCreated;
		private Behaviours _behaviours;
		/// <summary>
		/// Keys are origin keys folded to lower case, so they match regardless of case, in line
		/// with _originKeys.
		/// </summary>
		private RedirectSlaveToMasters<string> _permissionRedirects = RedirectSlaveToMasters<string>.Create(concurrent: true)
																						.ApplyKeyConverter(k => k, k => k?.ToLower());
		private IStorageHierarchy _genericHierarchy;
		private EntityUserPermissions<string> _permissions = EntityUserPermissions<string>.Create(concurrent: true)
																						 .ApplyKeyConverter(k => k, k => k?.ToLower());
		private ObjectPartMappings _objectPartMappings;
		/// <summary>
		/// These are dropped object mappings, whose parts are deleted after the objects are written
		/// on each save.
		/// </summary>
		private readonly ObjectPartMappings _deletedObjects;

		#endregion fields

		#region ctor
		/// <summary>
		/// Initializes a new instance of the <see cref="MemoryStorage"/> class.
		/// </summary>
		/// <param name="properties">The configuration properties.</param>
		internal MemoryStorage(IDictionary<string, string> properties)
		{
			// The dictionary is kept by reference, not copied, so RenameStorage and
			// SetFileNameNull change the caller's instance too.
			if (properties == null) throw new ArgumentNullException("properties");

			this.StartupProperties = properties;

			// Mappings must exist before loading, and loading may replace this instance.
			this._objectPartMappings = new ObjectPartMappings();
			this._deletedObjects = new ObjectPartMappings();
			this._storables = new Dictionary<MemoryPrimaryKey, MemoryStorable>();
			this._attributeKeys = new Dictionary<MemoryPrimaryKey, Dictionary<MemoryAttributePrimaryKey, object>>();
			this._attributeDisplayKeys = new Dictionary<MemoryPrimaryKey, Dictionary<MemoryAttributeDisplayPrimaryKey, object>>();

			// New in version 2
			this._userToUserGroupRelations = new ManyToManyRelationCollection<MemoryPrimaryKey, IUser, MemoryPrimaryKey, IUserGroup>(
				this.KeyOf<MemoryPrimaryKey, IUser>,
				this.KeyOf<MemoryPrimaryKey, IUserGroup>,
				this.ValueOf<MemoryPrimaryKey, IUser>,
				this.ValueOf<MemoryPrimaryKey, IUserGroup>);

			this._itemDiagramLinkRelations = new ManyToManyRelationCollection<MemoryPrimaryKey, IItem, MemoryPrimaryKey, IDiagram>(
				this.KeyOf<MemoryPrimaryKey, IItem>,
				this.KeyOf<MemoryPrimaryKey, IDiagram>,
				this.ValueOf<MemoryPrimaryKey, IItem>,
				this.ValueOf<MemoryPrimaryKey, IDiagram>);

			this._itemRelations = new ManyToManyRelationCollection<MemoryPrimaryKey, IItem, MemoryPrimaryKey, IItem>(
				this.KeyOf<MemoryPrimaryKey, IItem>,
				this.KeyOf<MemoryPrimaryKey, IItem>,
				this.ValueOf<MemoryPrimaryKey, IItem>,
				this.ValueOf<MemoryPrimaryKey, IItem>);

			this._shapeRelations = new ManyToManyRelationCollection<MemoryPrimaryKey, IShape, MemoryPrimaryKey, IShape>(
				this.KeyOf<MemoryPrimaryKey, IShape>,
				this.KeyOf<MemoryPrimaryKey, IShape>,
				this.ValueOf<MemoryPrimaryKey, IShape>,
				this.ValueOf<MemoryPrimaryKey, IShape>);

			this._childFolders = new Dictionary<MemoryPrimaryKey, Dictionary<MemoryPrimaryKey, object>>();
			this._childDiagrams = new Dictionary<MemoryPrimaryKey, Dictionary<MemoryPrimaryKey, object>>();
			this._childItems = new Dictionary<MemoryPrimaryKey, Dictionary<MemoryPrimaryKey, object>>();
			// The virtual root and trash-bin keys serve only as parent keys in the child maps. No
			// storable is created for them here.
			this._virtualRootFolderKey = new MemoryPrimaryKey(this, typeof(Folder));
			this._trashBinFolderKey = new MemoryPrimaryKey(this, typeof(Folder));

			this._diagramShapes = new Dictionary<MemoryPrimaryKey, Dictionary<MemoryPrimaryKey, object>>();
			this._diagramLanes = new Dictionary<MemoryPrimaryKey, Dictionary<MemoryPrimaryKey, object>>();
			// The virtual diagram key is the parent of lanes and shapes that have no diagram.
			this._virtualDiagramKey = new MemoryPrimaryKey(this, typeof(Diagram));

			this._itemShapes = new Dictionary<MemoryPrimaryKey, Dictionary<MemoryPrimaryKey, object>>();
			// The virtual item key is the parent of shapes that have no item.
			this._virtualItemKey = new MemoryPrimaryKey(this, typeof(Item));
			this._originKeys = new Dictionary<string, WeakReference>(StringComparer.InvariantCultureIgnoreCase);
			this._storageDependencyMarkedProperties = new Dictionary<string, List<PropertyInfo>>();
			this._allEncounteredCultures = new List<CultureInfo>();
			this._serializedStorageObjects = new Dictionary<string, (string, Type)>();
			this._backupCreated = false;
			this._genericHierarchy = new PrimaryKeyHierarchy(this);

			// Loading runs last because it fills the collections created above. Load errors are
			// rethrown, so construction fails.
			this.TryLoadStorage();
		}


		/// <summary>
		/// Finalizes an instance of the <see cref="MemoryStorage"/> class.
		/// Clean up any resources being used.
		/// </summary>
		~MemoryStorage()
		{
			// This runs on the finalizer thread, so Disposing handlers may be called there.
			this.Dispose();
		}

		#endregion ctor

		#region events

		/// <summary>
		/// Occurs when the <see cref="MemoryStorage" /> gets disposed.
		/// </summary>
		public event EventHandler<IStorage> Disposing;

		/// <summary>
		/// Occurs when the <see cref="IStorage" /> has changed.
		/// </summary>
		public event StorageChangedEventHandler StorageChanged;

		#endregion events

		#region properties

		/// <summary>
		/// Gets all <see cref="IRelationAttributeTypeData"/> which where added since the storage is loaded.
		/// </summary>
		/// <value>
		/// All <see cref="IRelationAttributeTypeData"/>.
		/// </value>
		public Dictionary<string, bool> AllRelationAttributeTypes { get; private set; }

		/// <summary>
		/// Gets the name of the backup file.
		/// </summary>
		/// <value>
		/// The name of the backup file.
		/// </value>
		public string BackupFilename
		{
			get
			{
				var fi = new FileInfo(this.StartupProperties[PROP_FILENAME]);
				var fullName = fi.FullName;
				// The extension is replaced, not appended, so "plant.symx" gives "plant.sybx" in
				// the same directory. A name without an extension just gets ".sybx" added. The
				// filename property must be present.
				return string.Format("{0}{1}", fullName.Substring(0, fullName.Length - fi.Extension.Length), ".sybx");
			}
		}

		/// <summary>
		/// Gets a value indicating whether <see cref="CompressedReading"/> is activ.
		/// </summary>
		/// <value>
		/// A value indicating whether <see cref="CompressedReading"/> is activ.
		/// </value>
		[Obsolete("Is this property obsolete in the new format?")]
		public bool CompressedReading
		{
			get
			{
				if (!this.StartupProperties.ContainsKey(PROP_COMPRESSEDREADING))
				{
					return true;
				}

				// A missing key means true, and so does any value other than "false" in any case,
				// for example "0" or "no".
				return !bool.FalseString.Equals(this.StartupProperties[PROP_COMPRESSEDREADING], StringComparison.InvariantCultureIgnoreCase);
			}
		}

		/// <summary>
		/// Gets the connection string.
		/// </summary>
		/// <value>
		/// The connection string.
		/// </value>
		public string ConnectionString
		{
			// The result is built from "key=value" pairs joined by ';', for example
			// "filename=plant.symx;nobackup=true". Values are not escaped, so a value containing
			// ';' or '=' cannot be split back.
			get { return string.Join(";", this.StartupProperties.Select(p => string.Format("{0}={1}", p.Key, p.Value))); }
		}

		/// <summary>
		/// Gets the extern object which holds the lock, if <see cref="Lock"/> is not StorageLockState.Locked.
		/// </summary>
		/// <value>
		/// The external lock owner.
		/// </value>
		public object ExternalLockOwner
		{
			get
			{
				if (this.HoldedPackage != null && this.HoldedPackage.FileLockInformation != null)
				{
					return this.HoldedPackage.FileLockInformation.Owner;
				}

				return null;
			}
		}

		/// <summary>
		/// Gets the filename of the storage.
		/// </summary>
		/// <value>
		/// The filename.
		/// </value>
		public string Filename
		{
			get
			{
				if (!this.StartupProperties.ContainsKey(PROP_FILENAME))
				{
					return null;
				}

				return this.StartupProperties[PROP_FILENAME];
			}
		}

		/// <summary>
		/// Gets a value indicating whether this instance has no content (contains not a single <see cref="IStorable"/>).
		/// </summary>
		/// <value>
		///   <c>true</c> if this instance is empty; otherwise, <c>false</c>.
		/// </value>
		public bool IsEmpty
		{
			[MethodImpl(MethodImplOptions.Synchronized)]
			get
			{
				// A storage with an open transaction on a relevant thread is never reported as
				// empty, even if it holds no storables.
				return this._storables.Count == 0 && !this.IsInTransaction;
			}
		}

		/// <summary>
		/// Gets a value indicating whether <see cref="MemoryStorage"/> is in transaction.
		/// </summary>
		/// <value>
		///   <c>true</c> if this instance is in transaction; otherwise, <c>false</c>.
		/// </value>
		public bool IsInTransaction
		{
			[MethodImpl(MethodImplOptions.Synchronized)]
			get
			{
				return ThreadManager.Contains(true, id => this._transactions.ContainsKey(id));
			}
		}

		/// <summary>
		/// Gets the lock state of this storage.
		/// </summary>
		/// <value>
		/// The lock state.
		/// </value>
		public StorageLockState Lock
		{
			get
			{
				if (this.HoldedPackage != null)
				{
					return this.HoldedPackage.Lock;
				}
				return StorageLockState.Unknown;
			}
		}

		/// <summary>
		/// Gets the schema version of this storage.
		/// </summary>
		/// <value>
		/// The schema version.
		/// </value>
		public int SchemaVersion
		{
			get
			{
				return 0;
			}
		}

		internal bool IsValueChangeTrackingEnabled
		{
			[MethodImpl(MethodImplOptions.Synchronized)]
			get
			{
				// ----------------------------------------------------
				// Is Value Change Tracking Enabled (default : false)
				// ----------------------------------------------------
				var result = false;
				if (this.StartupProperties.ContainsKey("IsValueChangeTrackingEnabled"))
				{
					// An unparsable value leaves the result false, because TryParse sets it to
					// false on failure.
					bool.TryParse(this.StartupProperties["IsValueChangeTrackingEnabled"], out result);
				}

				return result;
			}
		}

		/// <summary>
		/// Gets the startup properties.
		/// </summary>
		/// <value>
		/// The startup properties.
		/// </value>
		internal IDictionary<string, string> StartupProperties
		{
			// Synchronized on an instance accessor locks this MemoryStorage, the same monitor used
			// by the synchronized methods.
			[MethodImpl(MethodImplOptions.Synchronized)]
			get;
		}

		private PackageHolder HoldedPackage
		{
			[MethodImpl(MethodImplOptions.Synchronized)]
			get;
			[MethodImpl(MethodImplOptions.Synchronized)]
			set;
		}

		#endregion properties

		#region functions

		/// <summary>
		/// Gets the property.
		/// </summary>
		/// <param name="properties">The properties.</param>
		/// <param name="key">The key.</param>
		/// <returns></returns>
		public static StorageProperty GetProperty(Dictionary<string, string> properties, string key)
		{
			// The file is opened through a new holder without calling Open, so no lock is taken.
			// The key is prefixed with StorageProperty's full type name and turned into a part
			// path by GetUri.
			var holder = new PackageHolder(properties[PROP_FILENAME]);
			var uri = GetUri(string.Format("{0}.{1}", typeof(StorageProperty).FullName, key));

			using (var fileStream = holder.GetPackageStream())
			using (var package = holder.GetPackage(fileStream))
			using (var stream = holder.GetPartStream(package, uri, FileAccess.Read))
			using (var reader = new StreamReader(stream))
			{
				return ExternalServices.Serializer.Deserialize<StorageProperty>(reader.ReadToEnd());
			}
		}

		private static bool CheckIsZipFile(string filePath)
		{
			if (File.Exists(filePath))
			{
				using (FileStream stream = File.OpenRead(filePath))
				{
					byte[] buffer = new byte[4];
					if (stream.Read(buffer, 0, buffer.Length) == buffer.Length)
					{
						// The first four bytes must equal the ZIP local file header signature. A
						// missing file or one shorter than four bytes gives false.
						return buffer[0] == 0x50 && buffer[1] == 0x4B && buffer[2] == 0x03 && buffer[3] == 0x04;
					}
				}
			}

			return false;
		}

		/// <summary>
		/// Adds another redirect entry for permission usages.
		/// </summary>
		/// <param name="slaveKey">The slave key.</param>
		/// <param name="masterKey">The master key.</param>
		/// <returns>
		///   <c>true</c> if add successful; otherwise, <c>false</c>.
		/// </returns>
		public bool AddPermissionRedirect(IPrimaryKey slaveKey, IPrimaryKey masterKey)
		{
			// Keys that do not load to an entity give a null origin key, which is passed on as it
			// is. The result is always true.
			var masterOriginKey = (masterKey.Load() as IEntity)?.OriginKey;
			var slaveOriginKey = (slaveKey.Load() as IEntity)?.OriginKey;

			_permissionRedirects.AddRedirect(slaveOriginKey, masterOriginKey);
			return true;
		}

		/// <summary>
		/// Adds the additional permission redirect entries.
		/// </summary>
		/// <param name="slaveToMasterRedirects">The slave to master redirects.</param>
		/// <returns>
		///   <c>true</c> if add successful; otherwise, <c>false</c>.
		/// </returns>
		public bool AddPermissionRedirects(RedirectSlaveToMasters<IPrimaryKey> slaveToMasterRedirects)
		{
			_permissionRedirects.AggregateWith(
				slaveToMasterRedirects.ApplyKeyConverter(
				pk => (pk.Load() as IEntity)?.OriginKey,
				originKey => this.GetPrimaryKeyByOriginKey(originKey)));

			return true;
		}

		/// <summary>
		/// Begins the transaction.
		/// </summary>
		/// <returns>
		/// A Transaction.
		/// </returns>
		[MethodImpl(MethodImplOptions.Synchronized)]
		public ITransaction BeginTransaction()
		{
			var tid = Thread.CurrentThread.ManagedThreadId;
			// A thread that already has a transaction gets the same instance back, so transactions
			// are not nested per thread.
			return this._transactions.GetOrAdd(tid, _ => new MemoryTransaction(this, tid, this.Transaction_StorageChanged), true, true);
		}

		/// <summary>
		/// Clears all specialized permissions of entities. After clearing the default permission will be in use.
		/// </summary>
		/// <param name="entityPrimaryKeys">The entity primary keys.</param>
		/// <returns>
		///   <c>true</c> if clear was successful; otherwise, <c>false</c>.
		/// </returns>
		public bool ClearPermissions(IEnumerable<IPrimaryKey> entityPrimaryKeys)
		{
			// Duplicates are skipped, and each key must load to an IEntity.
			foreach (var primaryKey in entityPrimaryKeys.Distinct())
			{
				var originKey = (primaryKey.Load() as IEntity).OriginKey;
				UserPermissions<string> tempperm;
				this._permissions.TryRemove(originKey, out tempperm);
			}

			return true;
		}

		/// <summary>
		/// Closes this instance.
		/// </summary>
		public void Close()
		{
			this.ClosePackage();
		}

		/// <summary>
		/// Copies all specialized permissions from source user to target user.
		/// This function is intended to help rework users which cannot be deleted
		/// without losing permissions.
		/// </summary>
		/// <param name="sourceUser">The source user.</param>
		/// <param name="targetUser">The target user.</param>
		/// <param name="withdrawnEntities">The withdrawn entities.</param>
		/// <exception cref="Evvitor.Base.Framework.Exceptions.ParameterException">CopyPermissionsFromUserToUser</exception>
		public void CopyPermissionsFromUserToUser(IUser sourceUser, IUser targetUser, IEnumerable<IEntity> withdrawnEntities)
		{
			if (sourceUser == null)
			{
				throw new Evvitor.Base.Framework.Exceptions.ParameterException("sourceUser", "CopyPermissionsFromUserToUser");
			}

			if (targetUser == null)
			{
				throw new Evvitor.Base.Framework.Exceptions.ParameterException("targetUser", "CopyPermissionsFromUserToUser");
			}

			if (withdrawnEntities == null)
			{
				throw new Evvitor.Base.Framework.Exceptions.ParameterException("withdrawnEntities", "CopyPermissionsFromUserToUser");
			}

			foreach (var entity in withdrawnEntities)
			{
				// Only entities that already have a permission table are changed. The target gets
				// the source's holder, or the default holder when the source has none, replacing
				// whatever the target had.
				if (_permissions.TryGetValue(entity.OriginKey, out var userPermissions))
				{
					PermissionsHolder perms;

					if (!userPermissions.TryGetValue(sourceUser.OriginKey, out perms))
					{
						// default is {}
						perms = default(PermissionsHolder);
					}

					userPermissions.SetPermissions(targetUser.OriginKey, perms);
				}
			}
		}

		/// <summary>
		/// Counts the <see cref="IEntity" /> by applying the optional filter attribute, culture or type string filters (If a third party storage has an internal
		///   search logic/algorithm this method shall be overriden to provide better performance).
		/// </summary>
		/// <param name="attributeFilter">The attribute filter.</param>
		/// <param name="culture">The culture.</param>
		/// <param name="entityTypeFilter">The entity type filter.</param>
		/// <param name="typeStringFilter">The type string filter.</param>
		/// <returns>
		/// The count of all matching entities.
		/// </returns>
		public int Count(ViewFilter attributeFilter, CultureInfo culture, IEnumerable<Type> entityTypeFilter, IEnumerable<string> typeStringFilter)
		{
			return StorageFindEntitiesUtility.FindEntities(this, Enumerable.Empty<OrderByAttribute>(), -1, entityTypeFilter, typeStringFilter, attributeFilter, culture).Count();
		}

		/// <summary>
		/// Creates a scope where related entities of the actually loaded entities are loaded into the caches automatically.
		/// </summary>
		/// <param name="depth">The depth.</param>
		/// <returns></returns>
		public IDisposable CreateLoadReferencedEntitiesScope(LoadReferencesDepth depth)
		{
			// MemoryStorage shall not load referenced entitites.
			return null;
		}

		/// <summary>
		/// Creates a transient <see cref="IAttribute" />, which is a cached attribute only in the memory.
		/// </summary>
		/// <param name="entity">The parent entity.</param>
		/// <param name="type">The type string of the attribute.</param>
		/// <param name="culture">The culture.</param>
		/// <returns>
		/// A transient <see cref="IAttribute" />.
		/// </returns>
		/// <exception cref="System.ArgumentNullException">entity</exception>
		/// <exception cref="System.ArgumentException">entity</exception>
		/// <exception cref="System.ArgumentNullException">attributeType
		/// or
		/// attributeType
		/// or
		/// culture</exception>
		/// <exception cref="System.InvalidOperationException"></exception>
		[MethodImpl(MethodImplOptions.Synchronized)]
		public IAttribute CreateTransientAttribute(IEntity entity, string type, System.Globalization.CultureInfo culture)
		{
			if (entity == null)
			{
				throw new ArgumentNullException("entity");
			}

			if (entity.Storage != this)
			{
				throw new ArgumentException(Properties.Resources.ObjectReferencesInvalidStorageError, "entity");
			}

			if (type == null)
			{
				throw new ArgumentNullException("type");
			}

			if (culture == null)
			{
				throw new ArgumentNullException("culture");
			}

			if (!_allEncounteredCultures.Contains(culture))
				_allEncounteredCultures.Add(culture);

			// The key is built fresh, so the lookup relies on value equality of entity key, type
			// and culture. An existing transient attribute is returned, and a persisted one with
			// the same key throws.
			var primaryKey = new MemoryAttributePrimaryKey(this, entity.PrimaryKey as MemoryPrimaryKey, type, culture);
			MemoryStorable storable;
			if (this._storables.TryGetValue(primaryKey, out storable))
			{
				if (storable.IsPersistent)
				{
					throw new InvalidOperationException();
				}

				return storable as Attribute;
			}

			var attribute = new Attribute(this, primaryKey, true);
			this.AddStorable(primaryKey, attribute);

			if (!this._attributeKeys.ContainsKey(primaryKey.EntityKey))
			{
				this._attributeKeys.Add(primaryKey.EntityKey, new Dictionary<MemoryAttributePrimaryKey, object>());
			}

			this._attributeKeys[primaryKey.EntityKey].Add(primaryKey, null);

			// Outside a transaction the create is reported at once. Inside one, this method raises
			// nothing itself.
			if (!this.IsInTransaction)
			{
				this.OnStorageChanged(new StorageChangedEventArgs(StorageChangedAction.Create, attribute));
			}

			return attribute;
		}

		/// <summary>
		/// Creates a transient <see cref="IAttributeDisplay" />, which is a cached attribute display only in the memory.
		/// </summary>
		/// <param name="shape">The parent shape.</param>
		/// <param name="type">The type string of the attribute display.</param>
		/// <returns>
		/// A transient <see cref="IAttributeDisplay" />.
		/// </returns>
		/// <exception cref="System.ArgumentNullException">shape</exception>
		/// <exception cref="System.ArgumentException">shape</exception>
		/// <exception cref="System.ArgumentNullException">attributeType</exception>
		/// <exception cref="System.InvalidOperationException"></exception>
		[MethodImpl(MethodImplOptions.Synchronized)]
		public IAttributeDisplay CreateTransientAttributeDisplay(IShape shape, string type)
		{
			if (shape == null)
			{
				throw new ArgumentNullException("shape");
			}

			if (shape.Storage != this)
			{
				throw new ArgumentException(Evvitor.Plugin.MemoryStorage.Properties.Resources.ObjectReferencesInvalidStorageError, "shape");
			}

			if (type == null)
			{
				throw new ArgumentNullException("type");
			}

			var primaryKey = new MemoryAttributeDisplayPrimaryKey(this, shape.PrimaryKey as MemoryPrimaryKey, type);
			MemoryStorable storable;
			if (this._storables.TryGetValue(primaryKey, out storable))
			{
				if (storable.IsPersistent)
				{
					throw new InvalidOperationException();
				}
				return storable as AttributeDisplay;
			}

			var attributeDisplay = new AttributeDisplay(this, primaryKey, true);
			this.AddStorable(primaryKey, attributeDisplay);

			if (!this._attributeDisplayKeys.ContainsKey(primaryKey.ShapeKey))
			{
				this._attributeDisplayKeys.Add(primaryKey.ShapeKey, new Dictionary<MemoryAttributeDisplayPrimaryKey, object>());
			}

			this._attributeDisplayKeys[primaryKey.ShapeKey].Add(primaryKey, null);

			if (!IsInTransaction)
			{
				OnStorageChanged(new StorageChangedEventArgs(StorageChangedAction.Create, attributeDisplay));
			}

			return attributeDisplay;
		}

		/// <summary>
		/// Creates a transient <see cref="IDiagram" />, which is a cached diagram only in the memory.
		/// </summary>
		/// <returns>
		/// A transient <see cref="IDiagram" />.
		/// </returns>
		[MethodImpl(MethodImplOptions.Synchronized)]
		public IDiagram CreateTransientDiagram()
		{
			// Create diagram
			var primaryKey = new MemoryPrimaryKey(this, typeof(Diagram));
			var diagram = new Diagram(this, primaryKey, true, string.Empty, string.Empty);

			// With null parents the diagram is registered under the virtual root key, so it counts
			// as a root entry until it is moved.
			ChangeParentFolderMapping(diagram, null, null);

			this.AddStorable(primaryKey, diagram);

			if (!IsInTransaction)
			{
				OnStorageChanged(new StorageChangedEventArgs(StorageChangedAction.Create, diagram));
			}

			return diagram;
		}

		/// <summary>
		/// Creates a transient file which is a cached file only in the memory.
		/// </summary>
		/// <param name="name">The name.</param>
		/// <param name="data">The data.</param>
		/// <returns>
		/// A transient file.
		/// </returns>
		public IFile CreateTransientFile(string name, byte[] data)
		{
			var primaryKey = new MemoryPrimaryKey(this, typeof(StorageFile));
			var file = new StorageFile(this, primaryKey, true, string.Empty, string.Empty, name);
			if (data != null)
			{
				file.SetData(data);
			}

			this.AddStorable(primaryKey, file);

			if (!IsInTransaction)
			{
				OnStorageChanged(new StorageChangedEventArgs(StorageChangedAction.Create, file));
			}

			return file;
		}

		/// <summary>
		/// Creates a transient <see cref="IFolder" />, which is a cached folder only in the memory.
		/// </summary>
		/// <returns>
		/// A transient <see cref="IFolder" />.
		/// </returns>
		[MethodImpl(MethodImplOptions.Synchronized)]
		public IFolder CreateTransientFolder()
		{
			// Create folder
			var primaryKey = new MemoryPrimaryKey(this, typeof(Folder));
			var folder = new Folder(this, primaryKey, true, string.Empty, string.Empty);

			ChangeParentFolderMapping(folder, null, null);

			this.AddStorable(primaryKey, folder);

			if (!this.IsInTransaction)
			{
				this.OnStorageChanged(new StorageChangedEventArgs(StorageChangedAction.Create, folder));
			}

			return folder;
		}

		/// <summary>
		/// Creates a transient <see cref="IFontStyle" />, which is a cached fontStyle only in the memory.
		/// </summary>
		/// <returns>
		/// A transient <see cref="IFontStyle" />.
		/// </returns>
		[MethodImpl(MethodImplOptions.Synchronized)]
		public IFontStyle CreateTransientFontStyle()
		{
			// Create font style
			var primaryKey = new MemoryPrimaryKey(this, typeof(FontStyle));
			var fontStyle = new FontStyle(this, primaryKey, true, string.Empty, string.Empty);
			this.AddStorable(primaryKey, fontStyle);

			if (!this.IsInTransaction)
			{
				this.OnStorageChanged(new StorageChangedEventArgs(StorageChangedAction.Create, fontStyle));
			}

			return fontStyle;
		}

		/// <summary>
		/// Creates a transient <see cref="IItem" />, which is a cached item only in the memory.
		/// </summary>
		/// <param name="kind">The kind.</param>
		/// <returns>
		/// A transient <see cref="IItem" />.
		/// </returns>
		[MethodImpl(MethodImplOptions.Synchronized)]
		public IItem CreateTransientItem(ItemKind kind)
		{
			var primaryKey = new MemoryPrimaryKey(this, typeof(Item));
			var item = new Item(this, primaryKey, true, string.Empty, string.Empty, kind);

			ChangeParentFolderMapping(item, null, null);

			this.AddStorable(primaryKey, item);

			if (!this.IsInTransaction)
			{
				this.OnStorageChanged(new StorageChangedEventArgs(StorageChangedAction.Create, item));
			}

			return item;
		}

		/// <summary>
		/// Creates a transient <see cref="ILane" />, which is a cached lane only in the memory.
		/// </summary>
		/// <returns>
		/// A transient <see cref="ILane" />.
		/// </returns>
		[MethodImpl(MethodImplOptions.Synchronized)]
		public ILane CreateTransientLane()
		{
			var primaryKey = new MemoryPrimaryKey(this, typeof(Lane));
			var lane = new Lane(this, primaryKey, true, string.Empty, string.Empty);

			// A new lane is registered under the virtual diagram key until it is placed on a
			// diagram.
			ChangeDiagramLaneMapping(lane, null, null);

			this.AddStorable(primaryKey, lane);

			if (!this.IsInTransaction)
			{
				this.OnStorageChanged(new StorageChangedEventArgs(StorageChangedAction.Create, lane));
			}

			return lane;
		}

		/// <summary>
		/// Creates a transient <see cref="IShape" />, which is a cached shape only in the memory.
		/// </summary>
		/// <returns>
		/// A transient <see cref="IShape" />.
		/// </returns>
		[MethodImpl(MethodImplOptions.Synchronized)]
		public IShape CreateTransientShape()
		{
			var primaryKey = new MemoryPrimaryKey(this, typeof(Shape));
			var shape = new Shape(this, primaryKey, true, String.Empty, String.Empty);

			// A new shape is registered under both the virtual diagram key and the virtual item
			// key.
			ChangeDiagramShapeMapping(shape, null, null);
			ChangeItemShapeMapping(shape, null, null);

			this.AddStorable(primaryKey, shape);

			if (!this.IsInTransaction)
			{
				this.OnStorageChanged(new StorageChangedEventArgs(StorageChangedAction.Create, shape));
			}

			return shape;
		}

		/// <summary>
		/// Creates a transient <see cref="IUser" />, which is a cached user only in the memory.
		/// </summary>
		/// <returns>
		/// A transient <see cref="IUser" />.
		/// </returns>
		[MethodImpl(MethodImplOptions.Synchronized)]
		public IUser CreateTransientUser(string name)
		{
			var primaryKey = new MemoryPrimaryKey(this, typeof(User));
			var user = new User(this, primaryKey, true, String.Empty, String.Empty, name);

			this.AddStorable(primaryKey, user);

			if (!this.IsInTransaction)
			{
				this.OnStorageChanged(new StorageChangedEventArgs(StorageChangedAction.Create, user));
			}

			return user;
		}

		/// <summary>
		/// Creates a transient <see cref="IUserGroup" />, which is a cached user group only in the memory.
		/// </summary>
		/// <returns>
		/// A transient <see cref="IUserGroup" />.
		/// </returns>
		[MethodImpl(MethodImplOptions.Synchronized)]
		public IUserGroup CreateTransientUserGroup()
		{
			var primaryKey = new MemoryPrimaryKey(this, typeof(UserGroup));
			var userGroup = new UserGroup(this, primaryKey, true, String.Empty, String.Empty);

			this.AddStorable(primaryKey, userGroup);

			if (!this.IsInTransaction)
			{
				this.OnStorageChanged(new StorageChangedEventArgs(StorageChangedAction.Create, userGroup));
			}

			return userGroup;
		}

		/// <summary>
		/// Deletes the specified <see cref="IPrimaryKey" />.
		/// </summary>
		/// <param name="primaryKey">The primary key.</param>
		[MethodImpl(MethodImplOptions.Synchronized)]
		public void Delete(IPrimaryKey primaryKey)
		{
			this.Delete(primaryKey, true);
		}

		/// <summary>
		/// Deletes multiple entities.
		/// </summary>
		/// <param name="entitiesToDelete">The entities to delete.</param>
		public void Delete(IEnumerable<IEntity> entitiesToDelete)
		{
			// Relation attributes are cleaned once for the whole batch, not per entity. The
			// sequence is enumerated twice, so it must yield the same entities both times.
			foreach (var entity in entitiesToDelete.CheckNull().ExcludeNullValues())
			{
				this.Delete(entity.PrimaryKey, doRemoveOriginKeyFromRelationAttributes: false);
			}

			this.RemoveOriginKeyFromRelationAttributes(entitiesToDelete);
		}

		/// <summary>
		/// Releases all resources used by <see cref="MemoryStorage" />.
		/// </summary>
		public void Dispose()
		{
			// Disposing is raised before the package is released, so handlers still see an open
			// storage. Dispose can run more than once, for example again from the finalizer, and
			// raises Disposing each time.
			this.Disposing?.Invoke(this, this);

			this.HoldedPackage?.Dispose();
			this.HoldedPackage = null;

			_genericHierarchy?.Dispose();
			_genericHierarchy = null;
		}

		/// <summary>
		/// Drops (removes) the persistant object <see cref="StorageObject" /> by key. Note: Will only affect persistant cached objects which are not <see cref="IStorable" />
		/// </summary>
		/// <param name="key">The key. If the last character of the string is a *, all objects with a <see cref="string.StartsWith(string)" /> mathching key will be dropped.</param>
		/// <exception cref="System.ArgumentException">DropObject</exception>
		[MethodImpl(MethodImplOptions.Synchronized)]
		public void DropObject(string key)
		{
			if (string.IsNullOrWhiteSpace(key))
			{
				throw new Evvitor.Base.Framework.Exceptions.ParameterException("key", "DropObject");
			}

			// A trailing '*' turns the key into a prefix, and all trailing stars are trimmed.
			// "Layouts.*" drops every key starting with "Layouts.", and "*" alone drops every
			// object. Matching is ordinal and case-sensitive.
			if (key.EndsWith("*", StringComparison.Ordinal))
			{
				key = key.TrimEnd('*');

				var startingObjEntries = this._objectPartMappings.Where(x => x.Key.StartsWith(key, StringComparison.Ordinal)).ToArray();
				foreach (var startingObjEntry in startingObjEntries)
				{
					this._objectPartMappings.Remove(startingObjEntry);
					// Dropped mappings move to _deletedObjects so that the next save removes their
					// package parts.
					this._deletedObjects.Add(startingObjEntry);
				}

				var startingOrphanedObjEntries = this._serializedStorageObjects.Keys.Where(x => x.StartsWith(key, StringComparison.Ordinal)).ToArray();
				foreach (var startingOrphanedObjEntry in startingOrphanedObjEntries)
				{
					this._serializedStorageObjects.Remove(startingOrphanedObjEntry);
				}
			}
			else
			{
				// Without a trailing '*' only the exact key is dropped, compared ordinally.
				var obj = this._objectPartMappings.FirstOrDefault(x => x.Key == key);
				if (obj != null)
				{
					this._objectPartMappings.Remove(obj);
					this._deletedObjects.Add(obj);
				}

				if (this._serializedStorageObjects.ContainsKey(key))
				{
					this._serializedStorageObjects.Remove(key);
				}
			}
		}

		/// <summary>
		/// Drops (removes) the persistant object <see cref="StorageObject" /> by type and key. Note: Will only affect persistant cached objects which are not <see cref="IStorable" />
		/// </summary>
		/// <param name="objectType">Type of the object.</param>
		/// <param name="key">The key.</param>
		/// <exception cref="System.ArgumentException">DropObject</exception>
		public void DropObject(Type objectType, string key)
		{
			if (objectType == null)
			{
				throw new Evvitor.Base.Framework.Exceptions.ParameterException("objectType", "DropObject");
			}

			var typeKey = StorageUtility.TypeKey(this, objectType, key);
			this.DropObject(typeKey);
		}

		/// <summary>
		/// Executes the specified arguments command.
		/// </summary>
		/// <param name="args">The arguments.</param>
		/// <returns></returns>
		/// <exception cref="System.ArgumentNullException">args</exception>
		[MethodImpl(MethodImplOptions.Synchronized)]
		public bool Execute(ICommandArgs args)
		{
			if (args == null)
			{
				throw new ArgumentNullException("args");
			}

			// A request for the base command type is a capability query, answered with the
			// supported command types.
			if (args.CommandType == typeof(ICommandArgs))
			{
				args.SupportedCommandTypes = new[]
											{
												typeof(ICommandArgs),
												typeof(IViewArgs),
												typeof(IFindArgs),
												typeof(ISearchArgs),
												typeof(IGroupArgs),
												typeof(ISetRelationAttributeTypesCommand)
											};
				return true;
			}

			// Each branch runs only when args really implements the interface. Otherwise control
			// falls through and the method returns false.
			if (args.CommandType == typeof(IViewArgs))
			{
				var isTemp = args as IViewArgs;
				if (isTemp != null)
				{
					return this.Search(isTemp);
				}
			}

			if (args.CommandType == typeof(IFindArgs))
			{
				var isTemp = args as IFindArgs;
				if (isTemp != null)
				{
					return this.Search(isTemp);
				}
			}

			if (args.CommandType == typeof(ISearchArgs))
			{
				var isTemp = args as ISearchArgs;
				if (isTemp != null)
				{
					return this.Search(isTemp);
				}
			}

			if (args.CommandType == typeof(IGroupArgs))
			{
				var isTemp = args as IGroupArgs;
				if (isTemp != null)
				{
					return this.Search(isTemp);
				}
			}

			if (args.CommandType == typeof(ISetRelationAttributeTypesCommand))
			{
				var isTemp = args as ISetRelationAttributeTypesCommand;
				if (isTemp != null)
				{
					// Replaces the set of types used to clean relation attributes when entities
					// are deleted.
					AllRelationAttributeTypes = isTemp.RelationAttributeTypes;

					return true;
				}
			}

			return false;
		}

		/// <summary>
		/// Gets all <see cref="StorageObject" />.
		/// </summary>
		/// <returns>
		/// A dictionary in the form Propertyname and <see cref="StorageObject" />.
		/// </returns>
		[MethodImpl(MethodImplOptions.Synchronized)]
		public IDictionary<string, StorageObject> GetAllObjects()
		{
			// Each mapped object not yet cached is loaded first.
			foreach (var mapping in this._objectPartMappings.Where(m => !this._serializedStorageObjects.ContainsKey(m.Key)))
			{
				this.TryLoadObjectFromStream(mapping);
			}

			// Values are null where the stored text deserializes to null.
			return this._serializedStorageObjects.ToDictionary(p => p.Key, p => this.CreateStorageObject(p.Key, p.Value.Item1, p.Value.Item2));
		}

		/// <summary>
		/// Gets the child <see cref="IEntity"/>s for a given hierarchy name recursively (1 -> all children).
		/// </summary>
		/// <param name="parent">The parent. If null, it eturns the root nodes with the given hierarchy name.</param>
		/// <param name="hierarchyName">Name of the hierarchy.</param>
		/// <param name="depth">The depth.</param>
		/// <returns>
		/// The child <see cref="IEntity"/>s.
		/// </returns>
		/// <exception cref="ParameterException">GetChildEntities</exception>
		public IEnumerable<IEntity> GetChildEntities(IEntity parent, string hierarchyName, int depth = 1)
		{
			return this._genericHierarchy.GetChildPrimaryKeys(parent?.PrimaryKey, hierarchyName, depth).Select(x => (IEntity)x.Load());
		}

		/// <summary>
		/// Gets the hierarchy.
		/// </summary>
		/// <returns>
		/// The hierarchy as <see cref="IReadonlyStorageHierarchy" />.
		/// </returns>
		public IReadonlyStorageHierarchy GetHierarchy()
		{
			return this._genericHierarchy;
		}

		/// <summary>
		/// Gets the name of the <see cref="IStorage" />.
		/// </summary>
		/// <returns>
		/// The name of the <see cref="IStorage" />.
		/// </returns>
		public string GetName()
		{
			return CommonUtility.TryGetValue(() => Path.GetFileNameWithoutExtension(this.Filename));
		}

		/// <summary>
		/// Gets an object which inherits from <see cref="StorageObject" /> by key.
		/// </summary>
		/// <param name="objectType">Type of the object.</param>
		/// <param name="key">The key.</param>
		/// <returns>
		/// A storage object. If there is no object found, <c>null</c> will be returned.
		/// </returns>
		[MethodImpl(MethodImplOptions.Synchronized)]
		public object GetObject(Type objectType, string key)
		{
			var typeKey = StorageUtility.TypeKey(this, objectType, key);

			var mapping = this._objectPartMappings[typeKey];
			if (!this._serializedStorageObjects.ContainsKey(typeKey) && mapping != null)
			{
				this.TryLoadObjectFromStream(mapping);
			}

			(string, Type) serializedStorageObject;
			if (this._serializedStorageObjects.TryGetValue(typeKey, out serializedStorageObject))
			{
				// The object is deserialized again on every call, so callers get a new instance,
				// and changes to it are kept only after SetObject.
				return ExternalServices.Serializer.Deserialize(serializedStorageObject.Item1, objectType);
			}

			return null;
		}

		/// <summary>
		/// Gets the parent <see cref="IEntity"/> for a given hierarchy name.
		/// </summary>
		/// <param name="entity">The entity.</param>
		/// <param name="hierarchyName">Name of the hierarchy.</param>
		/// <returns>
		/// The parent <see cref="IEntity"/>.
		/// </returns>
		/// <exception cref="System.ArgumentNullException">GetParentEntity</exception>
		public IEntity GetParentEntity(IEntity entity, string hierarchyName)
		{
			return this._genericHierarchy.GetParentEntityPrimaryKey(entity?.PrimaryKey, hierarchyName)?.Load() as IEntity;
		}

		/// <summary>
		/// Gets all <see cref="IPrimaryKey" /> which are referenced as masterkey in a redirect entry by slavekey.
		/// </summary>
		/// <param name="slaveKey">The slave key.</param>
		/// <returns>
		/// A <see cref="IPrimaryKey" />, <see cref="IEnumerable{T}" />.
		/// </returns>
		public IEnumerable<IPrimaryKey> GetPermissionRedirectMasters(IPrimaryKey slaveKey)
		{
			var originKey = (slaveKey.Load() as IEntity)?.OriginKey;
			if (originKey == null)
			{
				return Enumerable.Empty<IPrimaryKey>();
			}

			// Masters whose origin key no longer maps to a loaded entity are dropped.
			return this._permissionRedirects.GetMasterKeys(originKey)
				.Select(t => GetPrimaryKeyByOriginKey(t)?.Load())
				.ExcludeNullValues()
				.Select(m => m.PrimaryKey);
		}

		/// <summary>
		/// Gets the specialized permissions of an entity for all userprimarykeys. If an userprimarykey is not included, default will be used.
		/// </summary>
		/// <param name="entityPrimaryKey">The entity primary key.</param>
		/// <param name="userPrimaryKeys">The user primary keys. Can be null if all user permissions for the entity are needed.</param>
		/// <returns>
		/// A <see cref="System.Collections.Generic.Dictionary{IPrimaryKey,PermissionType}" />.
		/// </returns>
		public UserPermissions<IPrimaryKey> GetPermissions(IPrimaryKey entityPrimaryKey, IEnumerable<IPrimaryKey> userPrimaryKeys = null)
		{
			if (entityPrimaryKey == null)
			{
				throw new Evvitor.Base.Framework.Exceptions.ParameterException("entityPrimaryKey", "GetPermissions");
			}

			var originKey = (entityPrimaryKey.Load() as IEntity).OriginKey;

			// Permissions are looked up through the redirect masters, and without any redirect the
			// entity's own origin key is used. Several masters are merged into one result, and
			// only the first one is filtered to the requested users.
			var mappedOriginKeys = this._permissionRedirects.GetMasterKeys(originKey);
			if (mappedOriginKeys.IsEmpty())
			{
				mappedOriginKeys = originKey.YieldThis();
			}

			if (mappedOriginKeys.Any(k => this._permissions.TryGetValue(k, out var p)))
			{
				// A null or empty user list means no filter, so all users stored for the entity
				// are returned.
				var userFilter = userPrimaryKeys.IsEmpty() ? null : userPrimaryKeys
					.Select(upk => (upk.Load() as IUser)?.OriginKey)
					.ExcludeNullValues()
					.ToHashSet();

				UserPermissions<string> finalpemrission = null;
				foreach (var t in mappedOriginKeys.Select(t => t))
				{
					if (this._permissions.TryGetValue(t, out var newUserPermissions))
					{
						finalpemrission = finalpemrission == null ?
							newUserPermissions.AsReadOnlyWithFilter(userFilter).CreateMutableValueCopyLazy(false) :
							finalpemrission.AggregateWith(newUserPermissions);
					}
				}

				return finalpemrission?.ApplyKeyConverter(
							ok => StorageUtility.LoadByOriginKey<IEntity>(this, ok)?.PrimaryKey,
							pk => (pk.Load() as IEntity)?.OriginKey
						);
			}

			// A null result, not an empty table, means no specialized permissions exist for the
			// entity or its masters.
			return null;
		}

		/// <summary>
		/// Gets the key of a loaded storable from the text of <see cref="IPrimaryKey.ToKeyString"/>
		/// ("VolatileMemoryPrimaryKey:" and the 32 hex digits of its id); null for any other text or
		/// an id this storage does not hold.
		/// </summary>
		public IPrimaryKey FromKeyString(string key)
		{
			const string prefix = "VolatileMemoryPrimaryKey:";
			if (key == null || !key.StartsWith(prefix, StringComparison.Ordinal) || !Guid.TryParseExact(key.Substring(prefix.Length), "n", out var internalId))
			{
				return null;
			}

			// Storables are added under this lock (AddStorable).
			lock (this._storables)
			{
				return this._storables.Keys.FirstOrDefault(k => k.InternalId == internalId);
			}
		}

		/// <summary>
		/// Gets the <see cref="IPrimaryKey" /> by originkey.
		/// </summary>
		/// <param name="originKey">The origin key.</param>
		/// <returns>
		/// A <see cref="IPrimaryKey" />.
		/// </returns>
		/// <exception cref="System.ArgumentNullException">originKey</exception>
		[MethodImpl(MethodImplOptions.Synchronized)]
		public IPrimaryKey GetPrimaryKeyByOriginKey(string originKey)
		{
			if (originKey == null)
			{
				throw new ArgumentNullException("originKey");
			}

			WeakReference weakRef;
			if (!this._originKeys.TryGetValue(originKey, out weakRef))
			{
				return null;
			}

			// A collected target gives null, just like an unknown key.
			return weakRef.Target as MemoryPrimaryKey;
		}

		/// <summary>
		/// Gets the root <see cref="IEntity"/>s for a hierarchy name.
		/// </summary>
		/// <param name="hierarchyName">Name of the hierarchy.</param>
		/// <returns>
		/// The root <see cref="IEntity"/>s.
		/// </returns>
		/// <exception cref="System.ArgumentNullException">GetRootEntities</exception>
		public IEnumerable<IEntity> GetRootEntities(string hierarchyName)
		{
			return this._genericHierarchy.GetRootEntities(hierarchyName).Select(x => (IEntity)x.Load());
		}

		/// <summary>
		/// Gets the root <see cref="IFolder" />s.
		/// </summary>
		/// <returns>
		/// The root <see cref="IFolder" />s.
		/// </returns>
		[MethodImpl(MethodImplOptions.Synchronized)]
		public IEnumerable<IFolder> GetRootFolders()
		{
			IEnumerable<IFolder> result = null;
			if (this._virtualRootFolderKey != null)
			{
				// Root folders are those mapped under the virtual root key, meaning created
				// without a parent or moved to a null parent.
				result = this.GetCachedChildFolders(this._virtualRootFolderKey);
			}

			if (result == null)
			{
				result = Enumerable.Empty<IFolder>();
			}

			return result;
		}

		/// <summary>
		/// Gets the root path <see cref="IEntity"/>s for a given hierarchy node and hierarchy name.
		/// </summary>
		/// <param name="childEntity">The child entity.</param>
		/// <param name="hierarchyName">Name of the hierarchy.</param>
		/// <returns></returns>
		public IEnumerable<IEntity> GetRootPathEntities(IEntity childEntity, string hierarchyName)
		{
			return this._genericHierarchy.GetRootPathEntityPrimaryKeys(childEntity?.PrimaryKey, hierarchyName).Select(x => (IEntity)x.Load());
		}

		/// <summary>
		/// Returns the internal transaction for the current managed thread.
		/// It can be used to track if a transaction currently takes place.
		/// When the transaction is not accessed contoled by a using statement an explizit Rollback() must be called to
		/// release the lock.
		/// </summary>
		/// <returns>A transaction object or null if no transaction is running.</returns>
		public MemoryTransaction GetTransaction()
		{
			MemoryTransaction transaction = null;

			if (ThreadManager.Contains(true, id => this._transactions.TryGetValue(id, out transaction)))
			{
				if (transaction != null)
				{
					return transaction;
				}
			}

			return null;
		}

		/// <summary>
		/// Imports a hierarchy from another storage.
		/// </summary>
		/// <param name="sourceStorageHierarchy">The source storage hierarchy.</param>
		/// <param name="relevantKeys">A set of <see cref="IPrimaryKey"/>s to import only this entries from the source hierarchy. If null all hierarchie entries from the source will be imported.</param>
		public void ImportHierarchy(IStorageHierarchySupport sourceStorageHierarchy, HashSet<IPrimaryKey> relevantKeys = null)
		{
			this._genericHierarchy.ImportHierarchy(sourceStorageHierarchy.GetHierarchy(), relevantKeys);
		}

		/// <summary>
		/// Determines whether a <see cref="IEntity"/> is cotained in a hierarchy or not. Can also verify individual testNodes.
		/// </summary>
		/// <param name="entity">The entity.</param>
		/// <param name="hierarchyName">Name of the hierarchy.</param>
		/// <param name="rootNodes">The root nodes of the hierarchy which should be considered as valid. If there are no rootNodes all <see cref="IEntity"/>s are valid.</param>
		/// <returns>
		///   <c>true</c> if [is contained in hierarchy] [the specified hierarchy node]; otherwise, <c>false</c>.
		/// </returns>
		public bool IsContainedInHierarchy(IEntity entity, string hierarchyName, IEnumerable<IEntity> rootNodes)
		{
			return this._genericHierarchy.IsContainedInHierarchy(entity?.PrimaryKey, hierarchyName, rootNodes.Select(x => x.PrimaryKey).ToList());
		}

		/// <summary>
		/// Determines whether a user is permitted for a certain permission type for an entity.
		/// </summary>
		/// <param name="entityPrimaryKey">The entity primary key.</param>
		/// <param name="user">The user.</param>
		/// <param name="permissionType">Type of the permission.</param>
		/// <returns>
		/// Will be <c>true</c>, if <paramref name="user" /> is permitted for this entity; otherwise, <c>false</c>.
		/// </returns>
		public bool IsPermitted(IPrimaryKey entityPrimaryKey, IUser user, PermissionType permissionType)
		{
			if (entityPrimaryKey == null)
			{
				return false;
			}

			if (user == null)
			{
				return false;
			}

			// Privileged users pass before the entity is loaded, so this holds even for keys that
			// no longer load.
			if (user.IsPrivileged)
			{
				return true;
			}

			var entity = entityPrimaryKey.Load() as IEntity;
			if (entity == null)
			{
				return false;
			}

			// Get key mapping
			var mappedOriginKeys = this._permissionRedirects.GetMasterKeys(entity.OriginKey);
			// Each redirect master is tried in turn. A master that has a permission table grants
			// only through an entry for this user. A master without a table falls back to the
			// user's default permissions. For example, after SetEntityPermissions the entity
			// redirects to itself and has a table, so a user without an entry there is denied even
			// if the defaults would allow it.
			foreach (var mappedOriginKey in mappedOriginKeys)
			{
				if (this._permissions.TryGetValue(mappedOriginKey, out var p))
				{
					if (!p.TryGetValue(user.OriginKey, out var userValue) ||
						!userValue.IsPermitted(permissionType))
					{
						continue;
					}

					return true;
				}

				if (PermissionHelper.GetDefaultPermissions(user, null).IsPermitted(permissionType))
				{
					return true;
				}
			}

			// Only an entity with no redirect at all is decided by the default permissions alone.
			// With redirects and no grant the answer is false.
			if (mappedOriginKeys.IsEmpty())
				return PermissionHelper.GetDefaultPermissions(user, null).IsPermitted(permissionType);
			else
				return false;
		}

		/// <summary>
		/// Returns the transaction of the current managed thread.
		/// </summary>
		/// <returns>A transaction object or null if no transaction is running.</returns>
		ITransaction IStorage.GetTransaction()
		{
			return this.GetTransaction();
		}

		/// <summary>
		/// Loads the object in this storage from the primary key or throws an exception, if the primary key has a wrong storage assigned
		/// or the item is not found.
		/// The primary key must be one of the primary keys returned by <see cref="M:Evvitor.Base.Framework.IStorable.PrimaryKey.get" /> of one of the descendants of <see cref="T:Evvitor.Base.Framework.IStorable" />.
		/// </summary>
		/// <param name="primaryKey">The primary key.</param>
		/// <returns>
		/// A <see cref="IStorable" />.
		/// </returns>
		/// <exception cref="ArgumentNullException">Load</exception>
		/// <exception cref="ArgumentException">Load</exception>
		[MethodImpl(MethodImplOptions.Synchronized)]
		public IStorable Load(IPrimaryKey primaryKey)
		{
			if (primaryKey == null)
			{
				throw new ArgumentNullException("primaryKey");
			}

			if (primaryKey.Storage != this)
			{
				throw new ArgumentException(Properties.Resources.ObjectReferencesInvalidStorageError, "primaryKey");
			}

			MemoryStorable storable;
			// The key must be a MemoryPrimaryKey. Any other key type reaches TryGetValue as null,
			// which Dictionary rejects with ArgumentNullException.
			this._storables.TryGetValue(primaryKey as MemoryPrimaryKey, out storable);

			return storable;
		}

		/// <summary>
		/// Used to do some maintenance operations on <see cref="IStorage" /> depending on the different plug-in implementation.
		/// </summary>
		public void Maintain()
		{
		}

		/// <summary>
		/// Removes the permission redirect.
		/// </summary>
		/// <param name="slaveKeys">The slave keys.</param>
		public bool RemovePermissionRedirects(IEnumerable<IPrimaryKey> slaveKeys)
		{
			// Keys of another type throw, and keys that no longer load pass a null origin key.
			this._permissionRedirects.RemoveRedirects(
				slaveKeys
				.CheckNull()
				.ExcludeNullValues()
				.Select(slaveKey => slaveKey as MemoryPrimaryKey ?? throw new ArgumentException("The slave redirect key must be a MemoryPrimaryKey"))
				.Select(slaveKey => (slaveKey.Load() as IEntity)?.OriginKey));

			return true;
		}

		/// <summary>
		/// Renames the storage persistent storage (only available after at least one save and if the storage file exists on the hard disk).
		/// </summary>
		/// <param name="newName">The new name.</param>
		/// <returns>
		/// A value indicating whether the storage could be renamed.
		/// </returns>
		public bool RenameStorage(string newName)
		{
			var fi = new FileInfo(this.Filename);
			// The new file always gets the ".symx" extension and stays in the directory of the
			// current file, whatever the old extension was.
			string newDatabasePath = Path.Combine(fi.Directory.FullName, string.Format("{0}.symx", newName));
			if (File.Exists(newDatabasePath))
			{
				return false;
			}

			if (this.Lock != StorageLockState.ReadWrite)
			{
				return false;
			}

			// The package is closed before the move because it belongs to the old path. The
			// storage is then reloaded from the new path.
			this.ClosePackage();

			try
			{
				File.Move(fi.FullName, newDatabasePath);

				// StartupProperties is the caller's dictionary, so the caller sees the new
				// filename as well.
				this.StartupProperties[PROP_FILENAME] = newDatabasePath;

				this.TryLoadStorage();

				return true;
			}
			catch (Exception ex)
			{
				// If the move fails the filename stays unchanged, but the package remains closed
				// and Lock reports NoLockable.
				LoggingUtility.LogException(ex, 0, null, TraceEventType.Error, false);
				return false;
			}
		}

		/// <summary>
		/// Saves the storage persistantly (only if the <see cref="Filename" /> is not null).
		/// </summary>
		/// <returns>
		/// A value indicating whether the save was successful.
		/// </returns>
		public bool SaveStorage()
		{
			// A storage without a filename keeps everything in memory, and saving it is a
			// successful no-op.
			if (string.IsNullOrWhiteSpace(this.Filename))
			{
				return true;
			}

			// If external lock is held, file writing must be possible
			if (this.HoldedPackage.IsFileLockNeeded)
			{
				// HoldedPackage must be open at this point. TestLockState only logs, so saving
				// goes on even without a valid lock.
				this.TestLockState();
			}

			// A backup is made unless nobackup parses as true. An unparsable value still gets a
			// backup.
			var makeBackup = true;
			if (this.StartupProperties.ContainsKey(PROP_NOBACKUP))
			{
				bool doNotBackup;
				if (!bool.TryParse(this.StartupProperties[PROP_NOBACKUP], out doNotBackup))
				{
					doNotBackup = false;
				}

				makeBackup = !doNotBackup;
			}

			// The flag is true only between the backup and the write. It is cleared after every
			// call, so each SaveStorage backs up again.
			if (this._backupCreated)
			{
				makeBackup = false;
			}

			if (makeBackup)
			{
				this.CreateBackup();
				this._backupCreated = true;
			}

			// SaveToFile logs and rethrows its exceptions, so a failed write returns false.
			try
			{
				this.SaveToFile();
			}
			catch (Exception)
			{
				this._backupCreated = false;
				return false;
			}

			this._backupCreated = false;
			return true;
		}

		/// <summary>
		/// Sets the file name null. (Note: The store will then be a temporary store)
		/// </summary>
		public void SetFileNameNull()
		{
			// This removes the key from the caller's dictionary too. From then on saves write
			// nothing and GetName returns null.
			this.StartupProperties.TryRemove(PROP_FILENAME);
		}

		/// <summary>
		/// Adds an <see cref="StorageObject"/> to the cache and the persistant storage. Note: cached objects which have the same type and key can not be serialized and will only be added to the current cache and not to the persistant data.
		/// </summary>
		/// <param name="objectType">Type of the object.</param>
		/// <param name="key">The key.</param>
		/// <param name="o">The <see cref="StorageObject"/>.</param>
		[MethodImpl(MethodImplOptions.Synchronized)]
		public void SetObject(Type objectType, string key, object o)
		{
			var typedKey = StorageUtility.TypeKey(this, objectType, key);
			// A null object is cached as null text.
			var value = o == null ? null : ExternalServices.Serializer.Serialize(o);

			if (this._serializedStorageObjects.ContainsKey(typedKey))
			{
				this._serializedStorageObjects[typedKey] = (value, objectType);
			}
			else
			{
				this._serializedStorageObjects.Add(typedKey, (value, objectType));
			}

			// The Behaviours object is also kept in a field as given, not as the serialized copy.
			if (typeof(Behaviours).Equals(objectType))
			{
				this._behaviours = o as Behaviours;
			}

			// With a filename, this one object and the whole mapping part are written to the
			// package at once, independent of SaveStorage. An object write error is only logged,
			// but the mapping write needs an open package in the Lockable state or it throws
			// StorageSaveException from here.
			if (!string.IsNullOrWhiteSpace(this.Filename))
			{
				this.SaveObjectsToFile(
					this._serializedStorageObjects.Where(p => p.Key == typedKey).Select(
						p => new KeyValuePair<string, StorageObject>(
							p.Key,
							this.CreateStorageObject(typedKey, p.Value.Item1, p.Value.Item2)))
					);
			}
		}

		/// <summary>
		/// Sets the specialized permissions for a list of entities, with a list of users.
		/// </summary>
		/// <param name="grantedPermissions">the permissions to be set for the entities</param>
		/// <param name="users">the users to which the permissions should be applied. <c>null</c> for all.</param>
		/// <returns>
		///   <c>true</c> if set was successful; otherwise, <c>false</c>.
		/// </returns>
		public bool SetPermissions(EntityUserPermissions<IPrimaryKey> grantedPermissions, IEnumerable<IPrimaryKey> users = null)
		{
			// A null or empty user list applies the permissions to every current user.
			users = users.IsEmpty() ? StorageFindEntitiesUtility.GetAllUsers(this).Select(u => u.PrimaryKey) : users;

			foreach (var kv in grantedPermissions)
			{
				this.SetEntityPermissions(users, kv.Key, kv.Value);
			}

			return true;
		}

		/// <summary>
		/// Stores the <see cref="IStorable" /> including all dependent objects which are not yet stored.
		/// </summary>
		/// <param name="transientStorable">The transient storable.</param>
		[MethodImpl(MethodImplOptions.Synchronized)]
		public void StoreWithDependencies(IStorable transientStorable)
		{
			// All storables made persistent are reported in one Update event, and only outside a
			// transaction.
			var visitedDependencies = new Dictionary<MemoryPrimaryKey, IStorable>();

			this.StoreWithDependencies(transientStorable as MemoryStorable, visitedDependencies);

			if (!this.IsInTransaction)
			{
				this.OnStorageChanged(new StorageChangedEventArgs(StorageChangedAction.Store, visitedDependencies.Values));
			}
		}

		/// <summary>
		/// Stores the multiple <see cref="IStorable"/>s including all dependent objects which are not yet stored.
		/// </summary>
		/// <param name="transientStorables">The transient storables.</param>
		[MethodImpl(MethodImplOptions.Synchronized)]
		public void StoreWithDependencies(IEnumerable<IStorable> transientStorables)
		{
			foreach (var transientStorable in transientStorables)
			{
				this.StoreWithDependencies(transientStorable);
			}
		}

		/// <summary>
		/// Updates the parent and child relation defined by <paramref name="hierarchyName" /> of <paramref name="parent" /> object and
		/// <paramref name="child" /> object.
		/// </summary>
		/// <param name="parent">The parent <see cref="IEntity"/>.</param>
		/// <param name="child">The child <see cref="IEntity"/>.</param>
		/// <param name="hierarchyName">Name of the hierarchy.</param>
		/// <returns></returns>
		/// <exception cref="System.ArgumentNullException">UpdateHierachyNode</exception>
		public bool UpdateHierarchy(IEntity parent, IEntity child, string hierarchyName)
		{
			return this._genericHierarchy.UpdateHierarchy(parent?.PrimaryKey, child?.PrimaryKey, hierarchyName, null);
		}

		/// <summary>
		/// Withdraws all permissions which were specialized for certain entities.
		/// After withdrawal the default permissions will be in use. Note: This operation is inconstinent
		/// in ownership case. 
		/// </summary>
		/// <param name="entities">the entities to remove pecialized permissions from</param>
		/// <returns>
		/// The related entities should be updated after this operation.
		/// </returns>
		public void WithdrawAllSpecialPermissionsForEntities(IEnumerable<IEntity> entities)
		{
			foreach (var entity in entities)
			{
				// Every current user is reset to the default holder, and the redirect is set to
				// the entity itself. Users created later have no entry.
				var permsForEntity = this._permissions.GetOrAdd(entity.OriginKey, (_) => UserPermissions<string>.Create(concurrent: true));
				foreach (var user in StorageFindEntitiesUtility.GetAllUsers(this).Select(x => x.OriginKey))
				{
					// In this context we can simply overwrite everything!
					permsForEntity.AddOrUpdate(user, (_) => default(PermissionsHolder), (_, __) => default(PermissionsHolder));
				}

				this._permissionRedirects.RemoveRedirects(entity.OriginKey.YieldThis());
				this._permissionRedirects.AddRedirect(entity.OriginKey, entity.OriginKey);
			}
		}

		/// <summary>
		/// Withdraws all specialized permissions for the given users (event on all entities, the related users get removed).
		/// </summary>
		/// <param name="users">The users which lost their privilege.</param>
		/// <returns>
		/// The entities which got specialized permissions for the given users should be updated after this operation.
		/// </returns>
		public IEnumerable<IEntity> WithdrawAllSpecialPermissionsForUsers(IEnumerable<IUser> users)
		{
			var result = new List<IEntity>();
			foreach (var kv in this._permissions)
			{
				foreach (var user in users)
				{
					kv.Value.SetPermissions(user.OriginKey, default(PermissionsHolder));
				}

				// Every entity with a permission table is returned, whether or not the given users
				// had entries in it. Entities no longer found by origin key appear as null.
				result.Add(StorageUtility.LoadByOriginKey<IEntity>(this, kv.Key));
			}
			return result;
		}

		#endregion functions

		#region internal methods
		/// <summary>
		/// Adds the item diagram link.
		/// </summary>
		/// <param name="item">The item.</param>
		/// <param name="diagram">The diagram.</param>
		[MethodImpl(MethodImplOptions.Synchronized)]
		internal void AddItemDiagramLink(Item item, Diagram diagram)
		{
			var itemPk = item.PrimaryKey;
			var diagramPk = diagram.PrimaryKey;

			this._itemDiagramLinkRelations.AddRelation(itemPk, diagramPk);
		}

		/// <summary>
		/// Adds the item relation.
		/// </summary>
		/// <param name="sourceItem">The source item.</param>
		/// <param name="targetItem">The target item.</param>
		[MethodImpl(MethodImplOptions.Synchronized)]
		internal void AddItemRelation(Item sourceItem, Item targetItem)
		{
			var sourceItemPk = sourceItem.PrimaryKey;
			var targetItemPk = targetItem.PrimaryKey;

			this._itemRelations.AddRelation(sourceItemPk, targetItemPk);
		}

		/// <summary>
		/// Creates the origin key mapping.
		/// </summary>
		/// <param name="originKey">The origin key.</param>
		/// <param name="primaryKey">The primary key.</param>
		/// <exception cref="System.ArgumentNullException">
		/// originKey
		/// or
		/// primaryKey
		/// </exception>
		/// <exception cref="System.ArgumentException">primaryKey</exception>
		[MethodImpl(MethodImplOptions.Synchronized)]
		internal void AddOriginKeyMapping(string originKey, MemoryPrimaryKey primaryKey)
		{
			// An existing mapping for the same origin key is overwritten, so the last caller wins.
			if (originKey == null)
			{
				throw new ArgumentNullException("originKey");
			}

			if (primaryKey == null)
			{
				throw new ArgumentNullException("primaryKey");
			}

			if (primaryKey.Storage != this)
			{
				throw new ArgumentException(Properties.Resources.ObjectReferencesInvalidStorageError, "primaryKey");
			}

			// Add reference by origin key
			this._originKeys[originKey] = new WeakReference(primaryKey);
		}

		/// <summary>
		/// Adds the shape relation.
		/// </summary>
		/// <param name="sourceShape">The source shape.</param>
		/// <param name="targetShape">The target shape.</param>
		[MethodImpl(MethodImplOptions.Synchronized)]
		internal void AddShapeRelation(Shape sourceShape, Shape targetShape)
		{
			var sourceShapePk = sourceShape.PrimaryKey;
			var targetShapePk = targetShape.PrimaryKey;

			this._shapeRelations.AddRelation(sourceShapePk, targetShapePk);
		}

		/// <summary>
		/// Adds the user group relation.
		/// </summary>
		/// <param name="user">The user.</param>
		/// <param name="userGroup">The user group.</param>
		[MethodImpl(MethodImplOptions.Synchronized)]
		internal void AddUserGroupRelation(User user, UserGroup userGroup)
		{
			var userPk = user.PrimaryKey;
			var userGroupPk = userGroup.PrimaryKey;

			this._userToUserGroupRelations.AddRelation(userPk, userGroupPk);
		}

		/// <summary>
		/// Changes the diagram lane mapping.
		/// Note: Negative performance if lane is moved within a diagram :/
		/// </summary>
		/// <param name="lane">The lane.</param>
		/// <param name="oldDiagramKey">The old diagram key.</param>
		/// <param name="newDiagramKey">The new diagram key.</param>
		[MethodImpl(MethodImplOptions.Synchronized)]
		internal void ChangeDiagramLaneMapping(Lane lane, MemoryPrimaryKey oldDiagramKey, MemoryPrimaryKey newDiagramKey)
		{
			// Update DiagramLanesMapping
			if (oldDiagramKey == null)
			{
				// A null old or new key means the virtual diagram key, so both branches below
				// always run. A move within the same diagram removes the lane and adds it again.
				oldDiagramKey = this._virtualDiagramKey;
			}

			if (newDiagramKey == null)
			{
				newDiagramKey = this._virtualDiagramKey;
			}

			if (oldDiagramKey != null)
			{
				if (this._diagramLanes.ContainsKey(oldDiagramKey))
				{
					this._diagramLanes[oldDiagramKey].Remove(lane.PrimaryKey);

					if (this._diagramLanes[oldDiagramKey].Count == 0)
					{
						this._diagramLanes.Remove(oldDiagramKey);
					}
				}
			}

			if (newDiagramKey != null)
			{
				if (!this._diagramLanes.ContainsKey(newDiagramKey))
				{
					this._diagramLanes.Add(newDiagramKey, new Dictionary<MemoryPrimaryKey, object>());
				}

				// The lane must be registered under the old key passed in. If it is already under
				// the new key, Add throws ArgumentException.
				this._diagramLanes[newDiagramKey].Add(lane.PrimaryKey, null);
			}
		}

		/// <summary>
		/// Changes the diagram shape mapping.
		/// </summary>
		/// <param name="shape">The shape.</param>
		/// <param name="oldDiagramKey">The old diagram key.</param>
		/// <param name="newDiagramKey">The new diagram key.</param>
		[MethodImpl(MethodImplOptions.Synchronized)]
		internal void ChangeDiagramShapeMapping(Shape shape, MemoryPrimaryKey oldDiagramKey, MemoryPrimaryKey newDiagramKey)
		{
			// Update DiagramShapesMapping
			if (oldDiagramKey == null)
			{
				oldDiagramKey = this._virtualDiagramKey;
			}

			if (newDiagramKey == null)
			{
				newDiagramKey = this._virtualDiagramKey;
			}

			if (oldDiagramKey != null)
			{
				if (this._diagramShapes.ContainsKey(oldDiagramKey))
				{
					this._diagramShapes[oldDiagramKey].Remove(shape.PrimaryKey);

					if (this._diagramShapes[oldDiagramKey].Count == 0)
					{
						this._diagramShapes.Remove(oldDiagramKey);
					}
				}
			}

			if (newDiagramKey != null)
			{
				if (!this._diagramShapes.ContainsKey(newDiagramKey))
				{
					this._diagramShapes.Add(newDiagramKey, new Dictionary<MemoryPrimaryKey, object>());
				}

				this._diagramShapes[newDiagramKey].Add(shape.PrimaryKey, null);
			}
		}

		/// <summary>
		/// Changes the item shape mapping.
		/// </summary>
		/// <param name="shape">The shape.</param>
		/// <param name="oldItemKey">The old item key.</param>
		/// <param name="newItemKey">The new item key.</param>
		[MethodImpl(MethodImplOptions.Synchronized)]
		internal void ChangeItemShapeMapping(Shape shape, MemoryPrimaryKey oldItemKey, MemoryPrimaryKey newItemKey)
		{
			// Update ItemShapesMapping
			if (oldItemKey == null)
			{
				oldItemKey = this._virtualItemKey;
			}

			if (newItemKey == null)
			{
				newItemKey = this._virtualItemKey;
			}

			if (oldItemKey != null)
			{
				if (this._itemShapes.ContainsKey(oldItemKey))
				{
					this._itemShapes[oldItemKey].Remove(shape.PrimaryKey);

					if (this._itemShapes[oldItemKey].Count == 0)
					{
						this._itemShapes.Remove(oldItemKey);
					}
				}
			}

			if (newItemKey != null)
			{
				if (!this._itemShapes.ContainsKey(newItemKey))
				{
					this._itemShapes.Add(newItemKey, new Dictionary<MemoryPrimaryKey, object>());
				}

				this._itemShapes[newItemKey].Add(shape.PrimaryKey, null);
			}
		}

		/// <summary>
		/// Changes the origin key.
		/// </summary>
		/// <param name="oldKey">The old key.</param>
		/// <param name="newKey">The new key.</param>
		/// <exception cref="System.ArgumentNullException">
		/// oldKey
		/// or
		/// newKey
		/// </exception>
		[MethodImpl(MethodImplOptions.Synchronized)]
		internal void ChangeOriginKey(string oldKey, string newKey)
		{
			if (oldKey == null)
			{
				throw new ArgumentNullException("oldKey");
			}

			if (newKey == null)
			{
				throw new ArgumentNullException("newKey");
			}

			WeakReference weakRef;
			if (this._originKeys.TryGetValue(oldKey, out weakRef))
			{
				// An old key that is not mapped is ignored. If its primary key has been collected,
				// the new mapping gets null and AddOriginKeyMapping throws ArgumentNullException.
				this.RemoveOriginKeyMapping(oldKey);
				this.AddOriginKeyMapping(newKey, weakRef.Target as MemoryPrimaryKey);
			}
		}

		/// <summary>
		/// Changes the parent folder mapping.
		/// </summary>
		/// <param name="folder">The folder.</param>
		/// <param name="oldParentKey">The old parent key.</param>
		/// <param name="newParentKey">The new parent key.</param>
		[MethodImpl(MethodImplOptions.Synchronized)]
		internal void ChangeParentFolderMapping(Folder folder, MemoryPrimaryKey oldParentKey, MemoryPrimaryKey newParentKey)
		{
			// Update ChildFoldersMapping
			if (oldParentKey == null)
			{
				// This follows the same rule as the lane mapping, with the virtual root key for a
				// null parent.
				oldParentKey = this._virtualRootFolderKey;
			}

			if (newParentKey == null)
			{
				newParentKey = this._virtualRootFolderKey;
			}

			if (oldParentKey != null)
			{
				if (this._childFolders.ContainsKey(oldParentKey))
				{
					this._childFolders[oldParentKey].Remove(folder.PrimaryKey);

					if (this._childFolders[oldParentKey].Count == 0)
					{
						this._childFolders.Remove(oldParentKey);
					}
				}
			}

			if (newParentKey != null)
			{
				if (!this._childFolders.ContainsKey(newParentKey))
				{
					this._childFolders.Add(newParentKey, new Dictionary<MemoryPrimaryKey, object>());
				}

				this._childFolders[newParentKey].Add(folder.PrimaryKey, null);
			}
		}

		/// <summary>
		/// Changes the parent folder mapping.
		/// </summary>
		/// <param name="diagram">The diagram.</param>
		/// <param name="oldParentKey">The old parent key.</param>
		/// <param name="newParentKey">The new parent key.</param>
		[MethodImpl(MethodImplOptions.Synchronized)]
		internal void ChangeParentFolderMapping(Diagram diagram, MemoryPrimaryKey oldParentKey, MemoryPrimaryKey newParentKey)
		{
			// Update ChildFoldersMapping
			if (oldParentKey == null)
			{
				oldParentKey = this._virtualRootFolderKey;
			}

			if (newParentKey == null)
			{
				newParentKey = this._virtualRootFolderKey;
			}

			if (oldParentKey != null)
			{
				if (this._childDiagrams.ContainsKey(oldParentKey))
				{
					this._childDiagrams[oldParentKey].Remove(diagram.PrimaryKey);

					if (this._childDiagrams[oldParentKey].Count == 0)
					{
						this._childDiagrams.Remove(oldParentKey);
					}
				}
			}

			if (newParentKey != null)
			{
				if (!this._childDiagrams.ContainsKey(newParentKey))
				{
					this._childDiagrams.Add(newParentKey, new Dictionary<MemoryPrimaryKey, object>());
				}

				this._childDiagrams[newParentKey].Add(diagram.PrimaryKey, null);
			}
		}

		/// <summary>
		/// Changes the parent folder mapping.
		/// </summary>
		/// <param name="item">The item.</param>
		/// <param name="oldParentKey">The old parent key.</param>
		/// <param name="newParentKey">The new parent key.</param>
		[MethodImpl(MethodImplOptions.Synchronized)]
		internal void ChangeParentFolderMapping(Item item, MemoryPrimaryKey oldParentKey, MemoryPrimaryKey newParentKey)
		{
			// Update ChildItemsMapping
			if (oldParentKey == null)
			{
				oldParentKey = this._virtualRootFolderKey;
			}

			if (newParentKey == null)
			{
				newParentKey = this._virtualRootFolderKey;
			}

			if (oldParentKey != null)
			{
				if (this._childItems.ContainsKey(oldParentKey))
				{
					this._childItems[oldParentKey].Remove(item.PrimaryKey);

					if (this._childItems[oldParentKey].Count == 0)
					{
						this._childItems.Remove(oldParentKey);
					}
				}
			}

			if (newParentKey != null)
			{
				if (!this._childItems.ContainsKey(newParentKey))
				{
					this._childItems.Add(newParentKey, new Dictionary<MemoryPrimaryKey, object>());
				}

				this._childItems[newParentKey].Add(item.PrimaryKey, null);
			}
		}

		/// <summary>
		/// Deletes a file.
		/// </summary>
		/// <param name="package">The package.</param>
		/// <param name="storageFile">The storage file.</param>
		/// <exception cref="System.ArgumentNullException">
		/// package
		/// or
		/// storageFile
		/// </exception>
		internal static void DeleteFile(Package package, StorageFile storageFile)
		{
			if (package == null)
			{
				throw new ArgumentNullException("package");
			}

			if (storageFile == null)
			{
				throw new ArgumentNullException("storageFile");
			}

			// The file may get its origin key assigned here, which then names its part.
			var key = storageFile.EnsureOriginKey().OriginKey;

			var uri = GetFileUri(key);
			package.DeletePart(uri);
		}

		/// <summary>
		/// Gets a cached <see cref="IAttribute" /> which matches the entityprimarykey, type and culture and is not yet persisted (ignores non transient attributes!).
		/// </summary>
		/// <param name="entityKey">The entity key.</param>
		/// <param name="type">The type of the searched <see cref="IAttribute" />.</param>
		/// <param name="culture">The culture.</param>
		/// <returns>
		/// A <see cref="IAttribute" /> if found; otherwise, null.
		/// </returns>
		/// <exception cref="System.ArgumentNullException">
		/// entityKey
		/// or
		/// attributeType
		/// or
		/// culture
		/// </exception>
		/// <exception cref="System.ArgumentException">entityKey</exception>
		[MethodImpl(MethodImplOptions.Synchronized)]
		internal Attribute GetCachedAttribute(MemoryPrimaryKey entityKey, string type, CultureInfo culture)
		{
			if (entityKey == null)
			{
				throw new ArgumentNullException("entityKey");
			}

			if (entityKey.Storage != this)
			{
				throw new ArgumentException(Evvitor.Plugin.MemoryStorage.Properties.Resources.ObjectReferencesInvalidStorageError, "entityKey");
			}

			if (type == null)
			{
				throw new ArgumentNullException("type");
			}

			if (culture == null)
			{
				throw new ArgumentNullException("culture");
			}

			var primaryKey = new MemoryAttributePrimaryKey(this, entityKey, type, culture);
			return this.Load(primaryKey) as Attribute;
		}

		/// <summary>
		/// Gets a cached <see cref="IAttributeDisplay" /> which matches the shapePrimaryKey, type and is not yet persisted (ignores non transient attributedisplays!).
		/// </summary>
		/// <param name="shapeKey">The shape key.</param>
		/// <param name="type">The type of the searched <see cref="IAttributeDisplay" />.</param>
		/// <returns>
		/// A <see cref="IAttributeDisplay" /> if found; otherwise, null.
		/// </returns>
		/// <exception cref="System.ArgumentNullException">
		/// shapeKey
		/// or
		/// attributeType
		/// </exception>
		/// <exception cref="System.ArgumentException">shapeKey</exception>
		[MethodImpl(MethodImplOptions.Synchronized)]
		internal AttributeDisplay GetCachedAttributeDisplay(MemoryPrimaryKey shapeKey, string type)
		{
			if (shapeKey == null)
			{
				throw new ArgumentNullException("shapeKey");
			}

			if (shapeKey.Storage != this)
			{
				throw new ArgumentException(Evvitor.Plugin.MemoryStorage.Properties.Resources.ObjectReferencesInvalidStorageError, "shapeKey");
			}

			if (type == null)
			{
				throw new ArgumentNullException("type");
			}

			var primaryKey = new MemoryAttributeDisplayPrimaryKey(this, shapeKey, type);
			return this.Load(primaryKey) as AttributeDisplay;
		}

		/// <summary>
		/// Gets the cached attribute displays which were not persisted.
		/// Note: If you query for child attribute displays, be aware that this list is not complete! :/
		/// </summary>
		/// <param name="shapeKey">The entity key.</param>
		/// <param name="types">The types.</param>
		/// <returns>
		/// All <see cref="IAttribute" />s.
		/// </returns>
		/// <exception cref="System.ArgumentNullException">entityKey</exception>
		/// <exception cref="System.ArgumentException">entityKey</exception>
		[MethodImpl(MethodImplOptions.Synchronized)]
		internal IEnumerable<IAttributeDisplay> GetCachedAttributeDisplays(MemoryPrimaryKey shapeKey, IEnumerable<string> types)
		{
			if (shapeKey == null)
			{
				throw new ArgumentNullException("shapeKey");
			}

			if (shapeKey.Storage != this)
			{
				throw new ArgumentException(Evvitor.Plugin.MemoryStorage.Properties.Resources.ObjectReferencesInvalidStorageError, "shapeKey");
			}

			var result = new List<IAttributeDisplay>();

			if (types != null)
			{
				foreach (var type in types)
				{
					// Requested types without a transient display give null here, and
					// ExcludeNullValues drops them.
					result.Add(this.GetCachedAttributeDisplay(shapeKey, type));
				}
			}
			else if (this._attributeDisplayKeys.ContainsKey(shapeKey))
			{
				foreach (var pk in this._attributeDisplayKeys[shapeKey].Keys)
				{
					result.Add(pk.Load() as IAttributeDisplay);
				}
			}
			return result.ExcludeNullValues();
		}

		/// <summary>
		/// Gets the cached attributes which were not persisted.
		/// Note: If you query for child attributes, be aware that this list is not complete! :/
		/// </summary>
		/// <param name="entityKey">The entity key.</param>
		/// <param name="types">The types.</param>
		/// <param name="cultures">The cultures.</param>
		/// <returns>
		/// All <see cref="IAttribute" />s.
		/// </returns>
		/// <exception cref="System.ArgumentNullException">entityKey</exception>
		/// <exception cref="System.ArgumentException">entityKey</exception>
		[MethodImpl(MethodImplOptions.Synchronized)]
		internal IEnumerable<IAttribute> GetCachedAttributes(MemoryPrimaryKey entityKey, IEnumerable<string> types, IEnumerable<CultureInfo> cultures)
		{
			if (entityKey == null)
			{
				throw new ArgumentNullException("entityKey");
			}

			if (entityKey.Storage != this)
			{
				throw new ArgumentException(Evvitor.Plugin.MemoryStorage.Properties.Resources.ObjectReferencesInvalidStorageError, "entityKey");
			}

			var result = new List<IAttribute>();

			// With both type and culture filters, each combination is a direct key lookup.
			// Otherwise all transient attributes of the entity are scanned.
			if (types != null && cultures != null)
			{
				foreach (var type in types)
				{
					foreach (var culture in cultures)
					{
						var attribute = this.GetCachedAttribute(entityKey, type, culture);
						if (attribute != null)
						{
							result.Add(attribute);
						}
					}
				}
			}
			else if (this._attributeKeys.ContainsKey(entityKey))
			{
				foreach (var pk in this._attributeKeys[entityKey].Keys)
				{
					if (types != null)
					{
						foreach (var t in types)
						{
							if (t == pk.Type)
							{
								result.Add(pk.Load() as IAttribute);
								break;
							}
						}
					}
					else if (cultures != null)
					{
						foreach (var c in cultures)
						{
							// Cultures are compared by LCID, not by reference.
							if (c != null && c.LCID == pk.Culture.LCID)
							{
								result.Add(pk.Load() as IAttribute);
								break;
							}
						}
					}
					else
					{
						result.Add(pk.Load() as IAttribute);
					}
				}
			}

			return result;
		}

		/// <summary>
		/// Gets the cached child diagrams which were not persisted.
		/// </summary>
		/// <param name="parentFolderKey">The parent folder key.</param>
		/// <returns>
		/// The child <see cref="IDiagram" />s.
		/// </returns>
		[MethodImpl(MethodImplOptions.Synchronized)]
		internal IEnumerable<IDiagram> GetCachedChildDiagrams(MemoryPrimaryKey parentFolderKey)
		{
			var result = new List<IDiagram>();
			if (this._childDiagrams.ContainsKey(parentFolderKey))
			{
				foreach (var diagramkey in this._childDiagrams[parentFolderKey].Keys)
				{
					result.Add(this.Load(diagramkey) as IDiagram);
				}
			}

			return result;
		}

		/// <summary>
		/// Gets the cached child folders which were not persisted.
		/// Note: If you query child folders without a parentfolderkey, be aware that this list is not complete! :/
		/// </summary>
		/// <param name="parentFolderKey">The parent folder key.</param>
		/// <returns>
		/// The child <see cref="IFolder" />s.
		/// </returns>
		[MethodImpl(MethodImplOptions.Synchronized)]
		internal IEnumerable<IFolder> GetCachedChildFolders(MemoryPrimaryKey parentFolderKey)
		{
			var result = new List<IFolder>();
			if (this._childFolders.ContainsKey(parentFolderKey))
			{
				foreach (var folderkey in this._childFolders[parentFolderKey].Keys)
				{
					result.Add(this.Load(folderkey) as IFolder);
				}
			}

			return result;
		}

		/// <summary>
		/// Gets the cached child items which were not persisted.
		/// Note: If you query child items without a parentfolderkey, be aware that this list is not complete! :/
		/// </summary>
		/// <param name="parentFolderKey">The parent folder key.</param>
		/// <returns>
		/// The child <see cref="IItem" />s.
		/// </returns>
		[MethodImpl(MethodImplOptions.Synchronized)]
		internal IEnumerable<IItem> GetCachedChildItems(MemoryPrimaryKey parentFolderKey)
		{
			var result = new List<IItem>();
			if (this._childItems.ContainsKey(parentFolderKey))
			{
				foreach (var itemKey in this._childItems[parentFolderKey].Keys)
				{
					result.Add(this.Load(itemKey) as IItem);
				}
			}

			return result;
		}

		/// <summary>
		/// Gets the cached shapes on a diagram which were not persisted.
		/// </summary>
		/// <param name="diagramKey">The diagram key.</param>
		/// <returns>
		/// The child <see cref="IShape" />s.
		/// </returns>
		[MethodImpl(MethodImplOptions.Synchronized)]
		internal IEnumerable<IShape> GetCachedDiagramShapes(MemoryPrimaryKey diagramKey)
		{
			var result = new List<IShape>();
			if (this._diagramShapes.ContainsKey(diagramKey))
			{
				foreach (var shapeKey in this._diagramShapes[diagramKey].Keys)
				{
					result.Add(this.Load(shapeKey) as IShape);
				}
			}

			return result;
		}

		/// <summary>
		/// Gets the cached shapes on a item which were not persisted.
		/// </summary>
		/// <param name="itemKey">The item key.</param>
		/// <returns>
		/// The child <see cref="IShape" />s.
		/// </returns>
		[MethodImpl(MethodImplOptions.Synchronized)]
		internal IEnumerable<IShape> GetCachedItemShapes(MemoryPrimaryKey itemKey)
		{
			var result = new List<IShape>();
			if (this._itemShapes.ContainsKey(itemKey))
			{
				foreach (var shapeKey in this._itemShapes[itemKey].Keys)
				{
					result.Add(this.Load(shapeKey) as IShape);
				}
			}

			return result;
		}

		/// <summary>
		/// Gets the cached lanes on a diagram which were not persisted.
		/// </summary>
		/// <param name="diagramKey">The diagram key.</param>
		/// <returns>
		/// The child <see cref="ILane" />s.
		/// </returns>
		[MethodImpl(MethodImplOptions.Synchronized)]
		internal IEnumerable<ILane> GetCachedLanes(MemoryPrimaryKey diagramKey)
		{
			var result = new List<ILane>();
			if (this._diagramLanes.ContainsKey(diagramKey))
			{
				foreach (var laneKey in this._diagramLanes[diagramKey].Keys)
				{
					result.Add(this.Load(laneKey) as ILane);
				}
			}

			return result;
		}

		/// <summary>
		/// Gets the file.
		/// </summary>
		/// <param name="storageFile">The storage file.</param>
		/// <returns></returns>
		internal byte[] GetFile(StorageFile storageFile)
		{
			// This locks the PackageHolder instance, the same monitor its synchronized methods
			// use, so package access from here and lock handling do not interleave. HoldedPackage
			// must not be null, and each call opens the whole package once.
			lock (this.HoldedPackage)
			{
				var key = storageFile.EnsureOriginKey().OriginKey;
				var uri = GetFileUri(key);
				using (var fileStream = this.HoldedPackage.GetPackageStream())
				using (var package = this.HoldedPackage.GetPackage(fileStream))
				using (var stream = this.HoldedPackage.GetPartStream(package, uri, FileAccess.Read))
				{
					return stream.ToByteArray();
				}
			}
		}

		/// <summary>
		/// Gets the file URI.
		/// </summary>
		/// <param name="fileKey">The file key.</param>
		/// <returns></returns>
		internal static Uri GetFileUri(string fileKey)
		{
			if (string.IsNullOrWhiteSpace(fileKey))
			{
				throw new ArgumentException("fileKey");
			}
			// Attached files live under "/Files/", with the origin key as the part name. The
			// origin key must form a valid part name.
			return PackUriHelper.CreatePartUri(new Uri(string.Format("/Files/{0}", fileKey), UriKind.Relative));
		}

		/// <summary>
		/// Gets all <see cref="IDiagram" />s which are referenced by a <see cref="Item" />.
		/// </summary>
		/// <param name="item">The item.</param>
		/// <returns>
		/// All linked <see cref="IDiagram" />s.
		/// </returns>
		[MethodImpl(MethodImplOptions.Synchronized)]
		internal IEnumerable<IDiagram> GetLinkedDiagrams(Item item)
		{
			var itemPk = item.PrimaryKey;
			return this._itemDiagramLinkRelations.GetRelationsOfA(itemPk);
		}

		/// <summary>
		/// Gets all <see cref="IItem" />s wich are referenced by a <see cref="Diagram" />.
		/// </summary>
		/// <param name="diagram">The diagram.</param>
		/// <returns>
		/// All linked <see cref="IItem" />s.
		/// </returns>
		[MethodImpl(MethodImplOptions.Synchronized)]
		internal IEnumerable<IItem> GetLinkedItems(Diagram diagram)
		{
			var diagramPk = diagram.PrimaryKey;
			return this._itemDiagramLinkRelations.GetRelationsOfB(diagramPk);
		}

		/// <summary>
		/// Gets the source items.
		/// </summary>
		/// <param name="item">The item.</param>
		/// <returns></returns>
		[MethodImpl(MethodImplOptions.Synchronized)]
		internal IEnumerable<IItem> GetSourceItems(Item item)
		{
			var itemPk = item.PrimaryKey;
			return this._itemRelations.GetRelationsOfB(itemPk);
		}

		/// <summary>
		/// Gets the source shapes.
		/// </summary>
		/// <param name="shape">The shape.</param>
		/// <returns></returns>
		[MethodImpl(MethodImplOptions.Synchronized)]
		internal IEnumerable<IShape> GetSourceShapes(Shape shape)
		{
			var shapePk = shape.PrimaryKey;
			return this._shapeRelations.GetRelationsOfB(shapePk);
		}

		/// <summary>
		/// Gets the target items.
		/// </summary>
		/// <param name="item">The item.</param>
		/// <returns></returns>
		[MethodImpl(MethodImplOptions.Synchronized)]
		internal IEnumerable<IItem> GetTargetItems(Item item)
		{
			var itemPk = item.PrimaryKey;
			return this._itemRelations.GetRelationsOfA(itemPk);
		}

		/// <summary>
		/// Gets the target shapes.
		/// </summary>
		/// <param name="shape">The shape.</param>
		/// <returns></returns>
		[MethodImpl(MethodImplOptions.Synchronized)]
		internal IEnumerable<IShape> GetTargetShapes(Shape shape)
		{
			var shapePk = shape.PrimaryKey;

			return this._shapeRelations.GetRelationsOfA(shapePk);
		}

		/// <summary>
		/// Gets the URI.
		/// </summary>
		/// <param name="objectKey">The object key.</param>
		/// <returns></returns>
		/// <exception cref="System.ArgumentNullException">objectKey</exception>
		internal static Uri GetUri(string objectKey)
		{
			if (objectKey == null)
			{
				throw new ArgumentNullException("objectKey");
			}

			// Every '.' in the key becomes a path separator, so "A.B.C" maps to part
			// "/Objects/A/B/C". Keys that differ only in '.' versus '/' therefore map to the same
			// part.
			return PackUriHelper.CreatePartUri(new Uri(string.Format("/Objects/{0}", string.Join("/", objectKey.Split('.').ToArray())), UriKind.Relative));
		}

		/// <summary>
		/// Gets all <see cref="IUserGroup" />s an <see cref="User" /> belongs to.
		/// </summary>
		/// <param name="user">The user.</param>
		/// <returns>
		/// All <see cref="IUserGroup" />s the <see cref="User" /> belongs to.
		/// </returns>
		[MethodImpl(MethodImplOptions.Synchronized)]
		internal IEnumerable<IUserGroup> GetUserGroups(User user)
		{
			var userPk = user.PrimaryKey;

			return this._userToUserGroupRelations.GetRelationsOfA(userPk);
		}

		/// <summary>
		/// Gets all <see cref="User" />s which belong to an <see cref="IUserGroup" />.
		/// </summary>
		/// <param name="userGroup">The user group.</param>
		/// <returns>
		/// All <see cref="User" />s wich belong to the <see cref="IUserGroup" />.
		/// </returns>
		[MethodImpl(MethodImplOptions.Synchronized)]
		internal IEnumerable<IUser> GetUsers(UserGroup userGroup)
		{
			var userGroupPk = userGroup.PrimaryKey;
			return this._userToUserGroupRelations.GetRelationsOfB(userGroupPk);
		}

		/// <summary>
		/// Loads this instance.
		/// </summary>
		/// <param name="primaryKey">The primary key.</param>
		/// <returns></returns>
		/// <exception cref="System.ArgumentNullException">primaryKey</exception>
		/// <exception cref="System.ArgumentException">primaryKey</exception>
		[MethodImpl(MethodImplOptions.Synchronized)]
		internal MemoryStorable Load(MemoryPrimaryKey primaryKey)
		{
			if (primaryKey == null)
			{
				throw new ArgumentNullException("primaryKey");
			}

			if (primaryKey.Storage != this)
			{
				throw new ArgumentException(Evvitor.Plugin.MemoryStorage.Properties.Resources.ObjectReferencesInvalidStorageError, "primaryKey");
			}

			MemoryStorable storable;
			this._storables.TryGetValue(primaryKey, out storable);

			return storable;
		}

		/// <summary>
		/// Marks the delete file for next save.
		/// </summary>
		/// <param name="storageFile">The storage file.</param>
		internal void MarkDeleteFile(StorageFile storageFile)
		{
			// The first marking wins, so marking the same file twice is not an error.
			this._filesToDeleteOnSave.GetOrAdd(storageFile.PrimaryKey, storageFile);
		}

		/// <summary>
		/// Removes the item diagram link.
		/// </summary>
		/// <param name="item">The item.</param>
		/// <param name="diagram">The diagram.</param>
		/// <returns></returns>
		[MethodImpl(MethodImplOptions.Synchronized)]
		internal bool RemoveItemDiagramLink(Item item, Diagram diagram)
		{
			var itemPk = item.PrimaryKey;
			var diagramPk = diagram.PrimaryKey;

			return this._itemDiagramLinkRelations.RemoveRelation(itemPk, diagramPk);
		}

		/// <summary>
		/// Removes the item relation.
		/// </summary>
		/// <param name="sourceItem">The source item.</param>
		/// <param name="targetItem">The target item.</param>
		/// <returns></returns>
		[MethodImpl(MethodImplOptions.Synchronized)]
		internal bool RemoveItemRelation(Item sourceItem, Item targetItem)
		{
			var sourceItemPk = sourceItem.PrimaryKey;
			var targetItemPk = targetItem.PrimaryKey;

			return this._itemRelations.RemoveRelation(sourceItemPk, targetItemPk);
		}

		/// <summary>
		/// Removes the origin key mapping.
		/// </summary>
		/// <param name="originKey">The origin key.</param>
		/// <returns></returns>
		/// <exception cref="System.ArgumentNullException">originKey</exception>
		[MethodImpl(MethodImplOptions.Synchronized)]
		internal bool RemoveOriginKeyMapping(string originKey)
		{
			if (originKey == null)
			{
				throw new ArgumentNullException("originKey");
			}

			return this._originKeys.Remove(originKey);
		}

		/// <summary>
		/// Removes the shape relation.
		/// </summary>
		/// <param name="sourceShape">The source shape.</param>
		/// <param name="targetShape">The target shape.</param>
		/// <returns></returns>
		[MethodImpl(MethodImplOptions.Synchronized)]
		internal bool RemoveShapeRelation(Shape sourceShape, Shape targetShape)
		{
			var sourceShapePk = sourceShape.PrimaryKey;
			var targetShapePk = targetShape.PrimaryKey;

			return this._shapeRelations.RemoveRelation(sourceShapePk, targetShapePk);
		}

		/// <summary>
		/// Removes the transaction.
		/// </summary>
		/// <param name="transaction">The transaction.</param>
		internal void RemoveTransaction(MemoryTransaction transaction)
		{
			MemoryTransaction removed;
			this._transactions.TryRemove(transaction.ThreadId, out removed);
		}

		/// <summary>
		/// Removes the user group relation.
		/// </summary>
		/// <param name="user">The user.</param>
		/// <param name="userGroup">The user group.</param>
		/// <returns></returns>
		[MethodImpl(MethodImplOptions.Synchronized)]
		internal bool RemoveUserGroupRelation(User user, UserGroup userGroup)
		{
			var userPk = user.PrimaryKey;
			var userGroupPk = userGroup.PrimaryKey;

			return this._userToUserGroupRelations.RemoveRelation(userPk, userGroupPk);
		}

		/// <summary>
		/// Revives the specified storable.
		/// </summary>
		/// <param name="storable">The storable.</param>
		/// <exception cref="System.ArgumentNullException">storable</exception>
		/// <exception cref="System.ArgumentException">storable</exception>
		[MethodImpl(MethodImplOptions.Synchronized)]
		internal void Revive(MemoryStorable storable)
		{
			if (storable == null)
			{
				throw new ArgumentNullException("storable");
			}

			if (storable.Storage != this)
			{
				throw new ArgumentException(Evvitor.Plugin.MemoryStorage.Properties.Resources.ObjectReferencesInvalidStorageError, "storable");
			}

			// A storable already in the map is not added again, so calling this twice leaves one
			// entry.
			if (!this._storables.ContainsKey(storable.PrimaryKey))
			{
				this.AddStorable(storable.PrimaryKey, storable);
			}

			var entity = storable as IEntity;
			if (entity != null && !string.IsNullOrEmpty(entity.OriginKey))
			{
				this.AddOriginKeyMapping(entity.OriginKey, entity.PrimaryKey as MemoryPrimaryKey);
			}
		}

		/// <summary>
		/// Sets the file.
		/// </summary>
		/// <param name="package">The package.</param>
		/// <param name="storageFile">The storage file.</param>
		/// <param name="data">The data.</param>
		internal void SetFile(Package package, StorageFile storageFile, byte[] data)
		{
			var key = storageFile.EnsureOriginKey().OriginKey;

			var uri = GetFileUri(key);
			try
			{
				using (var stream = this.HoldedPackage.GetPartStream(package, uri, FileAccess.ReadWrite))
				{
					stream.Write(data, 0, data.Length);

					stream.Flush();
				}
			}
			catch (Exception ex)
			{
				// Write errors are logged and the file is marked dirty again, so the data is
				// written again on the next save.
				LoggingUtility.LogException(ExternalServices.SystemEventLog, ex, 0, null, TraceEventType.Error,false);
				storageFile.IsDirty = true;
			}
		}

		/// <summary>
		/// Tracks the value change.
		/// </summary>
		/// <param name="storable">The storable.</param>
		/// <param name="hint">The hint.</param>
		/// <param name="originalValue">The original value.</param>
		/// <param name="changedValue">The changed value.</param>
		/// <exception cref="System.ArgumentNullException">storable</exception>
		/// <exception cref="System.ArgumentException">storable</exception>
		[MethodImpl(MethodImplOptions.Synchronized)]
		internal void TrackValueChange(MemoryStorable storable, string hint, object originalValue, object changedValue)
		{
			// The argument checks and tracking both apply only when tracking is enabled. Only
			// changes inside an active transaction of this thread are recorded.
			if (this.IsValueChangeTrackingEnabled)
			{
				if (storable == null)
				{
					throw new ArgumentNullException("storable");
				}

				if (storable.Storage != this)
				{
					throw new ArgumentException(Properties.Resources.ObjectReferencesInvalidStorageError, "storable");
				}

				var transaction = this.GetTransaction();
				if (transaction?.IsActive == true)
				{
					transaction.TrackValueChange(storable, hint, originalValue, changedValue);
				}
			}
		}

		#endregion internal methods

		#region private methods

		private void AddStorable(MemoryPrimaryKey primaryKey, MemoryStorable storable)
		{
			// This also locks the dictionary itself, because some callers, such as
			// CreateTransientFile and the batch Delete, do not hold the instance lock.
			lock (this._storables)
			{
				this._storables.Add(primaryKey, storable);
			}
		}

		/// <summary>
		/// Close database file
		/// </summary>
		[MethodImpl(MethodImplOptions.Synchronized)]
		private void ClosePackage()
		{
			if (this.HoldedPackage != null)
			{
				this.HoldedPackage.Dispose();
				this.HoldedPackage = null;
			}
		}

		/// <summary>
		/// Backups the storage file.
		/// </summary>
		private void CreateBackup()
		{
			// Only an existing, non-empty file is backed up, and the copy overwrites the previous
			// backup.
			if (File.Exists(this.Filename) && new FileInfo(this.Filename).Length > 0)
			{
				try
				{
					File.Copy(this.Filename, this.BackupFilename, true);

					// Save and close to opposite handle if any
					using (var package = System.IO.Packaging.Package.Open(this.BackupFilename, FileMode.Open, FileAccess.ReadWrite))
					{
						// forfeit locks for a new package from a locked system
						package.DeletePart(MemoryStorageLock.LockUri);

						// Force all streams to be closed: Dirty but working, so that the storage can be deleted after a backup
						foreach (var part in package.GetParts())
						{
							using (var stream = part.GetStream(FileMode.Open, FileAccess.Read))
							{
								// Reads the complete stream, so that the stream is closed
								stream.CopyTo(Stream.Null);
							}
						}

						package.Close();
					}
				}
				catch (Exception ex)
				{
					// A failed backup is only logged, and SaveStorage goes on to write the file.
					LoggingUtility.LogException(ex, 0, Evvitor.Plugin.MemoryStorage.Properties.Resources.BackupFailureStopSaveDesc, TraceEventType.Error, false);
				}
			}
		}

		private StorageObject CreateStorageObject(string typedkey, string serializedValue, Type type)
		{
			var obj = ExternalServices.Serializer.Deserialize(serializedValue, type);

			if (obj == null)
			{
				// A null deserialization gives a null StorageObject, which callers place into
				// their results unchanged.
				return null;
			}

			return new StorageObject(type, StorageUtility.UntypeKey(this, type, typedkey), obj);
		}

		/// <summary>
		/// Deletes the specified <see cref="IEntity" />.
		/// </summary>
		/// <param name="primaryKey">The primary key.</param>
		/// <param name="doRemoveOriginKeyFromRelationAttributes">If true, the removal of relation attributes on object <paramref name="primaryKey" /> will be performed; otherwise, false.</param>
		private void Delete(IPrimaryKey primaryKey, bool doRemoveOriginKeyFromRelationAttributes)
		{
			if (primaryKey == null)
			{
				throw new ArgumentNullException("primaryKey");
			}

			if (primaryKey.Storage != this)
			{
				throw new ArgumentException(Evvitor.Plugin.MemoryStorage.Properties.Resources.ObjectReferencesInvalidStorageError, "primaryKey");
			}

			var stor = this.Load(primaryKey as MemoryPrimaryKey);
			if (stor != null)
			{
				// Removal from the map comes first. Deleting the same key again finds nothing and
				// does no further work.
				if (this.TryRemoveStorable(stor.PrimaryKey))
				{
					// Do storable type-specific data forfeit
					var attr = stor as Attribute;
					if (attr != null)
					{
						this._attributeKeys[attr.EntityKey].Remove(attr.PrimaryKey);
					}

					var ad = stor as AttributeDisplay;
					if (ad != null)
					{
						this._attributeDisplayKeys[ad.ShapeKey as MemoryPrimaryKey].Remove(ad.PrimaryKey);
					}

					var folder = stor as Folder;
					if (folder != null)
					{
						// Folders, diagrams and items are moved under the trash-bin key rather
						// than unmapped, so they leave the child list of their old parent or of
						// the root.
						this.ChangeParentFolderMapping(folder, folder.ParentKey as MemoryPrimaryKey, this._trashBinFolderKey);
					}

					var diag = stor as Diagram;
					if (diag != null)
					{
						this.ChangeParentFolderMapping(diag, diag.ParentKey as MemoryPrimaryKey, this._trashBinFolderKey);
					}

					var item = stor as Item;
					if (item != null)
					{
						this.ChangeParentFolderMapping(item, item.ParentKey as MemoryPrimaryKey, this._trashBinFolderKey);
					}

					var shape = stor as Shape;
					if (shape != null)
					{
						// Shapes and lanes go back under the virtual diagram or item key, the same
						// as newly created ones.
						this.ChangeDiagramShapeMapping(shape, shape.DiagramKey as MemoryPrimaryKey, null);
						this.ChangeItemShapeMapping(shape, shape.ItemKey as MemoryPrimaryKey, null);
					}

					var lane = stor as Lane;
					if (lane != null)
					{
						this.ChangeDiagramLaneMapping(lane, lane.DiagramKey as MemoryPrimaryKey, null);
					}

					// The origin key mapping, permission entries and redirects are purged before
					// the delete is reported or tracked.
					this.RemoveOriginKeys(doRemoveOriginKeyFromRelationAttributes, stor);

					this._genericHierarchy?.RemoveNodes(new List<IPrimaryKey>(primaryKey.YieldThis()));
					this.TrackDelete(stor);

					// The cascade runs last, once this storable is fully unmapped and its delete
					// has been reported or tracked.
					stor.CascadeDelete();
				}
			}
		}

		/// <summary>
		/// Gets the direct transient dependencies.
		/// </summary>
		/// <param name="transientStorable">The transient storable.</param>
		/// <returns></returns>
		/// <exception cref="System.ArgumentNullException">transientStorable</exception>
		/// <exception cref="System.ArgumentException">transientStorable</exception>
		/// <exception cref="System.InvalidOperationException"></exception>
		[MethodImpl(MethodImplOptions.Synchronized)]
		private IEnumerable<MemoryStorable> GetDirectTransientDependencies(MemoryStorable transientStorable)
		{
			if (transientStorable == null)
			{
				throw new ArgumentNullException("transientStorable");
			}

			if (transientStorable.Storage != this)
			{
				throw new ArgumentException(Evvitor.Plugin.MemoryStorage.Properties.Resources.ObjectReferencesInvalidStorageError, "transientStorable");
			}

			var allDependentTransientStorables = new LinkedList<MemoryStorable>();

			if (transientStorable.IsTransient)
			{
				List<PropertyInfo> properties = null;
				// Dependency properties are found by reflection once per concrete type and cached
				// by full type name. They are the readable properties of IStorable interfaces that
				// carry StorageDependencyAttribute and have an IStorable type.
				if (!this._storageDependencyMarkedProperties.TryGetValue(transientStorable.GetType().FullName, out properties))
				{
					properties = new List<PropertyInfo>();

					// Get all properties of the inherited interfaces which are marked with attribute
					foreach (var interfaceType in transientStorable.GetType().GetInterfaces())
					{
						if (typeof(IStorable).IsAssignableFrom(interfaceType))
						{
							foreach (var propertyInfo in interfaceType.GetProperties())
							{
								if (propertyInfo.CanRead && propertyInfo.IsDefined(typeof(StorageDependencyAttribute), inherit: true))
								{
									if (typeof(IStorable).IsAssignableFrom(propertyInfo.PropertyType))
									{
										properties.Add(propertyInfo);
									}
								}
							}
						}
					}

					this._storageDependencyMarkedProperties.Add(transientStorable.GetType().FullName, properties);
				}

				foreach (var propertyInfo in properties)
				{
					var dependentStorable = propertyInfo.GetValue(transientStorable, null) as IStorable;
					if (dependentStorable != null)
					{
						// A dependency from another storage cannot be stored here, so it aborts
						// the whole store.
						if (dependentStorable.Storage != this)
						{
							throw new InvalidOperationException(Evvitor.Plugin.MemoryStorage.Properties.Resources.ObjectReferencesInvalidStorageError);
						}

						// Dependencies that are already persistent are not followed.
						if (dependentStorable.IsTransient)
						{
							allDependentTransientStorables.AddLast(dependentStorable as MemoryStorable);
						}
					}
				}
			}

			return allDependentTransientStorables;
		}

		private TKey KeyOf<TKey, TValue>(TValue value)
			where TKey : class, IPrimaryKey
			where TValue : class, IStorable
		{
			return value.PrimaryKey as TKey;
		}

		private void OnStorageChanged(StorageChangedEventArgs args)
		{
			StorageChanged?.Invoke(this, args);
		}


		/// <summary>
		/// Opens database file
		/// </summary>
		[MethodImpl(MethodImplOptions.Synchronized)]
		private bool OpenPackage()
		{
			if (this.HoldedPackage == null)
			{
				this.HoldedPackage = new PackageHolder(this.Filename);

				var isTemporary = false;
				if (this.StartupProperties.ContainsKey(PROP_TEMPORARY))
				{
					if (!bool.TryParse(this.StartupProperties[PROP_TEMPORARY], out isTemporary))
					{
						isTemporary = false;
					}
				}

				var withoutFileWriting = false;
				if (this.StartupProperties.ContainsKey(PROP_WITHOUT_FILE_WRITING))
				{
					if (!bool.TryParse(this.StartupProperties[PROP_WITHOUT_FILE_WRITING], out withoutFileWriting))
					{
						withoutFileWriting = false;
					}
				}

				this.HoldedPackage.Open(isTemporary, withoutFileWriting);
			}

			// Once created, the holder is kept, and a later call does not reopen it.
			return this.HoldedPackage != null;
		}

		/// <summary>
		/// Removes the origin key from relation attributes.
		/// </summary>
		/// <param name="entitiesToRemove">The originkey.</param>
		private void RemoveOriginKeyFromRelationAttributes(IEnumerable<IEntity> entitiesToRemove)
		{
			// Shapes, file items, folders, font styles and lanes are not searched for in relation
			// attributes.
			var removeKeys = new HashSet<string>(entitiesToRemove.ExcludeNullValues()
				// No shapes
				.Where(e => !(e is IShape))
				// No file items
				.Where(e => !(e is IItem) || ((e as IItem).Kind != ItemKind.OLE))
				// No entities which are not relevant for relations
				.Where(e => !(e is IFolder) && !(e is IFontStyle) && !(e is ILane))
				.Select(u => u.OriginKey));

			// If no relevant origin keys are removed, return
			if (removeKeys.Count == 0)
			{
				return;
			}

			// Without registered relation attribute types nothing is scanned. They are set through
			// ISetRelationAttributeTypesCommand.
			var attributeTypes = this.AllRelationAttributeTypes?.Select(kvp => kvp.Key);
			if (attributeTypes == null || !attributeTypes.Any())
			{
				return;
			}

			var attributesContainingKeysToRemove = StorageFindEntitiesUtility.FindEntities(
				this,
				Enumerable.Empty<OrderByAttribute>(),
				-1,
				null,
				null,
				new Or(attributeTypes.Select(a => new ViewAttributeFilter(a, "||", ViewAttributeFilter.ViewAttributeFilterOperator.StartsWith))),
				CultureInfo.InvariantCulture)
				.SelectMany(e => e.GetAttributes(attributeTypes, _invariantDataCultureArray))
				.Where(
					a =>
					{
						var value = a.Value as string;
						// Only values that hold a removed key between delimiters, as in "||key||",
						// are rewritten.
						return value != null && removeKeys.Any(s => value.Contains("||" + s + "||"));
					});

			// Relation attribute values hold origin keys wrapped in "||", as in "||k1||k2||". For
			// removed keys {k1, k3} the pattern is "(?<=\|\|)(?:k1|k3)\|\|", so "||k1||k2||" becomes
			// "||k2||". Each match takes a key plus the delimiter after it and leaves the leading
			// "||" in place.
			var removeRegex = new Regex("(?<=\\|\\|)(?:" + string.Join("|", removeKeys.Select(Regex.Escape)) + ")\\|\\|");
			foreach (var attribute in attributesContainingKeysToRemove)
			{
				var value = attribute.Value as string;
				attribute.Value = removeRegex.Replace(value, string.Empty);
			}
		}

		/// <summary>
		/// Removes the origin keys.
		/// </summary>
		/// <param name="doRemoveOriginKeyFromRelationAttributes">If true, the logic for removing the origin keys will be executed; otherwise, it will be skipped.</param>
		/// <param name="storable">The storable.</param>
		private void RemoveOriginKeys(bool doRemoveOriginKeyFromRelationAttributes, MemoryStorable storable)
		{
			var entity = storable as IEntity;
			if (entity != null && !string.IsNullOrEmpty(entity.OriginKey))
			{
				WeakReference weakRef;
				if (this._originKeys.TryGetValue(entity.OriginKey, out weakRef))
				{
					// The mapping is removed only while it still points at this entity's key,
					// because another entity may have taken the origin key since.
					if (weakRef != null && entity.PrimaryKey == (weakRef.Target as MemoryPrimaryKey))
					{
						this.RemoveOriginKeyMapping(entity.OriginKey);
					}
				}

				//cleaning the security acl cache
				_permissions.TryRemove(entity.OriginKey, out _);
				// Purges the entity's own permission table, its entries in every other table and
				// its redirects. An entity that later gets the same origin key starts without
				// these permissions.
				_permissions.ToList().ForEach(
					kvp =>
					{
						kvp.Value.TryRemove(entity.OriginKey, out _);
					});

				_permissionRedirects.RemoveRedirects(entity.OriginKey.YieldThis());

				if (doRemoveOriginKeyFromRelationAttributes)
				{
					this.RemoveOriginKeyFromRelationAttributes(entity.YieldThis());
				}
			}
		}

		/// <summary>
		/// Save a set of object to the MEMDB file.
		/// </summary>
		/// <param name="storageObjects">All objects to be saved.</param>
		private void SaveObjectsToFile(IEnumerable<KeyValuePair<string, StorageObject>> storageObjects)
		{
			lock (this.HoldedPackage)
			{
				using (var fileStream = this.HoldedPackage.GetPackageStream())
				using (var package = this.HoldedPackage.GetPackage(fileStream))
				{
					this.SaveObjectsToFile(package, storageObjects);
				}
			}
		}

		/// <summary>
		/// Saves a set of objects to the specified package file.
		/// </summary>
		/// <param name="package">The package.</param>
		/// <param name="storageObjects">All objects to be saved.</param>
		private void SaveObjectsToFile(Package package, IEnumerable<KeyValuePair<string, StorageObject>> storageObjects)
		{
			foreach (var currentObject in storageObjects)
			{
				if (currentObject.Value == null)
				{
					continue;
				}

				// Mappings are keyed by part URI. If writing an object fails, its mapping is
				// removed again and the loop moves on to the next object.
				var mapping = new ObjectPartMapping
				{
					Key = currentObject.Key,
					PartUri = GetUri(currentObject.Key),
					TypeString = currentObject.Value.Type.AssemblyQualifiedName
				};

				// Update mappings
				this._objectPartMappings[mapping.PartUri] = mapping;
				try
				{
					using (var stream = new StreamWriter(this.HoldedPackage.GetPartStream(package, mapping.PartUri, FileAccess.ReadWrite)))
					{
						// The object is serialized again here, and a null object writes an empty
						// part.
						var serializedString = currentObject.Value.Object == null ? null : ExternalServices.Serializer.Serialize(currentObject.Value.Object);
						stream.Write(serializedString);
					}
				}
				catch (Exception ex)
				{
					LoggingUtility.LogException(ExternalServices.SystemEventLog, ex, 0, null, TraceEventType.Error, false);
					LoggingUtility.LogError(ExternalServices.SystemEventLog, 0, "Object could not be saved! '" + mapping.Uri + "'");
					this._objectPartMappings.Remove(mapping);
				}
			}

			// The mapping part is rewritten whole after the objects, so it reflects every mapping
			// still held after this call.
			using (var stream = new StreamWriter(this.HoldedPackage.GetPartStream(package, MappingsUri, FileAccess.ReadWrite)))
			{
				stream.Write(ExternalServices.Serializer.Serialize(this._objectPartMappings));
			}

			// Entries stay in _deletedObjects, so every save checks them again. PartExists keeps
			// an already removed part from being deleted a second time.
			foreach (var deletedObjPart in this._deletedObjects)
			{
				if (package.PartExists(deletedObjPart.PartUri))
				{
					package.DeletePart(deletedObjPart.PartUri);
				}
			}
		}

		/// <summary>
		/// Saves the MEMDB file.
		/// </summary>
		/// <exception cref="System.InvalidOperationException">The storage cannot be saved, because the connection string does not contain the filename</exception>
		private void SaveToFile()
		{
#pragma warning disable IDE0002
			try
			{
				if (string.IsNullOrWhiteSpace(this.Filename))
				{
					throw new InvalidOperationException("The storage cannot be saved, because the connection string does not contain the filename");
				}

				// Saves all data to the file:

				lock (this.HoldedPackage)
				{
					// Within one package session the order is: storage content, storage objects,
					// deleted files, then dirty file data.
					using (var fileStream = this.HoldedPackage.GetPackageStream())
					using (var package = this.HoldedPackage.GetPackage(fileStream))
					{
						// Saves the storage content
						using (var stream = this.HoldedPackage.GetPartStream(package, StorageUri, FileAccess.ReadWrite))
						{
							stream.SetLength(0);
							XmlSerialization.SerializationWriter.Write(stream, false, this, null, false);
						}

						this.SaveObjectsToFile(package, this._serializedStorageObjects.Select(p => new KeyValuePair<string, StorageObject>(p.Key, this.CreateStorageObject(p.Key, p.Value.Item1, p.Value.Item2))));
						// Entries stay in _filesToDeleteOnSave after the delete, so the same parts
						// are handled again on every later save.
						foreach (var PK in this._filesToDeleteOnSave)
						{
							DeleteFile(package, PK.Value);
						}

						foreach (var storable in this._storables.Values.OfType<StorageFile>())
						{
							if (storable.IsDirty)
							{
								var data = storable.GetData();
								storable.IsDirty = false;
								this.SetFile(package, storable, data);
							}
						}
					}

					// Permissions are written after the package above is disposed, because
					// WritePermissions opens its own package on the same file.
					this.WritePermissions();
				}
			}
			catch (Exception ex)
			{
				// Every failure ends up here, is logged and is rethrown to the caller.
				ExternalServices.SystemEventLog.LogEvent(this, TraceEventType.Warning, 0, "Error saving generic storage to stream: {0}", ex.Message);
				LoggingUtility.LogException(ex, 0, Evvitor.Plugin.MemoryStorage.Properties.Resources.SaveFailure, TraceEventType.Error, false);
				throw;
			}
#pragma warning restore IDE0002
		}

		/// <summary>
		/// Searches the specified search arguments.
		/// </summary>
		/// <param name="args">The arguments.</param>
		/// <returns></returns>
		private bool Search(IViewArgs args)
		{
			StorageFindEntitiesUtility.FindEntities(this._storables.Values.OfType<IEntity>(), args);
			return true;
		}

		/// <summary>
		/// Searches the specified search arguments.
		/// </summary>
		/// <param name="args">The arguments.</param>
		/// <returns></returns>
		private bool Search(IFindArgs args)
		{
			StorageFindEntitiesUtility.FindEntities(this._storables.Values.OfType<IEntity>().ToList(), args);
			return true;
		}

		/// <summary>
		/// Secific search implementation for group args
		/// </summary>
		/// <param name="groupArgs">The group arguments.</param>
		/// <returns></returns>
		private bool Search(IGroupArgs groupArgs)
		{
			var searchArgs = new EntityQuery(
				new List<Type>(groupArgs.EntityTypeFilter),
				null,
				new List<string>(groupArgs.TypeStringFilter),
				groupArgs.GroupByAttributes,
				new CultureInfo[] { groupArgs.Culture });

			// With no group attribute nothing is searched and the result stays unset.
			var groupbyCount = groupArgs.GroupByAttributes.Count();
			if (groupbyCount == 0)
			{
				return false;
			}

			if (!this.Search((ISearchArgs)searchArgs))
			{
				return false;
			}

			if (groupbyCount == 1)
			{
				// Each group is returned as a tuple of its key and the number of entities in it.
				groupArgs.Result = searchArgs.SearchResult
					.ToLookup(e => StorageUtility.GetAttributeValue(e, groupArgs.GroupByAttributes.First(), groupArgs.Culture)?.ToString())
					.Where(x => !groupArgs.ExcludeNullValues || x.Key != null)
					.Select(e => new Tuple<object, int>(e.Key, e.Count()));
			}
			else
			{
				// NOTE: array comparer is needed since all arrays are unique based on their reference
				var comparer = new ArrayComparer<object>();
				// With ExcludeNullValues, a single-attribute group is dropped when its key is
				// null, but a multi-attribute group only when every part is null, so [null, "A"]
				// is kept.
				groupArgs.Result = searchArgs.SearchResult
					.ToLookup(e =>
					{
						return groupArgs.GroupByAttributes.Select(a =>
						{
							return StorageUtility.GetAttributeValue(e, a, groupArgs.Culture)?.ToString();
						}).ToArray();
					}, comparer)
					.Where(x => !groupArgs.ExcludeNullValues || !x.Key.All(y => y == null))
					.Select(e => new Tuple<object, int>(e.Key, e.Count()));
			}

			return true;
		}

		/// <summary>
		/// Searches the specified search arguments.
		/// </summary>
		/// <param name="args">The arguments.</param>
		/// <returns></returns>
		/// <exception cref="ArgumentNullException">args - The search arguments where null or the search pattern was null.</exception>
		[MethodImpl(MethodImplOptions.Synchronized)]
		private bool Search(ISearchArgs args)
		{
			if ((args == null) || args.SearchPattern == null)
			{
				throw new ArgumentNullException("args", "The search arguments where null or the search pattern was null.");
			}

			// Filtering by type string, one by one
			List<IEntity> filteredEntities = new List<IEntity>();
			Dictionary<int, Type> entityTypeFilter = new Dictionary<int, Type>();
			Dictionary<ItemKind, ItemKind> itemKindFilter = new Dictionary<ItemKind, ItemKind>();
			Dictionary<string, string> typeStringFilter = new Dictionary<string, string>();
			Dictionary<int, CultureInfo> cultureFilter = new Dictionary<int, CultureInfo>();
			Dictionary<string, string> attributeTypeStringFilter = new Dictionary<string, string>();

			// Convert from wildcard search string to regex
			var searchPattern = Regex.Escape(args.SearchPattern.Replace("\r\n", "\n").Replace("\r", "\n")).Replace("\\n", "(?-imsnx:\\r\\n|\\r|\\n)").Replace("\\*", ".*").Replace("\\?", ".");

			// The pattern is escaped, then '*' becomes ".*", '?' becomes '.', and each line break
			// becomes a group matching CRLF, CR or LF. For example "Proc*ss?" turns into
			// "Proc.*ss.". Regex.Escape leaves double quotes alone, so a pattern wrapped in quotes
			// is anchored here: "\"Order\"" becomes "^Order$". A lone quote is not treated as
			// quoted.
			if ((args.SearchPatternMode != SearchArgsFilterMode.Ignore) && !string.IsNullOrEmpty(searchPattern) && searchPattern.StartsWith("\"", StringComparison.OrdinalIgnoreCase) && searchPattern.EndsWith("\"", StringComparison.OrdinalIgnoreCase) && searchPattern.Length > 1)
			{
				searchPattern = "^" + searchPattern.Substring(1, searchPattern.Length - 2) + "$";
			}

			// Without quotes the pattern matches anywhere in a value and ignores case, so
			// "Proc*ss?" also matches "Main process flow".
			Regex searchRegex = new Regex(searchPattern, RegexOptions.IgnoreCase);

			foreach (var entityType in args.EntityTypeFilter)
			{
				// IEntity itself is never added to the filter. An Include filter that lists only
				// IEntity leaves the set empty and matches no entity.
				if (typeof(IEntity).IsAssignableFrom(entityType) && (typeof(IEntity) != entityType))
				{
					entityTypeFilter[entityType.GetHashCode()] = entityType;
				}
			}

			foreach (var itemKind in args.ItemKindFilter)
			{
				itemKindFilter[itemKind] = itemKind;
			}

			foreach (var typeString in args.TypeStringFilter)
			{
				typeStringFilter[typeString] = typeString;
			}

			foreach (var culture in args.CultureFilter)
			{
				cultureFilter[culture.LCID] = culture;
			}

			foreach (var atname in args.AttributeTypeStringFilter)
			{
				attributeTypeStringFilter[atname] = atname;
			}

			Func<IEntity, IEntity> getConditionEntity = e => e;

			if (args.ItemKindFilter.IsNotEmpty())
			{
				// When container or diagram item kinds are included, attributes and permissions
				// are read from the entity named by the latest-version origin key attribute, not
				// from the entity itself. Mixing these kinds with other item kinds is accepted
				// only while no attribute, culture or pattern filter is active.
				if ((args.ItemKindFilterMode == SearchArgsFilterMode.Include) && args.ItemKindFilter.Any(ik => ik == ItemKind.ElementContainer || ik == ItemKind.VersionContainer))
				{
					if (args.ItemKindFilter.Any(ik => !(ik == ItemKind.ElementContainer || ik == ItemKind.VersionContainer)))
					{
						if (args.AttributeTypeStringFilterMode != SearchArgsFilterMode.Ignore ||
							args.CultureFilterMode != SearchArgsFilterMode.Ignore ||
							args.SearchPatternMode != SearchArgsFilterMode.Ignore)
						{
							throw new InvalidOperationException("MemoryStorage.Search(ISearchArgs args) can not handle SearchArgs with mixing container and other item kinds.");
						}
					}

					// Without a context token the role defaults to Viewer.
					var versionAttribute = StorageAttributes.GetReleaseCycleLatestVersionOriginKeyAttribute(args?.ContextToken?.Role ?? Role.Viewer, args.LastVersionStrategy);
					getConditionEntity = e => StorageUtility.LoadByOriginKey<IEntity>(e.Storage, StorageUtility.GetAttributeValue<string>(e, versionAttribute, CultureInfo.InvariantCulture));
				}
			}

			// Iterate all entities to find the right ones, then adding them to the list
			// containing the names of the catalogs of the searched catalog categories (entities).
			foreach (var entity in this._storables.Values)
			{
				var ent = entity as IEntity;

				if (ent != null)
				{
					// A mode outside the three listed cases applies no type filter.
					switch (args.EntityTypeFilterMode)
					{
						case SearchArgsFilterMode.Include:
							if (!entityTypeFilter.ContainsKey(ent.GetEntityType().GetHashCode()))
							{
								continue;
							}

							break;
						case SearchArgsFilterMode.Exclude:
							if (entityTypeFilter.ContainsKey(ent.GetEntityType().GetHashCode()))
							{
								continue;
							}

							break;
						case SearchArgsFilterMode.Ignore:
							break;
					}

					if (ent is IItem)
					{
						switch (args.ItemKindFilterMode)
						{
							case SearchArgsFilterMode.Ignore:
								break;
							case SearchArgsFilterMode.Include:
								if (!itemKindFilter.ContainsKey((ent as IItem).Kind))
								{
									continue;
								}

								break;
							case SearchArgsFilterMode.Exclude:
								if (itemKindFilter.ContainsKey((ent as IItem).Kind))
								{
									continue;
								}

								break;
							default:
								break;
						}
					}

					string typeToMatch = ent.Type;
					switch (args.TypeStringFilterMode)
					{
						case SearchArgsFilterMode.Include:
							if (!typeStringFilter.ContainsKey(typeToMatch))
							{
								continue;
							}
							break;
						case SearchArgsFilterMode.Exclude:
							if (typeStringFilter.ContainsKey(typeToMatch))
							{
								continue;
							}

							break;
						case SearchArgsFilterMode.Ignore:
							break;
					}

					if (args.SearchPatternMode == SearchArgsFilterMode.Ignore)
					{
						filteredEntities.Add(ent);
					}
					else
					{
						// Include filters for culture and attribute type are passed into
						// GetAttributes. Exclude filters cannot be passed there, so they are
						// applied per attribute in the loop below.
						IEnumerable<CultureInfo> cultures = args.CultureFilterMode == SearchArgsFilterMode.Include ? cultureFilter.Values : null;
						IEnumerable<string> attributeTypes = args.AttributeTypeStringFilterMode == SearchArgsFilterMode.Include ? attributeTypeStringFilter.Keys : null;

						// Under Exclude the entity starts out kept and is dropped when any
						// attribute value matches. Under Include it starts out dropped and is kept
						// at the first match. An entity with no non-null attribute value is
						// therefore kept by Exclude and dropped by Include.
						bool addEntity = args.SearchPatternMode == SearchArgsFilterMode.Exclude;

						foreach (var currAttribute in getConditionEntity.Invoke(ent)?.GetAttributes(attributeTypes, cultures) ?? Enumerable.Empty<IAttribute>())
						{
							if (args.CultureFilterMode == SearchArgsFilterMode.Exclude && cultureFilter.ContainsKey(currAttribute.Culture.LCID))
							{
								continue;
							}

							if (args.AttributeTypeStringFilterMode == SearchArgsFilterMode.Exclude && attributeTypeStringFilter.ContainsKey(currAttribute.Type))
							{
								continue;
							}

							string valueToMatch = currAttribute.Value != null ? currAttribute.Value.ToString() : null;
							if (valueToMatch != null)
							{
								Match matched = searchRegex.Match(valueToMatch);
								if (matched != null && matched.Success)
								{
									addEntity = args.SearchPatternMode == SearchArgsFilterMode.Include;
									break;
								}
								else
								{
									addEntity = args.SearchPatternMode == SearchArgsFilterMode.Exclude;
								}
							}
						}

						if (addEntity)
						{
							filteredEntities.Add(ent);
						}
					}
				}
			}

			IEnumerable<IEntity> result = filteredEntities;

			// Permissions are checked only for a known user who is neither privileged nor
			// permitted everywhere, and only when a permission type is requested. The check uses
			// the condition entity and the storage of the token's context.
			if ((args.ContextToken is { User: { } user }) && user.IsPermittedEverywhereOrPrivileged() == false && args.PermissionType != PermissionType.None)
			{
				result = filteredEntities.Where(e => args.ContextToken.Context.Storage.IsPermitted(getConditionEntity.Invoke(e)?.PrimaryKey, args.ContextToken.User, args.PermissionType));
			}

			// When args.Paging is given, its PageSize and Page are corrected in place on the
			// caller's object. A non-positive page size means "all". Int32.MaxValue / 2 is
			// 1,073,741,823, so page 1 skips 0 and page 2 skips 1,073,741,823, and neither product
			// exceeds Int32.MaxValue.
			Paging paging = args.Paging ?? new Paging();
			if (paging.PageSize <= 0)
			{
				paging.PageSize = Int32.MaxValue / 2;
			}

			if (paging.Page <= 0)
			{
				paging.Page = 1;
			}

			// SearchResult is deferred. The permission filter runs when the caller enumerates the
			// result, outside this method's lock, and runs again on every enumeration.
			args.SearchResult = result.Skip((int)(paging.PageSize * (paging.Page - 1))).Take((int)paging.PageSize);

			if (args.Paging != null)
			{
				// Count() walks the whole filtered result, including every permission check, not
				// just the requested page.
				args.Paging.HasProbablyMorePages = result.Count() > (paging.PageSize * paging.Page);
			}

			return true;
		}

		/// <summary>
		/// Sets the entity permissions.
		/// </summary>
		/// <param name="users">The new user and what permission rights they will have.</param>
		/// <param name="entityKey">The entity key.</param>
		/// <param name="grantedPermissions">The granted permissions.</param>
		private void SetEntityPermissions(IEnumerable<IPrimaryKey> users, IPrimaryKey entityKey, UserPermissions<IPrimaryKey> grantedPermissions)
		{
			// The entity must load to an IEntity. Its redirect is reset to point at itself, so its
			// own table decides from now on.
			var originKey = (entityKey.Load() as IEntity).OriginKey;

			// in any case, set up the redirect to self, if none is registered so far
			this._permissionRedirects.RemoveRedirects(originKey.YieldThis());
			this._permissionRedirects.AddRedirect(originKey, originKey);

			// new in version 2
			var userEntityPermissions = this._permissions.GetOrAdd(originKey, (_) => UserPermissions<string>.Create(concurrent: true));

			// Missing permission lookups on a user fall back to default
			IEnumerable<IPrimaryKey> userList = users;
			foreach (var user in userList)
			{
				var userOriginKey = (user.Load() as IUser).OriginKey;

				// A granted entry replaces the stored one. When the granted set lacks the user, an
				// existing entry is kept and otherwise the default holder is added. With no
				// granted set the user is reset to the default holder. Users outside the list keep
				// their entries.
				if (grantedPermissions != null)
				{
					if (grantedPermissions.TryGetValue(user, out var newUserPermissions))
					{
						userEntityPermissions.AddOrUpdate(
							userOriginKey,
							_ => newUserPermissions,
							(_, __) => newUserPermissions);
					}
					else
					{
						userEntityPermissions.GetOrAdd(
							userOriginKey,
							_ => default(PermissionsHolder));
					}
				}
				else
				{
					userEntityPermissions.AddOrUpdate(
						userOriginKey,
						_ => default(PermissionsHolder),
						(_, __) => default(PermissionsHolder));
				}
			}
		}

		/// <summary>
		/// Stores the <see cref="IStorable" /> including all dependent objects which are not yet stored.
		/// </summary>
		/// <param name="transientStorable">The transient storable.</param>
		/// <param name="visitedDependencies">The visited dependencies.</param>
		/// <exception cref="System.ArgumentNullException">
		/// transientStorable
		/// or
		/// visitedDependencies
		/// </exception>
		/// <exception cref="System.ArgumentException">transientStorable</exception>
		/// <exception cref="System.InvalidOperationException"></exception>
		[MethodImpl(MethodImplOptions.Synchronized)]
		private void StoreWithDependencies(MemoryStorable transientStorable, Dictionary<MemoryPrimaryKey, IStorable> visitedDependencies)
		{
			if (transientStorable == null)
			{
				throw new ArgumentNullException("transientStorable");
			}

			if (transientStorable.Storage != this)
			{
				throw new ArgumentException(Properties.Resources.ObjectReferencesInvalidStorageError, "transientStorable");
			}

			if (visitedDependencies == null)
			{
				throw new ArgumentNullException("visitedDependencies");
			}

			if (transientStorable.IsTransient)
			{
				// Adding throws for a key already visited, and so does the check below. A
				// transient dependency reached twice raises InvalidOperationException, whether
				// through a cycle or through two paths (A needs B and C, and both need D).
				visitedDependencies.Add(transientStorable.PrimaryKey, transientStorable);
				var dependentTransientStorables = this.GetDirectTransientDependencies(transientStorable);

				foreach (var dependentStorable in dependentTransientStorables)
				{
					if (visitedDependencies.ContainsKey(dependentStorable.PrimaryKey))
					{
						throw new InvalidOperationException();
					}

					this.StoreWithDependencies(dependentStorable, visitedDependencies);
				}

				// A storable is marked persistent only after all its dependencies, so dependencies
				// always become persistent first.
				transientStorable.IsPersistent = true;
			}
		}

		/// <summary>
		/// Tests if this storage has a valid lock and logs an error otherwise
		/// </summary>
		private void TestLockState()
		{
			// This only logs and never stops the save.
			if (this.Lock != StorageLockState.ReadWrite)
			{
				LoggingUtility.LogError(ExternalServices.SystemEventLog, 0, Evvitor.Plugin.MemoryStorage.Properties.Resources.NoPermissionSave);
			}

			if (!this.HoldedPackage.HasValidSharedLock())
			{
				LoggingUtility.LogError(ExternalServices.SystemEventLog, 0, Evvitor.Plugin.MemoryStorage.Properties.Resources.NoWriteLock);
			}
		}

		/// <summary>
		/// Tracks the delete.
		/// </summary>
		/// <param name="storable">The storable.</param>
		/// <exception cref="System.ArgumentNullException">storable</exception>
		/// <exception cref="System.ArgumentException">storable</exception>
		[MethodImpl(MethodImplOptions.Synchronized)]
		private void TrackDelete(MemoryStorable storable)
		{
			if (storable == null)
			{
				throw new ArgumentNullException("storable");
			}

			if (storable.Storage != this)
			{
				throw new ArgumentException(Properties.Resources.ObjectReferencesInvalidStorageError, "storable");
			}

			// Inside an active transaction the delete is recorded there. Otherwise it is reported
			// at once.
			var transaction = this.GetTransaction();
			if (transaction?.IsActive == true)
			{
				transaction.TrackDelete(storable);
			}
			else
			{
				this.OnStorageChanged(new StorageChangedEventArgs(StorageChangedAction.Delete, storable));
			}
		}

		private void Transaction_StorageChanged(object sender, StorageChangedEventArgs args)
		{
			this.OnStorageChanged(args);
		}

		/// <summary>
		/// Loads the object from package.
		/// </summary>
		/// <param name="mapping">The mapping.</param>
		private void TryLoadObjectFromStream(ObjectPartMapping mapping)
		{
			// A type that cannot be resolved leaves the object unloaded, without an error, so it
			// is also missing from GetAllObjects.
			var type = Type.GetType(mapping.TypeString);
			if (type == null)
			{
				return;
			}

			lock (this.HoldedPackage)
			{
				using (var fileStream = this.HoldedPackage.GetPackageStream())
				using (var package = this.HoldedPackage.GetPackage(fileStream))
				using (var stream = this.HoldedPackage.GetPartStream(package, mapping.PartUri, FileAccess.Read))
				using (var reader = new StreamReader(stream))
				{
					var serializedString = reader.ReadToEnd();
					// The text is deserialized once so that unreadable data throws before it
					// enters the cache. The object itself is not kept.
					CreateStorageObject(mapping.Key, serializedString, type);
					this._serializedStorageObjects[mapping.Key] = (serializedString, type);
				}
			}
		}

		/// <summary>
		/// Loads the MEMDB file.
		/// </summary>
		/// <exception cref="Exception"></exception>
		private void TryLoadStorage()
		{
			try
			{
				if (this.OpenPackage())
				{
					if (!string.IsNullOrWhiteSpace(this.Filename))
					{
						var context = HoldedPackage.ContainingContext;
						var fileBehaviour = context?.Behaviours?.FileSystemBehaviour
											?? new FileSystemBehaviour(context, null);

						// Existence is checked through the context's file-system behaviour, so
						// paths served by file protocols are covered as well.
						if (fileBehaviour.Exists(Filename))
						{
							lock (this.HoldedPackage)
							{
								using (var fileStream = this.HoldedPackage.GetPackageStream())
								using (var package = this.HoldedPackage.GetPackage(fileStream))
								{
									// loads storable objects
									if (this.HoldedPackage.PartExists(package, StorageUri))
									{
										using (var stream = this.HoldedPackage.GetPartStream(package, StorageUri, FileAccess.Read))
										{
											// The stored content is read into this instance,
											// filling the collections set up in the constructor.
											XmlSerialization.SerializationReader.Read(stream, false, this, null, true);
										}
									}

									// loads object and file mappings, if any
									using (var stream = new StreamReader(this.HoldedPackage.GetPartStream(package, MappingsUri, FileAccess.Read)))
									{
										// The mappings part is read unconditionally. GetPartStream
										// creates it empty when it is absent, and an empty or
										// absent part can leave null here, which is replaced after
										// the lock.
										this._objectPartMappings = ExternalServices.Serializer.Deserialize<ObjectPartMappings>(stream.ReadToEnd());
									}

									// Load security acls
									if (this.HoldedPackage.PartExists(package, PermissionsUri))
									{
										// The current format is tried first. On a parse error the
										// part is opened again, because disposing the failed
										// reader also disposed the first stream.
										var stream = this.HoldedPackage.GetPartStream(package, PermissionsUri, FileAccess.Read);
										try
										{
											using (var reader = new StreamReader(stream))
											{
												this._permissions = SerializationUtility.FromJson<EntityUserPermissions<string>>(reader.ReadToEnd());
											}
										}
										catch (Exception ex)
										{
											LoggingUtility.LogException(
												ExternalServices.SystemEventLog,
												ex,
												0,
												$"Could not parse {PermissionsUri} for current format, trying deprecated format...",
												TraceEventType.Error,
												false);

											// This is the older format: an entity origin key
											// mapped to a set of (user origin key, permission type
											// number) pairs.
											stream = this.HoldedPackage.GetPartStream(package, PermissionsUri, FileAccess.Read);
											using (var reader = new StreamReader(stream))
											{
												// legacy
												var tempperm = SerializationUtility.FromJson<ThreadsafeDictionary<string, ConcurrentHashSet<(string OriginKey, int PermissionType)>>>(reader.ReadToEnd());
												var loadedPerms = EntityUserPermissions<string>.Create(concurrent: true);
												foreach (var kv in tempperm)
												{
													var currentEntityKey = kv.Key;
													var entityPermission = kv.Value.Select(
																																x => new PermissionTypeForUser(
																																										context.Storage.LoadByOriginKey<IUser>(x.OriginKey),
																																										(PermissionType)x.PermissionType))
																																				.GroupBy(x => x.UserOriginKey);

													foreach (var grp in entityPermission)
													{
														var converted = PermissionHelper.ConvertDataFromLegacyStructure(grp)
															.ApplyKeyConverter(
																	pk => (pk.Load() as IEntity)?.OriginKey,
																	ok => StorageUtility.LoadByOriginKey<IEntity>(this, ok)?.PrimaryKey);

														loadedPerms.GetOrAdd(
															currentEntityKey,
															(_) => converted);
													}
												}

												this._permissions = loadedPerms;
											}
										}
									}

									// Load redirects
									if (this.HoldedPackage.PartExists(package, PermissionRedirectUri))
									{
										var stream = this.HoldedPackage.GetPartStream(package, PermissionRedirectUri, FileAccess.Read);
										try
										{
											using (var reader = new StreamReader(stream))
											{
												this._permissionRedirects = SerializationUtility.FromJson<RedirectSlaveToMasters<string>>(reader.ReadToEnd());
											}
										}
										catch (Exception ex)
										{
											LoggingUtility.LogException(
												ExternalServices.SystemEventLog,
												ex,
												0,
												$"Could not parse {PermissionRedirectUri} for current format, trying deprecated format...",
												TraceEventType.Error,
												false);

											stream = this.HoldedPackage.GetPartStream(package, PermissionRedirectUri, FileAccess.Read);
											var reader = new StreamReader(stream);
											var r = RedirectSlaveToMasters<string>.Create(concurrent: true);
											// The older redirect format is a set of (slave,
											// master) key pairs.
											foreach (var redirect in SerializationUtility.FromJson<ConcurrentHashSet<(string SlavePrimaryKey, string MasterPrimaryKey)>>(reader.ReadToEnd()))
											{
												r.AddRedirect(redirect.SlavePrimaryKey, redirect.MasterPrimaryKey);
											}

											this._permissionRedirects = r;
										}
									}
								}
							}

							// Mappings that are absent or deserialize to nothing become an empty
							// set, so later code can rely on a non-null instance.
							if (this._objectPartMappings == null)
							{
								this._objectPartMappings = new ObjectPartMappings();
							}
						}
						else
						{
							this._objectPartMappings = new ObjectPartMappings();
						}
					}
					else
					{
						this._objectPartMappings = new ObjectPartMappings();
					}
				}
			}
			catch (Exception ex)
			{
				ExternalServices.SystemEventLog.LogEvent(this, TraceEventType.Warning, 0, "Error loading generic storage: {0}", ex.Message);
				LoggingUtility.LogException(ex, 0, null, TraceEventType.Error, false);
				throw;
			}

			// With withoutfilewriting the filename is removed after loading. The content stays in
			// memory, while SaveStorage and SetObject skip all writes, and Open has skipped the
			// file lock.
			var withoutFileWriting = false;
			if (this.StartupProperties.ContainsKey(PROP_WITHOUT_FILE_WRITING))
			{
				if (!bool.TryParse(this.StartupProperties[PROP_WITHOUT_FILE_WRITING], out withoutFileWriting))
				{
					withoutFileWriting = false;
				}
			}

			if (withoutFileWriting)
			{
				this.SetFileNameNull();
			}
		}

		private bool TryRemoveStorable(MemoryPrimaryKey primaryKey)
		{
			lock (this._storables)
			{
				return this._storables.TryRemove(primaryKey);
			}

		}

		private TValue ValueOf<TKey, TValue>(TKey key)
			where TKey : class, IPrimaryKey
			where TValue : class, IStorable
		{
			return key.Load() as TValue;
		}

		private bool HasStoredPermissions()
		{
			lock (this.HoldedPackage)
			{
				using (var fileStream = this.HoldedPackage.GetPackageStream())
				using (var package = this.HoldedPackage.GetPackage(fileStream))
				{
					return this.HoldedPackage.PartExists(package, PermissionsUri);
				}
			}
		}

		/// <summary>
		/// Writes the permissions.
		/// </summary>
		private void WritePermissions()
		{
			// Redirects are written only together with permissions. With no permissions and no
			// stored permissions part neither part is rewritten.
			if (this._permissions.IsEmpty() && !this.HasStoredPermissions())
			{
				return;
			}

			lock (this.HoldedPackage)
			{
				try
				{
					using (var fileStream = this.HoldedPackage.GetPackageStream())
					using (var package = this.HoldedPackage.GetPackage(fileStream))
					{
						var stream = this.HoldedPackage.GetPartStream(package, PermissionsUri, FileAccess.ReadWrite);

						// Disposing each writer also disposes the part stream under it.
						using (var writer = new StreamWriter(stream))
						{
							var s = SerializationUtility.ToJson(this._permissions);
							writer.Write(s);
							writer.Flush();
							stream.Flush();
						}

						stream = this.HoldedPackage.GetPartStream(package, PermissionRedirectUri, FileAccess.ReadWrite);

						using (var writer = new StreamWriter(stream))
						{
							var s = SerializationUtility.ToJson(this._permissionRedirects);
							writer.Write(s);
							writer.Flush();
							stream.Flush();
						}
					}
				}
				catch (Exception ex)
				{
					LoggingUtility.LogException(ExternalServices.SystemEventLog, ex, 0, null, TraceEventType.Error, false);
				}
			}
		}
		#endregion private methods

		/// <summary>
		/// Holds the package file of the storage and manages its file lock.
		/// </summary>
		internal class PackageHolder : IDisposable
		{
			private readonly IContext _containingContext;
			private bool _isTemporary;

			/// <summary>
			/// Initializes a new instance of the <see cref="PackageHolder"/> class.
			/// </summary>
			/// <param name="filePath">The file path.</param>
			internal PackageHolder(string filePath)
			{
				this.FilePath = filePath;
				// The context is captured at creation, and ContainingContext falls back to the
				// current context when none was available.
				this._containingContext = ServiceLocator.Current.GetService<IContextService>()?.Current;
				// Every holder gets a new GUID, so two holders on the same file in one process
				// have different ids.
				this.InstanceId = Guid.NewGuid().ToString();
			}

			/// <summary>
			/// Finalizes an instance of the <see cref="PackageHolder"/> class.
			/// </summary>
			~PackageHolder()
			{
				// The finalizer releases the file lock if Dispose was not called.
				this.UnlockThis();
			}

			/// <summary>
			/// Gets the lock state of the package.
			/// </summary>
			public StorageLockState Lock { get; private set; }

			/// <summary>
			/// Gets the context the package belongs to.
			/// </summary>
			internal IContext ContainingContext
			{
				get
				{
					return this._containingContext ?? ServiceLocator.Current.GetService<IContextService>()?.Current;
				}
			}

			/// <summary>
			/// Gets the lock information of the package file.
			/// </summary>
			internal MemoryStorageLock FileLockInformation { get; private set; }

			/// <summary>
			/// Gets the instance id.
			/// </summary>
			internal string InstanceId { get; private set; }

			/// <summary>
			/// Gets a value indicating whether a file lock is needed.
			/// </summary>
			internal bool IsFileLockNeeded
			{
				get
				{
					// No file lock is taken for paths ending in ".sytx" (case-sensitive), for
					// temporary storages, or for paths served by file protocols.
					if (this.FilePath != null && this.FilePath.EndsWith(".sytx"))
					{
						return false;
					}

					if (this._isTemporary)
					{
						return false;
					}

					var fileProtocols = this.GetFileProtocols();
					if (fileProtocols != null && fileProtocols.IsSupported(this.FilePath))
					{
						return false;
					}

					return true;
				}
			}

			private string FilePath { get; set; }

			/// <summary>
			/// Releases the lock of the package.
			/// </summary>
			public void Dispose()
			{
				// Finalization is suppressed only after a successful unlock, so the finalizer
				// tries again if unlocking threw.
				try
				{
					this.UnlockThis();
					GC.SuppressFinalize(this);
				}
				catch (Exception)
				{
					// disposing must not fail
				}
			}

			/// <summary>
			/// Captures a shared lock on the package file.
			/// </summary>
			[MethodImpl(MethodImplOptions.Synchronized)]
			internal void CaptureLock()
			{
				if (!this.IsFileLockNeeded)
				{
					return;
				}

				// Instance methods marked Synchronized already hold this monitor, so lock(this)
				// inside them re-enters it. It matters for MemoryStorage code that locks the
				// holder directly.
				lock (this)
				{
					this.FileLockInformation = new MemoryStorageLock();
					this.FileLockInformation.SetToSharedLock();
				}

				this.FileLockInformation.ApplyLock(this);
			}

			/// <summary>
			/// Releases the own lock of the package file.
			/// </summary>
			[MethodImpl(MethodImplOptions.Synchronized)]
			internal void Close()
			{
				// Only a Lockable holder whose shared lock is still valid writes the unlocked
				// state, and Lock itself is left unchanged.
				if (this.Lock == StorageLockState.ReadWrite)
				{
					try
					{
						if (this.HasValidSharedLock())
						{
							this.FileLockInformation.SetToUnlocked();
							this.FileLockInformation.ApplyLock(this);
							lock (this)
							{
								this.FileLockInformation = null;
							}
						}
					}
					catch (Exception)
					{
						// releasing the lock is best effort
					}
				}
			}

			/// <summary>
			/// Determines whether the package file can be written.
			/// </summary>
			[MethodImpl(MethodImplOptions.Synchronized)]
			internal bool FileWritePossible()
			{
				// Returns false whenever no lock is needed, even when the file is writable.
				if (!this.IsFileLockNeeded)
				{
					return false;
				}

				try
				{
					lock (this)
					{
						using (var fileStream = this.GetPackageStream())
						using (var package = this.GetPackage(fileStream))
						{
							if (package != null)
							{
								return true;
							}
						}
					}
				}
				catch (Exception)
				{
					// not writable
				}

				return false;
			}

			/// <summary>
			/// Opens the package on the given stream.
			/// </summary>
			/// <param name="packageStream">The package stream.</param>
			[MethodImpl(MethodImplOptions.Synchronized)]
			internal Package GetPackage(Stream packageStream)
			{
				// An empty stream, for example from OpenOrCreate, gets a new package. Otherwise
				// the package is opened read-write only if the stream can write.
				if (packageStream.Length == 0)
				{
					return Package.Open(packageStream, FileMode.Create);
				}

				return Package.Open(packageStream, FileMode.Open, packageStream.CanWrite ? FileAccess.ReadWrite : FileAccess.Read);
			}

			/// <summary>
			/// Gets the stream of the package file.
			/// </summary>
			[MethodImpl(MethodImplOptions.Synchronized)]
			internal Stream GetPackageStream()
			{
				// Paths served by file protocols go through the context's file-system behaviour
				// instead of a FileStream.
				var fileProtocols = this.GetFileProtocols();
				if (fileProtocols != null && fileProtocols.IsSupported(this.FilePath))
				{
					var context = this.ContainingContext;
					IFileSystemBehaviour fileBehaviour = context?.Behaviours?.FileSystemBehaviour
														?? new FileSystemBehaviour(context, null);

					return fileBehaviour.OpenOrCreate(this.FilePath, "application/octet-stream", "Storage.symx");
				}

				// Local files are opened with FileShare.ReadWrite so that other holders can open
				// them at the same time. The stream is writable only when a lock is needed, so
				// paths that need no lock open read-only. FileMode.Open requires the file to
				// exist.
				return new FileStream(this.FilePath, FileMode.Open, this.IsFileLockNeeded ? FileAccess.ReadWrite : FileAccess.Read, FileShare.ReadWrite);
			}

			/// <summary>
			/// Gets the stream of a package part, creating the part if needed.
			/// </summary>
			/// <param name="package">The package.</param>
			/// <param name="partUri">The part URI.</param>
			/// <param name="fileAccess">The file access.</param>
			[MethodImpl(MethodImplOptions.Synchronized)]
			internal Stream GetPartStream(Package package, Uri partUri, FileAccess fileAccess)
			{
				// Writes need the Lockable state, while reads are allowed in any state.
				if (fileAccess == FileAccess.ReadWrite && this.Lock != StorageLockState.ReadWrite)
				{
					throw new StorageSaveException("A part of the file {0} cannot be saved because the storage state is ready to write", this.FilePath);
				}

				if (package == null)
				{
					return null;
				}

				// A missing part is created even when only reading. That needs a package opened
				// for writing, and a read-only package throws here.
				var part = this.PartExists(package, partUri)
					? package.GetPart(partUri)
					: package.CreatePart(partUri, string.Empty, CompressionOption.Fast);

				// Write streams are truncated when they are opened, so every write replaces the
				// whole part.
				var stream = part.GetStream(FileMode.Open, fileAccess);
				if (fileAccess == FileAccess.ReadWrite)
				{
					stream.SetLength(0);
				}

				return stream;
			}

			/// <summary>
			/// Determines whether this instance holds a valid shared lock.
			/// </summary>
			[MethodImpl(MethodImplOptions.Synchronized)]
			internal bool HasValidSharedLock()
			{
				if (!this.IsFileLockNeeded)
				{
					return false;
				}

				if (!this.TestRefreshMyLock())
				{
					return false;
				}

				return this.FileLockInformation.DoIHaveAValidSharedLock(this);
			}

			/// <summary>
			/// Opens the package file and determines the lock state.
			/// </summary>
			/// <param name="isTemporary">If set to <c>true</c> the storage is temporary.</param>
			/// <param name="withoutFileWriting">If set to <c>true</c> no lock is acquired.</param>
			[MethodImpl(MethodImplOptions.Synchronized)]
			internal void Open(bool isTemporary, bool withoutFileWriting)
			{
				this._isTemporary = isTemporary;
				// A temporary holder without a path becomes Lockable without touching any file.
				if (!this._isTemporary || !string.IsNullOrWhiteSpace(this.FilePath))
				{
					try
					{
						var fileProtocols = this.GetFileProtocols();
						// A new local file is created as an empty package and is Lockable at once.
						if ((fileProtocols == null || !fileProtocols.IsSupported(this.FilePath)) && !File.Exists(this.FilePath))
						{
							lock (this)
							{
								using (var fileStream = new FileStream(this.FilePath, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.ReadWrite))
								using (var package = Package.Open(fileStream, FileMode.CreateNew, FileAccess.ReadWrite))
								{
									package.PackageProperties.Created = DateTime.UtcNow;
									package.PackageProperties.ContentType = "application/x-evvitor-storage-v3";
									this.Lock = StorageLockState.ReadWrite;
								}
							}
						}
						else
						{
							try
							{
								// An existing file is probed read-write. If that fails with
								// IOException or UnauthorizedAccessException, it is probed
								// read-only and marked Locked.
								lock (this)
								{
									using (var fileStream = this.GetPackageStream())
									using (this.GetPackage(fileStream))
									{
									}
								}

								this.Lock = StorageLockState.ReadWrite;
							}
							catch (IOException)
							{
								using (var fileStream = new FileStream(this.FilePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
								using (Package.Open(fileStream, FileMode.Open, FileAccess.Read))
								{
								}

								this.Lock = StorageLockState.Read;
							}
							catch (UnauthorizedAccessException)
							{
								using (var fileStream = new FileStream(this.FilePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
								using (Package.Open(fileStream, FileMode.Open, FileAccess.Read))
								{
								}

								this.Lock = StorageLockState.Read;
							}
						}
					}
					catch (UnauthorizedAccessException ex)
					{
						// This is reached when even the read-only probe, or the creation, was
						// denied.
						this.Lock = StorageLockState.NoPermission;
						this.Close();
						LoggingUtility.LogException(ex, 0, Evvitor.Plugin.MemoryStorage.Properties.Resources.NoPermissionOpen, TraceEventType.Error, false);
					}
					catch (Exception ex)
					{
						ExternalServices.SystemEventLog.LogEvent(this.GetType(), TraceEventType.Warning, 0, "Error opening package file: {0}", ex.Message);
						ExternalServices.SystemEventLog.LogEvent(this.GetType(), TraceEventType.Verbose, 0, "{0}", ex.StackTrace);
						this.Close();
						throw;
					}
				}
				else
				{
					this.Lock = StorageLockState.ReadWrite;
				}

				// withoutfilewriting skips the shared file lock entirely.
				if (!withoutFileWriting)
				{
					this.TryGetLock();
				}
			}

			/// <summary>
			/// Determines whether a part exists in the package.
			/// </summary>
			/// <param name="package">The package.</param>
			/// <param name="partUri">The part URI.</param>
			internal bool PartExists(Package package, Uri partUri)
			{
				return package.PartExists(partUri);
			}

			/// <summary>
			/// Reads the lock object stored in the package file.
			/// </summary>
			[MethodImpl(MethodImplOptions.Synchronized)]
			internal MemoryStorageLock ReadLockObject()
			{
				MemoryStorageLock storageLock = null;
				lock (this)
				{
					using (var fileStream = this.GetPackageStream())
					using (var package = this.GetPackage(fileStream))
					{
						// A missing or unreadable lock part is treated as an unlocked file.
						if (package.PartExists(MemoryStorageLock.LockUri))
						{
							using (var stream = this.GetPartStream(package, MemoryStorageLock.LockUri, FileAccess.Read))
							using (var reader = new StreamReader(stream))
							{
								storageLock = ExternalServices.Serializer.Deserialize(reader.ReadToEnd(), typeof(MemoryStorageLock)) as MemoryStorageLock;
							}
						}

						if (storageLock == null)
						{
							storageLock = new MemoryStorageLock();
							storageLock.SetToUnlocked();
						}
					}
				}

				return storageLock;
			}

			/// <summary>
			/// Tries to acquire a shared lock on the package file.
			/// </summary>
			[MethodImpl(MethodImplOptions.Synchronized)]
			internal void TryGetLock()
			{
				if (!this.IsFileLockNeeded)
				{
					return;
				}

				lock (this)
				{
					// A lock that another holder keeps and that cannot be shared makes this holder
					// Locked.
					this.FileLockInformation = this.ReadLockObject();
					if (this.FileLockInformation == null || !this.FileLockInformation.CanGetLockShared(this))
					{
						this.Lock = StorageLockState.Read;
					}
				}

				if (this.Lock == StorageLockState.ReadWrite)
				{
					try
					{
						this.FileLockInformation.SetToSharedLock();
						this.FileLockInformation.ApplyLock(this);
						// The pause comes after writing the shared lock, so a lock written by
						// another holder in the meantime is seen when TestRefreshMyLock re-reads
						// the file and decides whether this holder still owns it.
						Thread.Sleep(500);
						if (this.TestRefreshMyLock())
						{
							this.RegisterLockRefresh();
						}
						else
						{
							this.Lock = StorageLockState.Read;
						}
					}
					catch (Exception)
					{
						this.Lock = StorageLockState.Read;
					}

					lock (this)
					{
						// The lock is re-read so that FileLockInformation reflects what the file
						// holds now.
						this.FileLockInformation = this.ReadLockObject();
					}
				}

				if (this.Lock == StorageLockState.Read)
				{
					// Close acts only on a Lockable holder, so here it writes nothing, and the
					// owner found in the file lock is logged.
					this.Close();
					var owner = "";
					if (this.FileLockInformation != null && this.FileLockInformation.Owner != null)
					{
						owner = this.FileLockInformation.Owner.ToString();
					}

					var message = Evvitor.Plugin.MemoryStorage.Properties.Resources.LockedByUnkownUser;
					if (!string.IsNullOrWhiteSpace(owner))
					{
						message = string.Format(Evvitor.Plugin.MemoryStorage.Properties.Resources.LockedByOtherUser, owner);
					}

					LoggingUtility.LogError(ExternalServices.SystemEventLog, 0, message);
				}
			}

			/// <summary>
			/// Writes the lock object into the package file.
			/// </summary>
			/// <param name="storageLock">The storage lock.</param>
			[MethodImpl(MethodImplOptions.Synchronized)]
			internal void UpdateLockObject(MemoryStorageLock storageLock)
			{
				if (!this.IsFileLockNeeded)
				{
					return;
				}

				lock (this)
				{
					using (var fileStream = this.GetPackageStream())
					using (var package = this.GetPackage(fileStream))
					using (var stream = this.GetPartStream(package, MemoryStorageLock.LockUri, FileAccess.ReadWrite))
					using (var writer = new StreamWriter(stream))
					{
						stream.SetLength(0);
						writer.Write(ExternalServices.Serializer.Serialize(storageLock));
					}
				}
			}

			private FileProtocols GetFileProtocols()
			{
				return this.ContainingContext?.FileProtocols ?? new FileProtocols();
			}

			private void RegisterLockRefresh()
			{
				Task.Factory.StartNew(() =>
				{
					try
					{
						// The loop runs while this holder's lock is current. It ends once
						// FileLockInformation is cleared or replaced by another owner's lock, and
						// a failed refresh is retried once after 500 ms.
						for (var currentLock = this.FileLockInformation; currentLock != null && currentLock.IsMyLock(this); currentLock = this.FileLockInformation)
						{
							Thread.Sleep(MemoryStorageLock.TouchInterval);
							lock (this)
							{
								if (this.FileLockInformation != null && this.FileLockInformation.IsMyLock(this) && !this.TestRefreshMyLock())
								{
									Thread.Sleep(500);
									this.TestRefreshMyLock();
								}
							}
						}
					}
					catch (ThreadAbortException)
					{
						// refreshing stops with the thread
					}
				});
			}

			[MethodImpl(MethodImplOptions.Synchronized)]
			private bool TestRefreshMyLock()
			{
				if (!this.IsFileLockNeeded)
				{
					return false;
				}

				if (this.FileLockInformation == null)
				{
					return false;
				}

				if (!this.FileLockInformation.IsMyLock(this))
				{
					return false;
				}

				if (this.FileLockInformation.LockState != MemoryStorageLock.ExternalLockState.LockedShared)
				{
					return false;
				}

				if (this.Lock != StorageLockState.ReadWrite)
				{
					return false;
				}

				MemoryStorageLock currentLock;
				try
				{
					currentLock = this.ReadLockObject();
				}
				catch (Exception ex)
				{
					LoggingUtility.LogVerbose(ExternalServices.SystemEventLog, 0, "Unable to refresh my memory storage lock");
					LoggingUtility.LogException(ex, 0, null, TraceEventType.Error, false);
					currentLock = null;
				}

				if (currentLock == null)
				{
					return false;
				}

				// When another owner's lock cannot be shared, its lock information is adopted.
				// This makes IsMyLock false and ends the refresh loop.
				if (!currentLock.CanGetLockShared(this))
				{
					lock (this)
					{
						this.FileLockInformation = currentLock;
					}

					return false;
				}

				return this.FileLockInformation.RefreshLock(this);
			}

			[MethodImpl(MethodImplOptions.Synchronized)]
			private void UnlockThis()
			{
				if (this.HasValidSharedLock())
				{
					this.FileLockInformation.SetToUnlocked();
					try
					{
						this.FileLockInformation.ApplyLock(this);
					}
					catch (Exception)
					{
						// If applying the unlocked state fails, the lock part is written directly
						// once more after 500 ms, and any error there is ignored.
						try
						{
							Thread.Sleep(500);
							lock (this)
							{
								using (var fileStream = this.GetPackageStream())
								using (var package = this.GetPackage(fileStream))
								{
									if (package != null)
									{
										var part = package.PartExists(MemoryStorageLock.LockUri)
											? package.GetPart(MemoryStorageLock.LockUri)
											: package.CreatePart(MemoryStorageLock.LockUri, string.Empty, CompressionOption.Fast);

										using (var stream = part.GetStream(FileMode.Open, FileAccess.ReadWrite))
										using (var writer = new StreamWriter(stream))
										{
											stream.SetLength(0);
											writer.Write(ExternalServices.Serializer.Serialize(this.FileLockInformation));
											writer.Flush();
											stream.Flush();
										}

										package.Flush();
										package.Close();
										fileStream.Close();
									}
								}
							}
						}
						catch (Exception)
						{
							// releasing the lock is best effort
						}
					}

					// The lock information is cleared in every case, which also stops the refresh
					// task.
					this.FileLockInformation = null;
				}
			}
		}
	}
}
