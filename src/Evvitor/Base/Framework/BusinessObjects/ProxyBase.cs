/*
 * Wraps the storage entities that together make up one model element (a diagram, an item, a user
 * or a user group) behind a single proxy with one identity. Static factories resolve an entity to
 * its rule-set element type and primary mapped entity, then call a private constructor. The
 * constructor that takes only an element type instead creates fresh entities inside a transaction.
 * Reads go through well-known names, then registered well-known attributes, then the primary
 * entity. Writes reach the primary entity first and then every secondary entity that can hold the
 * attribute. A deep copy recurses between a diagram handler and an item handler, collecting every
 * new proxy and entity.
 */
using Evvitor.Base.Framework.Configuration;
using Evvitor.Base.Framework.Exceptions;
using Evvitor.Base.Framework.FrameworkServices;
using Evvitor.Base.Framework.FrameworkServices.BusinessObjects;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Permissions;
using Evvitor.Base.Framework.FrameworkServices.Services;
using Evvitor.Base.Framework.FrameworkServices.Storage.ApplicationLayer;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Method;
using Evvitor.Base.Framework.Services;
using Evvitor.Base.Framework.Services.ContextService;
using Evvitor.Base.Framework.Storage;
using Evvitor.Base.Framework.Utilities;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;

namespace Evvitor.Base.Framework.BusinessObjects
{
	/// <summary>
	/// Equality and hashing use Id alone. Every constructor first sets Id to a fresh GUID and then
	/// overwrites it with the primary entity's origin key, so two proxies over the same primary
	/// entity compare equal.
	/// </summary>
	[DebuggerDisplay("{DebuggerDisplay,nq}")]
	public sealed class ProxyBase : NotifyPropertyChangedBase, IEquatable<ProxyBase>, IComparable, IComparable<ProxyBase>
	{
		/// <summary>
		/// Names matched by the switch in GetAttributeValue(string, CultureInfo) and
		/// SetAttributeValue(string, CultureInfo, object). Those switches compare case-sensitively,
		/// so a caller must pass these exact spellings to reach the special handling.
		/// </summary>
		public static class WellKnownProperties
		{
			public const string ASSIGNTO = "AssignTo";

			public const string CONNECTEDITEMSCOUNT = "ConnectedItemsCount-0400444B-FC7F-4475-9652-7E35A3F56167";

			public const string DEBUGSORT = "DebugSort";

			public const string DISPLAYINGDIAGRAMSCOUNT = "DisplayingDiagramsCount-0400444B-FC7F-4475-9652-7E35A3F56167";

			public const string ELEMENTTYPE = "Type";

			public const string FACETVIEWLINKS = "FacetViewLinks";

			public const string FAVORITELINKS = "FavoriteLinks";

			public const string FOUND_IN_ASSOCIATED_DATA = "FoundInAssociatedData";

			public const string INDEX = "Index";

			public const string LASTIMPORTDATE = "LastImportDate";

			public const string NAME = "Name";

			public const string OCCURRENCES = "CountOccurrences";

			public const string PASSWORD = "Password";

			public const string PREDECESSOR_INDEX = "PredecessorIndex";

			public const string PRIMARYENTITY = "PrimaryEntity";

			public const string PROFILEIMAGE = "ProfileImage";

			public const string SEQUENCENUMBER_ATTRIBUTE_TYPE_NAME = "application/x-sequencenumber";

			public const string SHAPESCOUNT = "ShapesCount-A06713BB-3E70-4C3B-ABD9-1E871308B218";

			public const string SHAPE_CONNECTION_ROLE = "ShapeConnectionRole";

			public const string STRUCTURE_SHAPE_INDEX = "StructureShapeIndex";

			public const string TYPEGROUPNAME = "TypeGroupName";

			public const string TYPENAME = "TypeName";

			public const string USERNAME = "UserName";

			public const string VERSION = "Version";

			public const string ZINDEX = "ZIndex";
		}

		/// <summary>
		/// Supplies the current role that GetInformation and GetName fall back to when no token
		/// role is given.
		/// </summary>
		private readonly IContextService _contextService;

		/// <summary>
		/// Lazy so that the release behaviour reads PrimaryEntity on first access, after a
		/// constructor has assigned it, and not at construction time, when it is still null.
		/// </summary>
		private readonly Lazy<bool> _isUnderVersionManagement;

		/// <summary>
		/// The entity FindRelationShape starts from when HierarchicalShape must be worked out. It
		/// is set to a shape, to the primary entity, or to null depending on which constructor ran.
		/// </summary>
		private readonly IEntity _relationEntity;

		private readonly ReleaseCycleBehaviourBase _releaseBehaviour;

		/// <summary>
		/// Entities mapped to the same element besides the primary one. Most constructors start
		/// with an empty list; GetOrCreate passes the facet's lazily computed list instead.
		/// </summary>
		private readonly Lazy<IList<IEntity>> _secondaryEntities;

		/// <summary>
		/// Caches HierarchicalShape by origin key rather than by instance, so each read reloads the
		/// shape from storage.
		/// </summary>
		private string _hierarchicalShapeOriginKey;

		/// <summary>
		/// True once HierarchicalShape has been computed or assigned. With a null key it records
		/// that no shape exists.
		/// </summary>
		private bool _hierarchicalShapeSet;

		/// <summary>
		/// Consulted only when the primary entity carries the is-not-deletable flag. It defaults to
		/// false, so a flagged entity stays undeletable until the setter stores true.
		/// </summary>
		private bool _isDeletable;

		/// <summary>
		/// Reading this property creates the association diagram when none exists. The constructors
		/// read it and discard the result only to make sure it exists whenever the context is
		/// writable.
		/// </summary>
		public IDiagram AssociationDiagram => PrimaryEntity.GetOrCreateAssociationDiagram();

		/// <summary>
		/// Counts the two-hop connections from GetConnectedItems, that is, one for each pair of a
		/// connector and the item at its far end.
		/// </summary>
		public int ConnectedItemsCount => GetConnectedItems().Count();

		public IContext Context { get; }

		public IShape DefiningShape { get; set; }

		/// <summary>
		/// Counts one entry for each shape of the mapped item. An item drawn twice on the same
		/// diagram counts twice.
		/// </summary>
		public int DisplayingDiagramsCount => GetDisplayingDiagrams().Count();

		public ElementType ElementType { get; private set; }

		public IEventLog EventLog { get; }

		public FacetType FacetType
		{
			get
			{
				if (ElementType != null)
				{
					return ElementType.FacetType;
				}
				if (StructureNode != null)
				{
					return StructureNode.FacetType;
				}
				return null;
			}
		}

		/// <summary>
		/// True when Name is one of the placeholder forms. For example, with display name Task and
		/// Id k1 it matches "[Task]", "[k1]", "Task" or "k1". With no display name, the first form
		/// becomes "[]" and the third becomes an empty string.
		/// </summary>
		public bool HasDefaultName => CommonUtility.In(Name, new string[4]
		{
			"[" + TypeDisplayName + "]",
			"[" + Id + "]",
			TypeDisplayName ?? "",
			Id ?? ""
		});

		public IShape HierarchicalShape
		{
			get
			{
				// The shape was resolved earlier and none was found, so the method skips the
				// search.
				if (_hierarchicalShapeSet && _hierarchicalShapeOriginKey == null)
				{
					return null;
				}
				// A cached key that no longer loads falls through and triggers a fresh search.
				if (_hierarchicalShapeSet && StorageUtility.TryLoadByOriginKey<IShape>(Context.Storage, _hierarchicalShapeOriginKey, out IShape instance))
				{
					return instance;
				}
				// The flag is set before the search, so a search that finds nothing is remembered
				// as null and not repeated.
				_hierarchicalShapeSet = true;
				IShape iShape = FindRelationShape(_relationEntity);
				_hierarchicalShapeOriginKey = iShape?.OriginKey;
				return iShape;
			}
			set
			{
				_hierarchicalShapeOriginKey = value?.OriginKey;
				_hierarchicalShapeSet = true;
				// After the shape changes, the release version entity is re-derived through the
				// extension method.
				this.TrySetReleaseVersionEntity();
			}
		}

		public string Id { get; private set; }

		public string Info => GetInformation();

		public bool IsDeletable
		{
			get
			{
				IEntity primaryEntity = PrimaryEntity;
				// A primary entity with no such attribute reads as false and is therefore always
				// deletable.
				bool isNotDeletable = primaryEntity != null && primaryEntity.GetAttributeValue<bool>("application/x-attribute.is-not-deletable", (CultureInfo)null);
				if (isNotDeletable)
				{
					return _isDeletable;
				}
				return true;
			}
			set
			{
				_isDeletable = value;
			}
		}

		public bool IsRootElement
		{
			get
			{
				IEntity primaryEntity = PrimaryEntity;
				if (primaryEntity == null)
				{
					return false;
				}
				// Attributes are read in the invariant culture only. Any attribute type ending in
				// -root-element qualifies, even one whose value is null.
				return primaryEntity.GetAttributes(null, new CultureInfo[] { CultureInfo.InvariantCulture }).Any((IAttribute a) => a.Type.EndsWith("-root-element", StringComparison.OrdinalIgnoreCase));
			}
		}

		public bool IsStructureNode
		{
			get
			{
				if (PrimaryEntity == null)
				{
					return false;
				}
				// Unlike IsRootElement, this requires the application/ prefix and a non-null
				// value. It also accepts the process-view-category attribute type.
				return PrimaryEntity.GetAttributes(null, null).Any(delegate(IAttribute a)
				{
					if (a.Type.StartsWith("application/", StringComparison.OrdinalIgnoreCase) && (a.Type.EndsWith("-root-element", StringComparison.OrdinalIgnoreCase) || a.Type.Equals("application/x-process-view-category", StringComparison.OrdinalIgnoreCase)))
					{
						return a.Value != null;
					}
					return false;
				});
			}
		}

		/// <summary>
		/// Evaluated once per proxy. A later change to the primary entity's management state is not
		/// seen.
		/// </summary>
		public bool IsUnderVersionManagement => _isUnderVersionManagement.Value;

		/// <summary>
		/// True only while the primary key still loads from storage. GetAttributeValue uses this
		/// check before it falls back to raw entity attributes.
		/// </summary>
		public bool IsValid => PrimaryKey.Load() != null;

		public IMethod Method => Context.Method;

		/// <summary>
		/// Never appends an info suffix and never uses variant attributes. It reads in the data
		/// culture that GetAttributeValue selects.
		/// </summary>
		public string Name => GetName(null, evaluateVariantAttribute: false);

		/// <summary>
		/// EnsureOriginKey assigns a key when the primary entity has none, so reading this property
		/// can change the entity.
		/// </summary>
		public string OriginKey => PrimaryEntity.EnsureOriginKey().OriginKey;

		public IEntity PrimaryEntity { get; private set; }

		public IEntityType PrimaryEntityType { get; private set; }

		public ReadOnlyCollectionContext ReadOnlyCollectionContext
		{
			get
			{
				IEntity primaryEntity = PrimaryEntity;
				if (primaryEntity == null)
				{
					return ReadOnlyCollectionContext.None;
				}
				return primaryEntity.GetReadOnlyCollectionContext();
			}
			set
			{
				// Writes only to the primary entity. Secondary entities keep whatever value they
				// already hold.
				PrimaryEntity?.SetAttributeValue("application/x-attribute.readonly-collection-context", CultureInfo.InvariantCulture, value, null);
			}
		}

		public ReadOnlyContext ReadOnlyContext
		{
			get
			{
				IEntity primaryEntity = PrimaryEntity;
				if (primaryEntity == null)
				{
					return ReadOnlyContext.None;
				}
				return primaryEntity.GetAttributeValue<ReadOnlyContext>("application/x-attribute.readonly-context", CultureInfo.InvariantCulture);
			}
			set
			{
				PrimaryEntity?.SetAttributeValue("application/x-attribute.readonly-context", CultureInfo.InvariantCulture, value, null);
			}
		}

		public IEntity RelationEntity => PrimaryEntity;

		public IEnumerable<IEntity> SecondaryEntities => _secondaryEntities.Value;

		public ApplicationLayerStorage Storage => Context.Storage;

		public StructureNode StructureNode { get; }

		/// <summary>
		/// The facet is looked up by name only when a FacetType is known. Otherwise IsSuspended
		/// receives a null facet.
		/// </summary>
		public bool SuspendPermissionCalculation => SuspendPermissionCalculationScope.IsSuspended(Context, (FacetType != null) ? Context.Facets[FacetType.Name] : null);

		public ElementProxyType Type
		{
			get
			{
				if (StructureNode != null)
				{
					return ElementProxyType.RootElement;
				}
				return ElementProxyType.Element;
			}
		}

		public VariantMetaData Variant { get; }

		/// <summary>
		/// Throws NullReferenceException while PrimaryEntity is null, so IsValid and
		/// IsMappedEntityKey need an assigned primary entity.
		/// </summary>
		internal IPrimaryKey PrimaryKey => PrimaryEntity.PrimaryKey;

		private string DebuggerDisplay => string.Format("{0} (Name={1})", ElementType?.Name, PrimaryEntity?.GetDebuggingName(true));

		/// <summary>
		/// The element type's localized name wins. The entity type's name is used only when the
		/// first is blank, and the property returns null when both are blank, so callers can chain
		/// with ??.
		/// </summary>
		private string TypeDisplayName
		{
			get
			{
				string text = null;
				if (ElementType != null)
				{
					text = Evvitor.FrameworkServicesLocalizationUtility.GetLocalizedDisplayName(ElementType, Context.Storage, null, CultureVariant.Standard, string.Empty);
				}
				if (PrimaryEntityType != null && string.IsNullOrWhiteSpace(text))
				{
					text = Evvitor.FrameworkServicesLocalizationUtility.GetLocalizedDisplayName(PrimaryEntityType, Context.Storage, null, CultureVariant.Standard, string.Empty);
				}
				if (!string.IsNullOrWhiteSpace(text))
				{
					return text;
				}
				return null;
			}
		}

		/// <summary>
		/// Used by GetOrCreate and GetByPrimaryEntity for entities that already exist. The chained
		/// constructor has already thrown on a null context, and its placeholder GUID Id is
		/// replaced with the primary entity's origin key. Variant is computed from PrimaryEntity,
		/// so the primary entity must be assigned first.
		/// </summary>
		private ProxyBase(IContext context, ElementType elementType, IEntity primaryEntity, Lazy<IList<IEntity>> secondaryEntities, IShape hierarchicalShape)
			: this(context)
		{
			if (context == null)
			{
				throw new ParameterException("context", ".ctor");
			}
			PrimaryEntity = primaryEntity ?? throw new ParameterException("primaryEntity", ".ctor");
			Variant = _releaseBehaviour.GetVariant(PrimaryEntity);
			_secondaryEntities = secondaryEntities;
			if (!Context.IsReadOnly)
			{
				IDiagram associationDiagram = AssociationDiagram;
			}
			Id = primaryEntity.OriginKey;
			ElementType = elementType ?? throw new ParameterException("elementType", ".ctor");
			PrimaryEntityType = MethodHelper.FindEntityType(Context.Method, primaryEntity);
			// The given shape serves both as the starting point for the HierarchicalShape search
			// and as the DefiningShape.
			_relationEntity = hierarchicalShape;
			DefiningShape = hierarchicalShape;
			EventLog = LoggingUtility.ForContext(ExternalServices.SystemEventLog, this);
			this.TrySetReleaseVersionEntity();
		}

		/// <summary>
		/// Builds a brand-new element. For each ordered mapping it creates at most one entity of
		/// each supported kind. The first entity created becomes primary and the rest become
		/// secondary. All of this runs inside a storage transaction that is committed only after
		/// the attributes are initialised.
		/// </summary>
		private ProxyBase(IContext context, ElementType elementType)
			: this(context)
		{
			if (context == null)
			{
				throw new ParameterException("context", ".ctor");
			}
			if (elementType == null)
			{
				throw new ParameterException("elementType", ".ctor");
			}
			ApplicationLayerStorage storage = context.Storage;
			List<IEntity> secondaryEntities = new List<IEntity>();
			IEntity entity = null;
			IDiagram diagram = null;
			IItem item = null;
			IUser user = null;
			IUserGroup userGroup = null;
			using TransactionScope transactionScope = new TransactionScope(storage);
			// Example: mappings [Item, Diagram, Item] create one item, which becomes primary, and
			// one diagram, which becomes secondary. The repeated item mapping is skipped.
			foreach (ElementMapping orderedMapping in elementType.OrderedMappings)
			{
				if (orderedMapping.EntityType == typeof(IDiagram))
				{
					if (diagram != null)
					{
						continue;
					}
					diagram = CreateDiagram(storage, orderedMapping.EntityTypeString);
					if (entity == null)
					{
						entity = diagram;
					}
					else
					{
						secondaryEntities.Add(diagram);
					}
				}
				else if (orderedMapping.EntityType == typeof(IItem))
				{
					if (item != null)
					{
						continue;
					}
					item = CreateItem(storage, orderedMapping.EntityTypeString);
					if (entity == null)
					{
						entity = item;
					}
					else
					{
						secondaryEntities.Add(item);
					}
				}
				else if (orderedMapping.EntityType == typeof(IUser))
				{
					if (user != null)
					{
						continue;
					}
					// Users and user groups are created with their mapping's type string and
					// stored straight away, the same way CreateDiagram and CreateItem store the
					// entities they create.
					user = storage.CreateTransientUser(string.Empty).EnsureOriginKey();
					user.Type = orderedMapping.EntityTypeString;
					storage.StoreWithDependencies(user);
					if (entity == null)
					{
						entity = user;
					}
					else
					{
						secondaryEntities.Add(user);
					}
				}
				else if (orderedMapping.EntityType == typeof(IUserGroup) && userGroup == null)
				{
					userGroup = storage.CreateTransientUserGroup().EnsureOriginKey();
					userGroup.Type = orderedMapping.EntityTypeString;
					storage.StoreWithDependencies(userGroup);
					if (entity == null)
					{
						entity = userGroup;
					}
					else
					{
						secondaryEntities.Add(userGroup);
					}
				}
				// If the first mapping is not one of the four supported kinds, nothing becomes
				// primary, the loop stops, and the InvalidOperationException below is thrown.
				if (entity == null)
				{
					break;
				}
			}
			// Links the created item to the created diagram when both exist, so a fresh element's
			// diagram and item are connected from the start.
			RelateMappedEntities(diagram, item);
			PrimaryEntity = entity ?? throw new InvalidOperationException();
			Variant = _releaseBehaviour.GetVariant(PrimaryEntity);
			_secondaryEntities = new Lazy<IList<IEntity>>(() => secondaryEntities);
			if (!Context.IsReadOnly)
			{
				IDiagram associationDiagram = AssociationDiagram;
			}
			Id = PrimaryEntity.OriginKey;
			ElementType = elementType;
			PrimaryEntityType = MethodHelper.FindEntityType(Context.Method, entity);
			DefiningShape = PrimaryEntity as IShape;
			_relationEntity = RelationEntity as IShape ?? entity;
			// Copies the element type's read-only settings onto the new entities. This runs before
			// the commit, so they are stored in the same transaction.
			InitializeAttributes();
			this.TrySetReleaseVersionEntity();
			transactionScope.Commit();
			EventLog = LoggingUtility.ForContext(ExternalServices.SystemEventLog, this);
		}

		/// <summary>
		/// Keeps a shape the caller supplied when the entity passed in was not itself a shape. A
		/// shape argument sets DefiningShape in the chained constructor and takes precedence.
		/// </summary>
		private ProxyBase(IContext context, IEntity primaryEntity, IShape shape)
			: this(context, primaryEntity)
		{
			DefiningShape = DefiningShape ?? shape;
		}

		/// <summary>
		/// Used when no element type applies, so ElementType stays null. A shape is swapped for its
		/// child diagram, or for its item when it has no child diagram. The shape itself is kept as
		/// both HierarchicalShape and DefiningShape.
		/// </summary>
		private ProxyBase(IContext context, IEntity primaryEntity)
			: this(context)
		{
			if (primaryEntity == null)
			{
				throw new ParameterException("primaryEntity", ".ctor");
			}
			if (primaryEntity is IShape shape)
			{
				// HierarchicalShape is assigned while PrimaryEntity is still null, so its setter
				// runs TrySetReleaseVersionEntity before the primary entity exists. The same call
				// is repeated at the end of the constructor.
				HierarchicalShape = shape;
				PrimaryEntity = (IEntity)HierarchicalShape.GetChildDiagram() ?? HierarchicalShape.Item;
			}
			else if (primaryEntity is IItem entity)
			{
				_relationEntity = null;
				PrimaryEntity = entity;
			}
			else if (primaryEntity is IDiagram diagram)
			{
				_relationEntity = null;
				PrimaryEntity = diagram;
			}
			else
			{
				_relationEntity = null;
				PrimaryEntity = primaryEntity;
			}
			Variant = _releaseBehaviour.GetVariant(PrimaryEntity);
			if (!Context.IsReadOnly)
			{
				IDiagram associationDiagram = AssociationDiagram;
			}
			PrimaryEntityType = MethodHelper.FindEntityType(Context.Method, PrimaryEntity);
			DefiningShape = primaryEntity as IShape;
			Id = PrimaryEntity.OriginKey;
			EventLog = LoggingUtility.ForContext(ExternalServices.SystemEventLog, this);
			this.TrySetReleaseVersionEntity();
		}

		/// <summary>
		/// Shared first step of every constructor. It resolves the services, starts with an empty
		/// secondary list and gives the proxy a temporary GUID Id. Every other constructor replaces
		/// that Id with an origin key.
		/// </summary>
		private ProxyBase(IContext context)
		{
			_secondaryEntities = new Lazy<IList<IEntity>>(() => new List<IEntity>());
			Context = context ?? throw new ParameterException("context", ".ctor");
			_contextService = ServiceLocator.Current.GetService<IContextService>();
			_releaseBehaviour = Context.Behaviours.ReleaseBehaviour;
			_isUnderVersionManagement = new Lazy<bool>(() => Context.Behaviours.ReleaseBehaviour.IsUnderVersionManagement(PrimaryEntity));
			Id = Guid.NewGuid().ToString("D");
		}

		public static bool operator !=(ProxyBase first, ProxyBase second)
		{
			return !(first == second);
		}

		/// <summary>
		/// Handles a null on either side. The left-null case is checked by reference, so it does
		/// not call back into this operator.
		/// </summary>
		public static bool operator ==(ProxyBase first, ProxyBase second)
		{
			if ((object)first == null)
			{
				return (object)second == null;
			}
			return first.Equals(second);
		}

		/// <summary>
		/// Throws InvalidOperationException when the rule set has no element type with this name,
		/// instead of returning null.
		/// </summary>
		public static ProxyBase Create(IContext context, string elementTypeName)
		{
			if (context == null)
			{
				throw new ParameterException("context", "Create");
			}
			if (string.IsNullOrWhiteSpace(elementTypeName))
			{
				throw new ParameterException("elementTypeName", "Create");
			}
			if (!context.RuleSet.ElementTypes.TryGetValue(elementTypeName, out ElementType elementType))
			{
				throw new InvalidOperationException("Element type not found.");
			}
			return Create(context, elementType);
		}

		public static ProxyBase Create(IContext context, ElementType elementType)
		{
			if (context == null)
			{
				throw new ParameterException("context", "Create");
			}
			if (elementType == null)
			{
				throw new ParameterException("elementType", "Create");
			}
			return new ProxyBase(context, elementType);
		}

		/// <summary>
		/// May create the primary mapped entity when it is missing. Get performs the same lookup
		/// without creating anything.
		/// </summary>
		public static ProxyBase Create(IContext context, IEntity entity, IShape givenShape = null)
		{
			return GetOrCreate(context, entity, createElementProxyIfNotFound: true, givenShape);
		}

		public static ProxyBase Get(IContext context, IEntity entity, IShape givenShape = null)
		{
			return GetOrCreate(context, entity, createElementProxyIfNotFound: false, givenShape);
		}

		/// <summary>
		/// Unlike Get, this does not resolve a shape to its item or child diagram. It returns null
		/// unless the entity is itself the primary mapped entity: its Type must equal the primary
		/// entity's Type, and its element type and facet must exist.
		/// </summary>
		public static ProxyBase GetByPrimaryEntity(IContext context, IEntity entity, IShape givenShape = null)
		{
			if (context == null)
			{
				throw new ParameterException("context", "GetByPrimaryEntity");
			}
			if (entity == null)
			{
				throw new ParameterException("entity", "GetByPrimaryEntity");
			}
			if (givenShape == null)
			{
				givenShape = (entity as IShape);
			}
			ElementType elementType = context.RuleSet.GetElementType(entity);
			if (elementType == null)
			{
				return null;
			}
			IEntity primaryMappedEntity = elementType.GetPrimaryMappedEntity(entity);
			if (primaryMappedEntity == null || !primaryMappedEntity.Type.Equals(entity.Type))
			{
				return null;
			}
			if (!context.Facets.TryGetValue(elementType.FacetType.Name, out Facet value))
			{
				return null;
			}
			value.GetSecondaryEntities(elementType, primaryMappedEntity, out Lazy<IList<IEntity>> secondaryMappedEntities);
			return new ProxyBase(context, elementType, primaryMappedEntity, secondaryMappedEntities, givenShape);
		}

		public static ProxyBase GetOrCreate(IContext context, StructureNode structureNode)
		{
			if (context == null)
			{
				throw new ParameterException("context", "GetOrCreate");
			}
			if (structureNode == null)
			{
				throw new ParameterException("structureNode", "GetOrCreate");
			}
			if (!context.Facets.TryGetValue(structureNode.FacetType.Name, out Facet value))
			{
				throw new InvalidOperationException("Facet not found.");
			}
			// Only root element nodes can be turned into proxies. Any other structure node yields
			// null, even though the facet check above has already passed.
			if (!(structureNode is RootElementNode rootElementNode))
			{
				return null;
			}
			ElementType elementType = value.Type.ElementTypesByPrimaryType[rootElementNode.PrimaryType];
			// With no entity key, the method searches by the node's root attribute type and picks
			// the first match whose type equals the node's primary type. With a key, it loads that
			// entity and throws when it is missing.
			IEntity iEntity = (string.IsNullOrWhiteSpace(rootElementNode.EntityKey) ? context.Storage.FindEntities(rootElementNode.RootAttributeTypeName, CultureInfo.InvariantCulture, rootElementNode.RootAttributeTypeName, null, LastVersionStrategy.DetectFromRole, PermissionType.ShowElement).FirstOrDefault((IEntity e) => StringComparer.Ordinal.Equals(e.Type, rootElementNode.PrimaryType)) : (context.Storage.LoadByOriginKey<IEntity>(rootElementNode.EntityKey) ?? throw new InvalidOperationException("An error has occurred. Please refresh.")));
			// When no entity is found, a new element of the facet's primary type is created.
			ProxyBase proxyBase = ((iEntity != null) ? GetOrCreate(context, iEntity) : Create(context, elementType));
			if (!string.IsNullOrWhiteSpace(rootElementNode.EntityKey))
			{
				// Stamps the node's key onto the primary entity, so a newly created element takes
				// the identity the node refers to.
				proxyBase.PrimaryEntity.OriginKey = rootElementNode.EntityKey;
			}
			return proxyBase;
		}

		public static ProxyBase GetOrCreate(IContext context, IEntity entity)
		{
			// Create runs the same lookup again with creation enabled, so the resolution work
			// happens twice when Get returns null.
			return Get(context, entity) ?? Create(context, entity);
		}

		/// <summary>
		/// Reports whether the primary entity is a dialog-proxy item. baseEntity is the first item
		/// found through the base key, then the base version key, then the base context key,
		/// falling back to the item itself. It is null when that entity is not an EntityProxy.
		/// </summary>
		public static bool IsDialogProxy(ProxyBase proxy, out ItemProxy item, out EntityProxy baseEntity)
		{
			item = null;
			baseEntity = null;
			if (proxy == null)
			{
				return false;
			}
			item = (proxy.PrimaryEntity as ItemProxy);
			if (item?.Kind != ItemKind.DialogProxy)
			{
				baseEntity = null;
				return false;
			}
			IEntity primaryEntity = item.GetBaseEntity("application/x-attribute.base-key") ?? item.GetBaseEntity("application/x-attribute.base-version-key") ?? item.GetBaseEntity("application/x-attribute.base-context-key") ?? item;
			baseEntity = (primaryEntity as EntityProxy);
			return true;
		}

		/// <summary>
		/// Deep copy for a proxy whose primary entity is a diagram. It copies the diagram without
		/// its shapes, then its linked items and its association diagram, then each shape, and
		/// finally rewires shape and connector links. Children found among the data source's
		/// proxies are copied recursively through CopyElementCompleteIntern. Each new entity is
		/// added to entities, and the new diagram's proxy is added to proxies.
		/// </summary>
		private static ProxyBase CopyElementCompleteForDiagram(ContextToken token, ProxyBase proxy, List<ProxyBase> proxies, List<IEntity> entities, StorageCopyOptions copyOptions)
		{
			if (token == null)
			{
				throw new ParameterException("token", "CopyElementCompleteForDiagram");
			}
			if (proxy == null)
			{
				throw new ParameterException("proxy", "CopyElementCompleteForDiagram");
			}
			if (proxies == null)
			{
				throw new ParameterException("proxies", "CopyElementCompleteForDiagram");
			}
			if (entities == null)
			{
				throw new ParameterException("entities", "CopyElementCompleteForDiagram");
			}
			if (!(proxy.PrimaryEntity is IDiagram diagram))
			{
				throw new InvalidOperationException("The primary entity of the proxy is not a diagram.");
			}
			ApplicationLayerStorage storage = token.Context.Storage;
			IDiagram newDiagram = null;
			// The data source's proxies under this one, keyed by Id. Only linked items and shapes
			// whose proxies appear here are copied recursively; other linked items stay shared
			// with the original.
			Dictionary<string, ProxyBase> boundProxies = token.FacetView.DataSource.GetProxies(token, proxy).ToDictionary((ProxyBase p) => p.Id);
			// Attribute creation is suspended for every copy made in this block.
			using (token.Context.Storage.DisableCreateAttributes(token, false, true))
			{
				// Each copy reads its four read-only flags from the source entity's own
				// attributes. It falls back to the element type's settings, or to false and None
				// when the proxy has no element type.
				newDiagram = storage.CopyToWithoutShapes(storage, diagram, new StorageCopyOptions(copyOptions)
				{
					IsChildReadOnlyCollectionOnAssignment = diagram.GetAttributeValue("application/x-attribute.is-child-readonly-collection-on-assignment", proxy.ElementType?.IsChildReadOnlyCollectionOnAssignment ?? false),
					IsChildReadOnlyOnAssignment = diagram.GetAttributeValue("application/x-attribute.is-child-readonly-on-assignment", proxy.ElementType?.IsChildReadOnlyOnAssignment ?? false),
					ReadOnlyCollectionContext = diagram.GetAttributeValue("application/x-attribute.readonly-collection-context", proxy.ElementType?.ReadOnlyCollectionContext ?? ReadOnlyCollectionContext.None),
					ReadOnlyContext = diagram.GetAttributeValue("application/x-attribute.readonly-context", proxy.ElementType?.ReadOnlyContext ?? ReadOnlyContext.None),
					EventLog = proxy.EventLog
				});
				entities.Add(newDiagram);
				foreach (IItem linkedItem in diagram.GetLinkedItems())
				{
					bool wasDetected = false;
					// Linked items that belong to this element as secondary entities are copied
					// and linked to the new diagram.
					foreach (IEntity item in proxy.SecondaryEntities.Where((IEntity e) => linkedItem.PrimaryKey.Equals(e.PrimaryKey)))
					{
						wasDetected = true;
						IItem value = linkedItem.Storage.CopyTo(linkedItem.Storage, linkedItem, new StorageCopyOptions(copyOptions)
						{
							IsChildReadOnlyCollectionOnAssignment = linkedItem.GetAttributeValue("application/x-attribute.is-child-readonly-collection-on-assignment", proxy.ElementType?.IsChildReadOnlyCollectionOnAssignment ?? false),
							IsChildReadOnlyOnAssignment = linkedItem.GetAttributeValue("application/x-attribute.is-child-readonly-on-assignment", proxy.ElementType?.IsChildReadOnlyOnAssignment ?? false),
							ReadOnlyCollectionContext = linkedItem.GetAttributeValue("application/x-attribute.readonly-collection-context", proxy.ElementType?.ReadOnlyCollectionContext ?? ReadOnlyCollectionContext.None),
							ReadOnlyContext = linkedItem.GetAttributeValue("application/x-attribute.readonly-context", proxy.ElementType?.ReadOnlyContext ?? ReadOnlyContext.None),
							EventLog = proxy.EventLog
						});
						entities.Add(value);
						newDiagram.AddLinkedItem(value);
					}
					if (!wasDetected)
					{
						ProxyBase proxyBase = Get(token.Context, linkedItem);
						if (proxyBase != null && boundProxies.ContainsKey(proxyBase.Id))
						{
							boundProxies[proxyBase.Id] = null;
							ProxyBase copiedLinkedProxy = CopyElementCompleteIntern(token, proxyBase, proxies, entities, copyOptions);
							IItem mappedItem = copiedLinkedProxy.GetMappedItem();
							if (mappedItem != null)
							{
								wasDetected = true;
								newDiagram.AddLinkedItem(mappedItem);
							}
						}
					}
					if (!wasDetected)
					{
						// A linked item that is neither a secondary entity nor a bound child ends
						// up linked to both the original and the copy.
						newDiagram.AddLinkedItem(linkedItem);
					}
				}
				if (diagram.TryGetAssociationDiagram(out IDiagram associationDiagram))
				{
					// Any association diagram already on the copy is deleted first, so the copied
					// one is the only one linked.
					IDiagram oldAssociationDiagram = newDiagram.GetAssociationDiagram();
					if (oldAssociationDiagram != null)
					{
						storage.Delete(oldAssociationDiagram.PrimaryKey);
					}
					// The tuple maps the original diagram's object item to the copy's, so that the
					// copied association diagram refers to the new object item.
					IDiagram copiedAssociationDiagram = storage.CopyAssociationDiagram(storage, associationDiagram, proxy.EventLog, new Tuple<IItem, IItem>(diagram.GetLinkedObjectItem(), newDiagram.GetLinkedObjectItem()), associationDiagram.GetAttributeValue("application/x-attribute.is-child-readonly-collection-on-assignment", proxy.ElementType?.IsChildReadOnlyCollectionOnAssignment ?? false), associationDiagram.GetAttributeValue("application/x-attribute.is-child-readonly-on-assignment", proxy.ElementType?.IsChildReadOnlyOnAssignment ?? false), associationDiagram.GetAttributeValue("application/x-attribute.readonly-collection-context", proxy.ElementType?.ReadOnlyCollectionContext ?? ReadOnlyCollectionContext.None), associationDiagram.GetAttributeValue("application/x-attribute.readonly-context", proxy.ElementType?.ReadOnlyContext ?? ReadOnlyContext.None));
					entities.Add(copiedAssociationDiagram);
					entities.AddRange(copiedAssociationDiagram.GetShapes());
					// Stamps the new diagram's origin key onto the copied association diagram as
					// an attribute.
					copiedAssociationDiagram.SetAttributeValue("application/x-attribute.originkey", newDiagram.OriginKey);
					newDiagram.GetLinkedObjectItem().AddLinkedDiagram(copiedAssociationDiagram);
				}
				ProxyBase newDiagramProxy = GetOrCreate(token.Context, newDiagram);
				proxies.Add(newDiagramProxy);
				// Assigns origin keys to shapes that lack one so they can be keyed. Two shapes
				// with the same key make ToDictionary throw.
				Dictionary<string, IShape> shapesByOriginKey = diagram.GetShapes().Select((IShape s) => s.EnsureOriginKey()).ToDictionary((IShape s) => s.OriginKey);
				Dictionary<string, IShape> newShapesByOriginKey = new Dictionary<string, IShape>();
				Dictionary<string, IItem> items = new Dictionary<string, IItem>();
				// Shapes are processed in descending order of their item's kind.
				foreach (IShape shape in from x in shapesByOriginKey.Values
					orderby x.Item.Kind descending
					select x)
				{
					IShape newShape = null;
					if (shape.Item != null)
					{
						ProxyBase copiedShapeProxy = null;
						IItem val = shape.Item;
						// Connector items are always copied, so each copied connection gets its
						// own connector.
						if (val.Kind == ItemKind.CXN)
						{
							val = storage.CopyTo(storage, val, new StorageCopyOptions(copyOptions)
							{
								IsChildReadOnlyCollectionOnAssignment = val.GetAttributeValue("application/x-attribute.is-child-readonly-collection-on-assignment", proxy.ElementType?.IsChildReadOnlyCollectionOnAssignment ?? false),
								IsChildReadOnlyOnAssignment = val.GetAttributeValue("application/x-attribute.is-child-readonly-on-assignment", proxy.ElementType?.IsChildReadOnlyOnAssignment ?? false),
								ReadOnlyCollectionContext = val.GetAttributeValue("application/x-attribute.readonly-collection-context", proxy.ElementType?.ReadOnlyCollectionContext ?? ReadOnlyCollectionContext.None),
								ReadOnlyContext = val.GetAttributeValue("application/x-attribute.readonly-context", proxy.ElementType?.ReadOnlyContext ?? ReadOnlyContext.None),
								EventLog = token.Context.EventLog
							});
							entities.Add(val);
						}
						else if (shape.IsStructureBuilding() && !shape.IsInterfaceShape())
						{
							ProxyBase shapeProxy = Get(token.Context, shape);
							if (shapeProxy != null)
							{
								copiedShapeProxy = CopyElementCompleteIntern(token, shapeProxy, proxies, entities, copyOptions);
								val = copiedShapeProxy.GetMappedItem();
								newShape = copiedShapeProxy.HierarchicalShape;
								if (boundProxies.ContainsKey(shapeProxy.Id))
								{
									boundProxies[shapeProxy.Id] = null;
								}
							}
							else
							{
								val = storage.CopyTo(storage, shape.Item, new StorageCopyOptions(copyOptions)
								{
									IsChildReadOnlyCollectionOnAssignment = val.GetAttributeValue("application/x-attribute.is-child-readonly-collection-on-assignment", proxy.ElementType?.IsChildReadOnlyCollectionOnAssignment ?? false),
									IsChildReadOnlyOnAssignment = val.GetAttributeValue("application/x-attribute.is-child-readonly-on-assignment", proxy.ElementType?.IsChildReadOnlyOnAssignment ?? false),
									ReadOnlyCollectionContext = val.GetAttributeValue("application/x-attribute.readonly-collection-context", proxy.ElementType?.ReadOnlyCollectionContext ?? ReadOnlyCollectionContext.None),
									ReadOnlyContext = val.GetAttributeValue("application/x-attribute.readonly-context", proxy.ElementType?.ReadOnlyContext ?? ReadOnlyContext.None),
									EventLog = token.Context.EventLog
								});
								entities.Add(val);
							}
						}
						// items maps origin keys to the items that the new shapes use. It holds
						// both the copy's own key and, below, the original item's key, so
						// connector rewiring can look up the copy by original key.
						if (val != null && !items.ContainsKey(val.OriginKey))
						{
							items.Add(val.OriginKey, val);
						}
						// Ordinary shapes get a new shape on the new diagram that points at the
						// original item, unless val was replaced by a copy above.
						if (newShape == null)
						{
							newShape = storage.CopyTo(storage, shape, val, newDiagram, copyOptions);
							entities.Add(newShape);
						}
						if (!items.ContainsKey(shape.Item.OriginKey))
						{
							items.Add(shape.Item.OriginKey, newShape.Item);
						}
						newShapesByOriginKey.Add(shape.OriginKey, newShape);
					}
				}
				// Connections are rewired only after every shape has a copy, because both ends
				// must already be in newShapesByOriginKey. Each source and target shape must lie on this
				// diagram and have an item; otherwise the newShapesByOriginKey indexer throws
				// KeyNotFoundException.
				foreach (IShape shape in shapesByOriginKey.Values)
				{
					foreach (IShape sourceShape in shape.GetSourceShapes())
					{
						newShapesByOriginKey[shape.OriginKey].AddSourceShape(newShapesByOriginKey[sourceShape.OriginKey]);
					}
					foreach (IShape targetShape in shape.GetTargetShapes())
					{
						newShapesByOriginKey[shape.OriginKey].AddTargetShape(newShapesByOriginKey[targetShape.OriginKey]);
					}
					// Only connectors have their source and target items rewired. A link is copied
					// only when both ends were mapped in items.
					if (shape.Item.Kind != ItemKind.CXN)
					{
						continue;
					}
					foreach (IItem sourceItem in from i in shape.Item.GetSourceItems()
						where items.ContainsKey(shape.Item.OriginKey) && items.ContainsKey(i.OriginKey)
						select i)
					{
						items[shape.Item.OriginKey].AddSourceItem(items[sourceItem.OriginKey]);
					}
					foreach (IItem targetItem in from i in shape.Item.GetTargetItems()
						where items.ContainsKey(shape.Item.OriginKey) && items.ContainsKey(i.OriginKey)
						select i)
					{
						items[shape.Item.OriginKey].AddTargetItem(items[targetItem.OriginKey]);
					}
				}
				return newDiagramProxy;
			}
		}

		/// <summary>
		/// Deep copy for a proxy whose primary entity is an item. It copies the item, decides for
		/// each linked diagram whether to copy it, re-point it or share it, and then recreates
		/// connections: child elements are copied recursively and reparented, and other far ends
		/// are reconnected without being copied.
		/// </summary>
		private static ProxyBase CopyElementCompleteForItem(ContextToken token, ProxyBase proxy, List<ProxyBase> proxies, List<IEntity> entities, StorageCopyOptions copyOptions)
		{
			if (token == null)
			{
				throw new ParameterException("token", "CopyElementCompleteForItem");
			}
			if (proxy == null)
			{
				throw new ParameterException("proxy", "CopyElementCompleteForItem");
			}
			if (proxies == null)
			{
				throw new ParameterException("proxies", "CopyElementCompleteForItem");
			}
			if (entities == null)
			{
				throw new ParameterException("entities", "CopyElementCompleteForItem");
			}
			IEntity primaryEntity = proxy.PrimaryEntity;
			if (!(primaryEntity is IItem item))
			{
				throw new InvalidOperationException("The primary entity of the proxy is not an item.");
			}
			IStorage storage = item.Storage;
			IItem newPrimaryItem = null;
			using (token.Context.Storage.DisableCreateAttributes(token, false, true))
			{
				newPrimaryItem = storage.CopyTo(storage, item, new StorageCopyOptions(copyOptions)
				{
					IsChildReadOnlyCollectionOnAssignment = item.GetAttributeValue("application/x-attribute.is-child-readonly-collection-on-assignment", proxy.ElementType?.IsChildReadOnlyCollectionOnAssignment ?? false),
					IsChildReadOnlyOnAssignment = item.GetAttributeValue("application/x-attribute.is-child-readonly-on-assignment", proxy.ElementType?.IsChildReadOnlyOnAssignment ?? false),
					ReadOnlyCollectionContext = item.GetAttributeValue("application/x-attribute.readonly-collection-context", proxy.ElementType?.ReadOnlyCollectionContext ?? ReadOnlyCollectionContext.None),
					ReadOnlyContext = item.GetAttributeValue("application/x-attribute.readonly-context", proxy.ElementType?.ReadOnlyContext ?? ReadOnlyContext.None),
					EventLog = token.Context.EventLog
				});
				entities.Add(newPrimaryItem);
				foreach (IDiagram linkedDiagram in item.GetLinkedDiagrams())
				{
					bool wasDetected = false;
					// Diagrams that belong to this element as secondary entities are copied and
					// linked to the new item.
					foreach (IEntity secondaryEntity in proxy.SecondaryEntities.Where((IEntity e) => linkedDiagram.PrimaryKey.Equals(e.PrimaryKey)))
					{
						wasDetected = true;
						IDiagram value = linkedDiagram.Storage.CopyTo(linkedDiagram.Storage, linkedDiagram, new StorageCopyOptions(copyOptions)
						{
							IsChildReadOnlyCollectionOnAssignment = linkedDiagram.GetAttributeValue("application/x-attribute.is-child-readonly-collection-on-assignment", proxy.ElementType?.IsChildReadOnlyCollectionOnAssignment ?? false),
							IsChildReadOnlyOnAssignment = linkedDiagram.GetAttributeValue("application/x-attribute.is-child-readonly-on-assignment", proxy.ElementType?.IsChildReadOnlyOnAssignment ?? false),
							ReadOnlyCollectionContext = linkedDiagram.GetAttributeValue("application/x-attribute.readonly-collection-context", proxy.ElementType?.ReadOnlyCollectionContext ?? ReadOnlyCollectionContext.None),
							ReadOnlyContext = linkedDiagram.GetAttributeValue("application/x-attribute.readonly-context", proxy.ElementType?.ReadOnlyContext ?? ReadOnlyContext.None),
							EventLog = token.Context.EventLog
						});
						entities.Add(value);
						newPrimaryItem.AddLinkedDiagram(value);
					}
					if (!wasDetected)
					{
						ProxyBase proxyBase = Get(token.Context, linkedDiagram);
						// A diagram whose proxy is a data-source child of this proxy is copied
						// recursively. The copy's links, including the shapes on its association
						// diagram, are then moved from the old item to the new one.
						if (proxyBase != null && token.FacetView.DataSource.GetProxies(token, proxy).Any((ProxyBase p) => p.Id == proxyBase.Id))
						{
							ProxyBase copiedChildProxy = CopyElementCompleteIntern(token, proxyBase, proxies, entities, copyOptions);
							IDiagram mappedDiagram = copiedChildProxy.GetMappedDiagram();
							if (mappedDiagram != null)
							{
								wasDetected = true;
								if (!mappedDiagram.TryGetOrCreateAssociationDiagram(out IDiagram mappedAssociationDiagram))
								{
									mappedAssociationDiagram = null;
								}
								mappedDiagram.RemoveLinkedItem(item);
								mappedDiagram.AddLinkedItem(newPrimaryItem);
								if (mappedAssociationDiagram != null)
								{
									mappedAssociationDiagram.RemoveLinkedItem(item);
									mappedAssociationDiagram.AddLinkedItem(newPrimaryItem);
									foreach (IShape shape in mappedAssociationDiagram.GetShapes().Where((IShape s) => item.PrimaryKey.Equals(s.Item.PrimaryKey)).ToList())
									{
										shape.Item = newPrimaryItem;
									}
								}
							}
						}
						else if (proxyBase?.Equals(proxy) == true && linkedDiagram.Equals(proxyBase.GetMappedDiagram()))
						{
							wasDetected = true;
							IDiagram copiedMappedDiagram = linkedDiagram.Storage.CopyTo(linkedDiagram.Storage, linkedDiagram, new StorageCopyOptions(copyOptions)
							{
								IsChildReadOnlyCollectionOnAssignment = linkedDiagram.GetAttributeValue("application/x-attribute.is-child-readonly-collection-on-assignment", proxy.ElementType?.IsChildReadOnlyCollectionOnAssignment ?? false),
								IsChildReadOnlyOnAssignment = linkedDiagram.GetAttributeValue("application/x-attribute.is-child-readonly-on-assignment", proxy.ElementType?.IsChildReadOnlyOnAssignment ?? false),
								ReadOnlyCollectionContext = linkedDiagram.GetAttributeValue("application/x-attribute.readonly-collection-context", proxy.ElementType?.ReadOnlyCollectionContext ?? ReadOnlyCollectionContext.None),
								ReadOnlyContext = linkedDiagram.GetAttributeValue("application/x-attribute.readonly-context", proxy.ElementType?.ReadOnlyContext ?? ReadOnlyContext.None),
								EventLog = token.Context.EventLog
							});
							entities.Add(copiedMappedDiagram);
							newPrimaryItem.AddLinkedDiagram(copiedMappedDiagram);
						}
					}
					// For the element's own item, the association diagram is copied with a mapping
					// from the old item to the new one. Whenever the item has a release-cycle
					// diagram, any linked diagram that reaches this point is left off the copy.
					if (!wasDetected && proxy.PrimaryEntity.Equals(item))
					{
						if (item.TryGetAssociationDiagram(out IDiagram associationDiagram) && linkedDiagram.Equals(associationDiagram))
						{
							IDiagram oldAssociationDiagram = newPrimaryItem.GetAssociationDiagram();
							if (oldAssociationDiagram != null)
							{
								storage.Delete(oldAssociationDiagram.PrimaryKey);
							}
							IDiagram copiedAssociationDiagram = storage.CopyAssociationDiagram(storage, associationDiagram, proxy.EventLog, new Tuple<IItem, IItem>(item, newPrimaryItem), associationDiagram.GetAttributeValue("application/x-attribute.is-child-readonly-collection-on-assignment", proxy.ElementType?.IsChildReadOnlyCollectionOnAssignment ?? false), associationDiagram.GetAttributeValue("application/x-attribute.is-child-readonly-on-assignment", proxy.ElementType?.IsChildReadOnlyOnAssignment ?? false), associationDiagram.GetAttributeValue("application/x-attribute.readonly-collection-context", proxy.ElementType?.ReadOnlyCollectionContext ?? ReadOnlyCollectionContext.None), associationDiagram.GetAttributeValue("application/x-attribute.readonly-context", proxy.ElementType?.ReadOnlyContext ?? ReadOnlyContext.None));
							entities.Add(copiedAssociationDiagram);
							entities.AddRange(copiedAssociationDiagram.GetShapes());
							wasDetected = true;
						}
						if (item.TryGetReleaseCycleDiagram(out IDiagram _))
						{
							wasDetected = true;
						}
					}
					// Any remaining diagram is shared, linked to both the original item and the
					// copy.
					if (!wasDetected)
					{
						newPrimaryItem.AddLinkedDiagram(linkedDiagram);
					}
				}
				ProxyBase newProxy = GetOrCreate(token.Context, newPrimaryItem);
				proxies.Add(newProxy);
				// Each tuple holds the relation direction, the connector item and the far item, as
				// built by GetConnectedItems.
				foreach (var connection in proxy.GetConnectedItems())
				{
					ProxyBase farProxy = Get(token.Context, connection.Item3);
					if (farProxy != null)
					{
						// A far element whose parent in the data source is this proxy counts as a
						// child. It is copied recursively and reparented under the new proxy,
						// unless its type is a release-cycle element type.
						if (token.FacetView.DataSource.GetParentProxy(token, farProxy)?.Id == proxy.Id && !token.Context.Behaviours.ReleaseBehaviour.TryGetReleaseCycleElementType(farProxy.PrimaryEntity.Type, out _))
						{
							ProxyBase newChildProxy = CopyElementCompleteIntern(token, farProxy, proxies, entities, copyOptions);
							token.FacetView.DataSource.ChangeParent(ContextToken.CreatePrivilegedContextToken(token), newChildProxy, newProxy);
							continue;
						}
					}
					// Only connectors that no diagram shows are recreated here. A connector back
					// to this proxy's own parent is skipped, so the copy is not attached to the
					// original parent a second time.
					if (!connection.Item2.GetShapes().IsNotEmpty())
					{
						if (farProxy != null && token.FacetView.DataSource.GetParentProxy(token, proxy)?.Id == farProxy.Id)
						{
							continue;
						}
						// The new connector uses the original connector's type. Predecessors are
						// joined as Target and successors as Source.
						StorageUtility.Connect(newPrimaryItem, connection.Item3, out IItem _, out IItem _, out IItem _, out IItemType _, (IItemType it) => it.Key.Equals(connection.Item2.Type), (connection.Item1 == RelationTypes.Predecessor) ? Direction.Target : Direction.Source, false);
					}
				}
				return newProxy;
			}
		}

		/// <summary>
		/// Dispatches on the primary entity's kind. It returns null when the primary entity is
		/// neither a diagram nor an item. Both copy methods call back into this one for child
		/// elements.
		/// </summary>
		private static ProxyBase CopyElementCompleteIntern(ContextToken token, ProxyBase proxy, List<ProxyBase> proxies, List<IEntity> entities, StorageCopyOptions copyOptions)
		{
			if (token == null)
			{
				throw new ParameterException("token", "CopyElementCompleteIntern");
			}
			if (proxy == null)
			{
				throw new ParameterException("proxy", "CopyElementCompleteIntern");
			}
			if (proxies == null)
			{
				throw new ParameterException("proxies", "CopyElementCompleteIntern");
			}
			if (entities == null)
			{
				throw new ParameterException("entities", "CopyElementCompleteIntern");
			}
			ProxyBase result = null;
			if (proxy.PrimaryEntity is IDiagram)
			{
				result = CopyElementCompleteForDiagram(token, proxy, proxies, entities, copyOptions);
			}
			if (proxy.PrimaryEntity is IItem)
			{
				result = CopyElementCompleteForItem(token, proxy, proxies, entities, copyOptions);
			}
			return result;
		}

		/// <summary>
		/// The diagram is given an origin key and stored immediately, so callers can link to it and
		/// look it up by key.
		/// </summary>
		private static IDiagram CreateDiagram(IStorage storage, string diagramType)
		{
			IDiagram iDiagram = storage.CreateTransientDiagram().EnsureOriginKey();
			iDiagram.Type = diagramType;
			storage.StoreWithDependencies(iDiagram);
			return iDiagram;
		}

		private static IItem CreateItem(IStorage storage, string itemType)
		{
			IMethod iMethod = storage.GetFromApplicationLayerStorage((ApplicationLayerStorage als) => als.Context.Method);
			// Uses the item type's default kind, or the enum default when the method or the item
			// type is unknown.
			ItemKind kind = (iMethod?.GetItemType(itemType)?.DefaultKind).GetValueOrDefault();
			IItem iItem = storage.CreateTransientItem(kind).EnsureOriginKey();
			iItem.Type = itemType;
			storage.StoreWithDependencies(iItem);
			return iItem;
		}

		/// <summary>
		/// Replaces a shape with the entity it stands for: a structure-building shape maps to its
		/// item when that item is an element container, otherwise to its child diagram or item; any
		/// other shape maps to its item. The replaced entity goes back to the caller through ref
		/// and can be null.
		/// </summary>
		private static ElementType GetElementType(IContext context, ref IEntity entity)
		{
			if (entity is IShape iShape)
			{
				if (iShape.IsStructureBuilding())
				{
					if (context.Behaviours.ReleaseBehaviour.IsElementContainer(iShape.Item))
					{
						entity = iShape.Item;
					}
					else
					{
						IEntity childDiagram = iShape.GetChildDiagram();
						entity = childDiagram ?? iShape.Item;
					}
				}
				else
				{
					entity = iShape.Item;
				}
			}
			return context.RuleSet.GetElementType(entity);
		}

		/// <summary>
		/// Shared path behind Get and Create. It returns null when a shape resolves to no entity,
		/// when no primary mapped entity exists and creation is off or fails, or when the facet is
		/// missing. Entities with no element type still get a plain proxy.
		/// </summary>
		private static ProxyBase GetOrCreate(IContext context, IEntity entity, bool createElementProxyIfNotFound, IShape givenShape)
		{
			if (context == null)
			{
				throw new ParameterException("context", "GetOrCreate");
			}
			if (entity == null)
			{
				throw new ParameterException("entity", "GetOrCreate");
			}
			if (givenShape == null)
			{
				givenShape = (entity as IShape);
			}
			ElementType elementType = GetElementType(context, ref entity);
			if (entity == null)
			{
				return null;
			}
			if (elementType == null)
			{
				return new ProxyBase(context, entity, givenShape);
			}
			IEntity iEntity = elementType.GetPrimaryMappedEntity(entity);
			if (iEntity == null && (!createElementProxyIfNotFound || !TryCreatePrimaryMappedEntity(context, entity, elementType, out iEntity)))
			{
				return null;
			}
			if (!context.Facets.TryGetValue(elementType.FacetType.Name, out Facet value))
			{
				return null;
			}
			value.GetSecondaryEntities(elementType, iEntity, out Lazy<IList<IEntity>> secondaryMappedEntities);
			return new ProxyBase(context, elementType, iEntity, secondaryMappedEntities, givenShape);
		}

		private static void RelateMappedEntities(IDiagram diagram, IItem item)
		{
			if (diagram != null && item != null)
			{
				item.AddLinkedDiagram(diagram);
			}
		}

		/// <summary>
		/// Builds the missing primary mapped entity based on the element type's first mapping. The
		/// mapping pairs are shape with Item, shape with Diagram, diagram with Item, and item with
		/// Diagram. Any other combination leaves the result null and returns false. The transaction
		/// commits in either case.
		/// </summary>
		private static bool TryCreatePrimaryMappedEntity(IContext context, IEntity entity, ElementType elementType, out IEntity primaryMappedEntity)
		{
			if (entity == null)
			{
				throw new ParameterException("entity", "TryCreatePrimaryMappedEntity");
			}
			if (elementType == null)
			{
				throw new ParameterException("elementType", "TryCreatePrimaryMappedEntity");
			}
			using TransactionScope transactionScope = new TransactionScope(entity.Storage);
			// Creates the counterpart of e: a diagram for an item, an item for a diagram. The
			// mapping used to type it comes from this element type, or failing that from parent
			// element types reached over incoming link relations, then over outgoing ones.
			Func<IEntity, IEntity> createEntityFunc = delegate(IEntity e)
			{
				Type searchForType = (e is IItem) ? typeof(IDiagram) : typeof(IItem);
				ElementMapping elementMapping = elementType.OrderedMappings.FirstOrDefault((ElementMapping m) => searchForType.IsAssignableFrom(m.EntityType));
				if (elementMapping == null)
				{
					foreach (HierarchicalElementRelationType item in from r in elementType.GetIncomingHierarchicalElementRelationTypes()
						where r.RelationMapping.Type == RelationMappingType.Link
						select r)
					{
						ElementType parentElementType = elementType.FacetType.ElementTypesByPrimaryType[item.ParentPrimaryType];
						elementMapping = parentElementType.OrderedMappings.FirstOrDefault((ElementMapping m) => searchForType.IsAssignableFrom(m.EntityType));
						if (elementMapping != null)
						{
							break;
						}
					}
					if (elementMapping == null)
					{
						foreach (HierarchicalElementRelationType outgoingRelationType in from r in elementType.GetOutgoingHierarchicalElementRelationTypes()
							where r.RelationMapping.Type == RelationMappingType.Link
							select r)
						{
							ElementType parentElementType = elementType.FacetType.ElementTypesByPrimaryType[outgoingRelationType.ParentPrimaryType];
							elementMapping = parentElementType.OrderedMappings.FirstOrDefault((ElementMapping m) => searchForType.IsAssignableFrom(m.EntityType));
							if (elementMapping != null)
							{
								break;
							}
						}
					}
				}
				if (elementMapping != null)
				{
					// The new item's kind comes from the primary mapped entity type, which is cast
					// to IItemType.
					IEntity newEntity = ((!(e is IItem)) ? ((IEntity)e.Storage.CreateTransientItem(((IItemType)elementType.GetPrimaryMappedEntityType(context)).DefaultKind)) : ((IEntity)e.Storage.CreateTransientDiagram()));
					newEntity.Type = elementMapping.EntityTypeString;
					(e as IItem)?.AddLinkedDiagram(newEntity as IDiagram);
					(e as IDiagram)?.AddLinkedItem(newEntity as IItem);
					e.Storage.StoreWithDependencies(newEntity);
					return newEntity;
				}
				return (IEntity)null;
			};
			primaryMappedEntity = null;
			ElementMapping firstMapping = elementType.OrderedMappings.First();
			Type entityType = firstMapping.EntityType;
			// A shape under an Item-first mapping takes the item that EnsureShapeItem gives it.
			if (entity is IShape iShape && entityType == typeof(IItem))
			{
				primaryMappedEntity = context.Method.EnsureShapeItem(iShape).Item;
			}
			else if (entity is IShape iShape2 && entityType == typeof(IDiagram))
			{
				if (iShape2.IsStructureBuilding())
				{
					IEntity childDiagram = iShape2.GetChildDiagram();
					primaryMappedEntity = childDiagram ?? iShape2.Item;
				}
				else
				{
					primaryMappedEntity = iShape2.Item;
				}
				// When the shape resolved to an item but the mapping wants a diagram, the item's
				// counterpart diagram is created and linked.
				if (primaryMappedEntity is IItem)
				{
					primaryMappedEntity = createEntityFunc(primaryMappedEntity);
				}
			}
			else if (entity is IDiagram entity2 && entityType == typeof(IItem))
			{
				primaryMappedEntity = createEntityFunc(entity2);
			}
			else if (entity is IItem entity3 && entityType == typeof(IDiagram))
			{
				primaryMappedEntity = createEntityFunc(entity3);
			}
			transactionScope.Commit();
			return primaryMappedEntity != null;
		}

		public ISelectableValue AsLocalizedSelectable()
		{
			// The value is the origin key. All three text functions produce the plain name in the
			// requested culture, with no info suffix and no variant attributes.
			return this.AsLocalizedSelectable((Func<ProxyBase, string>)((ProxyBase x) => x.OriginKey), (Func<ProxyBase, CultureInfo, string>)((ProxyBase x, CultureInfo c) => x.GetName(null, evaluateVariantAttribute: false, c)), (Func<ProxyBase, CultureInfo, string>)((ProxyBase x, CultureInfo c) => x.GetName(null, evaluateVariantAttribute: false, c)), (Func<ProxyBase, CultureInfo, string>)((ProxyBase x, CultureInfo c) => x.GetName(null, evaluateVariantAttribute: false, c)));
		}

		/// <summary>
		/// The checks run in this order: missing token, viewer visibility, anonymous user
		/// (allowed), administrator editing an element that cannot have its own permission
		/// (allowed), role validity of the element type, and finally the facet view's required
		/// permission on the primary entity.
		/// </summary>
		public bool CanAccess(ContextToken token)
		{
			if (token == null)
			{
				return false;
			}
			if (token.Role == Role.Viewer && _releaseBehaviour != null && !_releaseBehaviour.IsVisibleInViewerMode(this, token))
			{
				return false;
			}
			IUser user = token.User;
			if (user == null)
			{
				return true;
			}
			if (!PermissionHelper.CanHaveOwnPermission(this, null) && user.IsAdmin() && token.Role == Role.Editor)
			{
				return true;
			}
			if (ElementType?.IsValidByRoles(user) == false)
			{
				return false;
			}
			if (!token.IsPermitted(PrimaryEntity, token.FacetView.NeededAccessPermission))
			{
				return false;
			}
			return true;
		}

		/// <summary>
		/// A null other sorts after this one. Version entities under version management compare by
		/// version and sort before every other proxy. All remaining proxies compare by origin key,
		/// ignoring case.
		/// </summary>
		public int CompareTo(ProxyBase other)
		{
			if (other == null)
			{
				return -1;
			}
			if ((_releaseBehaviour?.IsUnderVersionManagement(PrimaryEntity) ?? false) && _releaseBehaviour.IsVersionEntity(PrimaryEntity))
			{
				if (!_releaseBehaviour.IsUnderVersionManagement(other.PrimaryEntity) || !_releaseBehaviour.IsVersionEntity(other.PrimaryEntity))
				{
					return -1;
				}
				return _releaseBehaviour.GetVersion(PrimaryEntity).CompareTo(_releaseBehaviour.GetVersion(other.PrimaryEntity));
			}
			return string.Compare(OriginKey, other.OriginKey, StringComparison.OrdinalIgnoreCase);
		}

		/// <summary>
		/// Throws ArgumentException for objects that are not ProxyBase instances, and treats null
		/// like the typed overload does.
		/// </summary>
		public int CompareTo(object obj)
		{
			if (obj == null)
			{
				return -1;
			}
			if (!(obj is ProxyBase other))
			{
				throw new ArgumentException("obj is not a ProxyBase");
			}
			return CompareTo(other);
		}

		public ProxyBase CopyElementComplete(ContextToken token)
		{
			return CopyElementComplete(token, out IEnumerable<ProxyBase> _, out IEnumerable<IEntity> _);
		}

		/// <summary>
		/// Runs the recursive copy in one transaction and reparents the copy under this proxy's
		/// parent with a privileged token. It then sets permission redirects for every copied proxy
		/// before committing. The out lists include the copy itself, since each copy method adds
		/// its new proxy.
		/// </summary>
		public ProxyBase CopyElementComplete(ContextToken token, out IEnumerable<ProxyBase> newProxies, out IEnumerable<IEntity> newEntities, StorageCopyOptions copyOptions = null)
		{
			if (token == null)
			{
				throw new ParameterException("token", "CopyElementComplete");
			}
			using TransactionScope transactionScope = new TransactionScope(token.Context.Storage);
			List<ProxyBase> copiedProxies = new List<ProxyBase>();
			List<IEntity> copiedEntities = new List<IEntity>();
			ProxyBase copy = CopyElementCompleteIntern(token, this, copiedProxies, copiedEntities, copyOptions);
			newProxies = copiedProxies;
			newEntities = copiedEntities;
			ProxyBase parentProxy = token?.FacetView?.DataSource?.GetParentProxy(token, this);
			if (parentProxy != null)
			{
				token.FacetView.DataSource.ChangeParent(ContextToken.CreatePrivilegedContextToken(token), copy, parentProxy);
			}
			PermissionHelper.SetPermissionRedirectForNewProxies(copiedProxies);
			transactionScope.Commit();
			return copy;
		}

		public bool Equals(ProxyBase other)
		{
			if ((object)other == null)
			{
				return false;
			}
			if ((object)this == other)
			{
				return true;
			}
			return object.Equals(Id, other.Id);
		}

		/// <summary>
		/// Objects that are not proxies are compared by the base class's Equals.
		/// </summary>
		public override bool Equals(object obj)
		{
			if (obj is ProxyBase other)
			{
				return Equals(other);
			}
			return base.Equals(obj);
		}

		public object GetAttributeValue(IAttributeType attributeType)
		{
			return PrimaryEntity.GetAttributeValue(attributeType);
		}

		public object GetAttributeValue(string attributeTypeName)
		{
			if (string.IsNullOrWhiteSpace(attributeTypeName))
			{
				throw new ParameterException("attributeTypeName", "GetAttributeValue");
			}
			// Uses the culture ExternalServices reports for data, so results can differ between
			// callers with different data cultures.
			return GetAttributeValue(attributeTypeName, ExternalServices.GetDataCulture());
		}

		/// <summary>
		/// Resolution order: the well-known names in the switch, then a registered
		/// WellKnownAttribute matched case-insensitively, then the primary entity's own attribute
		/// with the DefiningShape's attribute as fallback. That last step runs only while IsValid
		/// holds.
		/// </summary>
		public object GetAttributeValue(string attributeName, CultureInfo culture)
		{
			if (string.IsNullOrWhiteSpace(attributeName))
			{
				throw new ParameterException("attributeName", "GetAttributeValue");
			}
			if (culture == null)
			{
				throw new ParameterException("culture", "GetAttributeValue");
			}
			ElementProxyType elementProxyType = Type;
			if (elementProxyType == ElementProxyType.Element || elementProxyType == ElementProxyType.RootElement)
			{
				switch (attributeName)
				{
				case "Type":
					return ElementType;
				case "TypeName":
					return ((ILocalizedDisplayName)ElementType ?? PrimaryEntityType)?.GetLocalizedDisplayName(Storage, culture) ?? string.Empty;
				case "TypeGroupName":
					return (ElementType?.GroupTextKey?.AsLocalizable()?.GetLocalizedDisplayName(Storage, culture)) + "";
				case "EntityType":
					return PrimaryEntityType?.GetLocalizedDisplayName(Context.Storage, culture);
				case "ConnectedItemsCount-0400444B-FC7F-4475-9652-7E35A3F56167":
					return ConnectedItemsCount;
				case "CountOccurrences":
					return DisplayingDiagramsCount;
				case "ShapesCount-A06713BB-3E70-4C3B-ABD9-1E871308B218":
					return GetMappedDiagram()?.GetShapes().Count() ?? 0;
				case "Name":
					// Includes the info text, so the result reads like "Order 42 (1.2, Released)"
					// when GetInformation returns "1.2, Released".
					return GetName(Info);
				case "UserName":
					return (PrimaryEntity as IUser)?.Name;
				case "Password":
					return (PrimaryEntity as IUser)?.Password;
				case "ProfileImage":
				{
					if (!(PrimaryEntity is IUser user))
					{
						return null;
					}
					return user.GetUserProfileImageUrl(31);
				}
				case "Version":
				{
					if (PrimaryEntity == null || _releaseBehaviour == null || !_releaseBehaviour.IsUnderVersionManagement(PrimaryEntity) || !_releaseBehaviour.IsVersionEntity(PrimaryEntity))
					{
						return string.Empty;
					}
					// Version 2.1 gives "2.1". Version 0.0 gives an empty string, the same as an
					// unversioned element.
					Version version = _releaseBehaviour.GetVersion(PrimaryEntity);
					if (version.Minor != 0 || version.Major != 0)
					{
						return $"{version.Major}.{version.Minor}";
					}
					return string.Empty;
				}
				case "DebugSort":
				{
					if (StructureNode != null)
					{
						return null;
					}
					ReleaseCycleElementType releaseCycleElementType = _releaseBehaviour.GetReleaseCycleElementType(PrimaryEntity);
					// Version containers and version entities get int.MinValue so that they sort
					// first. Other elements use ATX_SORT_ORDER, defaulting to 0.
					if (releaseCycleElementType?.SupportsVersions == true && (releaseCycleElementType.IsVersionContainer(PrimaryEntity) || releaseCycleElementType.IsVersionEntity(PrimaryEntity)))
					{
						return int.MinValue;
					}
					return PrimaryEntity.GetAttributeValue("ATX_SORT_ORDER", 0, CultureInfo.InvariantCulture);
				}
				case "FacetViewLinks":
					return GetFacetViewLinks(culture);
				case "FavoriteLinks":
					return GetFavoriteLinks(culture);
				case "AssignTo":
					return string.Empty;
				case "LastImportDate":
					if (!StorageUtility.TryToTimeStamp(CultureInfo.InvariantCulture, GetAttributeValue("application/x-attribute.last-import-date", CultureInfo.InvariantCulture), out DateTime result))
					{
						return null;
					}
					return result;
				case "ShapeConnectionRole":
				{
					// Prefers the shape that defined the proxy and falls back to the hierarchical
					// shape. Without either, the connection role reads "?".
					IShape definingOrHierarchicalShape = DefiningShape ?? HierarchicalShape;
					return definingOrHierarchicalShape?.GetAttributeValue("AT_CXN_ROLE", culture) ?? "?";
				}
				case "ZIndex":
				{
					IShape definingOrHierarchicalShape = DefiningShape ?? HierarchicalShape;
					return definingOrHierarchicalShape?.ZIndex ?? 0;
				}
				case "StructureShapeIndex":
				{
					IShape definingOrHierarchicalShape = DefiningShape ?? HierarchicalShape;
					// Non-structure shapes always report 0. Structure shapes use the stored custom
					// index, or their ZIndex when no index is stored.
					if (!(definingOrHierarchicalShape?.IsStructureBuilding(Method, false) == true))
					{
						return 0;
					}
					return definingOrHierarchicalShape?.GetCustomData("StructureShapeIndex") ?? (definingOrHierarchicalShape?.ZIndex).GetValueOrDefault();
				}
				case "PrimaryEntity":
					return PrimaryEntity;
				}
				WellKnownAttribute iProxyProvider = ServiceLocator.Current.GetService<WellKnownAttribute>((WellKnownAttribute a) => StringComparer.OrdinalIgnoreCase.Equals(a.WellKnownAttributeType, attributeName));
				if (iProxyProvider != null)
				{
					return iProxyProvider.GetValue(Context, PrimaryEntity, culture);
				}
				if (IsValid)
				{
					return PrimaryEntity.GetAttributeValue(attributeName, culture) ?? DefiningShape?.GetAttributeValue(attributeName, culture);
				}
			}
			return null;
		}

		public object GetAttributeValue(IAttributeType attributeType, CultureInfo culture)
		{
			if (attributeType == null)
			{
				throw new ParameterException("attributeType", "GetAttributeValue");
			}
			if (culture == null)
			{
				throw new ParameterException("culture", "GetAttributeValue");
			}
			return GetAttributeValue(attributeType.Name, culture);
		}

		public ProxyBase GetAuthor()
		{
			// The author attribute holds an origin key. An author that has been deleted, or that
			// has no proxy, yields null.
			string originKey = RelatedEntitiesContext.GetOriginKey(PrimaryEntity, "ATX_AUTHOR");
			if (originKey == null)
			{
				return null;
			}
			IEntity iEntity = Context.Storage.LoadByOriginKey<IEntity>(originKey);
			if (iEntity == null)
			{
				return null;
			}
			return Get(Context, iEntity);
		}

		public ProxyBase GetChangedBy()
		{
			string originKey = RelatedEntitiesContext.GetOriginKey(PrimaryEntity, "AT_CHNG_BY");
			if (originKey == null)
			{
				return null;
			}
			IUser iUser = Context.Storage.LoadByOriginKey<IUser>(originKey);
			if (iUser == null)
			{
				return null;
			}
			return Get(Context, iUser);
		}

		/// <summary>
		/// Follows connectors two hops. For example, if the mapped item has connector C as a source
		/// and C has item B as its source, the list gets (Predecessor, C, B). The target side is
		/// handled the same way with Successor. An element with no mapped item yields an empty
		/// list.
		/// </summary>
		public List<Tuple<RelationTypes, IItem, IItem>> GetConnectedItems()
		{
			List<Tuple<RelationTypes, IItem, IItem>> list = new List<Tuple<RelationTypes, IItem, IItem>>();
			IItem mappedItem = GetMappedItem();
			if (mappedItem == null)
			{
				return list;
			}
			foreach (IItem sourceItem in mappedItem.GetSourceItems())
			{
				foreach (IItem sourceItem2 in sourceItem.GetSourceItems())
				{
					list.Add(new Tuple<RelationTypes, IItem, IItem>(RelationTypes.Predecessor, sourceItem, sourceItem2));
				}
			}
			foreach (IItem targetItem in mappedItem.GetTargetItems())
			{
				foreach (IItem targetItem2 in targetItem.GetTargetItems())
				{
					list.Add(new Tuple<RelationTypes, IItem, IItem>(RelationTypes.Successor, targetItem, targetItem2));
				}
			}
			return list;
		}

		public ProxyBase GetCreatedBy()
		{
			string originKey = RelatedEntitiesContext.GetOriginKey(PrimaryEntity, "AT_CRT_BY");
			if (originKey == null)
			{
				return null;
			}
			IUser iUser = Context.Storage.LoadByOriginKey<IUser>(originKey);
			if (iUser == null)
			{
				return null;
			}
			return Get(Context, iUser);
		}

		public List<IDiagram> GetDisplayingDiagrams()
		{
			List<IDiagram> list = new List<IDiagram>();
			IItem mappedItem = GetMappedItem();
			if (mappedItem != null)
			{
				foreach (IShape shape in mappedItem.GetShapes())
				{
					list.Add(shape.Diagram);
				}
			}
			return list;
		}

		public ProxyInfoBase GetExtendedInfo(ContextToken token)
		{
			return new ProxyExtendedInfo(this, token);
		}

		public ProxyInfoBase GetExtendedInfo(FacetViewSelection selection)
		{
			return new ProxyExtendedInfo(this, selection);
		}

		/// <summary>
		/// Consistent with Equals because only Id feeds it. For a non-blank Id the result is 2491
		/// XOR the Id's hash, since multiplication binds tighter than XOR. A blank Id gives 47.
		/// </summary>
		public override int GetHashCode()
		{
			int num = 47;
			if (!string.IsNullOrWhiteSpace(Id))
			{
				num = num * 53 ^ Id.GetHashCode();
			}
			return num;
		}

		public ProxyInfoBase GetInfo(ContextToken token)
		{
			return new ProxyInfoBase(this, token);
		}

		public ProxyInfoBase GetInfo(FacetViewSelection selection)
		{
			return new ProxyInfoBase(this, selection);
		}

		/// <summary>
		/// Builds a comma-separated summary: for elements under release management, the version
		/// followed by the state; otherwise the state alone under visibility management. Access and
		/// Viewer roles see the state only when showState is true. The method returns null when
		/// there is nothing to report.
		/// </summary>
		public string GetInformation(bool showState = false)
		{
			List<string> list = new List<string>();
			ElementProxyType elementProxyType = Type;
			if (elementProxyType == ElementProxyType.Element || elementProxyType == ElementProxyType.RootElement)
			{
				IEntity iEntity = PrimaryEntity;
				if (iEntity == null)
				{
					return null;
				}
				if (PrimaryEntityType?.OrderedAttributeTypes == null)
				{
					return null;
				}
				ReleaseCycleBehaviourBase releaseBehaviour = Context?.Behaviours?.ReleaseBehaviour;
				if (releaseBehaviour == null)
				{
					return null;
				}
				if (releaseBehaviour.IsUnderReleaseManagement(iEntity))
				{
					// For an entity that is not itself a version entity, the last version visible
					// to the current role and user supplies the version and the state. The entity
					// itself is used when no version is found.
					IEntity versionEntity = (releaseBehaviour.IsVersionEntity(iEntity.Type) ? iEntity : releaseBehaviour.GetLastVersionEntity(iEntity, _contextService.CurrentRole, releaseBehaviour.GetCurrentUser()));
					list.Add($"{releaseBehaviour.GetVersion(versionEntity ?? iEntity)}");
					if (!CommonUtility.In(_contextService.CurrentRole, Role.Access, Role.Viewer) || showState)
					{
						list.Add(releaseBehaviour.GetCurrentStateForDisplay(versionEntity ?? iEntity));
					}
				}
				else if (releaseBehaviour.IsUnderVisibilityManagement(iEntity) && (!CommonUtility.In(_contextService.CurrentRole, Role.Access, Role.Viewer) || showState))
				{
					list.Add(releaseBehaviour.GetCurrentStateForDisplay(iEntity));
				}
			}
			if (!list.IsEmpty())
			{
				return string.Join(", ", list);
			}
			return null;
		}

		/// <summary>
		/// Searches the primary entity first, then the first secondary diagram. When canCreate is
		/// true and none is found, a diagram is created from the element's mapping and the primary
		/// entity's attribute values are copied onto the secondary entities.
		/// </summary>
		public IDiagram GetMappedDiagram(bool canCreate)
		{
			IDiagram iDiagram = PrimaryEntity as IDiagram;
			if (iDiagram == null)
			{
				foreach (IEntity secondaryEntity in SecondaryEntities)
				{
					iDiagram = (secondaryEntity as IDiagram);
					if (iDiagram != null)
					{
						break;
					}
				}
			}
			if (iDiagram == null && canCreate)
			{
				iDiagram = CreateNewMappedEntity<IDiagram>();
				SynchronizeAttributeValues();
			}
			return iDiagram;
		}

		public IDiagram GetMappedDiagram()
		{
			return this.GetMappedEntity<IDiagram>();
		}

		/// <summary>
		/// Lazily yields the primary entity first and then matching secondary entities, so
		/// GetMappedEntity prefers the primary entity.
		/// </summary>
		public IEnumerable<TEntity> GetMappedEntities<TEntity>() where TEntity : IEntity
		{
			if (PrimaryEntity is TEntity)
			{
				yield return (TEntity)PrimaryEntity;
			}
			foreach (TEntity item in SecondaryEntities.OfType<TEntity>())
			{
				yield return item;
			}
		}

		public TEntity GetMappedEntity<TEntity>() where TEntity : IEntity
		{
			return this.GetMappedEntities<TEntity>().FirstOrDefault();
		}

		public IItem GetMappedItem()
		{
			return this.GetMappedEntity<IItem>();
		}

		public IShape GetMappedShape()
		{
			return this.GetMappedEntity<IShape>();
		}

		/// <summary>
		/// Builds the display name from the entity type's name attributes, or from its name format
		/// when one exists, and appends " (info)". Blank results fall back to the version entity's
		/// values and then to TypeDisplayName or Id. The method returns null only when text is
		/// blank and no release behaviour exists.
		/// </summary>
		public string GetName(string info = null, bool evaluateVariantAttribute = true, CultureInfo culture = null, ContextToken contextToken = null)
		{
			string text = string.Empty;
			string fallbackName = string.Empty;
			fallbackName = TypeDisplayName ?? Id ?? "";
			if (Type != ElementProxyType.Element && Type != ElementProxyType.RootElement)
			{
				text = string.Empty;
			}
			else
			{
				if (PrimaryEntity == null)
				{
					return fallbackName;
				}
				if (PrimaryEntityType == null)
				{
					return fallbackName;
				}
				if (PrimaryEntityType.OrderedAttributeTypes == null)
				{
					return fallbackName;
				}
				string nameFormat = PrimaryEntityType.NameFormat;
				string infoSuffix = (string.IsNullOrWhiteSpace(info) ? null : (" (" + info + ")"));
				// Variant attributes are hidden attributes with a value provider. When evaluation
				// is on and any exist, they replace the ProxyName attributes entirely.
				IEnumerable<IAttributeType> variantAttributeTypes = (evaluateVariantAttribute ? from a in PrimaryEntityType.OrderedAttributeTypes
					where (a.Kind & KindType.Hidden) != 0 && a.ValueProviderDefinition != null && Context.Method.AttributeTypes.ContainsKey(a.Key)
					select a into attribute
					select Context.Method.AttributeTypes[attribute.Key] : Enumerable.Empty<IAttributeType>());
				IEnumerable<IAttributeType> nameAttributeTypes = (variantAttributeTypes.IsNotEmpty() ? variantAttributeTypes : (from a in PrimaryEntityType.OrderedAttributeTypes
					where (a.Kind & KindType.ProxyName) != 0 && Context.Method.AttributeTypes.ContainsKey(a.Key)
					select a into attribute
					select Context.Method.AttributeTypes[attribute.Key]));
				// With a culture, invariant-culture attribute types are still read invariantly.
				// Without one, the data culture applies.
				IEnumerable<object> values = ((culture != null) ? from a in nameAttributeTypes
					select GetAttributeValueAdjustingCultureAsNecessary(a, culture) : ((IEnumerable<object>)from a in nameAttributeTypes
					select GetAttributeValue(a)));
				IEnumerable<string> names = from v in values.Select((object v) => $"{v}")
					where !string.IsNullOrWhiteSpace(v)
					select v;
				if (string.IsNullOrWhiteSpace(nameFormat))
				{
					// A null culture also differs from the default data culture, so it triggers
					// this retry too. After that, any data culture that yields text is used.
					if (names.IsEmpty() && culture != Context.DefaultDataCulture)
					{
						names = from v in nameAttributeTypes.Select((IAttributeType a) => $"{GetAttributeValueAdjustingCultureAsNecessary(a, Context.DefaultDataCulture)}")
							where !string.IsNullOrWhiteSpace(v)
							select v;
					}
					if (names.IsEmpty())
					{
						names = from v in nameAttributeTypes.Select(GetAnyCulturesAttributeValue)
							where !string.IsNullOrWhiteSpace(v)
							select v;
					}
					// For example, name values "Order" and "42" with info "1.2" give "Order, 42
					// (1.2)".
					text = string.Join(", ", names) + infoSuffix;
				}
				else
				{
					string value = FormatUtility.Format(this, culture, nameFormat);
					text = value + infoSuffix;
				}
				// Entities of this auth-token type always show the user's name, whatever the
				// attributes produced.
				if (PrimaryEntity is IUser user && "UTX_AUTH_TOKEN".Equals(PrimaryEntityType.Name, StringComparison.OrdinalIgnoreCase))
				{
					text = user.Name;
				}
				if (string.IsNullOrWhiteSpace(text))
				{
					ReleaseCycleBehaviourBase releaseBehaviour = Context?.Behaviours?.ReleaseBehaviour;
					if (releaseBehaviour == null)
					{
						return null;
					}
					// The token's role and user take precedence. Otherwise the context service's
					// current role and the release behaviour's current user are used.
					Role contextRole = (contextToken?.Role).GetValueOrDefault(_contextService.CurrentRole);
					IUser person = contextToken?.User ?? releaseBehaviour.GetCurrentUser();
					IEntity version = releaseBehaviour.GetVersionEntity(PrimaryEntity, contextRole, person);
					IEnumerable<object> versionValues = ((culture != null) ? from a in nameAttributeTypes
						select version.GetAttributeValue(a, a.IsInvariantCulture ? CultureInfo.InvariantCulture : culture) : from a in nameAttributeTypes
						select version.GetAttributeValue(a));
					names = from v in versionValues.Select((object v) => $"{v}")
						where !string.IsNullOrWhiteSpace(v)
						select v;
					if (names.IsEmpty())
					{
						names = from v in nameAttributeTypes.Select((IAttributeType a) => GetAnyCulturesAttributeValue(a, version))
							where !string.IsNullOrWhiteSpace(v)
							select v;
					}
					text = string.Join(", ", names) + infoSuffix;
				}
			}
			if (string.IsNullOrWhiteSpace(text))
			{
				return fallbackName;
			}
			return text;
		}

		public ProxyBase GetResponsible()
		{
			string originKey = RelatedEntitiesContext.GetOriginKey(PrimaryEntity, "AT_PERS_RESP");
			if (originKey == null)
			{
				return null;
			}
			IEntity iEntity = Context.Storage.LoadByOriginKey<IEntity>(originKey);
			if (iEntity == null)
			{
				return null;
			}
			return Get(Context, iEntity);
		}

		public ProxyBase GetStereoType()
		{
			// The stereotype attribute holds an origin key, which SetStereoType writes.
			string attributeValue = PrimaryEntity.GetAttributeValue<string>("ATX_STEREO_TYPE", CultureInfo.InvariantCulture);
			if (attributeValue == null)
			{
				return null;
			}
			IEntity iEntity = Context.Storage.LoadByOriginKey<IEntity>(attributeValue);
			if (iEntity == null)
			{
				return null;
			}
			return Get(Context, iEntity);
		}

		public IStorage GetStorage()
		{
			return Context.Storage;
		}

		public bool HasAttribute(string attributeName)
		{
			if (string.IsNullOrWhiteSpace(attributeName))
			{
				throw new ParameterException("attributeName", "HasAttribute");
			}
			ElementProxyType elementProxyType = Type;
			if (elementProxyType == ElementProxyType.Element || elementProxyType == ElementProxyType.RootElement)
			{
				// Checks the primary entity type's declared attribute keys only. Well-known names
				// handled by GetAttributeValue do not count.
				return PrimaryEntityType.AttributeTypes.ContainsKey(attributeName);
			}
			return false;
		}

		public bool IsAuthor(ContextToken token, bool checkSecondaryAuthorsToo = false)
		{
			if (token?.User == null)
			{
				return false;
			}
			RelatedEntitiesContext relatedEntitiesContext = new RelatedEntitiesContext
			{
				RelationAttribute = "ATX_AUTHOR"
			};
			// The primary author set is checked first. Secondary authors are added to the same set
			// only when requested.
			HashSet<string> hashSet = relatedEntitiesContext.Get(token, this).Select((ProxyBase p) => p.OriginKey).ToHashSet();
			if (hashSet.Contains(token.User.OriginKey))
			{
				return true;
			}
			if (checkSecondaryAuthorsToo)
			{
				relatedEntitiesContext.RelationAttribute = "ATX_SECONDARY_AUTHORS";
				hashSet.UnionWith(relatedEntitiesContext.Get(token, this).Select((ProxyBase p) => p.OriginKey));
			}
			return hashSet.Contains(token.User.OriginKey);
		}

		public void SetAttributeValue(IAttributeType attributeType, object value)
		{
			if (attributeType == null)
			{
				throw new ParameterException("attributeType", "SetAttributeValue");
			}
			SetAttributeValue(attributeType.Name, ExternalServices.GetDataCulture(), value);
		}

		public void SetAttributeValue(string attributeName, object value)
		{
			if (string.IsNullOrWhiteSpace(attributeName))
			{
				throw new ParameterException("attributeName", "SetAttributeValue");
			}
			SetAttributeValue(attributeName, ExternalServices.GetDataCulture(), value);
		}

		/// <summary>
		/// Users reject Name and UserName with an exception, while for other elements those names
		/// are silently ignored. Password and AssignTo are special-cased. Other names go to a
		/// writable registered well-known attribute, or else through the attribute pipeline when
		/// the primary entity can hold them in some culture.
		/// </summary>
		public void SetAttributeValue(string attributeName, CultureInfo culture, object value)
		{
			if (string.IsNullOrWhiteSpace(attributeName))
			{
				throw new ParameterException("attributeName", "SetAttributeValue");
			}
			if (culture == null)
			{
				throw new ParameterException("culture", "SetAttributeValue");
			}
			ElementProxyType elementProxyType = Type;
			if (elementProxyType != ElementProxyType.Element && elementProxyType != ElementProxyType.RootElement)
			{
				return;
			}
			switch (attributeName)
			{
			case "Name":
			case "UserName":
				if (PrimaryEntity is IUser)
				{
					throw new InvalidOperationException("User name is not changable!");
				}
				return;
			case "Password":
				if (PrimaryEntity is IUser iUser)
				{
					iUser.Password = $"{value}";
				}
				return;
			case "AssignTo":
			{
				if (!(value is string originKeys))
				{
					throw new ApplicationException("User is not valid!");
				}
				IEnumerable<string> userOriginKeys = RelatedEntitiesContext.GetOriginKeys(originKeys);
				// AssignTo takes a string of origin keys that must resolve to exactly one key. An
				// empty string or two keys throw ApplicationException.
				if (!userOriginKeys.One())
				{
					throw new ApplicationException("User is not valid!");
				}
				Context.Behaviours.TaskBehaviour.AssignedTo(PrimaryEntity, Context.Storage.LoadByOriginKey<IUser>(userOriginKeys.FirstOrDefault()));
				return;
			}
			}
			WellKnownAttribute wellKnownAttribute = ServiceLocator.Current.GetService<WellKnownAttribute>((WellKnownAttribute a) => StringComparer.OrdinalIgnoreCase.Equals(a.WellKnownAttributeType, attributeName));
			if (wellKnownAttribute?.CanWrite(Context, PrimaryEntity, culture) == true)
			{
				wellKnownAttribute.SetValue(Context, PrimaryEntity, culture, value);
				return;
			}
			// cultureInfo is the culture that StorageUtility chooses for this attribute, which can
			// differ from the culture the caller passed.
			if (StorageUtility.IsAttributePossible(PrimaryEntity, attributeName, culture, out CultureInfo cultureInfo))
			{
				KindType kind = KindType.Optional;
				AttributeChangingEventHandlerDefinition attributeChangingEventHandlerDefinition = null;
				// Attributes the entity type does not list are treated as Optional with no change
				// handler. Informative attributes are skipped without error.
				AttributeTypeRef attributeTypeRef = PrimaryEntityType.OrderedAttributeTypes.FirstOrDefault((AttributeTypeRef x) => x.Key == attributeName);
				if (attributeTypeRef != null)
				{
					kind = attributeTypeRef.Kind;
					attributeChangingEventHandlerDefinition = attributeTypeRef.ChangingEventHandlerDefinition;
				}
				if (kind == KindType.Informative)
				{
					return;
				}
				if (attributeChangingEventHandlerDefinition == null)
				{
					SetAttributeValue(kind, attributeName, cultureInfo, value);
					OnPropertyChanged(attributeName);
					return;
				}
				// A change handler can modify other entities. They are deduplicated by primary
				// key, and a blank property-changed event is raised on the proxy of each. When no
				// entity is reported, the event is raised on this proxy.
				HashSet<IEntity> hashSet = new HashSet<IEntity>();
				SetAttributeValue(kind, attributeName, cultureInfo, value, hashSet);
				Dictionary<IPrimaryKey, IEntity> dictionary = new Dictionary<IPrimaryKey, IEntity>();
				foreach (IEntity item in hashSet)
				{
					dictionary[item.PrimaryKey] = item;
				}
				if (dictionary.Count > 0)
				{
					foreach (IEntity changedEntity in dictionary.Values)
					{
						Get(Context, changedEntity)?.OnPropertyChanged(string.Empty);
					}
				}
				else
				{
					OnPropertyChanged(string.Empty);
				}
			}
		}

		/// <summary>
		/// Stores the bytes once under a new storage key and points a links value at it.
		/// Per-culture writes all reference that same file. When the Storage protocol is missing,
		/// the attribute is set to null. The MIME type is guessed from the file extension when it
		/// is not given.
		/// </summary>
		public void SetLinksValueAttribute(string attributeType, string filename, byte[] data, string mimeType = null, bool isInvariantCulture = true, bool addLink = false)
		{
			if (string.IsNullOrWhiteSpace(mimeType))
			{
				mimeType = MimeTypeUtility.GetMIMEType(Path.GetExtension(filename));
			}
			string key = Guid.NewGuid().ToString("n");
			Func<CultureInfo, LinksValue> func = delegate(CultureInfo g)
			{
				if (!Context.FileProtocols.TryGetProtocol("Storage", out IFileProtocol protocol))
				{
					return null;
				}
				// With addLink set, the new link is appended to the links already held in that
				// culture. Otherwise it replaces them.
				LinksValue linksValue = ((!addLink) ? new LinksValue() : ((GetAttributeValue(attributeType, g) as LinksValue) ?? new LinksValue()));
				linksValue.AddLink(protocol, filename, key, mimeType);
				return linksValue;
			};
			string path = "storage://" + key;
			using (Stream stream = Context.Behaviours.FileSystemBehaviour.Create(path, mimeType, filename))
			{
				stream.Write(data, 0, data.Count());
			}
			if (!isInvariantCulture)
			{
				foreach (CultureInfo dataCulture in Context.DataCultures)
				{
					SetAttributeValue(attributeType, dataCulture, func(dataCulture));
				}
				return;
			}
			SetAttributeValue(attributeType, CultureInfo.InvariantCulture, func(CultureInfo.InvariantCulture));
		}

		public void SetStereoType(ProxyBase stereoTypeProxy)
		{
			PrimaryEntity.SetAttributeValue("ATX_STEREO_TYPE", CultureInfo.InvariantCulture, stereoTypeProxy?.OriginKey);
		}

		public override string ToString()
		{
			return Name;
		}

		/// <summary>
		/// True when the key belongs to the primary entity or to any secondary entity.
		/// </summary>
		internal bool IsMappedEntityKey(IPrimaryKey entityKey)
		{
			if (PrimaryKey.Equals(entityKey))
			{
				return true;
			}
			return SecondaryEntities.Any((IEntity x) => x.PrimaryKey.Equals(entityKey));
		}

		/// <summary>
		/// The filter is a semicolon-separated list of exact, case-sensitive type names. For
		/// example, "A;B" matches when the primary entity or any secondary entity has type A or B.
		/// A blank filter matches everything.
		/// </summary>
		internal bool IsOfType(string typeFilter)
		{
			IEnumerable<string> typeFilters = new List<string>();
			if (string.IsNullOrWhiteSpace(typeFilter))
			{
				return true;
			}
			typeFilters = typeFilter.Split(';').ToList();
			if (PrimaryEntity != null && typeFilters.Contains(PrimaryEntity.Type))
			{
				return true;
			}
			if (SecondaryEntities.Any((IEntity p) => typeFilters.Contains(p?.Type)))
			{
				return true;
			}
			return false;
		}

		/// <summary>
		/// Writes the primary entity first, so a failure there stops the whole call. An exception
		/// from a secondary entity is caught and ignored, and the remaining secondary entities are
		/// still written.
		/// </summary>
		internal void SetAttributeValue(KindType kind, string type, CultureInfo culture, object value, HashSet<IEntity> changedEntities = null)
		{
			if (kind == KindType.Informative)
			{
				throw new InvalidOperationException();
			}
			PrimaryEntity.SetAttributeValue(type, culture, value, changedEntities);
			foreach (IEntity secondaryEntity in SecondaryEntities)
			{
				try
				{
					if (StorageUtility.IsAttributePossible(secondaryEntity, type, culture, out CultureInfo cultureInfo))
					{
						secondaryEntity.SetAttributeValue(type, culture, value, changedEntities);
					}
				}
				catch
				{
				}
			}
		}

		/// <summary>
		/// Forces the lazy list and adds the entity only when it is not already present.
		/// </summary>
		private void AddSecondaryEntity<T>(T entity) where T : class, IEntity
		{
			IList<IEntity> value = _secondaryEntities.Value;
			if (!value.Contains(entity))
			{
				value.Add(entity);
			}
		}

		/// <summary>
		/// Uses the first mapping whose entity type is T. If that is the element's first mapping,
		/// the new entity replaces the primary entity; otherwise it becomes secondary. For example,
		/// with mappings [Item, Diagram] and T as IDiagram, the new diagram is secondary. The
		/// mapped diagram and item are then linked.
		/// </summary>
		private T CreateNewMappedEntity<T>() where T : class, IEntity
		{
			T mappedEntity = null;
			bool flag = true;
			foreach (ElementMapping orderedMapping in ElementType.OrderedMappings)
			{
				if (orderedMapping.EntityType == typeof(T))
				{
					if (typeof(T) == typeof(IDiagram))
					{
						mappedEntity = (CreateDiagram(Storage, orderedMapping.EntityTypeString) as T);
					}
					else if (typeof(T) == typeof(IItem))
					{
						mappedEntity = (CreateItem(Storage, orderedMapping.EntityTypeString) as T);
					}
					if (flag)
					{
						PrimaryEntity = mappedEntity;
					}
					else
					{
						AddSecondaryEntity(mappedEntity);
					}
					RelateMappedEntities(GetMappedDiagram(), GetMappedItem());
					break;
				}
				flag = false;
			}
			return mappedEntity;
		}

		/// <summary>
		/// Tries, in order: the given entity as a shape, the relation entity, DefiningShape, the
		/// primary entity and the first secondary shape. It then looks for a structure-building,
		/// non-interface shape of the primary diagram's linked items or of the primary item,
		/// excluding shapes on association and release-cycle diagrams.
		/// </summary>
		private IShape FindRelationShape(IEntity entity)
		{
			IShape result = entity as IShape;
			if (result == null)
			{
				result = (RelationEntity as IShape);
			}
			if (result == null)
			{
				result = DefiningShape;
			}
			if (result == null)
			{
				result = (PrimaryEntity as IShape);
			}
			if (result == null)
			{
				result = SecondaryEntities.OfType<IShape>().FirstOrDefault();
			}
			if (result == null && PrimaryEntity is IDiagram)
			{
				IDiagram diagram = (IDiagram)PrimaryEntity;
				result = (from i in diagram.GetLinkedItems().SelectMany((IItem i) => i.GetShapes())
					where i.IsStructureBuilding() && !i.IsInterfaceShape() && !i.Diagram.IsAssociationDiagram() && !i.Diagram.IsReleaseCycleDiagram()
					select i).FirstOrDefault();
			}
			if (result == null && PrimaryEntity is IItem)
			{
				IItem iItem = (IItem)PrimaryEntity;
				result = (from s in iItem.GetShapes()
					where s.IsStructureBuilding() && !s.IsInterfaceShape() && !s.Diagram.IsAssociationDiagram() && !s.Diagram.IsReleaseCycleDiagram()
					select s).FirstOrDefault();
			}
			return result;
		}

		/// <summary>
		/// Returns the first non-blank value across the context's data cultures, or null.
		/// </summary>
		private string GetAnyCulturesAttributeValue(IAttributeType a)
		{
			foreach (CultureInfo dataCulture in Context.DataCultures)
			{
				string text = $"{GetAttributeValue(a, dataCulture)}";
				if (!string.IsNullOrWhiteSpace(text))
				{
					return text;
				}
			}
			return null;
		}

		/// <summary>
		/// Reads from the given entity and tries the default data culture before every other data
		/// culture.
		/// </summary>
		private string GetAnyCulturesAttributeValue(IAttributeType a, IEntity entity)
		{
			string text = $"{StorageUtility.GetAttributeValue(entity, a, Context.DefaultDataCulture)}";
			if (!string.IsNullOrWhiteSpace(text))
			{
				return text;
			}
			foreach (CultureInfo dataCulture in Context.DataCultures)
			{
				text = $"{StorageUtility.GetAttributeValue(entity, a, dataCulture)}";
				if (!string.IsNullOrWhiteSpace(text))
				{
					return text;
				}
			}
			return null;
		}

		/// <summary>
		/// Invariant-culture attribute types ignore the requested culture.
		/// </summary>
		private object GetAttributeValueAdjustingCultureAsNecessary(IAttributeType a, CultureInfo culture)
		{
			CultureInfo effectiveCulture = (a.IsInvariantCulture ? CultureInfo.InvariantCulture : culture);
			return GetAttributeValue(a, effectiveCulture);
		}

		/// <summary>
		/// Returns at most one navigation link for the element. It tries, in order: facet views
		/// placed in navigation, then a permalink, then any facet view whose data source finds the
		/// element. The path is "/" + Id, plus "/" + shape key when the primary entity is a shape.
		/// For example, Id X with shape S gives "/X/S".
		/// </summary>
		private LinksValue GetFacetViewLinks(CultureInfo culture)
		{
			if (Context == null || Context.Storage == null || PrimaryEntity == null)
			{
				return null;
			}
			string originKey = PrimaryEntity.OriginKey;
			IShape shape = PrimaryEntity as IShape;
			string gotoPath = "/" + Id + shape.TryGet((IShape s) => "/" + s.OriginKey, string.Empty);
			LinksValue linksValue = new LinksValue();
			// When the element type asks to navigate to a diagram, the link targets the first
			// structure-building shape of the mapped item as "/container/diagram/shape". The
			// data-source lookups below then use the diagram's origin key.
			if (ElementType?.NavigateToDiagramOnSearch == true)
			{
				shape = shape ?? GetMappedItem()?.GetShapes().FirstOrDefault((IShape s) => s.IsStructureBuilding(Context.Method));
				if (shape != null)
				{
					originKey = shape.Diagram.OriginKey;
					IEntity elementContainer = Context.Behaviours.ReleaseBehaviour.GetElementContainer(shape.Diagram);
					gotoPath = "/" + (elementContainer?.OriginKey ?? shape.Diagram.OriginKey) + "/" + shape.Diagram.OriginKey + "/" + shape.OriginKey;
				}
			}
			foreach (FacetView item in FacetType.FacetViews.Values.Where((FacetView f) => f.Locations.Contains(LocationType.Navigation)))
			{
				switch (item)
				{
				case CombinedFacetView combinedFacetView:
				{
					// A combined view is linked only when its first navigation-target view's data
					// source can find the element.
					IFacetViewRef iFacetViewRef = combinedFacetView.GetFilteredFacetViewRefs(Context).FirstOrDefault((IFacetViewRef r) => r.IsNavigationTarget);
					if (iFacetViewRef == null)
					{
						continue;
					}
					FacetView facetView = FacetType.FacetViews[iFacetViewRef.Key];
					if (facetView.DataSource.GetProxy(ContextToken.CreateContextToken(Context.Rules.Facets[FacetType.Name], Context, null, Context.Storage.CurrentUserEntity, facetView), originKey) != null)
					{
						linksValue.AddLink(combinedFacetView.GetLocalizedDisplayName(Context.Storage, culture), FacetType.Name + ".html#/goto/" + combinedFacetView.Key.ToLowerInvariant() + gotoPath, "text/html");
						return linksValue;
					}
					break;
				}
				case LayoutFacetView layoutFacetView:
				{
					string combinedFacetViewName = null;
					string facetViewName = null;
					// Layout views are searched recursively. The link uses the layout view's key
					// for its URL but takes its display name from the view that was found.
					GetNavigationTargetFacetViewName(originKey, layoutFacetView.Layout, ref combinedFacetViewName, ref facetViewName);
					if (string.IsNullOrWhiteSpace(combinedFacetViewName) || string.IsNullOrWhiteSpace(facetViewName))
					{
						continue;
					}
					FacetView targetFacetView = FacetType.FacetViews[facetViewName];
					linksValue.AddLink(targetFacetView.GetLocalizedDisplayName(Context.Storage, culture), FacetType.Name + ".html#/goto/" + layoutFacetView.Key.ToLowerInvariant() + gotoPath, "text/html");
					return linksValue;
				}
				default:
					if (item.DataSource.GetProxy(ContextToken.CreateContextToken(Context.Rules.Facets[FacetType.Name], Context, null, Context.Storage.CurrentUserEntity, item), originKey) != null)
					{
						linksValue.AddLink(item.GetLocalizedDisplayName(Context.Storage, culture), FacetType.Name + ".html#/goto/" + item.Key.ToLowerInvariant() + gotoPath, "text/html");
						return linksValue;
					}
					break;
				}
			}
			if (linksValue.Links.IsEmpty())
			{
				IItem iItem = shape?.Item ?? (PrimaryEntity as IItem);
				if (iItem != null && iItem.IsPermaLink())
				{
					linksValue.AddLink(Name, iItem.GetPermaLink().GetPermaLinkUrlString(), "text/html");
					return linksValue;
				}
				foreach (FacetView value in FacetType.FacetViews.Values)
				{
					if (value.DataSource.GetProxy(ContextToken.CreateContextToken(Context.Rules.Facets[FacetType.Name], Context, null, Context.Storage.CurrentUserEntity, value), originKey) != null)
					{
						linksValue.AddLink(value.GetLocalizedDisplayName(Context.Storage, culture), FacetType.Name + ".html#/goto/" + value.Key.ToLowerInvariant() + gotoPath, "text/html");
						return linksValue;
					}
				}
			}
			return linksValue;
		}

		private LinksValue GetFavoriteLinks(CultureInfo culture)
		{
			// Always points at the FavoriteManagement view of the Favorites facet. The braced
			// segments of the URL are placeholders that are left unresolved here.
			Facet facet = Context.Rules.Facets["Favorites"];
			FacetView facetView = facet.Type.FacetViews["FavoriteManagement"];
			LinksValue linksValue = new LinksValue();
			linksValue.AddLink(facetView.GetLocalizedDisplayName(Context.Storage, culture), "~/{storagecollection}/{tenant}/{data}/{lcid}/BasePlugin/Facet/Index/" + facet.Type.Name + ".html#/" + facetView.Key.ToLowerInvariant(), "text/html");
			return linksValue;
		}

		/// <summary>
		/// Searches layouts depth-first for a view to navigate to. The guard at the top stops
		/// nested calls once both names are filled. Column layouts require a data source that finds
		/// the id. Row layouts accept a ref marked as navigation target or default without querying
		/// any data source.
		/// </summary>
		private void GetNavigationTargetFacetViewName(string id, LayoutFacetViewPartOfLayout layout, ref string combinedFacetViewName, ref string facetViewName)
		{
			if (!string.IsNullOrWhiteSpace(combinedFacetViewName) && !string.IsNullOrWhiteSpace(facetViewName))
			{
				return;
			}
			switch (layout)
			{
			case LayoutFacetViewColumnLayout layoutFacetViewColumnLayout:
				foreach (LayoutFacetViewPartOfLayout part in layoutFacetViewColumnLayout.Items)
				{
					if (part is LayoutFacetViewRef layoutFacetViewRef)
					{
						if (FacetType.FacetViews[layoutFacetViewRef.Key] is TabbedCombinedFacetView tabbedCombinedFacetView)
						{
							CombinedFacetViewRef combinedFacetViewRef = tabbedCombinedFacetView.OrderedFacetViewRefs.FirstOrDefault((CombinedFacetViewRef r) => r.IsNavigationTarget);
							if (combinedFacetViewRef != null)
							{
								FacetView facetView = FacetType.FacetViews[combinedFacetViewRef.Key];
								if (facetView.DataSource.GetProxy(ContextToken.CreateContextToken(Context.Rules.Facets[FacetType.Name], Context, null, Context.Storage.CurrentUserEntity, facetView), id) != null)
								{
									combinedFacetViewName = tabbedCombinedFacetView.Key;
									facetViewName = combinedFacetViewRef.Key;
									return;
								}
							}
						}
						if (FacetType.FacetViews[layoutFacetViewRef.Key] is CombinedFacetView combinedFacetView)
						{
							CombinedFacetViewRef combinedFacetViewRef = combinedFacetView.OrderedFacetViewRefs.FirstOrDefault((CombinedFacetViewRef r) => r.IsNavigationTarget);
							if (combinedFacetViewRef != null)
							{
								FacetView facetView = FacetType.FacetViews[combinedFacetViewRef.Key];
								if (facetView.DataSource.GetProxy(ContextToken.CreateContextToken(Context.Rules.Facets[FacetType.Name], Context, null, Context.Storage.CurrentUserEntity, facetView), id) != null)
								{
									combinedFacetViewName = combinedFacetView.Key;
									facetViewName = combinedFacetViewRef.Key;
									return;
								}
							}
						}
					}
					GetNavigationTargetFacetViewName(id, part, ref combinedFacetViewName, ref facetViewName);
				}
				break;
			case LayoutFacetViewRowLayout layoutFacetViewRowLayout:
				foreach (LayoutFacetViewPartOfLayout part in layoutFacetViewRowLayout.Items)
				{
					if (part is LayoutFacetViewRef layoutFacetViewRef)
					{
						if (layoutFacetViewRef.IsNavigationTarget || layoutFacetViewRef.IsDefault)
						{
							combinedFacetViewName = layoutFacetViewRef.Key;
							facetViewName = layoutFacetViewRef.Key;
							return;
						}
						if (FacetType.FacetViews[layoutFacetViewRef.Key] is TabbedCombinedFacetView tabbedCombinedFacetView)
						{
							if (layoutFacetViewRef.IsNavigationTarget || layoutFacetViewRef.IsDefault)
							{
								combinedFacetViewName = layoutFacetViewRef.Key;
								facetViewName = layoutFacetViewRef.Key;
								return;
							}
							// In row layouts, a navigation-target ref is preferred and a default
							// ref is the fallback.
							CombinedFacetViewRef combinedFacetViewRef = tabbedCombinedFacetView.OrderedFacetViewRefs.FirstOrDefault((CombinedFacetViewRef r) => r.IsNavigationTarget) ?? tabbedCombinedFacetView.OrderedFacetViewRefs.FirstOrDefault((CombinedFacetViewRef r) => r.IsDefault);
							if (combinedFacetViewRef != null)
							{
								combinedFacetViewName = tabbedCombinedFacetView.Key;
								facetViewName = combinedFacetViewRef.Key;
								return;
							}
						}
						if (FacetType.FacetViews[layoutFacetViewRef.Key] is CombinedFacetView combinedFacetView)
						{
							CombinedFacetViewRef combinedFacetViewRef = combinedFacetView.OrderedFacetViewRefs.FirstOrDefault((CombinedFacetViewRef r) => r.IsNavigationTarget) ?? combinedFacetView.OrderedFacetViewRefs.FirstOrDefault((CombinedFacetViewRef r) => r.IsDefault);
							if (combinedFacetViewRef != null)
							{
								combinedFacetViewName = combinedFacetView.Key;
								facetViewName = combinedFacetViewRef.Key;
								return;
							}
						}
					}
					GetNavigationTargetFacetViewName(id, part, ref combinedFacetViewName, ref facetViewName);
				}
				break;
			}
		}

		/// <summary>
		/// Runs only when a new element is created. Any read-only context other than None also
		/// marks the entity as not deletable. The two child flags are written only when true.
		/// Writes go to secondary entities as well.
		/// </summary>
		private void InitializeAttributes()
		{
			if (ElementType == null)
			{
				return;
			}
			switch (ElementType.ReadOnlyContext)
			{
			case ReadOnlyContext.None:
				SetAttributeValue(KindType.Optional, "application/x-attribute.readonly-context", CultureInfo.InvariantCulture, ReadOnlyContext.None);
				break;
			case ReadOnlyContext.Diagram:
				SetAttributeValue(KindType.Optional, "application/x-attribute.readonly-context", CultureInfo.InvariantCulture, ReadOnlyContext.Diagram);
				SetAttributeValue(KindType.Optional, "application/x-attribute.is-not-deletable", CultureInfo.InvariantCulture, true);
				break;
			case ReadOnlyContext.Architect:
				SetAttributeValue(KindType.Optional, "application/x-attribute.readonly-context", CultureInfo.InvariantCulture, ReadOnlyContext.Architect);
				SetAttributeValue(KindType.Optional, "application/x-attribute.is-not-deletable", CultureInfo.InvariantCulture, true);
				break;
			case ReadOnlyContext.All:
				SetAttributeValue(KindType.Optional, "application/x-attribute.readonly-context", CultureInfo.InvariantCulture, ReadOnlyContext.All);
				SetAttributeValue(KindType.Optional, "application/x-attribute.is-not-deletable", CultureInfo.InvariantCulture, true);
				break;
			}
			switch (ElementType.ReadOnlyCollectionContext)
			{
			case ReadOnlyCollectionContext.None:
				SetAttributeValue(KindType.Optional, "application/x-attribute.readonly-collection-context", CultureInfo.InvariantCulture, ReadOnlyCollectionContext.None);
				break;
			case ReadOnlyCollectionContext.Diagram:
				SetAttributeValue(KindType.Optional, "application/x-attribute.readonly-collection-context", CultureInfo.InvariantCulture, ReadOnlyCollectionContext.Diagram);
				break;
			case ReadOnlyCollectionContext.Architect:
				SetAttributeValue(KindType.Optional, "application/x-attribute.readonly-collection-context", CultureInfo.InvariantCulture, ReadOnlyCollectionContext.Architect);
				break;
			case ReadOnlyCollectionContext.All:
				SetAttributeValue(KindType.Optional, "application/x-attribute.readonly-collection-context", CultureInfo.InvariantCulture, ReadOnlyCollectionContext.All);
				break;
			}
			if (ElementType.IsChildReadOnlyOnAssignment)
			{
				SetAttributeValue(KindType.Optional, "application/x-attribute.is-child-readonly-on-assignment", CultureInfo.InvariantCulture, true);
			}
			if (ElementType.IsChildReadOnlyCollectionOnAssignment)
			{
				SetAttributeValue(KindType.Optional, "application/x-attribute.is-child-readonly-collection-on-assignment", CultureInfo.InvariantCulture, true);
			}
		}

		/// <summary>
		/// Copies the primary entity's existing attribute values onto every secondary entity whose
		/// type declares the attribute. Invariant-culture attributes are copied once, and the
		/// others once per data culture. Each non-informative attribute key must exist in the
		/// method's attribute types, or the dictionary lookup throws.
		/// </summary>
		private void SynchronizeAttributeValues()
		{
			ReadOnlyDictionary<string, IAttributeType> attributeTypes = Storage.GetFromApplicationLayerStorage((ApplicationLayerStorage als) => als.Context.Method).AttributeTypes;
			IEnumerable<AttributeTypeRef> primaryEntityAttributeTypes = PrimaryEntityType.OrderedAttributeTypes.Where((AttributeTypeRef a) => a.Kind != KindType.Informative && attributeTypes[a.Key].IsInvariantCulture);
			IEnumerable<AttributeTypeRef> mappedEntityAttributeTypes = PrimaryEntityType.OrderedAttributeTypes.Where((AttributeTypeRef a) => a.Kind != KindType.Informative && !attributeTypes[a.Key].IsInvariantCulture);
			IMethod method = Storage.GetFromApplicationLayerStorage((ApplicationLayerStorage als) => als.Context.Method);
			Action<string, CultureInfo> action = delegate(string key, CultureInfo culture)
			{
				// Values that were never set on the primary entity are skipped, so secondary
				// values are not overwritten with empty ones.
				object value = PrimaryEntity.GetAttributeValue(key, culture, out var exists);
				if (exists)
				{
					foreach (IEntity secondaryEntity in SecondaryEntities)
					{
						if (method.ContainsAttributeType(secondaryEntity, key))
						{
							secondaryEntity.SetAttributeValue(key, culture, value);
						}
					}
				}
			};
			foreach (AttributeTypeRef item in primaryEntityAttributeTypes)
			{
				action(item.Key, CultureInfo.InvariantCulture);
			}
			foreach (AttributeTypeRef item2 in mappedEntityAttributeTypes)
			{
				foreach (CultureInfo dataCulture in Context.DataCultures)
				{
					action(item2.Key, dataCulture);
				}
			}
		}
	}
}
