/*
 * Holds a method configuration read from XML. The serializer fills ordered linked lists, and the
 * constructor builds read-only lookup dictionaries from those lists, with names compared by
 * MethodEntryComparer. AfterDeserialization then finishes the attribute, value and entity types.
 * It registers entity types base-first and indexes them by key, by attribute type and by each
 * inheritance-hierarchy entry. The lookups by API name start empty and are rebuilt by
 * UpdateApiNames once storage is assigned through IApplicationObject.Storage, so both
 * deserialization and that assignment must happen before all lookups are filled.
 */
using System.Xml.Serialization;
using System.ComponentModel;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System;
using Evvitor.Base.Framework.Method;
using Evvitor.Base.Framework.Serialization;
using Evvitor.Base.Framework.Security;
using Evvitor.Base.Framework.Utilities;
using Evvitor.Base.Framework.FrameworkServices.Storage;
using Evvitor.Base.Framework.FrameworkServices.Storage.ApplicationLayer;
using Evvitor.Base.Framework.FrameworkServices.Localization;
using System.Linq;

namespace Evvitor.Base.Framework.FrameworkServices.Configuration.Method {
	/// <summary>
	/// Serialized as the MXML root element; IsNullable on XmlRoot lets a null root be written as a
	/// nil element.
	/// </summary>
	[XmlType(Namespace = "http://schemas.minofen.example/configuration/v3")]
	[XmlRoot("MXML", Namespace = "http://schemas.minofen.example/configuration/v3", IsNullable = true)]
	[DotNetFrameworkXmlSerializer]
	public sealed class Method : IMethod, IAfterDeserialization, IApplicationObject {
		private readonly ReadOnlyDictionary<string, IAttributeType> _attributeTypes;
		private readonly ReadOnlyDictionary<string, IDynamicAttributeItemType> _dynamicAttributeItemTypes;
		/// <summary>
		/// Maps an attribute type key to every entity type that declares it; filled only by
		/// ProcessEntityTypes and cleared at the start of each AfterDeserialization.
		/// </summary>
		private readonly Dictionary<string, List<IEntityType>> _entityTypesByAttributeType;
		/// <summary>
		/// Maps each entity type's Key to the type; unlike the attribute-type index, nothing here
		/// clears it between AfterDeserialization calls.
		/// </summary>
		private readonly Dictionary<string, IEntityType> _entityTypesByTypeString;
		private readonly ReadOnlyDictionary<string, ILaneType> _laneTypes;
		private readonly ReadOnlyDictionary<string, IUserType> _userTypes;
		/// <summary>
		/// Null until AfterDeserialization has run; afterwards maps each inheritance-hierarchy
		/// string to the entity types whose hierarchy contains it.
		/// </summary>
		private ReadOnlyDictionary<string, IEnumerable<IEntityType>> _inheritedEntityTypes;
		private ApplicationLayerStorage _storage;

		#region Readonly collections

		/// <summary>
		/// These lists are the serialized form of each kind of entry. Field initializers create
		/// them before the constructor body runs, which is what lets the constructor build its
		/// dictionaries from them.
		/// </summary>
		private readonly LicenseCheckedSyncableLinkedList<AttributeSymbol> _orderedAttributeSymbols = new LicenseCheckedSyncableLinkedList<AttributeSymbol>();

		private readonly LicenseCheckedSyncableLinkedList<AttributeType> _orderedAttributeTypes = new LicenseCheckedSyncableLinkedList<AttributeType>();

		private readonly LicenseCheckedSyncableLinkedList<DiagramType> _orderedDiagramTypes = new LicenseCheckedSyncableLinkedList<DiagramType>();

		private readonly LicenseCheckedSyncableLinkedList<DynamicAttributeItemType> _orderedDynamicAttributeItemTypes
				= new LicenseCheckedSyncableLinkedList<DynamicAttributeItemType>();

		private readonly LicenseCheckedSyncableLinkedList<FileType> _orderedFileTypes = new LicenseCheckedSyncableLinkedList<FileType>();

		private readonly LicenseCheckedSyncableLinkedList<FontType> _orderedFontTypes = new LicenseCheckedSyncableLinkedList<FontType>();

		private readonly SyncableLinkedList<PenInfo> _orderedGlobalPens = new SyncableLinkedList<PenInfo>();

		private readonly LicenseCheckedSyncableLinkedList<ItemType> _orderedItemTypes = new LicenseCheckedSyncableLinkedList<ItemType>();

		private readonly LicenseCheckedSyncableLinkedList<LaneType> _orderedLaneTypes = new LicenseCheckedSyncableLinkedList<LaneType>();

		private readonly LicenseCheckedSyncableLinkedList<SelectableValue> _orderedSelectableValues
				= new LicenseCheckedSyncableLinkedList<SelectableValue>();

		private readonly LicenseCheckedSyncableLinkedList<ShapeType> _orderedShapeTypes = new LicenseCheckedSyncableLinkedList<ShapeType>();

		private readonly LicenseCheckedSyncableLinkedList<UserGroupType> _orderedUserGroupTypes = new LicenseCheckedSyncableLinkedList<UserGroupType>();

		private readonly LicenseCheckedSyncableLinkedList<UserType> _orderedUserTypes = new LicenseCheckedSyncableLinkedList<UserType>();

		/// <summary>
		/// Starts true to match the DefaultValue on IsCaseInsensitive, so the serializer omits the
		/// attribute when it is true.
		/// </summary>
		private bool _isCaseInsensitive = true;

		/// <summary>
		/// The Order values fix the element sequence in the XML: brushes 2, pens 3, font types 5,
		/// then attribute types 10 through file types 110 in steps of ten.
		/// </summary>
		[XmlArray("GlobalBrushes", Order = 2)]
		[XmlArrayItem("Brush")]
		public SyncableLinkedList<BrushInfo> OrderedGlobalBrushes { get; } = new SyncableLinkedList<BrushInfo>();

		#endregion Readonly collections

		/// <summary>
		/// Builds each name-keyed lookup from its ordered list and passes MethodEntryComparer for
		/// the entry types, while the pen and brush lookups are built without a comparer argument.
		/// AttributeTypesByDataType groups attribute types by their DataType. The API-name
		/// dictionaries start empty and remain so until UpdateApiNames runs with storage set.
		/// </summary>
		public Method() {
			IsCaseInsensitive = true;
			// Must be created before the dictionaries below, which take it as their comparer; it
			// is handed this Method instance.
			MethodEntryComparer = new MethodEntryComparer(this);
			GlobalPens = _orderedGlobalPens.CreateDictionary(b => b.PenKey);
			GlobalBrushes = OrderedGlobalBrushes.CreateDictionary(b => b.BrushKey);
			_attributeTypes = _orderedAttributeTypes.CreateDictionary(t => t.Name, t => (IAttributeType)t, MethodEntryComparer);
			AttributeTypesByDataType = _orderedAttributeTypes.CreateGroupedDictionary(t => t.DataType, t => (IAttributeType)t);
			AttributeSymbols = _orderedAttributeSymbols.CreateDictionary(t => t.Name, t => (IAttributeSymbol)t, MethodEntryComparer);
			DiagramTypes = _orderedDiagramTypes.CreateDictionary(t => t.Name, t => (IDiagramType)t, MethodEntryComparer);
			ItemTypes = _orderedItemTypes.CreateDictionary(t => t.Name, t => (IItemType)t, MethodEntryComparer);
			_laneTypes = _orderedLaneTypes.CreateDictionary(t => t.Name, t => (ILaneType)t, MethodEntryComparer);
			ShapeTypes = _orderedShapeTypes.CreateDictionary(t => t.Name, t => (IShapeType)t, MethodEntryComparer);
			ValueTypes = _orderedSelectableValues.CreateDictionary(t => t.Name, t => (ISelectableValue)t, MethodEntryComparer);
			_dynamicAttributeItemTypes = _orderedDynamicAttributeItemTypes.CreateDictionary(t => t.Name,
				t => (IDynamicAttributeItemType)t, MethodEntryComparer);
			UserGroupTypes = _orderedUserGroupTypes.CreateDictionary(t => t.Name, t => (IUserGroupType)t, MethodEntryComparer);
			_userTypes = _orderedUserTypes.CreateDictionary(t => t.Name, t => (IUserType)t, MethodEntryComparer);
			FontTypes = _orderedFontTypes.CreateDictionary(t => t.Name, t => (IFontType)t, MethodEntryComparer);
			FileTypes = _orderedFileTypes.CreateDictionary(t => t.Name, t => (IFileType)t, MethodEntryComparer);
			AttributeTypesByApiName = new Dictionary<string, IAttributeType>().AsReadOnly();
			DiagramTypesByApiName = new Dictionary<string, IDiagramType>().AsReadOnly();
			FileTypesByApiName = new Dictionary<string, IFileType>().AsReadOnly();
			ItemTypesByApiName = new Dictionary<string, IItemType>().AsReadOnly();
			ShapeTypesByApiName = new Dictionary<string, IShapeType>().AsReadOnly();
			UserGroupTypesByApiName = new Dictionary<string, IUserGroupType>().AsReadOnly();
			UserTypesByApiName = new Dictionary<string, IUserType>().AsReadOnly();
			ValueTypesByApiName = new Dictionary<string, ISelectableValue>().AsReadOnly();
			// Both entity-type indexes start empty and are filled only by AfterDeserialization.
			_entityTypesByAttributeType = new Dictionary<string, List<IEntityType>>();
			_entityTypesByTypeString = new Dictionary<string, IEntityType>();
			EntityTypesByTypeString = _entityTypesByTypeString.AsReadOnly();
		}

		[XmlIgnore]
		public ReadOnlyDictionary<string, IAttributeSymbol> AttributeSymbols { get; }

		[XmlIgnore]
		public ReadOnlyDictionary<string, IAttributeType> AttributeTypes => _attributeTypes;

		[XmlIgnore]
		public ReadOnlyDictionary<string, IAttributeType> AttributeTypesByApiName { get; private set; }

		[XmlIgnore]
		public ReadOnlyDictionary<AttributeDataType, IEnumerable<IAttributeType>> AttributeTypesByDataType { get; }

		[XmlIgnore]
		public ReadOnlyDictionary<string, IDiagramType> DiagramTypes { get; }

		[XmlIgnore]
		public ReadOnlyDictionary<string, IDiagramType> DiagramTypesByApiName { get; private set; }

		[XmlIgnore]
		public ReadOnlyDictionary<string, IDynamicAttributeItemType> DynamicAttributeItemTypes => _dynamicAttributeItemTypes;

		/// <summary>
		/// Calls AsReadOnly on each read rather than holding a wrapper like EntityTypesByTypeString
		/// does.
		/// </summary>
		[XmlIgnore]
		public ReadOnlyDictionary<string, List<IEntityType>> EntityTypesByAttributeType => _entityTypesByAttributeType.AsReadOnly();

		[XmlIgnore]
		public ReadOnlyDictionary<string, IEntityType> EntityTypesByTypeString { get; private set; }

		[XmlIgnore]
		public ReadOnlyDictionary<string, IFileType> FileTypes { get; }

		[XmlIgnore]
		public ReadOnlyDictionary<string, IFileType> FileTypesByApiName { get; private set; }

		[XmlIgnore]
		public ReadOnlyDictionary<string, IFontType> FontTypes { get; }

		[XmlAttribute("ForceValidation")]
		[DefaultValue(false)]
		public bool ForceValidation { get; set; }

		[XmlIgnore]
		public ReadOnlyDictionary<string, BrushInfo> GlobalBrushes { get; }

		[XmlIgnore]
		public ReadOnlyDictionary<string, PenInfo> GlobalPens { get; }

		/// <summary>
		/// Returns null before AfterDeserialization has run.
		/// </summary>
		[XmlIgnore]
		public ReadOnlyDictionary<string, IEnumerable<IEntityType>> InheritedEntityTypes => _inheritedEntityTypes;

		[XmlAttribute("IsCaseInsensitive")]
		[DefaultValue(true)]
		public bool IsCaseInsensitive {
			get => _isCaseInsensitive;
			// The setter only stores the flag; no lookup dictionary is rebuilt here when it
			// changes.
			set {
				if (_isCaseInsensitive == value)
					return;
				_isCaseInsensitive = value;
			}
		}

		[XmlIgnore]
		public ReadOnlyDictionary<string, IItemType> ItemTypes { get; }

		[XmlIgnore]
		public ReadOnlyDictionary<string, IItemType> ItemTypesByApiName { get; private set; }

		[XmlIgnore]
		public ReadOnlyDictionary<string, ILaneType> LaneTypes => _laneTypes;

		public IEqualityComparer<string> MethodEntryComparer { get; }

		[XmlArray("AttributeSymbolTypes", Order = 80)]
		[XmlArrayItem("AttributeSymbolType")]
		public SyncableLinkedList<AttributeSymbol> OrderedAttributeSymbols => _orderedAttributeSymbols;

		[XmlArray("AttributeTypes", Order = 10)]
		[XmlArrayItem("AttributeType")]
		public SyncableLinkedList<AttributeType> OrderedAttributeTypes => _orderedAttributeTypes;

		[XmlArray("DiagramTypes", Order = 20)]
		[XmlArrayItem("DiagramType")]
		public SyncableLinkedList<DiagramType> OrderedDiagramTypes => _orderedDiagramTypes;

		[XmlArray("DynamicAttributeItemTypes", Order = 40)]
		[XmlArrayItem("DynamicAttributeItemType")]
		public SyncableLinkedList<DynamicAttributeItemType> OrderedDynamicAttributeItemType => _orderedDynamicAttributeItemTypes;

		[XmlArray("FileTypes", Order = 110)]
		[XmlArrayItem("FileType")]
		public SyncableLinkedList<FileType> OrderedFileTypes => _orderedFileTypes;

		[XmlArray("FontTypes", Order = 5)]
		[XmlArrayItem("FontType")]
		public SyncableLinkedList<FontType> OrderedFontTypes => _orderedFontTypes;

		[XmlArray("GlobalPens", Order = 3)]
		[XmlArrayItem("Pen")]
		public SyncableLinkedList<PenInfo> OrderedGlobalPens => _orderedGlobalPens;

		[XmlArray("ItemTypes", Order = 30)]
		[XmlArrayItem("ItemType")]
		public SyncableLinkedList<ItemType> OrderedItemTypes => _orderedItemTypes;

		[XmlArray("LaneTypes", Order = 70)]
		[XmlArrayItem("LaneType")]
		public SyncableLinkedList<LaneType> OrderedLaneTypes => _orderedLaneTypes;

		[XmlArray("ShapeTypes", Order = 50)]
		[XmlArrayItem("ShapeType")]
		public SyncableLinkedList<ShapeType> OrderedShapeTypes => _orderedShapeTypes;

		[XmlArray("UserGroupTypes", Order = 100)]
		[XmlArrayItem("UserGroupType")]
		public SyncableLinkedList<UserGroupType> OrderedUserGroupTypes => _orderedUserGroupTypes;

		[XmlArray("UserTypes", Order = 90)]
		[XmlArrayItem("UserType")]
		public SyncableLinkedList<UserType> OrderedUserTypes => _orderedUserTypes;

		[XmlArray("ValueTypes", Order = 60)]
		[XmlArrayItem("ValueType")]
		public SyncableLinkedList<SelectableValue> OrderedValueTypes => _orderedSelectableValues;

		[XmlIgnore]
		public ReadOnlyDictionary<string, IShapeType> ShapeTypes { get; }

		[XmlIgnore]
		public ReadOnlyDictionary<string, IShapeType> ShapeTypesByApiName { get; private set; }

		[XmlIgnore]
		public ReadOnlyDictionary<string, IUserGroupType> UserGroupTypes { get; }

		[XmlIgnore]
		public ReadOnlyDictionary<string, IUserGroupType> UserGroupTypesByApiName { get; private set; }

		[XmlIgnore]
		public ReadOnlyDictionary<string, IUserType> UserTypes => _userTypes;

		[XmlIgnore]
		public ReadOnlyDictionary<string, IUserType> UserTypesByApiName { get; private set; }

		[XmlIgnore]
		public ReadOnlyDictionary<string, ISelectableValue> ValueTypes { get; }

		[XmlIgnore]
		public ReadOnlyDictionary<string, ISelectableValue> ValueTypesByApiName { get; private set; }

		/// <summary>
		/// Assigning a different storage reruns UpdateApiNames, while assigning the same reference
		/// does nothing; the cast to object makes the comparison by reference.
		/// </summary>
		ApplicationLayerStorage IApplicationObject.Storage {
			get => _storage;
			set {
				if ((object)_storage == value)
					return;
				_storage = value;
				UpdateApiNames();
			}
		}

		/// <summary>
		/// Orders entity types so each base comes before the types derived from it. Roots are types
		/// with no BaseType or whose BaseType is not a key in source; later passes add each
		/// remaining type whose base is already placed. Example: roots [A], remaining [C with base
		/// B, B with base A]: the first pass skips C and adds B, the second pass adds C, giving A,
		/// B, C.
		/// </summary>
		private static ReadOnlyCollection<TEntityType> GetSortedTypes<TEntityType, TIEntityType>(
			IReadOnlyDictionary<string, TIEntityType> source) where TEntityType : EntityType, TIEntityType {
			var typesToSort = source.Values.OfType<TEntityType>().ToList();
			var resultList = new List<TEntityType>(typesToSort.Where(t => t.BaseType == null || !source.ContainsKey(t.BaseType)));
			var notProcessingList = new List<TEntityType>(typesToSort.Except(resultList));
			var resultDic = resultList.ToDictionary(x => x.Name);
			// The loop stops only when resultList holds as many types as typesToSort.
			while (typesToSort.Count != resultList.Count) {
				foreach (var type in notProcessingList) {
					// A type is added once its base, fetched through source, is a TEntityType
					// already placed. The check on its own name keeps it from being added again on
					// later passes, since notProcessingList is never shrunk.
					if (source[type.BaseType] is TEntityType baseType && resultDic.ContainsKey(baseType.Name)
						&& !resultDic.ContainsKey(type.Name)) {
						resultList.Add(type);
						resultDic.Add(type.Name, type);
					}
				}
			}
			return resultList.AsReadOnly();
		}

		/// <summary>
		/// Runs after the serializer has filled the ordered lists. Attribute and value types are
		/// finished first, then each entity kind in a fixed order, then the CTX_INVALID mappings,
		/// and last the inheritance index built from the registered entity types.
		/// </summary>
		public void AfterDeserialization() {
			foreach (var type in AttributeTypes.Values.OfType<AttributeType>())
				type.AfterSerialization(this);
			foreach (var type in OrderedValueTypes)
				type.AfterSerialization(this);
			// Only the attribute-type index is reset, so repeated calls do not append entity types
			// twice to its lists.
			_entityTypesByAttributeType.Clear();
			// Each kind is sorted on its own, so a BaseType is resolved only within the same
			// kind's dictionary.
			ProcessEntityTypes<DiagramType, IDiagramType>(DiagramTypes);
			ProcessEntityTypes<ItemType, IItemType>(ItemTypes);
			ProcessEntityTypes<ShapeType, IShapeType>(ShapeTypes);
			ProcessEntityTypes<LaneType, ILaneType>(LaneTypes);
			ProcessEntityTypes<UserType, IUserType>(UserTypes);
			ProcessEntityTypes<UserGroupType, IUserGroupType>(UserGroupTypes);
			ProcessEntityTypes<FileType, IFileType>(FileTypes);

			// When an item type named CTX_INVALID exists, each diagram type key that has no
			// mapping on it gets a new one. That mapping holds a single non-structure-building
			// ETX_INVALID shape reference. Mappings already present for a key are left unchanged.
			if (ItemTypes.TryGetValue("CTX_INVALID", out var itemType)) {
				foreach (var diagramTypeKey in DiagramTypes.Select(x => x.Key)) {
					var shapeRef = new ShapeRef {
						Key = "ETX_INVALID",
						IsStructureBuilding = false
					};
					var diagramMapping = new DiagramMapping {
						DiagramKey = diagramTypeKey
					};
					diagramMapping.OrderedShapes.Add(shapeRef);
					// The shape and mapping objects are built for every key, but one is added only
					// when no mapping with that DiagramKey exists.
					if (!itemType.OrderedDiagramMappings.Any(x => x.DiagramKey == diagramTypeKey))
						itemType.OrderedDiagramMappings.Add(diagramMapping);
				}
			}

			// Expands each registered entity type into one pair per InheritanceHierarchy string
			// and groups the pairs by that string. Example: if X has hierarchy [Base, X] and Y has
			// [Base, Y], then Base maps to X and Y, X maps to X alone and Y to Y alone.
			_inheritedEntityTypes = _entityTypesByTypeString.Values.SelectMany(x =>
					x.InheritanceHierarchy.Select(y => new {
						TypeString = y,
						EntityType = x
					}))
					.GroupBy(x => x.TypeString)
					.ToDictionary(x => x.Key, x => x.Select(y => y.EntityType))
					.AsReadOnly();
		}

		/// <summary>
		/// Rebuilds the eight API-name lookups from the ordered lists using the current storage.
		/// Lane, font and dynamic attribute item types get no such lookup. With no storage it
		/// returns at once and leaves the existing dictionaries in place.
		/// </summary>
		internal void UpdateApiNames() {
			if (_storage == null)
				return;
			AttributeTypesByApiName = OrderedAttributeTypes.GetDictionaryByCultureVariant<IAttributeType, AttributeType>(_storage, x => x);
			DiagramTypesByApiName = OrderedDiagramTypes.GetDictionaryByCultureVariant<IDiagramType, DiagramType>(_storage, x => x);
			FileTypesByApiName = OrderedFileTypes.GetDictionaryByCultureVariant<IFileType, FileType>(_storage, x => x);
			ItemTypesByApiName = OrderedItemTypes.GetDictionaryByCultureVariant<IItemType, ItemType>(_storage, x => x);
			ShapeTypesByApiName = OrderedShapeTypes.GetDictionaryByCultureVariant<IShapeType, ShapeType>(_storage, x => x);
			UserGroupTypesByApiName = OrderedUserGroupTypes.GetDictionaryByCultureVariant<IUserGroupType, UserGroupType>(_storage, x => x);
			UserTypesByApiName = OrderedUserTypes.GetDictionaryByCultureVariant<IUserType, UserType>(_storage, x => x);
			ValueTypesByApiName = OrderedValueTypes.GetDictionaryByCultureVariant<ISelectableValue, SelectableValue>(_storage, x => x);
		}

		/// <summary>
		/// Walks one kind's types base-first. For each type it runs AfterSerialization, registers
		/// the type by its Key, and appends it to the list of each attribute type key it declares,
		/// creating that list on first use. Because of the sort, a base's AfterSerialization has
		/// already run when its derived types are processed.
		/// </summary>
		private void ProcessEntityTypes<TEntityType, TIEntityType>(IReadOnlyDictionary<string, TIEntityType> source)
			where TEntityType : EntityType, TIEntityType where TIEntityType : IEntityType {
			foreach (var type in GetSortedTypes<TEntityType, TIEntityType>(source)) {
				type.AfterSerialization(this);
				_entityTypesByTypeString.GetOrAdd(type.Key, type);
				foreach (var attributeType in type.AttributeTypes.Keys) {
					if (!_entityTypesByAttributeType.ContainsKey(attributeType))
						_entityTypesByAttributeType.Add(attributeType, new List<IEntityType>());
					_entityTypesByAttributeType[attributeType].Add(type);
				}
			}
		}
	}
}
