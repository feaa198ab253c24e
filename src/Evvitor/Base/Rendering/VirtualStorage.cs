using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Evvitor.Base.Framework;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Permissions.Utilities;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Method;
using Evvitor.Base.Framework.Storage;
using Evvitor.Base.Framework.Exceptions;
using Evvitor.Base.RegularExpressions;

namespace Evvitor.Base.Rendering
{
	/// <summary>
	/// Provides access to a virtual storage that replicates a given <see cref="RenderDiagram"/>.
	/// </summary>
	/// <remarks>
	/// <para>
	/// The sole purpose of a virtual storage is to reduce external dependencies of actions
	/// being executed in an application context using this storage. By writing all changes
	/// being made to <see cref="RenderDiagram"/>s and <see cref="RenderShape"/>s to a
	/// storage based solely in memory we can prevent interference with other applications
	/// and ensures <see cref="UserRoles.DiagramAuthor"/>s can render diagrams without the need
	/// for <see cref="UserRoles.ModelAuthor"/>s permissions.
	/// </para>
	/// <para>
	/// It is worth noting that a virtual storage is <i>not</i> an in-memory storage: While
	/// an in-memory storage implements all available methods to the fullest, the virtual
	/// storage passes some method calls to the backing storage. This helps reducing the
	/// warping latency is it e.g. enables some information to be loaded from database on
	/// demand instead of loading all information by default.
	/// </para>
	/// </remarks>
	/// <seealso cref="IStorage"/>
	/// <seealso cref="RenderDiagram"/>
	/// <seealso cref="RenderShape"/>
	/// <seealso cref="VirtualStorage"/>
	class VirtualStorage : IStorageBacking
	{
		/// <summary>
		/// Initializes a virtual storage instance.
		/// </summary>
		/// <param name="diagramProxy">The parent diagram proxy of the virtual storage.</param>
		/// <param name="shapeProxyMap">A map between primary keys and the shape proxies kept alive by this storage.</param>
		internal VirtualStorage(RenderDiagram diagramProxy,
			Dictionary<IPrimaryKey, RenderShape> shapeProxyMap)
		{
			// The map is stored by reference, not copied, so shapes removed by Delete also
			// disappear from the caller's dictionary, and Load sees whatever the caller adds.
			// Lookups use the dictionary's default comparer, so they depend on how each
			// IPrimaryKey implements equality.
			_shapeProxyMap = shapeProxyMap;
			_diagramProxy = diagramProxy;
		}
		
		#region Implementation of IStorage
		
		/// <summary>
		/// An event to notify that the storage structure has changed externally (e.g. by other application).
		/// </summary>
		public event StorageChangedEventHandler StorageChanged
		{
			// Handlers are discarded. Subscribing never fails, but this storage never raises a
			// handler or keeps one alive.
			add {}
			remove {}
		}

		/// <summary>
		/// Gets the backing storage for which this virtual storage was created.
		/// </summary>
		public IStorage BackingStorage
		{
			get
			{
				// The original diagram wins over the base item. Both are read on every access, so
				// the backing storage follows whatever the diagram proxy currently references.
				if (_diagramProxy.OriginalDiagram != null)
				{
					return _diagramProxy.OriginalDiagram.Storage;
				}
				if (_diagramProxy.BaseItem != null)
				{
					return _diagramProxy.BaseItem.Storage;
				}

				// With neither set, every member that forwards to the backing storage fails on a
				// null reference, so the diagram proxy needs one of the two before calls reach
				// this storage. The same happens after Dispose, which clears the diagram proxy.
				return null;
			}
		}

		/// <summary>
		/// Gets the connection string for the backing storage.
		/// </summary>
		public string ConnectionString => $@"VirtualStorage_{BackingStorage.ConnectionString}";

		/// <summary>
		/// Determines whether the backing storage is empty.
		/// </summary>
		public bool IsEmpty => BackingStorage.IsEmpty;

		/// <summary>
		/// Determines whether an active transaction is present.
		/// </summary>
		public bool IsInTransaction => false;

		/// <summary>
		/// Gets the schema version of the backing storage.
		/// </summary>
		public int SchemaVersion => BackingStorage.SchemaVersion;

		#endregion

		#region Implementation of IStorageBacking

		/// <summary>
		/// Gets the context token of the parent diagram proxy.
		/// </summary>
		internal ContextToken Token => _diagramProxy.ContextToken;

		/// <summary>
		/// Adds the redirect.
		/// </summary>
		/// <param name="slaveKey">The slave key.</param>
		/// <param name="masterKey">The master key.</param>
		/// <returns></returns>
		public bool AddPermissionRedirect(IPrimaryKey slaveKey, IPrimaryKey masterKey)
		{
			// not yet implemented
			return false;
		}

		/// <summary>
		/// Associates master primary keys to slave primary keys.
		/// </summary>
		/// <param name="slaveToMasterRedirects">
		/// The mappings from slaves to masters.
		/// </param>
		/// <returns>
		/// <c>true</c> in case of success; <c>false</c> otherwise.
		/// </returns>
		public bool AddPermissionRedirects(
			RedirectSlaveToMasters<IPrimaryKey> slaveToMasterRedirects)
		{
			// not yet implemented
			return false;
		}

		/// <summary>
		/// Creates a transaction providing ACID semantics.
		/// </summary>
		/// <returns>
		/// An <see cref="ITransaction"/> interface referencing the newly-created transaction.
		/// </returns>
		public ITransaction BeginTransaction()
		{
			// no transactions for transient storage
			return null;
		}

		/// <summary>
		/// Removes all permissions on the entity identified by the primary key.
		/// </summary>
		/// <param name="entityPrimaryKeys">The primary keys of the entity.</param>
		/// <returns><c>true</c> in case of success.</returns>
		public bool ClearPermissions(IEnumerable<IPrimaryKey> entityPrimaryKeys)
		{
			return false;
		}

		/// <summary>Copies permissions from a user to another.</summary>
		/// <param name="sourceUser">
		/// User from which privileges shall be copied.
		/// </param>
		/// <param name="targetUser">User to whom privileges shall be assigned.</param>
		/// <param name="withdrawnEntities">
		/// An optional (can be <c>null</c>) collection of
		/// <see cref="IEntity"/>es that shall not be considered when copying permissions.
		/// </param>
		public void CopyPermissionsFromUserToUser(IUser sourceUser,
			IUser targetUser, IEnumerable<IEntity> withdrawnEntities)
		{
			throw new InvalidOperationException();
		}

		/// <summary>
		/// Retrieves the number of entities that conform to the specified criteria.
		/// </summary>
		/// <param name="attributeFilter">
		/// An optional (can be <c>null</c>)
		/// <see cref="ViewFilter"/> representing a filter expression.
		/// </param>
		/// <param name="culture">An optional (can be <c>null</c>)
		/// <see cref="CultureInfo"/> determining the culture in which <see cref="IAttribute"/>s
		/// are queried.
		/// </param>
		/// <param name="entityTypeFilter">
		/// An optional (can be <c>null</c>) collection of
		/// <see cref="IEntity"/> types to filter.
		/// </param>
		/// <param name="typeStringFilter">
		/// An optional (can be <c>null</c>) collection of
		/// <see cref="IEntity"/> type strings to filter.
		/// </param>
		/// <returns>The number of entities matching the specified criteria.
		/// </returns>
		/// <remarks>This method requires permissions to query <see cref="IEntity"/>s.
		/// </remarks>
		public int Count(ViewFilter attributeFilter, CultureInfo culture,
			IEnumerable<Type> entityTypeFilter, IEnumerable<string> typeStringFilter)
		{
			throw new NotImplementedException();
		}

		/// <summary>
		/// Creates a scope wherein related entities are fetched with thorough depth.
		/// </summary>
		/// <param name="depth">
		/// The <see cref="LoadReferencesDepth"/> that defines
		/// the depth to be loaded.
		/// </param>
		/// <returns>
		/// An ended scope used to set the <see cref="LoadReferencesDepth"/>.
		/// </returns>
		/// <remarks>
		/// If no scope is set, a value of <see cref="LoadReferencesDepth.DirectAccess"/> is
		/// used implicitly.
		/// </remarks>
		public IDisposable CreateLoadReferencedEntitiesScope(LoadReferencesDepth depth)
		{
			// the parameter is simply ignored - return empty scope for consistency
			return null;
		}

		/// <summary>
		/// Creates a transient attribute of given type, receiving a culture in which the value
		/// is queried or set.
		/// </summary>
		/// <param name="entity">
		/// The <see cref="IEntity"/> that queries or sets the
		/// attribute with given type.
		/// </param>
		/// <param name="type">The type of attribute to be created.</param>
		/// <param name="culture">The <see cref="CultureInfo"/> in which the value is queried
		/// or set.
		/// </param>
		/// <returns>An <see cref="IAttribute"/> representing the created attribute.
		/// </returns>
		public IAttribute CreateTransientAttribute(IEntity entity, string type, CultureInfo culture)
		{
			// check arguments
			if (string.IsNullOrEmpty(type))
			{
				// Arguments are validated before the proxy check and before any map change, so a
				// rejected call leaves the attribute map untouched.
				throw new ParameterException("type", "CreateTransientAttribute");
			}

			if (culture == null)
			{
				throw new ParameterException("culture", "CreateTransientAttribute");
			}

			// this method only accepts proxy objects
			if (!(entity is RenderShape) && !(entity is RenderDiagram) && !(entity is RenderItem))
			{
				// Only in-memory proxies get virtual attributes. Entities from the backing storage
				// are refused rather than given in-memory values.
				throw new InvalidOperationException();
			}

			// create attribute
			var dataAttribute = new VirtualAttribute(entity, type, culture);

			// associate with virtual storage
			if (!_virtualAttributes.ContainsKey(entity.PrimaryKey))
			{
				// Builds the three-level map lazily: entity primary key, then attribute type, then
				// culture LCID. Nothing removes entries here, so they live until Dispose.
				_virtualAttributes.Add(entity.PrimaryKey,
					new Dictionary<string, Dictionary<int, VirtualAttribute>>());
			}

			var typeToAttributes = _virtualAttributes[entity.PrimaryKey];
			if (!typeToAttributes.ContainsKey(type))
			{
				typeToAttributes.Add(type, new Dictionary<int, VirtualAttribute>());
			}

			var cultureToAttributes = typeToAttributes[type];
			// Cultures are matched by LCID, not by CultureInfo instance, so two CultureInfo
			// objects for the same culture share one slot.
			if (!cultureToAttributes.ContainsKey(culture.LCID))
			{
				cultureToAttributes.Add(culture.LCID, dataAttribute);
			}
			else
			{
				// replace an attribute already registered for this culture
				cultureToAttributes[culture.LCID] = dataAttribute;
			}

			// The returned instance is the stored one, so a Value set on it is what
			// GetVirtualAttribute later returns. A replaced attribute stays usable by whoever
			// holds it but can no longer be reached through this storage.
			return dataAttribute;
		}

		/// <summary>
		/// Creates a transient attribute to display a attribute on a specific shape.
		/// </summary>
		/// <param name="shape">The <see cref="IShape"/> that is to display attribute
		/// with given type.
		/// </param>
		/// <param name="type">The type of attribute to be created.</param>
		/// <returns>An <see cref="IAttributeDisplay"/> representing the created
		/// attribute display.
		/// </returns>
		public IAttributeDisplay CreateTransientAttributeDisplay(IShape shape, string type)
		{
			// this method only accepts proxy objects
			if (!(shape is RenderShape proxyShape))
			{
				// Displays can only be added to shape proxies; a shape from the backing storage is
				// refused.
				throw new InvalidOperationException();
			}

			return proxyShape.AddAttributeDisplay(type);
		}

		/// <summary>
		/// Creates a transient diagram.
		/// </summary>
		/// <returns>
		/// An <see cref="IDiagram"/> representing the newly-created
		/// transient diagram.
		/// </returns>
		/// <remarks>
		/// The <see cref="IStorable.IsTransient"/> property of the transient diagram returns
		/// <c>true</c>.
		/// </remarks>
		public IDiagram CreateTransientDiagram()
		{
			// this storage can only be used as the storage of a RenderDiagram, so throw if this
			// method is accessed externally directly here
			throw new InvalidOperationException();
		}

		/// <summary>
		/// Creates a transient <see cref="IFile"/>.
		/// </summary>
		/// <param name="name">The file name of the file that will represent the
		/// transient file.</param>
		/// <param name="data">The data of the file that will represent the transient file</param>
		/// <returns>An <see cref="IFile"/> interface referencing the newly-created
		/// transient file.
		/// </returns>
		/// <remarks>
		/// The <see cref="IStorable.IsTransient"/> property of the transient file returns
		/// <c>true</c>.
		/// </remarks>
		public IFile CreateTransientFile(string name, byte[] data)
		{
			throw new NotSupportedException();
		}

		/// <summary>
		/// Creates a transient folder.
		/// </summary>
		/// <returns>
		/// An <see cref="IFolder"/> representing the newly-created transient folder.
		/// </returns>
		/// <remarks>
		/// The <see cref="IStorable.IsTransient"/> property of the transient folder returns
		/// <c>true</c>.
		/// </remarks>
		public IFolder CreateTransientFolder()
		{
			// this storage can only be used as the storage of a RenderDiagram, so throw if this
			// method is accessed externally directly here
			throw new InvalidOperationException();
		}

		/// <summary>
		/// Creates a transient font style that can be persisted later on.
		/// </summary>
		/// <returns>
		/// An <see cref="IFontStyle"/> representing the newly-created
		/// transient font style.
		/// </returns>
		/// <remarks>
		/// The <see cref="IStorable.IsTransient"/> property of the transient font style returns
		/// <c>true</c>.
		/// </remarks>
		public IFontStyle CreateTransientFontStyle()
		{
			// The font style belongs to this storage and keeps its fonts only in its own
			// dictionary; nothing reaches the backing storage.
			return new VirtualFontStyle(this);
		}

		/// <summary>
		/// Creates a transient item depending on the supplied <see cref="ItemKind"/> that can be
		/// persisted later on.
		/// </summary>
		/// <param name="kind">The <see cref="ItemKind"/> of the newly-created transient item.
		/// </param>
		/// <returns>
		/// An <see cref="IItem"/> representing the newly-created transient item.
		/// </returns>
		/// <remarks>
		/// The <see cref="IStorable.IsTransient"/> property of the transient item returns
		/// <c>true</c>.
		/// </remarks>
		public IItem CreateTransientItem(ItemKind kind)
		{
			// Items are created as proxies bound to this storage, which is why
			// CreateTransientAttribute accepts them.
			return new RenderItem(this, kind);
		}

		/// <summary>
		/// Creates a transient <see cref="ILane"/>.
		/// </summary>
		/// <returns>
		/// An <see cref="ILane"/> interface referencing the newly-created transient lane.
		/// </returns>
		/// <remarks>
		/// The <see cref="IStorable.IsTransient"/> property of the transient item returns
		/// <c>true</c>.
		/// </remarks>
		public ILane CreateTransientLane()
		{
			throw new InvalidOperationException();
		}
		
		/// <summary>
		/// Creates a transient <see cref="IShape"/> that can be used in the creation of a new
		/// diagram.
		/// </summary>
		/// <returns>
		/// An <see cref="IShape"/> representing the newly-created shape.
		/// </returns>
		/// <remarks>
		/// The <see cref="IStorable.IsTransient"/> property of the transient shape returns
		/// <c>true</c>.
		/// </remarks>
		public IShape CreateTransientShape()
		{
			// The new shape shares this storage's diagram proxy and shape map, the same dictionary
			// that Load and Delete consult.
			return new RenderShape(null, _diagramProxy, _shapeProxyMap, false);
		}

		/// <summary>
		/// Creates a transient <see cref="IUser"/>.
		/// </summary>
		/// <param name="name">
		/// The name of the transient <see cref="IUser"/> representing the user.
		/// </param>
		/// <returns>
		/// An <see cref="IUser"/> representing the created transient user.
		/// </returns>
		/// <remarks>
		/// The <see cref="IStorable.IsTransient"/> property of the transient user returns
		/// <c>true</c>.
		/// </remarks>
		public IUser CreateTransientUser(string name)
		{
			throw new InvalidOperationException();
		}

		/// <summary>
		/// Creates a transient <see cref="IUserGroup"/>.
		/// </summary>
		/// <returns>
		/// An <see cref="IUserGroup"/> representing the newly-created transient user group.
		/// </returns>
		/// <remarks>
		/// The <see cref="IStorable.IsTransient"/> property of the transient group returns
		/// <c>true</c>.
		/// </remarks>
		public IUserGroup CreateTransientUserGroup()
		{
			throw new InvalidOperationException();
		}

		/// <summary>
		/// Deletes an entity identified by the primary key.
		/// </summary>
		/// <param name="primaryKey">The primary key of the entity.</param>
		public void Delete(IPrimaryKey primaryKey)
		{
			// Only shape proxies are removed, and only from memory. Keys of the diagram or of
			// backing entities are ignored, so deleting never changes the model. A null key makes
			// ContainsKey throw ArgumentNullException.
			if (_shapeProxyMap.ContainsKey(primaryKey))
			{
				_shapeProxyMap.Remove(primaryKey);
			}
		}

		/// <summary>
		/// Deletes the supplied collection of <see cref="IEntity"/>es.
		/// </summary>
		/// <param name="entitiesToDelete">
		/// An <see cref="IEnumerable"/> cotaining one or more
		/// <see cref="IEntity"/>es.
		/// </param>
		public void Delete(IEnumerable<IEntity> entitiesToDelete)
		{
			foreach (IEntity entity in entitiesToDelete.CheckNull().ExcludeNullValues())
			{
				// Each entity goes through the key overload, so the same rule applies: only shape
				// proxies are removed.
				Delete(entity.PrimaryKey);
			}
		}

		/// <summary>
		/// Performs application-defined tasks associated with freeing, releasing, or resetting
		/// unmanaged resources.
		/// </summary>
		public void Dispose()
		{
			// Do not change this code. Put cleanup code in Dispose(bool disposing).
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		/// <summary>
		/// Deletes object from backing storage identifier by a specific key.
		/// </summary>
		/// <param name="key">The identifier.</param>
		public void DropObject(string key)
		{
			// Unlike entity changes, stored objects are not kept in memory; dropping one removes
			// it from the backing storage itself.
			BackingStorage.DropObject(key);
		}

		/// <summary>
		/// Deletes object from backing storage identifier by a specific key and type.
		/// </summary>
		/// <param name="objectType">The <see cref="System.Type"/> to get.</param>
		/// <param name="key">The identifier.</param>
		public void DropObject(Type objectType, string key)
		{
			// Also goes straight to the backing storage.
			BackingStorage.DropObject(objectType, key);
		}

		/// <summary>
		/// Executes a read-only command.
		/// </summary>
		/// <param name="args">The <see cref="ICommandArgs"/>.</param>
		/// <returns><c>true</c>.</returns>
		/// <remarks>
		/// This method supports the following commands:
		/// <list type="bullet">
		///		<item><see cref="IConnectedShapesArgs"/></item>
		/// </list>
		/// </remarks>
		public bool Execute(ICommandArgs args)
		{
			// These checks run before the IConnectedShapesArgs test. Arguments that implement one
			// of these interfaces as well as IConnectedShapesArgs are therefore answered with
			// false and never searched.
			if (args is IViewArgs)
			{
				// view arguments are not implemented
				return false;
			}

			if (args is IGroupArgs)
			{
				// group arguments are not implemented
				return false;
			}

			if (args is ISearchArgs)
			{
				// search arguments are not implemented
				return false;
			}

			if (args is IConnectedItemsArgs)
			{
				// connected items arguments are not implemented
				return false;
			}

			// Any other argument type returns false without touching the arguments.
			return (args is IConnectedShapesArgs) && Search((IConnectedShapesArgs)args);
		}

		/// <summary>
		/// Creates a <see cref="IPrimaryKey"/> from its string representation.
		/// </summary>
		/// <param name="key">The key that shall be converted.</param>
		/// <returns>
		/// An <see cref="IPrimaryKey"/>.
		/// </returns>
		public IPrimaryKey FromKeyString(string key)
		{
			throw new InvalidOperationException();
		}

		/// <summary>
		/// Retrieves all saved objects. The objectTypes are evaluated by parsing the first part
		/// of the key that ends with '_', then trying to resolve the type with the standard
		/// Type.GetType method, and at last with the types from
		/// <see cref="IStorageFactory.CustomRegistrationModuleTypes"/>.
		/// </summary>
		/// <returns>
		/// A dictionary from key string to StorageObject with the
		/// objectType and serialized object.
		/// </returns>
		/// <seealso cref="IPrimaryKey.ToKeyString"/>
		public IDictionary<string, StorageObject> GetAllObjects()
		{
			// Read straight from the backing storage; nothing this storage keeps in memory appears
			// in the result.
			return BackingStorage.GetAllObjects();
		}

		/// <summary>
		/// Retrieves a collection of child <see cref="IEntity"/>es. A value of <c>-1</c> as the
		/// depth parameter indicates infinite depth.
		/// </summary>
		/// <param name="parent">
		/// The name of the parent <see cref="IEntity"/> of the result set.
		/// </param>
		/// <param name="hierarchyName">
		/// The hierarchy on whose basis the result set is to be computed.
		/// </param>
		/// <param name="depth">
		/// The <see cref="int"/> indicating the depth.
		/// </param>
		/// <returns>
		/// An <see cref="IEnumerable{T}"/> interface of child <see cref="IEntity"/>es.
		/// </returns>
		/// <remarks>
		/// This method requires permissions.
		/// </remarks>
		public IEnumerable<IEntity> GetChildEntities(IEntity parent,
			string hierarchyName, int depth = 1)
		{
			throw new NotImplementedException();
		}

		/// <summary>
		/// Gets the name of the backing storage.
		/// </summary>
		public string GetName()
		{
			return BackingStorage.GetName();
		}

		/// <summary>
		/// Retrieves an object identified by a specific type and string key.
		/// </summary>
		/// <param name="objectType">The <see cref="System.Type"/> to get.</param>
		/// <param name="key">The identifier.</param>
		/// <returns>The object.</returns>
		public object GetObject(Type objectType, string key)
		{
			return BackingStorage.GetObject(objectType, key);
		}

		/// <summary>
		/// Retrieves the parent <see cref="IEntity"/> of the supplied <see cref="IEntity"/> in
		/// a specific <see cref="IHierarchy"/>.
		/// </summary>
		/// <param name="entity">
		/// An <see cref="IEntity"/> from whose perspective the parent
		/// <see cref="IEntity"/> is determined.
		/// </param>
		/// <param name="hierarchyName">
		/// The hierarchy to determine the parent in.
		/// </param>
		/// <returns>
		/// The parent <see cref="IEntity"/> on the basis of the specified
		/// <see cref="IHierarchy"/>.
		/// </returns>
		/// <remarks>
		/// This method requires permissions.
		/// </remarks>
		public IEntity GetParentEntity(IEntity entity, string hierarchyName)
		{
			throw new NotImplementedException();
		}

		/// <summary> Gets the permission redirect masters. </summary>
		/// <param name="slaveKey">The slave key.</param>
		/// <returns>
		/// An <see cref="IEnumerable{T}"/> interface of primary keys (masters).
		/// </returns>
		public IEnumerable<IPrimaryKey> GetPermissionRedirectMasters(IPrimaryKey slaveKey)
		{
			return BackingStorage.GetPermissionRedirectMasters(slaveKey);
		}

		/// <summary>
		/// Retrieves the permissions associated with an entity and a collection of users based
		/// on its primary key.
		/// </summary>
		/// <param name="entityPrimaryKey">
		/// An <see cref="IPrimaryKey"/> interface uniquely identifying the entity for which
		/// the permission is determined.
		/// </param>
		/// <param name="userPrimaryKeys">
		/// An <see cref="IEnumerable{T}"/> interface of <see cref="IPrimaryKey"/> to
		/// determine the permissions of.
		/// </param>
		/// <returns>The permissions.</returns>
		public UserPermissions<IPrimaryKey> GetPermissions(IPrimaryKey entityPrimaryKey,
			IEnumerable<IPrimaryKey> userPrimaryKeys)
		{
			// throw exception on undefined primary key
			if (entityPrimaryKey == null)
			{
				// A null key throws here, while IsPermitted answers the same input with true.
				throw new ParameterException("entityPrimaryKey", "GetPermissions");
			}

			// if it is a proxy entity we need to set the target entity
			if (entityPrimaryKey is RenderPrimaryKey proxyPrimaryKey)
			{
				// Proxy keys are translated to the key of the backing entity they mirror, so the
				// permissions are those of the real model element.
				entityPrimaryKey = proxyPrimaryKey.OriginalPrimaryKey;
			}

			// no target item - no permissions
			if (entityPrimaryKey == null)
			{
				// A proxy without an original key exists only in memory, so callers must accept
				// null as the answer.
				return null;
			}

			return BackingStorage.GetPermissions(entityPrimaryKey, userPrimaryKeys);
		}

		/// <summary>
		/// Retrieves the <see cref="IPrimaryKey"/> associated with the <see cref="IStorable"/>
		/// being identified by its origin key.
		/// </summary>
		/// <param name="originKey">
		/// The origin key associated with the <see cref="IPrimaryKey"/> to be retrieved.
		/// </param>
		/// <returns>
		/// An <see cref="IPrimaryKey"/> interface uniquely identifying the
		/// <see cref="IStorable"/> and its id value or <c>null</c> if no data could be found.
		/// </returns>
		/// <remarks>
		/// This method requires the containing entity to be permitted for
		/// <see cref="PermissionType.Read"/> for the current user.
		/// </remarks>
		public IPrimaryKey GetPrimaryKeyByOriginKey(string originKey)
		{
			return BackingStorage.GetPrimaryKeyByOriginKey(originKey);
		}

		/// <summary>
		/// Gets the 'root' <see cref="IEntity"/>es of an <see cref="IHierarchy"/>, e.g. all
		/// <see cref="IEntity"/>es that don't have a parent <see cref="IEntity"/>.
		/// </summary>
		/// <param name="hierarchyName">
		/// The <see cref="IHierarchy"/> to determine the root <see cref="IEntity"/>es in.
		/// </param>
		/// <returns>
		/// An <see cref="IEnumerable{T}"/> interface of all root
		/// <see cref="IEntity"/>es.
		/// </returns>
		public IEnumerable<IEntity> GetRootEntities(string hierarchyName)
		{
			throw new NotImplementedException();
		}

		/// <summary>
		/// Gets the 'root' <see cref="IFolder"/>s, e.g. all <see cref="IFolder"/>s that don't
		/// have a parent <see cref="IFolder"/>.
		/// </summary>
		/// <returns>
		/// An <see cref="IEnumerable{T}"/> interface of all root <see cref="IFolder"/>s.
		/// </returns>
		/// <remarks>
		/// This method requires permissions. <see cref="IFolder"/>s that are restricted are
		/// filtered.
		/// </remarks>
		public IEnumerable<IFolder> GetRootFolders()
		{
			throw new InvalidOperationException();
		}

		/// <summary>
		/// Gets the root path of an <see cref="IEntity"/> in a <see cref="IHierarchy"/>, e.g.
		/// all <see cref="IEntity"/>es in the path to the root.
		/// </summary>
		/// <param name="childEntity">
		/// The <see cref="IEntity"/> from whose perspective and the <see cref="IHierarchy"/>
		/// the root path is determined.
		/// </param>
		/// <param name="hierarchyName">
		/// The <see cref="IHierarchy"/> the root path is in.
		/// </param>
		/// <returns>
		/// An <see cref="IEnumerable{T}"/> interface of all <see cref="IEntity"/>es in the
		/// root path of the specified <see cref="IEntity"/>.
		/// </returns>
		/// <remarks>
		/// This method requires permissions.
		/// </remarks>
		public IEnumerable<IEntity> GetRootPathEntities(IEntity childEntity,
			string hierarchyName)
		{
			throw new NotImplementedException();
		}

		/// <summary>
		/// Retrieves a <see cref="ITransaction"/> that provides ACID semantics.
		/// </summary>
		public ITransaction GetTransaction()
		{
			// no transactions for transient storage
			return null;
		}

		/// <summary>
		/// Determines whether an <see cref="IEntity"/> is part of a hierarchy designated by
		/// its root nodes.
		/// </summary>
		/// <param name="entity">The <see cref="IEntity"/> to check.</param>
		/// <param name="hierarchyName">The name of the <see cref="IHierarchy"/> to be used.
		/// </param>
		/// <param name="rootNodes">
		/// The root <see cref="IEntity"/>s of the <see cref="IHierarchy"/> name supplied.
		/// </param>
		public bool IsContainedInHierarchy(IEntity entity, string hierarchyName,
			IEnumerable<IEntity> rootNodes)
		{
			throw new NotImplementedException();
		}

		/// <summary>
		/// Determines whether an <see cref="IUser"/> is permitted to access an
		/// <see cref="IEntity"/> for a specific <see cref="PermissionType"/>.
		/// </summary>
		/// <param name="entityPrimaryKey">
		/// An <see cref="IPrimaryKey"/> interface uniquely identifying the target entity for
		/// which the permission is determined.
		/// </param>
		/// <param name="user">The <see cref="IUser"/> to determine the permission.</param>
		/// <param name="permissionType">
		/// The <see cref="PermissionType"/> to determine permissions upon.
		/// </param>
		/// <returns>
		/// <c>true</c> if the user has the permission; otherwise, <c>false</c>.
		/// </returns>
		public bool IsPermitted(IPrimaryKey entityPrimaryKey, IUser user,
			PermissionType permissionType)
		{
			// privileged target users and editors are always permitted
			if (user != null && UserUtility.IsPermittedEverywhereOrPrivileged(user))
			{
				// Checked first, so privileged users are answered without resolving the key or
				// asking the backing storage. A null user skips this step and is passed on
				// unchanged.
				return true;
			}

			// if it is a proxy entity we need to set the target entity
			if (entityPrimaryKey is RenderPrimaryKey proxyPrimaryKey)
			{
				// Same translation as in GetPermissions: a proxy is judged by the entity it
				// mirrors.
				entityPrimaryKey = proxyPrimaryKey.OriginalPrimaryKey;
			}

			// no target item - always permitted
			if (entityPrimaryKey == null)
			{
				// A null key, or a proxy created only in this storage, passes every permission
				// type. Shapes created while drawing can therefore be edited without any right on
				// the model.
				return true;
			}

			return BackingStorage.IsPermitted(entityPrimaryKey, user, permissionType);
		}

		/// <summary>
		/// Loads an <see cref="IStorable"/> identified by its primary key.
		/// </summary>
		/// <param name="primaryKey">The unique primary key to identify the item.</param>
		/// <returns>The item or <c>null</c> if no data could be found.</returns>
		/// <remarks>
		/// An <see cref="IPrimaryKey"/> identifies a specific <see cref="IStorable"/> in a
		/// storage by referencing its unique id value and the type of data.
		/// This method requires an application context where permissions are checked; an object
		/// stored outside application context (e.g. transient) cannot be obtained by this
		/// method.
		/// </remarks>
		public IStorable Load(IPrimaryKey primaryKey)
		{
			// if we have the primary key in our map, return proxy
			if (_shapeProxyMap.ContainsKey(primaryKey))
			{
				// Lookup order matters: shape proxies first, then the diagram proxy, then the
				// backing storage, so a proxy shadows the backing entity with the same key. A null
				// key makes the dictionary throw ArgumentNullException.
				return _shapeProxyMap[primaryKey];
			}

			// check if diagram is requested
			if (primaryKey.Equals(_diagramProxy.PrimaryKey))
			{
				// The diagram proxy is returned for its own key instead of the stored diagram.
				return _diagramProxy;
			}

			// Keys not held in memory load the real entity from the backing storage, not a proxy.
			return BackingStorage.Load(primaryKey);
		}

		/// <summary>
		/// Maintains the storage by optimizing/compacting structures.
		/// </summary>
		public void Maintain()
		{
			// some storages may be maintained while the database is transient by having the
			// database maintained during each commit/command; therefore execute this method
			// like any other on the virtual storage
		}

		/// <summary>
		/// Removes permission redirects already registered prior to calling this method.
		/// </summary>
		/// <param name="slaveKeys">The slave keys.</param>
		/// <returns></returns>
		public bool RemovePermissionRedirects(IEnumerable<IPrimaryKey> slaveKeys)
		{
			// not yet implemented
			return false;
		}

		/// <summary>
		/// Sets an object identified by a specific type and string key.
		/// </summary>
		/// <param name="objectType">The <see cref="System.Type"/> to set.</param>
		/// <param name="key">he identifier.</param>
		/// <param name="o">The object.</param>
		public void SetObject(Type objectType, string key, object o)
		{
			// Writes through to the backing storage, so objects set here persist and are visible
			// outside this storage.
			BackingStorage.SetObject(objectType, key, o);
		}

		/// <summary>Assigns user privileges to an entity.</summary>
		/// <param name="grantedPermissions">Permissions being granted.
		/// </param>
		/// <param name="users">
		/// An optional (can be <c>null</c>) collection of users for which to grant permissions; if
		/// omitted the privilege assignments are valid for all users.
		/// </param>
		/// <returns><c>true</c> if successfull; otherwise, <c>false</c>.</returns>
		public bool SetPermissions(EntityUserPermissions<IPrimaryKey> grantedPermissions,
			IEnumerable<IPrimaryKey> users = null)
		{
			// not yet implemented
			return false;
		}

		/// <summary>
		/// Stores an <see cref="IStorable"/> and all its child <see cref="IStorable"/>s - while
		/// breaking circular references - to the storage.
		/// </summary>
		/// <param name="transientStorable">The transient storable to store.</param>
		/// <remarks>
		/// The virtual storage keeps all changes in memory, therefore nothing is stored.
		/// </remarks>
		public void StoreWithDependencies(IStorable transientStorable)
		{
		}

		/// <summary>
		/// Stores a collection of <see cref="IStorable"/>s and all child items - while breaking
		/// circular references - to the storage.
		/// </summary>
		/// <param name="transientStorables">
		/// The <see cref="IStorable"/>s to store.
		/// </param>
		public void StoreWithDependencies(IEnumerable<IStorable> transientStorables)
		{
			// enumerate the storables; the virtual storage keeps all changes in memory
			transientStorables.ToList();
		}

		/// <summary>
		/// Updates the parent-child path in a custom hierarchy.
		/// </summary>
		/// <param name="parent">
		/// An <see cref="IEntity"/> representing the parent.
		/// </param>
		/// <param name="child">
		/// An <see cref="IEntity"/> representing the child.
		/// </param>
		/// <param name="hierarchyName">
		/// The entity hierarchy.
		/// </param>
		/// <returns>
		/// <c>true</c> if the update was successfull; <c>false</c> otherwise.
		/// </returns>
		public bool UpdateHierarchy(IEntity parent, IEntity child, string hierarchyName)
		{
			throw new NotImplementedException();
		}

		/// <summary>
		/// Withdraws all privileges associated with the supplied collection of
		/// <see cref="IEntity"/>es.
		/// </summary>
		/// <param name="entities">
		/// An <see cref="IEnumerable{T}"/> interface of <see cref="IEntity"/>es to withdraw
		/// privileges from.
		/// </param>
		public void WithdrawAllSpecialPermissionsForEntities(IEnumerable<IEntity> entities)
		{
			throw new InvalidOperationException();
		}

		/// <summary>
		/// Withdraws all privileges associated with the supplied collection of
		/// <see cref="IUser"/>s.
		/// </summary>
		/// <param name="users">
		/// An <see cref="IEnumerable{T}"/> interface of <see cref="IUser"/>s to withdraw
		/// privileges from.
		/// </param>
		/// <returns><c>true</c> in case of success.</returns>
		public IEnumerable<IEntity> WithdrawAllSpecialPermissionsForUsers(IEnumerable<IUser> users)
		{
			throw new InvalidOperationException();
		}

		#endregion

		#region Public Methods

		/// <summary>
		/// Gets a virtual attribute (if present).
		/// </summary>
		/// <param name="entity">The parent entity of the attribute.</param>
		/// <param name="type">The type of the attribute.</param>
		/// <param name="culture">The culture of the attribute.</param>
		internal VirtualAttribute GetVirtualAttribute(IEntity entity, string type,
			CultureInfo culture)
		{
			// check prerequisites
			if (string.IsNullOrEmpty(type))
			{
				// Unlike CreateTransientAttribute, invalid input here yields null instead of an
				// exception.
				return null;
			}

			if (culture == null)
			{
				return null;
			}

			// only accept shape, diagram or item proxies
			if (!(entity is RenderShape) && !(entity is RenderDiagram) && !(entity is RenderItem))
			{
				return null;
			}

			// find attribute
			if (!_virtualAttributes.ContainsKey(entity.PrimaryKey))
			{
				// A missing level at any depth means the attribute was never created in this
				// storage.
				return null;
			}

			var typeToAttributes = _virtualAttributes[entity.PrimaryKey];
			if (!typeToAttributes.ContainsKey(type))
			{
				return null;
			}

			var cultureToAttributes = typeToAttributes[type];
			// Matched by LCID as on creation, so any CultureInfo for the same culture finds the
			// attribute.
			if (!cultureToAttributes.ContainsKey(culture.LCID))
			{
				return null;
			}

			return cultureToAttributes[culture.LCID];
		}

		/// <summary>
		/// Gets all virtual attributes.
		/// </summary>
		/// <param name="entity">The parent entity of the attributes.</param>
		internal IEnumerable<VirtualAttribute> GetVirtualAttributes(IEntity entity)
		{
			// only accept shape or diagram proxies
			if (!(entity is RenderShape) && !(entity is RenderDiagram))
			{
				// Items are not listed here, although GetVirtualAttribute accepts them; a
				// RenderItem's attributes can only be reached one at a time by type and culture.
				return Enumerable.Empty<VirtualAttribute>();
			}

			// find attribute
			if (!_virtualAttributes.ContainsKey(entity.PrimaryKey))
			{
				// The result is a lazy flattening of the live dictionaries, not a copy. Creating
				// or replacing an attribute for this entity while the sequence is being enumerated
				// makes the enumeration throw InvalidOperationException.
				return Enumerable.Empty<VirtualAttribute>();
			}

			// return a flat list of all available attributes
			return _virtualAttributes[entity.PrimaryKey].Values.SelectMany(
				att => att.Values);
		}

		#endregion

		#region Private Methods

		/// <summary>
		/// Searches data source for <see cref="IShape"/>s based on set
		/// <see cref="P:Evvitor.BaseI.Framework.Methods.ConnectedShapesArgs.Shape"/>.
		/// </summary>
		/// <param name="args">
		/// An <see cref="IConnectedShapesArgs"/> that contains the shape and
		/// edge types.
		/// </param>
		/// <returns><c>true</c> with result set containing connected shapes that match
		/// the criteria; otherwise <c>false</c>.</returns>
		private bool Search(IConnectedShapesArgs args)
		{
			// A null argument object or a null shape ends the search with false. The result is set
			// to an empty sequence whenever there is an argument object to carry it.
			var entity = args?.Shape;
			if (entity == null)
			{
				if (args != null)
				{
					args.SearchResult = Enumerable.Empty<IShape>();
				}
				return false;
			}

			// Results are not deduplicated: a shape reached over two edges is listed twice, and
			// duplicates count toward the limit.
			var connectedShapes = new List<IShape>();
			// Direction.All runs both blocks, with incoming shapes added first.
			if (CommonUtility.In(args.Direction, Direction.Both, Direction.Target))
			{
				// get all shapes pointing towards the original one
				var sourceShapes = entity.GetSourceShapes(args.EdgeTypes);

				// add all shapes containing a start item of the above shapes
				foreach (var sourceShape in sourceShapes)
				{
					// Two hops: edge types filter the shapes linked directly to the start shape,
					// and shape types filter the shapes reached from those. For B → E → A, B is
					// returned only if E matches EdgeTypes and B matches ShapeTypes; E itself is
					// never returned.
					var subSourceShapes = sourceShape.GetSourceShapes(args.ShapeTypes);
					foreach (var subSourceShape in subSourceShapes)
					{
						connectedShapes.Add(subSourceShape);
					}
				}
			}

			if (CommonUtility.In(args.Direction, Direction.Both, Direction.Source))
			{
				// get all shapes originating from the original one
				var targetShapes = entity.GetTargetShapes(args.EdgeTypes);

				// add all shapes containing a target item of the above shapes
				foreach (var targetShape in targetShapes)
				{
					// Mirror of the incoming case: for A → E → C, C is returned.
					var subTargetShapes = targetShape.GetTargetShapes(args.ShapeTypes);
					foreach (var subTargetShape in subTargetShapes)
					{
						connectedShapes.Add(subTargetShape);
					}
				}
			}

			// apply limit
			if (args.Limit > 0)
			{
				// A limit of zero or less means no limit. For example, Limit 3 with 5 matches
				// keeps the first 3, incoming matches before outgoing ones. Take is deferred, but
				// nothing adds to the local list afterwards, so the result stays fixed.
				args.SearchResult = connectedShapes.Take(args.Limit);
			}
			else
			{
				args.SearchResult = connectedShapes;
			}

			return true;
		}

		#endregion

		#region Overriders

		/// <summary>
		/// Releases unmanaged and - optionally - managed resources.
		/// </summary>
		/// <param name="disposing">
		/// <c>true</c> to release both managed and unmanaged resources;
		/// <c>false</c> to release only unmanaged resources.
		/// </param>
		protected virtual void Dispose(bool disposing)
		{
			// Repeated calls return early. The disposing flag is not consulted; the references are
			// released either way.
			if (_disposedValue) return;
			// dispose all objects
			_diagramProxy = null;
			// Only this storage's reference is cleared; the shared shape map and its shapes stay
			// with the caller. Afterwards, members that read these fields, such as Load, Delete
			// and BackingStorage, fail on a null reference.
			_shapeProxyMap = null;
			_virtualAttributes = null;

			// content already disposed
			_disposedValue = true;
			// note that disposing has been done.
		}

		#endregion

		#region Private Classes

		/// <summary>
		/// Implementation of a virtual <see cref="IAttribute"/>.
		/// </summary>
		internal class VirtualAttribute : IAttribute
		{
			#region Properties

			/// <summary>
			/// Gets the <see cref="CultureInfo"/> that determines the culture for the
			/// <see cref="T:Evvitor.Base.Framework.IAttribute"/> in this collection.
			/// </summary>
			public CultureInfo Culture { get; }

			/// <summary>
			/// Gets the owning <see cref="IEntity"/>.
			/// </summary>
			public IEntity Entity { get; }

			/// <summary>
			/// Gets the primary key of the owning <see cref="IEntity"/>.
			/// </summary>
			public IPrimaryKey EntityKey => Entity?.PrimaryKey;

			/// <summary>
			/// Gets a boolean that determines whether the <see cref="IAttribute"/> is
			/// associated with an underlying repository.
			/// </summary>
			/// <value>
			/// <c>true</c> if the <see cref="IStorable"/> is persistent; otherwise, <c>false</c>.
			/// </value>
			public bool IsPersistent => false;

			/// <summary>
			/// Gets a boolean that determines whether the <see cref="IAttribute"/> is
			/// not yet to be associated with an underlying repository.
			/// </summary>
			/// <value>
			/// <c>true</c> if the <see cref="IStorable"/> is transient; otherwise,
			/// <c>false</c>.
			/// </value>
			public bool IsTransient => true;

			/// <summary>
			/// Gets the primary key providing a unique means to identify the
			/// <see cref="IAttribute"/> instance.
			/// </summary>
			public IPrimaryKey PrimaryKey { get; }

			/// <summary>
			/// Gets a reference to the <see cref="IStorage"/> containing the
			/// <see cref="IAttribute"/>.
			/// </summary>
			public IStorage Storage => Entity?.Storage;

			/// <summary>
			/// Gets the type of the owning <see cref="IEntity"/> that can be
			/// represented as a string value.
			/// </summary>
			public string Type { get; }

			/// <summary>
			/// Gets or sets the value of the <see cref="IAttribute"/> instance.
			/// </summary>
			public object Value { get; set; }

			#endregion

			#region Constructors

			/// <summary>
			/// Initializes a new instance of the <see cref="VirtualAttribute"/> class.
			/// </summary>
			public VirtualAttribute(IEntity entity, string type, CultureInfo culture)
			{
				Entity = entity;
				Type = type;
				Culture = culture;
				// Created last, after Entity, Type and Culture are assigned, so the key receives a
				// fully assigned attribute. Each attribute gets its own key object.
				PrimaryKey = new RenderPrimaryKey(this);
			}

			#endregion
		}

		/// <summary>
		/// A virtual font style used by a diagram, shape or item.
		/// </summary>
		internal class VirtualFontStyle : IFontStyle
		{
			#region Private Fields

			private readonly RenderPrimaryKey _primaryKey;
			private readonly VirtualStorage _storage;
			/// <summary>
			/// Keyed by CultureInfo with CultureInfo's own equality, unlike the LCID keys used for
			/// virtual attributes.
			/// </summary>
			private readonly Dictionary<CultureInfo, FontInfo> _fontInfoMap =
				new Dictionary<CultureInfo, FontInfo>();

			#endregion
			#region Constructors

			/// <summary>
			/// Initializes a new instance of the <see cref="VirtualFontStyle"/> class.
			/// </summary>
			/// <param name="storage">The virtual storage to be used.</param>
			public VirtualFontStyle(VirtualStorage storage)
			{
				_storage = storage;
				// As with attributes, the font style gets its own RenderPrimaryKey built from this
				// instance.
				_primaryKey = new RenderPrimaryKey(this);
			}

			#endregion
			#region Implementation of IEntity

			/// <summary>
			/// Gets or sets a custom data value.
			/// </summary>
			/// <param name="key">Key of the custom data.</param>
			/// <param name="addValueFactory">
			/// The function used to generate the value for the key.
			/// </param>
			/// <param name="updateValueFactory">
			/// The function used to generate a new value for an existing key
			/// based on the key's existing value.
			/// </param>
			public object AddOrUpdateCustomData(string key, Func<string, object> addValueFactory,
				Func<string, object, object> updateValueFactory)
			{
				// Virtual font styles keep no custom data; every custom data member throws
				// NotSupportedException.
				throw new NotSupportedException();
			}

			/// <summary>
			/// Retrieves an <see cref="IAttribute"/> from an <see cref="IEntity"/>.
			/// </summary>
			/// <param name="type">The type of attribute.</param>
			/// <param name="culture">The <see cref="CultureInfo"/>.</param>
			/// <returns>The <see cref="IAttribute"/> or <c>null</c> if culture or type
			/// parameter is null or if no attribute exists for these parameters.</returns>
			public IAttribute GetAttribute(string type, CultureInfo culture)
			{
				throw new NotImplementedException();
			}

			/// <summary>
			/// Retrieves a collection from <see cref="IAttribute"/>s from an underlying storage.
			/// </summary>
			/// <param name="types">An <see cref="IEnumerable{T}"/> type to be
			/// retrieved.</param>
			/// <param name="cultures">An <see cref="IEnumerable{T}"/>
			/// <see cref="CultureInfo"/>.
			/// </param>
			/// <returns>An <see cref="IEnumerable{T}"/> type of
			/// <see cref="IAttribute"/>.</returns>
			/// <remarks>This method requires permissions.</remarks>
			public IEnumerable<IAttribute> GetAttributes(IEnumerable<string> types,
				IEnumerable<CultureInfo> cultures)
			{
				throw new NotImplementedException();
			}

			/// <summary>
			/// Gets the font in a <see cref="CultureInfo"/>.
			/// </summary>
			/// <param name="culture">A <see cref="CultureInfo"/> in which the font
			/// value shall be retrieved.</param>
			public FontInfo GetCultureFont(CultureInfo culture)
			{
				// verify parameters
				if (culture == null)
				{
					// Never returns null: a null or unset culture yields FontInfo.Empty. There is
					// no fallback to a parent or neutral culture.
					return FontInfo.Empty;
				}

				// check for culture and return font
				return _fontInfoMap.ContainsKey(culture) ? _fontInfoMap[culture] : FontInfo.Empty;
			}

			/// <summary>
			/// Gets a collection of cultures that have a value defined.
			/// </summary>
			/// <returns>An collection of cultures that have a value defined.</returns>
			public IEnumerable<CultureInfo> GetCultures()
			{
				// Returns the live key collection; setting a font while it is being enumerated
				// makes the enumeration throw.
				return _fontInfoMap.Keys;
			}

			/// <summary>
			/// Gets custom data.
			/// </summary>
			/// <param name="key">Key of the custom data.</param>
			/// <returns>The custom data with the given key.</returns>
			public object GetCustomData(string key)
			{
				throw new NotSupportedException();
			}

			/// <summary>
			/// Gets custom data or adds it if not exists.
			/// </summary>
			/// <param name="key">Key of the custom data.</param>
			/// <param name="valueFactory">The value factory function to add the custom data.</param>
			public object GetOrAddCustomData(string key, Func<string, object> valueFactory)
			{
				throw new NotSupportedException();
			}

			/// <summary>
			/// Determines whether the font of a specific <see cref="CultureInfo"/> is defined.
			/// </summary>
			/// <param name="culture">The <see cref="CultureInfo"/>.</param>
			/// <returns><c>true</c> if there is an assigned value for the specified culture;
			/// otherwise <c>false</c>.</returns>
			public bool HasCultureFont(CultureInfo culture)
			{
				if (culture == null)
				{
					return false;
				}

				return _fontInfoMap.ContainsKey(culture);
			}

			/// <summary>
			/// Removes custom data.
			/// </summary>
			/// <param name="key">Key of the custom data.</param>
			public void RemoveCustomData(string key)
			{
				throw new NotSupportedException();
			}

			/// <summary>
			/// Sets the font in the supplied <see cref="CultureInfo"/>.
			/// </summary>
			/// <param name="culture">The <see cref="CultureInfo"/> in which the font value is set.
			/// </param>
			/// <param name="font">The new font value.</param>
			public void SetCultureFont(CultureInfo culture, FontInfo font)
			{
				if (culture == null)
				{
					throw new ParameterException("culture", "SetCultureFont");
				}

				// Overwrites any font already set for the culture.
				_fontInfoMap[culture] = font;
			}

			/// <summary>
			/// Gets a boolean that determines whether the <see cref="IEntity"/> is associated with
			/// an underlying repository.
			/// </summary>
			public bool IsPersistent => false;

			/// <summary>
			/// Gets a boolean that determines whether the <see cref="IEntity"/> is not yet to be
			/// associated with an underlying repository.
			/// </summary>
			public bool IsTransient => true;

			/// <summary>
			/// Gets or sets the originating application of the entity.
			/// </summary>
			public string OriginApp { get; set; }

			/// <summary>
			/// Gets or sets the origin key used to match <see cref="IStorable"/>es in different
			/// storages.
			/// </summary>
			public string OriginKey { get; set; }

			/// <summary>
			/// Gets the primary key providing a unique means to identify the <see cref="IEntity"/>
			/// instance.
			/// </summary>
			public IPrimaryKey PrimaryKey => _primaryKey;

			/// <summary>
			/// Gets or sets the version of this entity.
			/// </summary>
			public IEntity ReleaseVersionEntity { get; set; }
			
			/// <summary>
			/// Gets a reference to the <see cref="IStorage"/> containing the <see cref="IEntity"/>.
			/// </summary>
			public IStorage Storage => _storage;

			/// <summary>
			/// Gets the type of the <see cref="IEntity"/> derived from
			/// <see cref="IEntityTypeCache.EntityTypeStrings"/> represented as a string value.
			/// </summary>
			public string Type { get; set; }

			#endregion
		}

		#endregion

		#region Private Fields and Properties

		/// <summary>
		/// Not readonly, because Dispose clears the references.
		/// </summary>
		private RenderDiagram _diagramProxy;
		private bool _disposedValue;
		private Dictionary<IPrimaryKey, RenderShape> _shapeProxyMap;

		/// <summary>
		/// Private mapping of attributes that do not exist in the backing storage.
		/// </summary>
		private Dictionary<IPrimaryKey, Dictionary<string, Dictionary<int, VirtualAttribute>>>
			_virtualAttributes = new Dictionary<
				IPrimaryKey, Dictionary<string, Dictionary<int, VirtualAttribute>>>();

		#endregion
	}
}
