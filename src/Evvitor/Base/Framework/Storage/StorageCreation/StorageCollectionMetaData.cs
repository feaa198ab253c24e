using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Web.Configuration;
using Evvitor.Base.Framework.Configuration;
using Evvitor.Base.Framework.Exceptions;
using Evvitor.Base.Framework.FrameworkServices;
using Evvitor.Base.Framework.FrameworkServices.BusinessObjects;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Method;
using Evvitor.Base.Framework.Services.ContextService;
using Evvitor.Base.Framework.Utilities;

namespace Evvitor.Base.Framework.Storage.StorageCreation;

public class StorageCollectionMetaData : IDisplayName, IDescription {
	#region Fields

	private const string COLLECTION_TYPE = "OTX_STORAGE_COLLECTION";
	private const string ID_ATTRIBUTE_TYPE = "AT_ID";
	/// <summary>
	/// Process-wide cache shared by all contexts and keyed by AT_ID, ignoring case, so "abc" and
	/// "ABC" resolve to the same entry.
	/// </summary>
	private static readonly ThreadsafeDictionary<string, StorageCollectionMetaData> _storageCollectionInformation = new(StringComparer.OrdinalIgnoreCase);
	private readonly IAttributeType _descAttribute;
	private readonly Lazy<IEventLog> _eventLogLazy;
	private readonly IAttributeType _nameAttribute;
	private string _createdByOriginKey;
	private string _itemOriginKey;

	#endregion

	#region Constructors

	/// <summary>
	///     Initializes a new instance of the <see cref="StorageCollectionMetaData" /> class.
	/// </summary>
	/// <param name="context">The context.</param>
	/// <param name="item">The item.</param>
	protected StorageCollectionMetaData(ISysAdminContext context, IItem item) {
		Context = context;
		_nameAttribute = context.Method.AttributeTypes["AT_NAME"];
		_descAttribute = context.Method.AttributeTypes["AT_DESC"];

		_itemOriginKey = item.OriginKey;
		// Lazy, so the event log is only built on first use of EventLog.
		_eventLogLazy = new Lazy<IEventLog>(() =>
			LoggingUtility.ForContext(ExternalServices.SystemEventLog, this));
		_createdByOriginKey = item.GetAttributeValue<string>("AT_CRT_BY");
		Id = item.GetAttributeValue<string>(ID_ATTRIBUTE_TYPE);
	}

	#endregion

	#region Properties, Indexers

	/// <summary>
	///     Gets a value indicating whether this instance can be created.
	/// </summary>
	/// <value><c>true</c> if this instance can be created; otherwise, <c>false</c>.</value>
	public bool CanCreated {
		get {
			// A collection already created can never be created again, whatever its validity.
			if (IsCreated) {
				return false;
			}

			return IsValid;
		}
	}

	/// <summary>
	///     Gets the context.
	/// </summary>
	/// <value>The context.</value>
	public ISysAdminContext Context {
		get;
	}

	/// <summary>
	///     Gets the created by.
	/// </summary>
	/// <value>The created by.</value>
	public IUser CreatedBy {
		get {
			return StorageUtility.LoadByOriginKey<IUser>(Context.Storage, _createdByOriginKey);
		}
	}

	/// <summary>
	///     Gets the event log.
	/// </summary>
	/// <value>The event log.</value>
	public IEventLog EventLog {
		get {
			return _eventLogLazy.Value;
		}
	}

	/// <summary>
	///     Gets the identifier.
	/// </summary>
	/// <value>The identifier.</value>
	public string Id {
		get;
		private set;
	}

	/// <summary>
	///     Gets or sets a value indicating whether this instance is created or not.
	/// </summary>
	/// <value><c>true</c> if this instance is created or not; otherwise, <c>false</c>.</value>
	public bool IsCreated {
		get {
			var item = Item;
			var created = item.GetAttributeValue<bool>("ATX_STORAGE_CREATED");
			// delete protection recognition
			if (created && !item.GetAttributeValue<bool>("application/x-attribute.is-not-deletable")) {
				// Writes through a fresh Item load, not through the local item just read.
				Item.SetAttributeValue("application/x-attribute.is-not-deletable", created);
			}

			if (created && item.GetAttributeValue<ReadOnlyContext>("application/x-attribute.readonly-context") !=
				ReadOnlyContext.All) {
				Item.SetAttributeValue("application/x-attribute.readonly-context", ReadOnlyContext.All);
			}

			return created;
		}
		set {
			//Prevent by default this instance can be edited on the client side
			Item.SetAttributeValue("application/x-attribute.readonly-context", ReadOnlyContext.All);
			Item.SetAttributeValue("application/x-attribute.is-not-deletable", value);
			Item.SetAttributeValue("ATX_STORAGE_CREATED", value);
		}
	}

	/// <summary>
	///     Gets a value indicating whether this instance is valid.
	/// </summary>
	/// <value><c>true</c> if this instance is valid; otherwise, <c>false</c>.</value>
	public bool IsValid {
		get {
			if (Item == null) {
				return false;
			}

			if (!COLLECTION_TYPE.Equals(Item.Type, StringComparison.InvariantCultureIgnoreCase)) {
				return false;
			}

			// A missing EVVITOR_WEB_DB_MODE setting counts as "Pool", so a pool key is required
			// unless another mode is set explicitly.
			var mode = WebConfigurationManager.AppSettings["EVVITOR_WEB_DB_MODE"] ?? "Pool";
			if (mode.Equals("Pool", StringComparison.OrdinalIgnoreCase) && string.IsNullOrEmpty(PoolKey)) {
				return false;
			}

			// Reached only for items of the collection type, and with a pool key when in pool
			// mode.
			return Item.IsUnique(Context.Method);
		}
	}

	/// <summary>
	///     Gets the item.
	/// </summary>
	/// <value>The item.</value>
	public IItem Item {
		get {
			// Loaded from storage on every access, so each Item read may return a different
			// instance. After Delete the origin key is null.
			return StorageUtility.LoadByOriginKey<IItem>(Context.Storage, _itemOriginKey);
		}
	}

	/// <summary>
	///     Gets the key.
	/// </summary>
	/// <value>The key.</value>
	public virtual string Key {
		get {
			return _itemOriginKey;
		}
	}

	/// <summary>
	///     Gets the name.
	/// </summary>
	/// <value>The name.</value>
	public string Name {
		get {
			return $"{Item.GetAttributeValue(_nameAttribute)}";
		}
		internal set {
			Item.SetAttributeValue(_nameAttribute.Key, value);
		}
	}

	/// <summary>
	///     Gets the pool key.
	/// </summary>
	/// <value>The pool key.</value>
	public string PoolKey {
		get {
			return Item.GetAttributeValue<string>("ATX_POOL", CultureInfo.InvariantCulture);
		}
		set {
			var currentValue = PoolKey;
			// A pool key can be set only once. Setting it again, even to the same value, throws
			// while a non-blank key is stored.
			if (!string.IsNullOrWhiteSpace(currentValue)) {
				throw new InvalidOperationException("A pool was already associated with the storage collection " +
													Id + ".");
			}

			Item.SetAttributeValue("ATX_POOL", CultureInfo.InvariantCulture, value);
		}
	}

	/// <summary>
	///     Gets all selectable pool's keys that could be selected by the user.
	/// </summary>
	/// <value>The selectable pool keys.</value>
	public IEnumerable<string> SelectablePoolKeys {
		get {
			return Item.GetAttributeValue<string[]>("ATX_SELECTABLE_POOLS", CultureInfo.InvariantCulture);
		}
	}

	#endregion

	#region Methods

	/// <summary>
	///     Gets the specified storage collection identifier.
	/// </summary>
	/// <param name="context">The context.</param>
	/// <param name="id">The identifier.</param>
	/// <returns></returns>
	/// <exception cref="System.ArgumentException"></exception>
	public static StorageCollectionMetaData Get(IContext context, string id) {
		var isContext = context as ISysAdminContext;
		if (isContext == null || string.IsNullOrWhiteSpace(id)) {
			return null;
		}

		// A missing facet is left null and passed to the token as it is.
		isContext.Facets.TryGetValue("StorageCollections", out var facet);

		var contextToken = ContextToken.CreateContextToken(facet, isContext, Role.Administrator,
			isContext.Storage?.GetSystemUser());

		// The lookup runs with an administrator token for the system user, so a collection is
		// found regardless of the caller's own permissions. An unknown id throws ArgumentException
		// from inside the factory.
		return _storageCollectionInformation.GetOrAdd(id, k => {
			var item = context.Storage.FindEntities(new[] { new OrderByAttribute(ID_ATTRIBUTE_TYPE, true) }, -1,
					new Type[] { typeof(IItem) }, new[] { COLLECTION_TYPE },
					new ViewAttributeFilter(ID_ATTRIBUTE_TYPE, id), CultureInfo.InvariantCulture,
					contextToken: contextToken)
				.OfType<IItem>().FirstOrDefault(i =>
					id.Equals(i.GetAttributeValue<string>(ID_ATTRIBUTE_TYPE),
						StringComparison.OrdinalIgnoreCase));
			if (item == null) {
				throw new ArgumentException("The storage collection " + id + " can not be found.", nameof(id));
			}

			return new StorageCollectionMetaData(isContext, item);
		}, false, true);
	}

	/// <summary>
	///     Gets the specified item.
	/// </summary>
	/// <param name="context">The context.</param>
	/// <param name="item">The item.</param>
	/// <returns></returns>
	public static StorageCollectionMetaData Get(IContext context, IItem item) {
		var isContext = context as ISysAdminContext;
		if (isContext == null || item == null) {
			return null;
		}

		var id = item.GetAttributeValue<string>(ID_ATTRIBUTE_TYPE);
		if (string.IsNullOrWhiteSpace(id)) {
			return null;
		}

		// On a cache hit the given item is ignored and the cached entry is returned. The entry is
		// rejected below if it points at a different stored item.
		var metaData = _storageCollectionInformation.GetOrAdd(id, k => new StorageCollectionMetaData(isContext, item), true, true);
		// Returns null when a different item holds the same id as the cached entry, rather than
		// handing back metadata for the wrong item.
		if (!metaData.Item.PrimaryKey.Equals(item.PrimaryKey)) {
			return null;
		}

		return metaData;
	}

	/// <summary>
	///     Gets all meta data instances.
	/// </summary>
	/// <param name="context">The context.</param>
	/// <returns></returns>
	public static IEnumerable<StorageCollectionMetaData> Get(IContext context) {
		var isContext = context as ISysAdminContext;
		if (isContext != null) {
			// Unlike Get by id, this search uses the caller's context with OpenElement permission,
			// so only collections the caller may open are listed. Each one is still cached for
			// everyone.
			var items = context.Storage.FindEntities<IItem>(null, new[] { COLLECTION_TYPE }, null, null, null,
				null, PermissionType.OpenElement);
			foreach (var item in items) {
				// No blank check here, unlike Get by item, so a null id goes straight to the
				// cache.
				var id = item.GetAttributeValue<string>(ID_ATTRIBUTE_TYPE);
				var metaData =
					_storageCollectionInformation.GetOrAdd(id, k => new StorageCollectionMetaData(isContext, item), true, true);
				yield return metaData;
			}
		}
	}

	/// <summary>
	///     Tries to remove the object.
	/// </summary>
	/// <param name="id">The identifier.</param>
	/// <param name="metaData">The removed object.</param>
	/// <returns></returns>
	public static bool TryRemove(string id, out StorageCollectionMetaData metaData) {
		return _storageCollectionInformation.TryRemove(id, out metaData);
	}

	/// <summary>
	///     Deletes this instance.
	/// </summary>
	public bool Delete() {
		// Only the instance that actually removes the cache entry goes on to delete the stored
		// item. A second call returns false and does nothing.
		var result = _storageCollectionInformation.TryRemove(Id);
		if (result) {
			var item = Item;
			// Counts as success when the stored item is already gone.
			if (item == null) {
				return true;
			}

			item.Storage.Delete(item.PrimaryKey);
			// Clears the keys so this instance no longer refers to the deleted item. Item then
			// loads by a null origin key.
			_itemOriginKey = null;
			_createdByOriginKey = null;
			Id = null;
		}

		return result;
	}

	/// <inheritdoc />
	public string GetDescription(CultureInfo culture) {
		return $"{Item.GetAttributeValue(_descAttribute, culture)}";
	}

	/// <inheritdoc />
	public string GetDisplayName(CultureInfo culture) {
		// Appends the id, for example "Sales (S01)", so collections sharing a name can be told
		// apart.
		return $"{Item.GetAttributeValue(_nameAttribute, culture)} ({Id})";
	}

	#endregion
}
