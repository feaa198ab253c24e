/*
 * Holds a bulk import in memory and exports it: entities, attributes, relations, links,
 * memberships, permissions, a key hierarchy and typed storage objects. Entities are made through
 * the CreateTransient methods and flagged for export by StoreWithDependencies. They are found
 * again by primary key through per-type indexes built in the constructor, or by origin key through
 * a concurrent index that UpdateEntitiesOriginKey and Delete keep current. Permissions combine a
 * per-entity map of per-user holders with a slave-to-master redirect table, and IsPermitted and
 * GetPermissions resolve an entity through its masters before they read holders. Storage objects
 * are kept as serialized strings layered over an optional ApplicationLayerStorage, where a null
 * entry marks a dropped key. Only entities whose IsPersistent flag is set reach the Persistent
 * lists, the XML strings from GenerateXmlStrings and the tagged DataTables from CreateDataTables.
 */
using Evvitor.Base.Framework.Exceptions;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Permissions;
using Evvitor.Base.Framework.FrameworkServices.Permissions.Utilities;
using Evvitor.Base.Framework.FrameworkServices.Storage.ApplicationLayer;
using Evvitor.Base.Framework.FrameworkServices.Storage.Hierarchies;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Method;
using Evvitor.Base.Framework.Storage;
using Evvitor.Base.Framework.Utilities;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using System.Xml.Serialization;
using StackTrace = System.Diagnostics.StackTrace;

namespace Evvitor.Base.Framework.FrameworkServices.Storage.BulkOperations
{
    /// <summary>
    /// Works entirely in memory: IsInTransaction and SchemaVersion are fixed, Maintain does
    /// nothing, and only storage objects, GetName and plain-text derivation consult TargetStorage.
    /// </summary>
    public class BulkData : IStorageHierarchySupport, IStorage, IDisposable
    {
        #region Nested classes

        /// <summary>
        /// Serializes only the attribute list as its own XML document; GenerateXmlStrings needs it
        /// because BulkData.PersistentAttributes is marked XmlIgnore and so never appears in the
        /// main XML.
        /// </summary>
        public class BulkAttributesProxy
        {
            private readonly BulkData _bulkData;

            /// <summary>
            /// XmlSerializer needs a parameterless constructor; an instance built this way has no
            /// BulkData, and its attribute list is null.
            /// </summary>
            public BulkAttributesProxy()
            {
                _bulkData = null;
            }

            public BulkAttributesProxy(BulkData bulkData)
            {
                _bulkData = bulkData;
            }

            [XmlArray("Attributes")]
            [XmlArrayItem("Attribute")]
            public List<BulkAttribute> PersistentAttributes
            {
                get
                {
                    // Persistent attributes minus those owned by an IFile.
                    // BulkData.PersistentAttributes keeps file attributes, so the attribute
                    // DataTable and this XML can differ.
                    return _bulkData?.Attributes.Where(i => i.IsPersistent && !(i.Entity is IFile)).ToList();
                }
            }
        }

        /// <summary>
        /// One value stored through SetObject, kept as its serialized string together with its type
        /// and the caller's key, so every read rebuilds the object.
        /// </summary>
        private class StorageObjectEntry
        {
            public StorageObjectEntry(string serializedValue, Type objectType, string key)
            {
                this.SerializedValue = serializedValue;
                this.ObjectType = objectType;
                this.Key = key;
            }

            public string Key { get; }

            public Type ObjectType { get; }

            public string SerializedValue { get; }

            internal StorageObject CreateStorageObject()
            {
                // Deserializes afresh on every call. A null serialized value, which SetObject
                // writes for a null object, gives a StorageObject holding null. That differs from
                // a dropped key, where the whole entry is null.
                var value = this.SerializedValue != null ? ExternalServices.Serializer.Deserialize(this.SerializedValue, this.ObjectType) : null;
                return new StorageObject(this.ObjectType, this.Key, value);
            }
        }

        #endregion

        #region Constructors

        /// <summary>
        /// The target may be null. Storage objects then come only from local entries, GetName has
        /// no target name to append, and Html attributes get no derived plain text.
        /// </summary>
        public BulkData(ApplicationLayerStorage targetStorage) : this()
        {
            this.TargetStorage = targetStorage;
        }

        /// <summary>
        /// Uses a direct cast, so any IStorage that is not an ApplicationLayerStorage throws
        /// InvalidCastException. A null target passes through as null.
        /// </summary>
        public BulkData(IStorage targetStorage) : this((ApplicationLayerStorage) targetStorage)
        {
        }

        #endregion

        #region Constants

        /// <summary>
        /// Prefix for synthetic attribute rows that CreateAttributeDataTable builds from entity
        /// properties. For example, a shape's z-order becomes type "application/x-property.ZIndex".
        /// </summary>
        private const string APPLICATION_PROPERTY_PREFIX = "application/x-property.";

        #endregion

        #region Fields

        /// <summary>
        /// Single-culture array passed to GetAttributes, so relation attributes are read and
        /// rewritten only in the invariant culture.
        /// </summary>
        private static readonly CultureInfo[] _invariantDataCultureArray = { CultureInfo.InvariantCulture };

        /// <summary>
        /// Gate TestValidRelations and TestValidShapes; while false, those methods return true
        /// without inspecting anything.
        /// </summary>
        private readonly bool _doTestValidRelations;
        private readonly bool _doTestValidShapes;

        /// <summary>
        /// Patterns FromKeyString tries in turn: entity key, attribute-display key, then attribute
        /// key.
        /// </summary>
        private readonly Regex _getAttributeDisplayRegex;
        private readonly Regex _getAttributeRegex;
        private readonly Regex _getEntityRegex;
        /// <summary>
        /// Grouped index: shape key to the attribute displays on that shape.
        /// </summary>
        private ReadOnlyDictionary<IPrimaryKey, IEnumerable<BulkAttributeDisplay>> _attributeDisplaysByShape;
        private ReadOnlyDictionary<IPrimaryKey, BulkAttribute> _attributesByPrimaryKey;
        private bool _disposedValue;
        /// <summary>
        /// Maps each origin key to its live entity. Link, relation and membership lookups resolve
        /// their stored origin keys through it, so an entity removed from here is no longer
        /// returned by them even while a link or relation still names it.
        /// </summary>
        private ConcurrentDictionary<string, BulkEntity> _entitiesByOriginKey;
        private PrimaryKeyHierarchy _hierarchy;
        /// <summary>
        /// Import id: written into the BulkImportId column of every DataTable and used by
        /// ConnectionString, Id and the hierarchy table.
        /// </summary>
        private Guid _id;
        /// <summary>
        /// Keyed by item: the links that tie that item to diagrams.
        /// </summary>
        private ReadOnlyDictionary<BulkPrimaryKey, IEnumerable<BulkLink>> _linkedDiagrams;
        /// <summary>
        /// Keyed by diagram: the links to its items.
        /// </summary>
        private ReadOnlyDictionary<BulkPrimaryKey, IEnumerable<BulkLink>> _linkedItems;
        /// <summary>
        /// Keyed by the (diagram, item) pair, for AreLinked.
        /// </summary>
        private ReadOnlyDictionary<Tuple<BulkPrimaryKey, BulkPrimaryKey>, BulkLink> _linksDict;
        /// <summary>
        /// Keyed by user: the memberships that name the user.
        /// </summary>
        private ReadOnlyDictionary<BulkPrimaryKey, IEnumerable<BulkMembership>> _memberOf;
        /// <summary>
        /// Keyed by user group: the memberships that name the group.
        /// </summary>
        private ReadOnlyDictionary<BulkPrimaryKey, IEnumerable<BulkMembership>> _members;
        /// <summary>
        /// Next free index for a new BulkPrimaryKey; starts at 0 and is read and advanced only
        /// under lock in GetNewBulkPrimaryKeyIndex.
        /// </summary>
        private int _newBulkPrimaryKeyIndex;
        /// <summary>
        /// Slave key to master keys. An entity that has redirects is judged by its masters'
        /// permission holders, not its own.
        /// </summary>
        private RedirectSlaveToMasters<IPrimaryKey> _permissionRedirects;
        /// <summary>
        /// Entity key to a map of user key to PermissionsHolder. An entity with no entry here falls
        /// back to default permissions in IsPermitted.
        /// </summary>
        private EntityUserPermissions<BulkPrimaryKey> _permissions;
        /// <summary>
        /// Keyed by the (source, target) pair, so at most one item relation is found per ordered
        /// pair.
        /// </summary>
        private ReadOnlyDictionary<Tuple<BulkPrimaryKey, BulkPrimaryKey>, BulkRelation> _relatedItemsDict;
        private ReadOnlyDictionary<Tuple<BulkPrimaryKey, BulkPrimaryKey>, BulkRelation> _relatedShapesDict;
        private ReadOnlyDictionary<BulkPrimaryKey, IEnumerable<BulkRelation>> _relatedTargetShapes;
        /// <summary>
        /// Local overlay for storage objects. A key with a null value is a tombstone that hides the
        /// TargetStorage value with the same key.
        /// </summary>
        private ThreadsafeDictionary<string, StorageObjectEntry> _storageObjects;
        /// <summary>
        /// The latest transaction; BeginTransaction keeps at most one active at a time.
        /// </summary>
        private BulkTransaction _transaction;
        private ReadOnlyDictionary<IPrimaryKey, BulkUser> _usersByPrimaryKey;
        /// <summary>
        /// Entity types the fast path in Search(ISearchArgs) can scan from its typed sets.
        /// </summary>
        private readonly Type[] _optimizedSearchTypes = { typeof(IItem), typeof(IShape), typeof(IDiagram) };

        /// <summary>
        /// Builds every set first and only then the indexes over them, because each index is
        /// created from its set. Both public constructors run this before they assign
        /// TargetStorage.
        /// </summary>
        private BulkData()
        {
            // Important always first
            this._id = Guid.NewGuid();
            this._newBulkPrimaryKeyIndex = 0;

            this.AttributeDisplays = new SyncableHashSet<BulkAttributeDisplay>();
            this.Attributes = new SyncableHashSet<BulkAttribute>();
            this.Diagrams = new SyncableHashSet<BulkDiagram>();
            this.Files = new SyncableHashSet<BulkFile>();
            this.Folders = new SyncableHashSet<BulkFolder>();
            this.FontStyles = new SyncableHashSet<BulkFontStyle>();
            this.ItemRelations = new SyncableHashSet<BulkRelation>();
            this.Items = new SyncableHashSet<BulkItem>();
            this.Lanes = new SyncableHashSet<BulkLane>();
            this.Links = new SyncableHashSet<BulkLink>();
            this.Memberships = new SyncableHashSet<BulkMembership>();
            this.ShapeRelations = new SyncableHashSet<BulkRelation>();
            this.Shapes = new SyncableHashSet<BulkShape>();
            this.UserGroups = new SyncableHashSet<BulkUserGroup>();
            this.Users = new SyncableHashSet<BulkUser>();

            this._permissionRedirects = RedirectSlaveToMasters<IPrimaryKey>.Create(true);
            this._permissions = EntityUserPermissions<BulkPrimaryKey>.Create(true);
            this._entitiesByOriginKey = new ConcurrentDictionary<string, BulkEntity>();
            this.StorableByPrimaryKey = new ConcurrentDictionary<IPrimaryKey, BulkStorable>();
            this._storageObjects = new ThreadsafeDictionary<string, StorageObjectEntry>();

            // Example keys: "BulkImport::I42" is entity 42; "BulkImport::I42__Name" is a display
            // of type "Name"; "BulkImport::I42__Name__en-US" is an attribute with type "Name" and
            // culture "en-US". Display types may not contain "__", so three-part keys fall through
            // to the attribute pattern.
            this._getEntityRegex = new Regex("^BulkImport::I(?<KeyIndex>[0-9]*)$");
            this._getAttributeDisplayRegex = new Regex("^BulkImport::I(?<KeyIndex>[0-9]*)__(?<Type>(?:(?!__).)*)$");
            this._getAttributeRegex = new Regex("^BulkImport::I(?<KeyIndex>[0-9]*)__(?<Type>.*)__(?<Culture>.*)$");

            // Load, Delete and the public ByPrimaryKey properties read these per-type indexes.
            // Delete removes entries from the sets and finds the entry to remove through these
            // indexes.
            this._attributesByPrimaryKey = this.Attributes.CreateDictionary(a => a.PrimaryKey);
            this.AttributesByEntityPrimaryKey = this.Attributes.CreateGroupedDictionary(a => a.Entity.PrimaryKey);
            this.AttributeDisplaysByPrimaryKey = this.AttributeDisplays.CreateDictionary(a => a.PrimaryKey);
            this._attributeDisplaysByShape = this.AttributeDisplays.CreateGroupedDictionary(a => a.ShapeKey);
            this.DiagramsByPrimaryKey = this.Diagrams.CreateDictionary(d => d.PrimaryKey);
            this.FilesByPrimaryKey = this.Files.CreateDictionary(f => f.PrimaryKey);
            this.FoldersByPrimaryKey = this.Folders.CreateDictionary(f => f.PrimaryKey);
            this.FontStylesByPrimaryKey = this.FontStyles.CreateDictionary(f => f.PrimaryKey);
            this.ItemsByPrimaryKey = this.Items.CreateDictionary(i => i.PrimaryKey);
            this.LanesByPrimaryKey = this.Lanes.CreateDictionary(l => l.PrimaryKey);
            this.ShapesByPrimaryKey = this.Shapes.CreateDictionary(s => s.PrimaryKey);
            this._usersByPrimaryKey = this.Users.CreateDictionary(u => u.PrimaryKey);
            this.UserGroupsByPrimaryKey = this.UserGroups.CreateDictionary(u => u.PrimaryKey);

            // Plain dictionaries, not derived from the sets. Nothing here fills them, and they are
            // exposed for other code to maintain.
            this.DiagramLanes = new Dictionary<IPrimaryKey, List<BulkLane>>();
            this.DiagramShapes = new Dictionary<IPrimaryKey, List<BulkShape>>();
            this.ItemShapes = new Dictionary<IPrimaryKey, HashSet<BulkShape>>();

            // Grouped indexes are named for the direction of lookup. For example, _linkedItems is
            // keyed by diagram and answers which items that diagram links.
            this._linkedItems = this.Links.CreateGroupedDictionary(l => l.Diagram.BulkPrimaryKey);
            this._linkedDiagrams = this.Links.CreateGroupedDictionary(l => l.Item.BulkPrimaryKey);
            this._linksDict = this.Links.CreateDictionary(l => Tuple.Create(l.Diagram.BulkPrimaryKey, l.Item.BulkPrimaryKey));
            this._members = this.Memberships.CreateGroupedDictionary(r => r.UserGroup.BulkPrimaryKey);
            this._memberOf = this.Memberships.CreateGroupedDictionary(r => r.User.BulkPrimaryKey);
            // RelatedSourceItems is keyed by the relation's target, so for an item it yields the
            // relations that point at it and thus its sources. RelatedTargetItems is the reverse.
            this.RelatedSourceItems = this.ItemRelations.CreateGroupedDictionary(r => r.Target.BulkPrimaryKey);
            this.RelatedTargetItems = this.ItemRelations.CreateGroupedDictionary(r => r.Source.BulkPrimaryKey);
            this._relatedItemsDict = this.ItemRelations.CreateDictionary(r => Tuple.Create(r.Source.BulkPrimaryKey, r.Target.BulkPrimaryKey));
            this.RelatedSourceShapes = this.ShapeRelations.CreateGroupedDictionary(r => r.Target.BulkPrimaryKey);
            this._relatedTargetShapes = this.ShapeRelations.CreateGroupedDictionary(r => r.Source.BulkPrimaryKey);
            this._relatedShapesDict = this.ShapeRelations.CreateDictionary(r => Tuple.Create(r.Source.BulkPrimaryKey, r.Target.BulkPrimaryKey));

            // The hierarchy is built last, once every set and index exists, and receives this
            // store.
            this._hierarchy = new PrimaryKeyHierarchy(this);
        }

        #endregion

        #region Properties

        /// <summary>
        /// These three properties are set only by Execute with an
        /// ISetRelationAttributeTypesCommand. Until then they are null, and
        /// RemoveOriginKeyFromRelationAttributes returns without doing anything.
        /// </summary>
        public HashSet<string> AllEntityTypeStringsWithRelationAttribute { get; private set; }

        public HashSet<Type> AllEntityTypesWithRelationAttribute { get; private set; }

        public Dictionary<string, bool> AllRelationAttributeTypes { get; private set; }

        [XmlIgnore]
        public SyncableHashSet<BulkAttributeDisplay> AttributeDisplays { get; private set; }

        [XmlIgnore]
        public ReadOnlyDictionary<IPrimaryKey, BulkAttributeDisplay> AttributeDisplaysByPrimaryKey { get; private set; }

        [XmlIgnore]
        public ReadOnlyDictionary<IPrimaryKey, IEnumerable<BulkAttributeDisplay>> AttributeDisplaysByShape => this._attributeDisplaysByShape;

        [XmlIgnore]
        public SyncableHashSet<BulkAttribute> Attributes { get; private set; }

        [XmlIgnore]
        public ReadOnlyDictionary<IPrimaryKey, IEnumerable<BulkAttribute>> AttributesByEntityPrimaryKey { get; private set; }

        [XmlIgnore]
        public ReadOnlyDictionary<IPrimaryKey, BulkAttribute> AttributesByPrimaryKey => this._attributesByPrimaryKey;

        /// <summary>
        /// "id=" followed by the import Guid in "N" format: 32 hex digits with no hyphens. Id uses
        /// the default hyphenated format.
        /// </summary>
        [XmlIgnore]
        public string ConnectionString => $"id={this._id:N}";

        [XmlIgnore]
        public Dictionary<IPrimaryKey, List<BulkLane>> DiagramLanes { get; private set; }

        [XmlIgnore]
        public SyncableHashSet<BulkDiagram> Diagrams { get; private set; }

        [XmlIgnore]
        public ReadOnlyDictionary<IPrimaryKey, BulkDiagram> DiagramsByPrimaryKey { get; private set; }

        [XmlIgnore]
        public Dictionary<IPrimaryKey, List<BulkShape>> DiagramShapes { get; private set; }

        [XmlIgnore]
        public SyncableHashSet<BulkFile> Files { get; private set; }

        [XmlIgnore]
        public ReadOnlyDictionary<IPrimaryKey, BulkFile> FilesByPrimaryKey { get; private set; }

        [XmlIgnore]
        public SyncableHashSet<BulkFolder> Folders { get; private set; }

        [XmlIgnore]
        public ReadOnlyDictionary<IPrimaryKey, BulkFolder> FoldersByPrimaryKey { get; private set; }

        /// <summary>
        /// Covers all font styles, persistent or not; PersistentFontStyleData is the exported
        /// subset.
        /// </summary>
        [XmlIgnore]
        public List<BulkFontStyleData> FontStyleData => this.FontStyles.SelectMany(f => f.GetAllFontStyleData()).ToList();

        [XmlIgnore]
        public SyncableHashSet<BulkFontStyle> FontStyles { get; private set; }

        [XmlIgnore]
        public ReadOnlyDictionary<IPrimaryKey, BulkFontStyle> FontStylesByPrimaryKey { get; private set; }

        [XmlIgnore]
        public string Id => this._id.ToString();

        /// <summary>
        /// Sums twelve sets, leaving out ItemRelations, ShapeRelations and Memberships, so a store
        /// holding only those still reports empty.
        /// </summary>
        [XmlIgnore]
        public bool IsEmpty => this.Attributes.Count + this.AttributeDisplays.Count + this.Diagrams.Count + this.Files.Count + this.Folders.Count + this.FontStyles.Count + this.Items.Count + this.Lanes.Count + this.Links.Count + this.Shapes.Count + this.Users.Count + this.UserGroups.Count == 0;

        /// <summary>
        /// Always false, even while a transaction from BeginTransaction is active.
        /// </summary>
        [XmlIgnore]
        public bool IsInTransaction => false;

        [XmlIgnore]
        public SyncableHashSet<BulkRelation> ItemRelations { get; private set; }

        [XmlIgnore]
        public SyncableHashSet<BulkItem> Items { get; private set; }

        [XmlIgnore]
        public ReadOnlyDictionary<IPrimaryKey, BulkItem> ItemsByPrimaryKey { get; private set; }

        [XmlIgnore]
        public Dictionary<IPrimaryKey, HashSet<BulkShape>> ItemShapes { get; private set; }

        public bool KeepDataOnError { get; set; }

        [XmlIgnore]
        public SyncableHashSet<BulkLane> Lanes { get; private set; }

        [XmlIgnore]
        public ReadOnlyDictionary<IPrimaryKey, BulkLane> LanesByPrimaryKey { get; private set; }

        [XmlIgnore]
        public SyncableHashSet<BulkLink> Links { get; private set; }

        [XmlIgnore]
        public SyncableHashSet<BulkMembership> Memberships { get; private set; }

        /// <summary>
        /// Each Persistent list is rebuilt on every get by filtering on IsPersistent, so it
        /// reflects flags at read time, and adding to the returned list changes nothing.
        /// </summary>
        [XmlArray("AttributeDisplays")]
        [XmlArrayItem("AttributeDisplay")]
        public List<BulkAttributeDisplay> PersistentAttributeDisplays => this.AttributeDisplays.Where(i => i.IsPersistent).ToList();

        /// <summary>
        /// Marked XmlIgnore; attributes reach XML only through BulkAttributesProxy, but this list
        /// feeds the attribute DataTable.
        /// </summary>
        [XmlIgnore]
        public List<BulkAttribute> PersistentAttributes => this.Attributes.Where(i => i.IsPersistent).ToList();

        [XmlArray("Diagrams")]
        [XmlArrayItem("Diagram")]
        public List<BulkDiagram> PersistentDiagrams => this.Diagrams.Where(i => i.IsPersistent).ToList();

        /// <summary>
        /// Files are kept out of the XML; their bytes reach only the BulkFile DataTable.
        /// </summary>
        [XmlIgnore]
        public List<BulkFile> PersistentFiles => this.Files.Where(f => f.IsPersistent).ToList();

        [XmlArray("Folders")]
        [XmlArrayItem("Folder")]
        public List<BulkFolder> PersistentFolders => this.Folders.Where(i => i.IsPersistent).ToList();

        /// <summary>
        /// Expands only persistent font styles, so a transient style's data is neither serialized
        /// nor exported.
        /// </summary>
        [XmlArray("FontStyleData")]
        [XmlArrayItem("FontStyleData")]
        public List<BulkFontStyleData> PersistentFontStyleData => this.PersistentFontStyles.SelectMany(f => f.GetAllFontStyleData()).ToList();

        [XmlArray("FontStyles")]
        [XmlArrayItem("FontStyle")]
        public List<BulkFontStyle> PersistentFontStyles => this.FontStyles.Where(i => i.IsPersistent).ToList();

        /// <summary>
        /// A relation is exported only when both ends are persistent; one transient end drops it
        /// from both the XML and the DataTable. Links and memberships below follow the same rule.
        /// </summary>
        [XmlArray("ItemRelations")]
        [XmlArrayItem("ItemRelation")]
        public List<BulkRelation> PersistentItemRelations => this.ItemRelations.Where(r => r.Source.IsPersistent && r.Target.IsPersistent).ToList();

        [XmlArray("Items")]
        [XmlArrayItem("Item")]
        public List<BulkItem> PersistentItems => this.Items.Where(i => i.IsPersistent).ToList();

        [XmlArray("Lanes")]
        [XmlArrayItem("Lane")]
        public List<BulkLane> PersistentLanes => this.Lanes.Where(i => i.IsPersistent).ToList();

        [XmlArray("Links")]
        [XmlArrayItem("Link")]
        public List<BulkLink> PersistentLinks => this.Links.Where(l => l.Diagram.IsPersistent && l.Item.IsPersistent).ToList();

        [XmlArray("Memberships")]
        [XmlArrayItem("Membership")]
        public List<BulkMembership> PersistentMemberships => this.Memberships.Where(m => m.User.IsPersistent && m.UserGroup.IsPersistent).ToList();

        [XmlArray("ShapeRelations")]
        [XmlArrayItem("ShapeRelation")]
        public List<BulkRelation> PersistentShapeRelations => this.ShapeRelations.Where(r => r.Source.IsPersistent && r.Target.IsPersistent).ToList();

        [XmlArray("Shapes")]
        [XmlArrayItem("Shape")]
        public List<BulkShape> PersistentShapes => this.Shapes.Where(i => i.IsPersistent).ToList();

        [XmlArray("UserGroups")]
        [XmlArrayItem("UserGroup")]
        public List<BulkUserGroup> PersistentUserGroups => this.UserGroups.Where(i => i.IsPersistent).ToList();

        [XmlArray("Users")]
        [XmlArrayItem("User")]
        public List<BulkUser> PersistentUsers => this.Users.Where(i => i.IsPersistent).ToList();

        [XmlIgnore]
        public ReadOnlyDictionary<BulkPrimaryKey, IEnumerable<BulkRelation>> RelatedSourceItems { get; private set; }

        [XmlIgnore]
        public ReadOnlyDictionary<BulkPrimaryKey, IEnumerable<BulkRelation>> RelatedSourceShapes { get; private set; }

        [XmlIgnore]
        public ReadOnlyDictionary<BulkPrimaryKey, IEnumerable<BulkRelation>> RelatedTargetItems { get; private set; }

        [XmlIgnore]
        public ReadOnlyDictionary<BulkPrimaryKey, IEnumerable<BulkRelation>> RelatedTargetShapes => this._relatedTargetShapes;

        /// <summary>
        ///     When true it disables the removal of Origin Keys from relation attributes
        ///     by default the OriginKeys of all removed relationElements are removed from relationAttributes
        /// </summary>
        public bool RemoveOriginKeysFromRelationAttributesDisabled { get; set; }

        /// <summary>
        /// Fixed at 0.
        /// </summary>
        [XmlIgnore]
        public int SchemaVersion => 0;

        [XmlIgnore]
        public SyncableHashSet<BulkRelation> ShapeRelations { get; private set; }

        [XmlIgnore]
        public SyncableHashSet<BulkShape> Shapes { get; private set; }

        [XmlIgnore]
        public ReadOnlyDictionary<IPrimaryKey, BulkShape> ShapesByPrimaryKey { get; private set; }

        /// <summary>
        /// Shared primary-key map that Delete clears for each deleted key; nothing else in this
        /// class adds to it.
        /// </summary>
        [XmlIgnore]
        public ConcurrentDictionary<IPrimaryKey, BulkStorable> StorableByPrimaryKey { get; private set; }

        [XmlIgnore]
        public SyncableHashSet<BulkUserGroup> UserGroups { get; private set; }

        [XmlIgnore]
        public ReadOnlyDictionary<IPrimaryKey, BulkUserGroup> UserGroupsByPrimaryKey { get; private set; }

        [XmlIgnore]
        public SyncableHashSet<BulkUser> Users { get; private set; }

        [XmlIgnore]
        public ReadOnlyDictionary<IPrimaryKey, BulkUser> UsersByPrimaryKey => this._usersByPrimaryKey;

        /// <summary>
        /// Optional backing store; may be null when the public constructor received null.
        /// </summary>
        internal ApplicationLayerStorage TargetStorage { get; }

        #endregion

        #region Events

        /// <summary>
        /// Raised only through OnStorageChanged, which no method here calls.
        /// </summary>
        public event StorageChangedEventHandler StorageChanged;

        #endregion

        #region Methods

        /// <summary>
        /// Both keys must be BulkPrimaryKeys, otherwise ParameterException. After this call the
        /// slave is judged by the master's holders. The slave's own holder counts only if it is
        /// also its own master, which SetEntityPermissions arranges.
        /// </summary>
        public bool AddPermissionRedirect(IPrimaryKey slaveKey, IPrimaryKey masterKey)
        {
            var master = masterKey as BulkPrimaryKey;
            if (master == null)
            {
                throw new ParameterException(nameof(masterKey), nameof(AddPermissionRedirect));
            }

            var slave = slaveKey as BulkPrimaryKey;
            if (slave == null)
            {
                throw new ParameterException(nameof(slaveKey), nameof(AddPermissionRedirect));
            }

            this._permissionRedirects.AddRedirect(slave, master);
            return true;
        }

        /// <summary>
        /// Merges an existing redirect table into this one and always reports success.
        /// </summary>
        public bool AddPermissionRedirects(RedirectSlaveToMasters<IPrimaryKey> slaveToMasterRedirects)
        {
            this._permissionRedirects.AggregateWith(slaveToMasterRedirects);
            return true;
        }

        /// <summary>
        /// MethodImplOptions.Synchronized locks this instance, the same monitor
        /// GetNewBulkPrimaryKeyIndex takes, so concurrent callers cannot both create a transaction.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public ITransaction BeginTransaction()
        {
            // While the current transaction is active, the caller gets null rather than a nested
            // transaction. An inactive one is discarded and replaced.
            if (this._transaction != null)
            {
                if (this._transaction.IsActive)
                {
                    return null;
                }

                this._transaction = null;
            }

            this._transaction = new BulkTransaction(this);
            return this._transaction;
        }

        /// <summary>
        /// Removes each entity's explicit holder map. Non-bulk keys are ignored and duplicates
        /// collapse through Distinct; redirects stay, so an entity whose master still has holders
        /// keeps those.
        /// </summary>
        public bool ClearPermissions(IEnumerable<IPrimaryKey> entityPrimaryKeys)
        {
            foreach (var entityPk in entityPrimaryKeys.OfType<BulkPrimaryKey>().Distinct())
            {
                this._permissions.TryRemove(entityPk, out var _);
            }

            return true;
        }

        /// <summary>
        /// For each withdrawn entity where the source user has an explicit holder, that holder is
        /// copied to the target user. Entries are cast with as, so each must be a BulkEntity.
        /// </summary>
        public void CopyPermissionsFromUserToUser(IUser sourceUser, IUser targetUser, IEnumerable<IEntity> withdrawnEntities)
        {
            var sourceBulkUser = sourceUser as BulkUser;
            if (sourceBulkUser == null)
            {
                throw new ParameterException(nameof(sourceUser), nameof(CopyPermissionsFromUserToUser));
            }

            var targetBulkUser = targetUser as BulkUser;
            if (targetUser == null)
            {
                throw new ParameterException(nameof(targetUser), nameof(CopyPermissionsFromUserToUser));
            }

            if (withdrawnEntities == null)
            {
                throw new ParameterException(nameof(withdrawnEntities), nameof(CopyPermissionsFromUserToUser));
            }

            foreach (var withdrawnBulkEntity in withdrawnEntities.Select(e => e as BulkEntity))
            {
                if (this._permissions.TryGetValue(withdrawnBulkEntity.BulkPrimaryKey, out var entityUserPermissions)
                    && entityUserPermissions.TryGetValue(sourceBulkUser.BulkPrimaryKey, out var permissionsHolder))
                {
                    // The single-user map is passed with only the target's key as the user list,
                    // so other users' holders on the entity stay untouched. SetEntityPermissions
                    // also makes the entity its own only master.
                    var permissionDictionaryForUser = UserPermissions<IPrimaryKey>.Create(true);
                    permissionDictionaryForUser.SetPermissions(targetUser.PrimaryKey, permissionsHolder);

                    this.SetEntityPermissions(targetBulkUser.PrimaryKey.YieldThis(), withdrawnBulkEntity.PrimaryKey, permissionDictionaryForUser);
                }
            }
        }

        /// <summary>
        /// Runs the full filtered find with no limit (-1) and OpenElement permission checks, then
        /// counts the results, so the cost matches a full search.
        /// </summary>
        public int Count(ViewFilter attributeFilter, CultureInfo culture, IEnumerable<Type> entityTypeFilter, IEnumerable<string> typeStringFilter)
        {
            return Enumerable.Count(StorageFindEntitiesUtility.FindEntities(this, Enumerable.Empty<OrderByAttribute>(), -1, entityTypeFilter, typeStringFilter, attributeFilter, culture, null, null, null, LastVersionStrategy.DetectFromRole, PermissionType.OpenElement));
        }

        /// <summary>
        /// Produces thirteen tables: key mappings, attributes, diagrams, item relations, items,
        /// links, memberships, shape relations, shapes, user groups, users, files, then the
        /// hierarchy. Each carries this import's id and the tenant as column defaults.
        /// </summary>
        public IEnumerable<DataTable> CreateDataTables(string tenant, List<ISetBulkDataKeyMappingsCommand.KeyMapping> keyMappings)
        {
            var tables = new List<DataTable>();

            var mappingTable = this.CreateKeyMappingDataTable(tenant, keyMappings);
            tables.Add(mappingTable);

            var attributesTable = this.CreateAttributeDataTable(tenant);
            tables.Add(attributesTable);

            var diagramsTable = this.CreateDiagramDataTable(tenant);
            tables.Add(diagramsTable);

            var itemRelationsTable = this.CreateItemRelationDataTable(tenant);
            tables.Add(itemRelationsTable);

            var itemsTable = this.CreateItemDataTable(tenant);
            tables.Add(itemsTable);

            var linksTable = this.CreateLinkDataTable(tenant);
            tables.Add(linksTable);

            var membershipsTable = this.CreateMembershipDataTable(tenant);
            tables.Add(membershipsTable);

            var shapeRelationsTable = this.CreateShapeRelationDataTable(tenant);
            tables.Add(shapeRelationsTable);

            var shapesTable = this.CreateShapeDataTable(tenant);
            tables.Add(shapesTable);

            var userGroupsTable = this.CreateUserGroupDataTable(tenant);
            tables.Add(userGroupsTable);

            var usersTable = this.CreateUserDataTable(tenant);
            tables.Add(usersTable);

            var filesTable = this.CreateFilesDataTable(tenant);
            tables.Add(filesTable);

            // The hierarchy builds its own table but receives the same tenant and import id, so
            // every table of one export shares both.
            var hierarchyTable = this._hierarchy.CreateBulkHierarchyDataTable(tenant, this._id);
            tables.Add(hierarchyTable);

            return tables;
        }

        public IDisposable CreateLoadReferencedEntitiesScope(LoadReferencesDepth depth)
        {
            return null; // not supported by bulk data
        }

        /// <summary>
        /// Returns the entity's existing attribute for this type and culture when there is one, so
        /// repeated calls do not stack duplicates. Only a missing attribute is created and added.
        /// </summary>
        public IAttribute CreateTransientAttribute(IEntity entity, string type, CultureInfo culture)
        {
            if (!(entity is BulkEntity))
            {
                throw new NotSupportedException();
            }

            var bulkEntity = entity as BulkEntity;
            var newAttribute = bulkEntity.GetAttribute(type, culture) as BulkAttribute;
            if (newAttribute == null)
            {
                newAttribute = new BulkAttribute((BulkEntity) entity, type, culture);
                this.Attributes.Add(newAttribute);
            }

            return newAttribute;
        }

        /// <summary>
        /// Unlike CreateTransientAttribute, this checks for no existing display and adds a new one
        /// on every call.
        /// </summary>
        public IAttributeDisplay CreateTransientAttributeDisplay(IShape shape, string type)
        {
            if (!(shape is BulkShape))
            {
                throw new NotSupportedException();
            }

            var newAttributeDisplay = new BulkAttributeDisplay((BulkShape) shape, type);
            this.AttributeDisplays.Add(newAttributeDisplay);
            return newAttributeDisplay;
        }

        /// <summary>
        /// Each CreateTransient method gives the new entity an origin key through EnsureOriginKey
        /// before adding it to its set. Export still waits on StoreWithDependencies to set
        /// IsPersistent.
        /// </summary>
        public IDiagram CreateTransientDiagram()
        {
            var newDiagram = new BulkDiagram(this).EnsureOriginKey();
            this.Diagrams.Add(newDiagram);
            return newDiagram;
        }

        public IFile CreateTransientFile(string name, byte[] data)
        {
            var newFile = new BulkFile(this, name, data).EnsureOriginKey();
            this.Files.Add(newFile);
            return newFile;
        }

        public IFolder CreateTransientFolder()
        {
            var newFolder = new BulkFolder(this).EnsureOriginKey();
            this.Folders.Add(newFolder);
            return newFolder;
        }

        public IFontStyle CreateTransientFontStyle()
        {
            var newFontStyle = new BulkFontStyle(this).EnsureOriginKey();
            this.FontStyles.Add(newFontStyle);
            return newFontStyle;
        }

        public IItem CreateTransientItem(ItemKind kind)
        {
            var newItem = new BulkItem(this, kind).EnsureOriginKey();
            this.Items.Add(newItem);
            return newItem;
        }

        public ILane CreateTransientLane()
        {
            var newLane = new BulkLane(this).EnsureOriginKey();
            this.Lanes.Add(newLane);
            return newLane;
        }

        public IShape CreateTransientShape()
        {
            var newShape = new BulkShape(this).EnsureOriginKey();
            this.Shapes.Add(newShape);
            return newShape;
        }

        public IUser CreateTransientUser(string name)
        {
            var newUser = new BulkUser(this, name).EnsureOriginKey();
            this.Users.Add(newUser);
            return newUser;
        }

        public IUserGroup CreateTransientUserGroup()
        {
            var newUserGroup = new BulkUserGroup(this).EnsureOriginKey();
            this.UserGroups.Add(newUserGroup);
            return newUserGroup;
        }

        /// <summary>
        /// Single delete: removing the origin key from relation attributes happens here unless the
        /// RemoveOriginKeysFromRelationAttributesDisabled flag is set.
        /// </summary>
        public void Delete(IPrimaryKey primaryKey)
        {
            this.Delete(primaryKey, !this.RemoveOriginKeysFromRelationAttributesDisabled);
        }

        /// <summary>
        /// Deletes each non-null entity without touching relation attributes, then strips all their
        /// origin keys in one pass. That runs one attribute search instead of one per entity, and
        /// it uses the entities' origin keys after they are gone from the index.
        /// </summary>
        public void Delete(IEnumerable<IEntity> entitiesToDelete)
        {
            foreach (var e in entitiesToDelete.CheckNull().ExcludeNullValues())
            {
                this.Delete(e.PrimaryKey, false);
            }

            if (!this.RemoveOriginKeysFromRelationAttributesDisabled)
            {
                this.RemoveOriginKeyFromRelationAttributes(entitiesToDelete);
            }
        }

        /// <summary>
        /// Disposing nulls every collection, so any later member call on this instance dereferences
        /// null.
        /// </summary>
        public void Dispose()
        {
            this.Dispose(true);

            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// A trailing "*" turns the key into a prefix. Every matching key, whether in the target or
        /// stored locally, gets a null tombstone, so GetObject and GetAllObjects hide it.
        /// </summary>
        public void DropObject(string key)
        {
            if (string.IsNullOrWhiteSpace(key))
            {
                throw new ParameterException(nameof(key), nameof(DropObject));
            }

            // Example: "layout.*" becomes prefix "layout.". TrimEnd removes every trailing star,
            // so "a**" becomes prefix "a".
            if (key.EndsWith("*", StringComparison.Ordinal))
            {
                key = key.TrimEnd('*');
                var storageKeySet = new HashSet<string>();

                if (this.TargetStorage != null)
                {
                    foreach (var targetStorageObjectEntry in this.TargetStorage.GetAllObjects().Where(x => x.Key.StartsWith(key, StringComparison.Ordinal)))
                    {
                        storageKeySet.Add(targetStorageObjectEntry.Key);
                    }
                }

                foreach (var storageKey in this._storageObjects.Keys.Where(x => x.StartsWith(key, StringComparison.Ordinal)))
                {
                    storageKeySet.Add(storageKey);
                }

                foreach (var storageKey in storageKeySet)
                {
                    // Each key is stored with a null entry rather than removed, so
                    // GetAllDroppedObjectKeys can report it and GetAllObjects can remove the
                    // target's value.
                    this._storageObjects.AddOrUpdate(storageKey, k2 => null, (k2, v) => null);
                }
            }
            else
            {
                this._storageObjects.AddOrUpdate(key, k2 => null, (k2, v) => null);
            }
        }

        public void DropObject(Type objectType, string key)
        {
            if (objectType == null)
            {
                throw new ParameterException(nameof(objectType), nameof(DropObject));
            }

            // Builds the same storage key that SetObject and GetObject use for this type and key,
            // so a drop here matches a value stored there.
            var storageKey = this.TypeKey(objectType, key);

            this.DropObject(storageKey);
        }

        /// <summary>
        /// Dispatches on CommandType. A type that matches but whose object fails the cast falls
        /// through the later checks and ends in false, as do unknown commands.
        /// </summary>
        public bool Execute(ICommandArgs args)
        {
            if (args == null)
            {
                throw new ArgumentNullException(nameof(args));
            }

            // A plain ICommandArgs asks which commands are supported; the answer lists the five
            // handled below.
            if (args.CommandType == typeof(ICommandArgs))
            {
                args.SupportedCommandTypes = new[] { typeof(ICommandArgs), typeof(IViewArgs), typeof(IFindArgs), typeof(ISearchArgs), typeof(ISetRelationAttributeTypesCommand) };
                return true;
            }

            if (args.CommandType == typeof(IViewArgs))
            {
                var viewArgs = args as IViewArgs;
                if (viewArgs != null)
                {
                    return this.Search(viewArgs);
                }
            }

            if (args.CommandType == typeof(IFindArgs))
            {
                var findArgs = args as IFindArgs;
                if (findArgs != null)
                {
                    return this.Search(findArgs);
                }
            }

            if (args.CommandType == typeof(ISearchArgs))
            {
                var searchArgs = args as ISearchArgs;
                if (searchArgs != null)
                {
                    if (searchArgs.IsEmpty())
                    {
                        // An empty search still runs, but a warning with the current stack trace
                        // is logged to find its caller.
                        LoggingUtility.LogWarning(ExternalServices.SystemEventLog, 0, "Empty searches should not be used. StackTrace: {0}", new StackTrace().ToString());
                    }

                    return this.Search(searchArgs);
                }
            }

            if (args.CommandType == typeof(ISetRelationAttributeTypesCommand))
            {
                var setRelationAttributeTypesCommand = args as ISetRelationAttributeTypesCommand;
                if (setRelationAttributeTypesCommand != null)
                {
                    // Stores the relation-attribute type information that
                    // RemoveOriginKeyFromRelationAttributes needs to find and rewrite attributes.
                    this.AllRelationAttributeTypes = setRelationAttributeTypesCommand.RelationAttributeTypes;
                    this.AllEntityTypesWithRelationAttribute = setRelationAttributeTypesCommand.EntityTypes;
                    this.AllEntityTypeStringsWithRelationAttribute = setRelationAttributeTypesCommand.TypeStrings;
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Returns a key bound to this store, or null when no pattern matches. Empty digits or a
        /// number too large for int fail TryParse and also give null; for example, "BulkImport::I"
        /// matches the entity pattern but yields null.
        /// </summary>
        public IPrimaryKey FromKeyString(string key)
        {
            Match m = this._getEntityRegex.Match(key);
            if (m.Success)
            {
                string keyIndexString = m.Groups["KeyIndex"].Value;
                if (!int.TryParse(keyIndexString, out var keyIndex))
                {
                    return null;
                }

                return new BulkPrimaryKey(this, keyIndex);
            }

            m = this._getAttributeDisplayRegex.Match(key);
            if (m.Success)
            {
                string keyIndexString = m.Groups["KeyIndex"].Value;
                if (!int.TryParse(keyIndexString, out var keyIndex))
                {
                    return null;
                }

                string type = m.Groups["Type"].Value;
                return new BulkPrimaryKey(this, keyIndex, type);
            }

            // Type is greedy, so "BulkImport::I1__a__b__c" yields type "a__b" and culture "c".
            m = this._getAttributeRegex.Match(key);
            if (m.Success)
            {
                string keyIndexString = m.Groups["KeyIndex"].Value;
                if (!int.TryParse(keyIndexString, out var keyIndex))
                {
                    return null;
                }

                string type = m.Groups["Type"].Value;
                string cultureString = m.Groups["Culture"].Value;

                return new BulkPrimaryKey(this, keyIndex, type, cultureString);
            }

            return null;
        }

        /// <summary>
        /// Returns two documents: the store itself, which leaves out attributes and files, and the
        /// persistent non-file attributes through the proxy.
        /// </summary>
        public (string bulkDataXml, string bulkAttributeXml) GenerateXmlStrings()
        {
            var hoistedBulkAttributes = new BulkAttributesProxy(this);

            var xmlBulkData = this.ToXml();
            var xmlBulkAttributes = hoistedBulkAttributes.ToXml();

            return (xmlBulkData, xmlBulkAttributes);
        }

        /// <summary>
        /// Tombstones produce no object and are skipped, so only values set locally are returned,
        /// including ones set to null.
        /// </summary>
        public IEnumerable<StorageObject> GetAllChangedObjects()
        {
            return this._storageObjects.Values.Select(e => e?.CreateStorageObject()).ExcludeNullValues();
        }

        /// <summary>
        /// Local keys marked dropped by DropObject.
        /// </summary>
        public IEnumerable<string> GetAllDroppedObjectKeys()
        {
            return this._storageObjects.Where(kvp => kvp.Value == null).Select(kvp => kvp.Key);
        }

        /// <summary>
        /// Copies the target's objects, then applies local entries on top: set values replace the
        /// target's and tombstones remove them.
        /// </summary>
        public IDictionary<string, StorageObject> GetAllObjects()
        {
            Dictionary<string, StorageObject> result;
            if (this.TargetStorage != null)
            {
                result = new Dictionary<string, StorageObject>(this.TargetStorage.GetAllObjects());
            }
            else
            {
                result = new Dictionary<string, StorageObject>();
            }

            foreach (var storageObject in this._storageObjects)
            {
                if (storageObject.Value != null)
                {
                    result[storageObject.Key] = storageObject.Value.CreateStorageObject();
                }
                else
                {
                    result.Remove(storageObject.Key);
                }
            }

            return result;
        }

        /// <summary>
        /// A null parent passes a null key, which the hierarchy decides how to handle. Each child
        /// key is loaded into its entity.
        /// </summary>
        public IEnumerable<IEntity> GetChildEntities(IEntity parent, string hierarchyName, int depth = 1)
        {
            return this._hierarchy.GetChildPrimaryKeys(parent?.PrimaryKey, hierarchyName, depth).Select(x => (IEntity) x.Load());
        }

        public IReadonlyStorageHierarchy GetHierarchy()
        {
            return this._hierarchy;
        }

        /// <summary>
        /// With no target this gives "Bulkdata of " followed by nothing.
        /// </summary>
        public string GetName()
        {
            return "Bulkdata of " + this.TargetStorage?.GetName();
        }

        /// <summary>
        /// A local entry wins even when it is a tombstone, which returns null without asking the
        /// target. Only keys never touched locally fall through to TargetStorage.
        /// </summary>
        public object GetObject(Type objectType, string key)
        {
            var storageKey = this.TypeKey(objectType, key);

            if (this._storageObjects.ContainsKey(storageKey))
            {
                return this._storageObjects[storageKey]?.CreateStorageObject()?.Object;
            }

            return this.TargetStorage?.GetObject(objectType, key);
        }

        public IEntity GetParentEntity(IEntity entity, string hierarchyName)
        {
            return this._hierarchy.GetParentEntityPrimaryKey(entity?.PrimaryKey, hierarchyName)?.Load() as IEntity;
        }

        /// <summary>
        /// Master keys whose entities no longer load, for example ones deleted since, are left out.
        /// </summary>
        public IEnumerable<IPrimaryKey> GetPermissionRedirectMasters(IPrimaryKey slaveKey)
        {
            return this._permissionRedirects.GetMasterKeys(slaveKey).Select(mpk => mpk.Load()).ExcludeNullValues().Select(m => m.PrimaryKey);
        }

        /// <summary>
        /// Returns null when no master has explicit holders. Otherwise it returns one merged map,
        /// restricted to the given users when any are given.
        /// </summary>
        public UserPermissions<IPrimaryKey> GetPermissions(IPrimaryKey entityPrimaryKey, IEnumerable<IPrimaryKey> userPrimaryKeys = null)
        {
            var bulkEntityKey = entityPrimaryKey as BulkPrimaryKey;
            if (bulkEntityKey == null)
            {
                throw new ParameterException("bulkEntityPrimaryKey", nameof(GetPermissions));
            }

            // With no redirect the entity is its own master here; IsPermitted instead falls back
            // to default permissions in that case.
            var masterKeysForEntity = this._permissionRedirects.GetMasterKeys(bulkEntityKey);
            if (masterKeysForEntity.IsEmpty())
            {
                masterKeysForEntity = bulkEntityKey.YieldThis();
            }

            if (masterKeysForEntity.Any(k => this._permissions.TryGetValue((BulkPrimaryKey) k, out _)))
            {
                // An empty user list means no filter: all users' holders are returned.
                var userFilter = userPrimaryKeys.IsEmpty() ? null : userPrimaryKeys.OfType<BulkPrimaryKey>().ToHashSet();

                UserPermissions<BulkPrimaryKey> userPermissions = null;
                foreach (var masterKey in masterKeysForEntity.Select(t => (IPrimaryKey) t))
                {
                    if (this._permissions.TryGetValue((BulkPrimaryKey) masterKey, out var mp))
                    {
                        // The first master's holders are filtered by user and copied lazily; each
                        // later master's holders are merged into that copy with AggregateWith.
                        userPermissions = userPermissions?.AggregateWith(mp) ?? mp.AsReadOnlyWithFilter(userFilter).CreateMutableValueCopyLazy(false);
                    }
                }

                // Converts the BulkPrimaryKey-keyed map into the IPrimaryKey-keyed form the
                // interface returns.
                return userPermissions?.ApplyKeyConverter(pk => (IPrimaryKey) pk, pk => pk as BulkPrimaryKey);
            }

            return null;
        }

        public IPrimaryKey GetPrimaryKeyByOriginKey(string originKey)
        {
            return this.GetEntityByOriginKey(originKey)?.PrimaryKey;
        }

        public IEnumerable<IEntity> GetRootEntities(string hierarchyName)
        {
            return this._hierarchy.GetRootEntities(hierarchyName).Select(x => (IEntity) x.Load());
        }

        /// <summary>
        /// Root folders are those with no parent; the hierarchy is not consulted.
        /// </summary>
        public IEnumerable<IFolder> GetRootFolders()
        {
            return this.Folders.Where(f => f.Parent == null);
        }

        public IEnumerable<IEntity> GetRootPathEntities(IEntity childEntity, string hierarchyName)
        {
            return this._hierarchy.GetRootPathEntityPrimaryKeys(childEntity?.PrimaryKey, hierarchyName).Select(x => (IEntity) x.Load());
        }

        public ITransaction GetTransaction()
        {
            return this._transaction;
        }

        /// <summary>
        /// When relevantKeys is given, it is passed along to limit which nodes are imported from
        /// the source hierarchy.
        /// </summary>
        public void ImportHierarchy(IStorageHierarchySupport sourceStorageHierarchy, HashSet<IPrimaryKey> relevantKeys = null)
        {
            this._hierarchy.ImportHierarchy(sourceStorageHierarchy.GetHierarchy(), relevantKeys);
        }

        public bool IsContainedInHierarchy(IEntity entity, string hierarchyName, IEnumerable<IEntity> rootNodes)
        {
            return this._hierarchy.IsContainedInHierarchy(entity?.PrimaryKey, hierarchyName, rootNodes.Select(x => x.PrimaryKey).ToList());
        }

        /// <summary>
        /// Null key or user denies; privileged or everywhere-permitted users are allowed before key
        /// and user types are checked. Bulk-specific checks then require a BulkPrimaryKey and a
        /// BulkUser and throw ArgumentException otherwise.
        /// </summary>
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

            if (UserUtility.IsPermittedEverywhereOrPrivileged(user))
            {
                return true;
            }

            if (!(entityPrimaryKey is BulkPrimaryKey))
            {
                throw new ArgumentException("The entityPrimaryKey in IsPermitted of BulkData needs to be a BulkPrimaryKey");
            }

            var bulkUser = user as BulkUser;
            if (bulkUser == null)
            {
                throw new ArgumentException("The user in IsPermitted of BulkData needs to be a BulkUser");
            }

            // A key that no longer loads, or loads something that is not an entity, is denied.
            var entity = entityPrimaryKey.Load() as IEntity;
            if (entity == null)
            {
                return false;
            }

            // Any one master can grant access. A master with holders grants only through this
            // user's holder; a master without holders grants through the user's defaults.
            var masterKeys = this._permissionRedirects.GetMasterKeys((BulkPrimaryKey) entityPrimaryKey);
            foreach (var masterKey in masterKeys)
            {
                if (this._permissions.TryGetValue((BulkPrimaryKey) masterKey, out var userPermissions))
                {
                    // With an explicit holder map for the master, a user with no entry or a
                    // denying holder is not given the defaults; the next master is tried.
                    if (!userPermissions.TryGetValue(bulkUser.BulkPrimaryKey, out var permissions) || !permissions.IsPermitted(permissionType))
                    {
                        continue;
                    }

                    return true;
                }

                if (PermissionHelper.GetDefaultPermissions(user).IsPermitted(permissionType))
                {
                    return true;
                }
            }

            // No redirects at all: default permissions decide. Masters that all failed above end
            // in denial.
            if (masterKeys.IsEmpty())
            {
                return PermissionHelper.GetDefaultPermissions(user).IsPermitted(permissionType);
            }

            return false;
        }

        /// <summary>
        /// Lookup order is attributes, attribute displays, items, diagrams, files, shapes, lanes,
        /// folders, font styles, users, then user groups, and the first index holding the key wins.
        /// A key found nowhere returns null.
        /// </summary>
        public IStorable Load(IPrimaryKey primaryKey)
        {
            if (primaryKey == null)
            {
                return null;
            }

            if (this._attributesByPrimaryKey.ContainsKey(primaryKey))
            {
                return this._attributesByPrimaryKey[primaryKey];
            }

            if (this.AttributeDisplaysByPrimaryKey.ContainsKey(primaryKey))
            {
                return this.AttributeDisplaysByPrimaryKey[primaryKey];
            }

            if (this.ItemsByPrimaryKey.ContainsKey(primaryKey))
            {
                return this.ItemsByPrimaryKey[primaryKey];
            }

            if (this.DiagramsByPrimaryKey.ContainsKey(primaryKey))
            {
                return this.DiagramsByPrimaryKey[primaryKey];
            }

            if (this.FilesByPrimaryKey.ContainsKey(primaryKey))
            {
                return this.FilesByPrimaryKey[primaryKey];
            }

            if (this.ShapesByPrimaryKey.ContainsKey(primaryKey))
            {
                return this.ShapesByPrimaryKey[primaryKey];
            }

            if (this.LanesByPrimaryKey.ContainsKey(primaryKey))
            {
                return this.LanesByPrimaryKey[primaryKey];
            }

            if (this.FoldersByPrimaryKey.ContainsKey(primaryKey))
            {
                return this.FoldersByPrimaryKey[primaryKey];
            }

            if (this.FontStylesByPrimaryKey.ContainsKey(primaryKey))
            {
                return this.FontStylesByPrimaryKey[primaryKey];
            }

            if (this._usersByPrimaryKey.ContainsKey(primaryKey))
            {
                return this._usersByPrimaryKey[primaryKey];
            }

            if (this.UserGroupsByPrimaryKey.ContainsKey(primaryKey))
            {
                return this.UserGroupsByPrimaryKey[primaryKey];
            }

            return null;
        }

        public void Maintain()
        {
            //Noop
        }

        public bool RemovePermissionRedirects(IEnumerable<IPrimaryKey> slaveKeys)
        {
            // Null entries are skipped; any non-bulk key throws ArgumentException.
            this._permissionRedirects.RemoveRedirects(slaveKeys.CheckNull().ExcludeNullValues().Select(slaveKey => slaveKey as BulkPrimaryKey ?? throw new ArgumentException("The slave redirect key must be a BulkPrimaryKey")));
            return true;
        }

        /// <summary>
        /// Clears values and tombstones alike, so TargetStorage values become visible again through
        /// GetObject and GetAllObjects.
        /// </summary>
        public void ResetLocalStoredObjects()
        {
            this._storageObjects.Clear();
        }

        public void SetObject(Type objectType, string key, object o)
        {
            var storageKey = this.TypeKey(objectType, key);
            // The object is serialized now, so later changes to it are not stored. Null is stored
            // as an entry with no value, which is not a drop.
            var serializedObject = o == null ? null : ExternalServices.Serializer.Serialize(o);

            this._storageObjects.AddOrUpdate(storageKey, k => new StorageObjectEntry(serializedObject, objectType, key), (k, v) => new StorageObjectEntry(serializedObject, objectType, key));
        }

        /// <summary>
        /// Each entity's grant goes through SetEntityPermissions, so every listed entity becomes
        /// its own only master.
        /// </summary>
        public bool SetPermissions(EntityUserPermissions<IPrimaryKey> grantedPermissions, IEnumerable<IPrimaryKey> users = null)
        {
            foreach (var entityKeyToUserPermissions in grantedPermissions)
            {
                this.SetEntityPermissions(users, entityKeyToUserPermissions.Key, entityKeyToUserPermissions.Value);
            }

            return true;
        }

        /// <summary>
        /// Flags the storable and its transient dependencies persistent so the Persistent lists,
        /// XML and DataTables include them; nothing else is written. Non-bulk storables are
        /// ignored.
        /// </summary>
        public void StoreWithDependencies(IStorable transientStorable)
        {
            var bulkStorable = transientStorable as BulkStorable;
            if (bulkStorable != null)
            {
                foreach (var dependentStorable in bulkStorable.GetTransientDependencies().OfType<BulkStorable>())
                {
                    dependentStorable.IsPersistent = true;
                }

                bulkStorable.IsPersistent = true;
            }
        }

        public void StoreWithDependencies(IEnumerable<IStorable> transientStorables)
        {
            foreach (var storable in transientStorables.CheckNull())
            {
                this.StoreWithDependencies(storable);
            }
        }

        public bool UpdateHierarchy(IEntity parent, IEntity child, string hierarchyName)
        {
            return this._hierarchy.UpdateHierarchy(parent?.PrimaryKey, child?.PrimaryKey, hierarchyName, null);
        }

        /// <summary>
        /// Runs at once for each entity: every user's holder is overwritten with
        /// default(PermissionsHolder), and the entity's redirects are replaced by a redirect to
        /// itself, so only those holders count. Non-bulk entities fail when their key is read.
        /// </summary>
        public void WithdrawAllSpecialPermissionsForEntities(IEnumerable<IEntity> entities)
        {
            foreach (var entityPk in entities.Select(e => (e as BulkEntity).BulkPrimaryKey))
            {
                var entityPermissions = this._permissions.GetOrAdd(entityPk, _ => UserPermissions<BulkPrimaryKey>.Create(true));

                foreach (var user in StorageFindEntitiesUtility.GetAllUsers(this).OfType<BulkUser>())
                {
                    entityPermissions.SetPermissions(user.BulkPrimaryKey, default(PermissionsHolder));
                }

                this._permissionRedirects.RemoveRedirects(entityPk.YieldThis());
                this._permissionRedirects.AddRedirect(entityPk, entityPk);
            }
        }

        /// <summary>
        /// This is an iterator, so nothing changes until the result is enumerated, and only the
        /// entities enumerated so far have been updated. Each entity with explicit holders gets
        /// every given user reset to default(PermissionsHolder).
        /// </summary>
        public IEnumerable<IEntity> WithdrawAllSpecialPermissionsForUsers(IEnumerable<IUser> users)
        {
            var userKeys = users.Select(u => u.PrimaryKey);

            foreach (var permissions in this._permissions)
            {
                foreach (var userKey in userKeys.OfType<BulkPrimaryKey>())
                {
                    permissions.Value.SetPermissions(userKey, default(PermissionsHolder));
                }

                yield return permissions.Key.Load() as IEntity;
            }
        }

        internal bool AreLinked(BulkDiagram diagram, BulkItem item)
        {
            return this.AreLinked(diagram, item, out _);
        }

        /// <summary>
        /// Uses the (diagram, item) index, so the answer depends on the link's stored keys and not
        /// on the origin-key index.
        /// </summary>
        internal bool AreLinked(BulkDiagram diagram, BulkItem item, out BulkLink link)
        {
            link = null;
            if (diagram == null || item == null)
            {
                return false;
            }

            return this._linksDict.TryGetValue(Tuple.Create(diagram.BulkPrimaryKey, item.BulkPrimaryKey), out link);
        }

        internal bool AreRelatedItems(BulkItem sourceItem, BulkItem targetItem)
        {
            return this.AreRelatedItems(sourceItem, targetItem, out _);
        }

        internal bool AreRelatedItems(BulkItem sourceItem, BulkItem targetItem, out BulkRelation relation)
        {
            relation = null;
            if (sourceItem == null || targetItem == null)
            {
                return false;
            }

            return this._relatedItemsDict.TryGetValue(Tuple.Create(sourceItem.BulkPrimaryKey, targetItem.BulkPrimaryKey), out relation);
        }

        internal bool AreRelatedShapes(BulkShape sourceShape, BulkShape targetShape)
        {
            return this.AreRelatedShapes(sourceShape, targetShape, out _);
        }

        internal bool AreRelatedShapes(BulkShape sourceShape, BulkShape targetShape, out BulkRelation relation)
        {
            relation = null;
            if (sourceShape == null || targetShape == null)
            {
                return false;
            }

            return this._relatedShapesDict.TryGetValue(Tuple.Create(sourceShape.BulkPrimaryKey, targetShape.BulkPrimaryKey), out relation);
        }

        /// <summary>
        /// ConcurrentDictionary rejects a null key, so a null origin key throws here rather than
        /// returning null.
        /// </summary>
        internal BulkEntity GetEntityByOriginKey(string originKey)
        {
            if (this._entitiesByOriginKey.ContainsKey(originKey))
            {
                return this._entitiesByOriginKey[originKey];
            }

            return null;
        }

        /// <summary>
        /// Returns each link's diagram directly, while GetLinkedItems resolves items by origin key
        /// and drops those no longer indexed.
        /// </summary>
        internal IEnumerable<BulkDiagram> GetLinkedDiagrams(BulkItem item)
        {
            if (item != null && this._linkedDiagrams.ContainsKey(item.BulkPrimaryKey))
            {
                return this._linkedDiagrams[item.BulkPrimaryKey].Select(d => d.Diagram);
            }

            return Enumerable.Empty<BulkDiagram>();
        }

        /// <summary>
        /// Resolves each link's item origin key through the origin-key index. A deleted item, or a
        /// key now owned by a non-item, is skipped. The same pattern drives the membership and
        /// relation lookups below.
        /// </summary>
        internal IEnumerable<BulkItem> GetLinkedItems(BulkDiagram diagram)
        {
            if (diagram != null && this._linkedItems.ContainsKey(diagram.BulkPrimaryKey))
            {
                foreach (var link in this._linkedItems[diagram.BulkPrimaryKey])
                {
                    if (this._entitiesByOriginKey.ContainsKey(link.ItemOriginKey))
                    {
                        var entity = this._entitiesByOriginKey[link.ItemOriginKey];
                        if (entity is BulkItem)
                        {
                            yield return (BulkItem) entity;
                        }
                    }
                }
            }
        }

        internal IEnumerable<BulkUserGroup> GetLinkedUserGroups(BulkUser user)
        {
            if (user != null && this._memberOf.ContainsKey(user.BulkPrimaryKey))
            {
                foreach (var membership in this._memberOf[user.BulkPrimaryKey])
                {
                    if (this._entitiesByOriginKey.ContainsKey(membership.UserGroupKey))
                    {
                        var entity = this._entitiesByOriginKey[membership.UserGroupKey];
                        if (entity is BulkUserGroup)
                        {
                            yield return (BulkUserGroup) entity;
                        }
                    }
                }
            }
        }

        internal IEnumerable<BulkUser> GetLinkedUsers(BulkUserGroup userGroup)
        {
            if (userGroup != null && this._members.ContainsKey(userGroup.BulkPrimaryKey))
            {
                // The membership group is copied to a list before the loop, so the loop reads a
                // snapshot.
                foreach (var membership in this._members[userGroup.BulkPrimaryKey].ToList())
                {
                    if (this._entitiesByOriginKey.ContainsKey(membership.UserKey))
                    {
                        var entity = this._entitiesByOriginKey[membership.UserKey];
                        if (entity is BulkUser)
                        {
                            yield return (BulkUser) entity;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns the current index and advances it, giving 0, 1, 2, and so on, so no two keys in
        /// one store share an index.
        /// </summary>
        internal int GetNewBulkPrimaryKeyIndex()
        {
            lock (this)
            {
                var newBulkPrimaryKeyIndex = this._newBulkPrimaryKeyIndex;
                this._newBulkPrimaryKeyIndex = this._newBulkPrimaryKeyIndex + 1;
                return newBulkPrimaryKeyIndex;
            }
        }

        /// <summary>
        /// Through RelatedSourceItems, keyed by target, this gives the items that have a relation
        /// pointing at the given item.
        /// </summary>
        internal IEnumerable<BulkItem> GetRelatedSourceItems(BulkItem item)
        {
            if (item != null && this.RelatedSourceItems.ContainsKey(item.BulkPrimaryKey))
            {
                foreach (var r in this.RelatedSourceItems[item.BulkPrimaryKey].ToList())
                {
                    if (this._entitiesByOriginKey.ContainsKey(r.SourceKey))
                    {
                        var entity = this._entitiesByOriginKey[r.SourceKey];
                        if (entity is BulkItem)
                        {
                            yield return (BulkItem) entity;
                        }
                    }
                }
            }
        }

        internal IEnumerable<BulkShape> GetRelatedSourceShapes(BulkShape shape)
        {
            if (shape != null && this.RelatedSourceShapes.ContainsKey(shape.BulkPrimaryKey))
            {
                foreach (var r in this.RelatedSourceShapes[shape.BulkPrimaryKey].ToList())
                {
                    if (this._entitiesByOriginKey.ContainsKey(r.SourceKey))
                    {
                        var entity = this._entitiesByOriginKey[r.SourceKey];
                        if (entity is BulkShape)
                        {
                            yield return (BulkShape) entity;
                        }
                    }
                }
            }
        }

        internal IEnumerable<BulkItem> GetRelatedTargetItems(BulkItem item)
        {
            if (item != null && this.RelatedTargetItems.ContainsKey(item.BulkPrimaryKey))
            {
                foreach (var r in this.RelatedTargetItems[item.BulkPrimaryKey].ToList())
                {
                    if (this._entitiesByOriginKey.ContainsKey(r.TargetKey))
                    {
                        var entity = this._entitiesByOriginKey[r.TargetKey];
                        if (entity is BulkItem)
                        {
                            yield return (BulkItem) entity;
                        }
                    }
                }
            }
        }

        internal IEnumerable<BulkShape> GetRelatedTargetShapes(BulkShape shape)
        {
            if (shape != null && this._relatedTargetShapes.ContainsKey(shape.BulkPrimaryKey))
            {
                foreach (var r in this._relatedTargetShapes[shape.BulkPrimaryKey].ToList())
                {
                    if (this._entitiesByOriginKey.ContainsKey(r.TargetKey))
                    {
                        var entity = this._entitiesByOriginKey[r.TargetKey];
                        if (entity is BulkShape)
                        {
                            yield return (BulkShape) entity;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Compares group keys by Equals over the user's memberships.
        /// </summary>
        internal bool IsMemberOf(BulkUser user, BulkUserGroup userGroup)
        {
            if (user == null || userGroup == null)
            {
                return false;
            }

            if (!this._memberOf.ContainsKey(user.BulkPrimaryKey))
            {
                return false;
            }

            return this._memberOf[user.BulkPrimaryKey].Any(m => m.UserGroup.BulkPrimaryKey.Equals(userGroup.BulkPrimaryKey));
        }

        /// <summary>
        /// Consistency check between a relation set and its two grouped indexes. It fails on a
        /// duplicate (source, target) pair, on an origin key that does not resolve, or on any
        /// relation found in one place but not the other.
        /// </summary>
        internal bool TestValidRelations(SyncableHashSet<BulkRelation> relations, ReadOnlyDictionary<BulkPrimaryKey, IEnumerable<BulkRelation>> relatedSources, ReadOnlyDictionary<BulkPrimaryKey, IEnumerable<BulkRelation>> relatedTargets)
        {
            if (!this._doTestValidRelations)
            {
                return true;
            }

            // Builds origin-key adjacency in both directions. A second relation with the same
            // source and target is rejected as it is added.
            var forwardRelations = new Dictionary<string, HashSet<string>>();
            var backwardRelations = new Dictionary<string, HashSet<string>>();
            foreach (var r in relations)
            {
                if (!forwardRelations.ContainsKey(r.SourceKey))
                {
                    forwardRelations.Add(r.SourceKey, new HashSet<string>());
                }

                if (forwardRelations[r.SourceKey].Contains(r.TargetKey))
                {
                    return false; // duplicate relation
                }

                forwardRelations[r.SourceKey].Add(r.TargetKey);

                if (!backwardRelations.ContainsKey(r.TargetKey))
                {
                    backwardRelations.Add(r.TargetKey, new HashSet<string>());
                }

                if (backwardRelations[r.TargetKey].Contains(r.SourceKey))
                {
                    return false; // duplicate relation
                }

                backwardRelations[r.TargetKey].Add(r.SourceKey);
            }

            // TEST FOWARDS RELATIONS
            foreach (var kvp in forwardRelations)
            {
                // Every source must resolve to an entity, appear as a key in the source-keyed
                // index, and have each of its targets listed there.
                if (!this._entitiesByOriginKey.ContainsKey(kvp.Key))
                {
                    return false;
                }

                var source = this._entitiesByOriginKey[kvp.Key];
                if (source == null)
                {
                    return false;
                }

                if (!relatedTargets.ContainsKey(source.BulkPrimaryKey))
                {
                    return false;
                }

                foreach (var targetKey in forwardRelations[kvp.Key])
                {
                    if (!this._entitiesByOriginKey.ContainsKey(targetKey))
                    {
                        return false;
                    }

                    var target = this._entitiesByOriginKey[targetKey];
                    if (target == null)
                    {
                        return false;
                    }

                    if (!relatedTargets[source.BulkPrimaryKey].Any(r => r.SourceKey.Equals(kvp.Key) && r.TargetKey.Equals(targetKey)))
                    {
                        return false;
                    }
                }
            }

            // TEST BACKWARDS RELATIONS
            foreach (var kvp in backwardRelations)
            {
                // The mirror check for targets against the target-keyed index.
                if (!this._entitiesByOriginKey.ContainsKey(kvp.Key))
                {
                    return false;
                }

                var target = this._entitiesByOriginKey[kvp.Key];
                if (target == null)
                {
                    return false;
                }

                if (!relatedSources.ContainsKey(target.BulkPrimaryKey))
                {
                    return false;
                }

                foreach (var sourceKey in backwardRelations[kvp.Key])
                {
                    if (!this._entitiesByOriginKey.ContainsKey(sourceKey))
                    {
                        return false;
                    }

                    var source = this._entitiesByOriginKey[sourceKey];
                    if (source == null)
                    {
                        return false;
                    }

                    if (!relatedSources[target.BulkPrimaryKey].Any(r => r.SourceKey.Equals(sourceKey) && r.TargetKey.Equals(kvp.Key)))
                    {
                        return false;
                    }
                }
            }

            // Reverse direction: each relation in the source-keyed index must start at the entity
            // it is filed under and exist in the adjacency built from the set. A key that no
            // longer loads fails.
            foreach (var kvp in relatedTargets)
            {
                var entity = kvp.Key.Load() as BulkEntity;
                if (entity == null)
                {
                    return false;
                }

                foreach (var r in kvp.Value)
                {
                    if (!r.SourceKey.Equals(entity.OriginKey))
                    {
                        return false;
                    }

                    if (!forwardRelations.ContainsKey(r.SourceKey))
                    {
                        return false;
                    }

                    if (!forwardRelations[r.SourceKey].Contains(r.TargetKey))
                    {
                        return false;
                    }
                }
            }

            foreach (var kvp in relatedSources)
            {
                var entity = kvp.Key.Load() as BulkEntity;
                if (entity == null)
                {
                    return false;
                }

                foreach (var r in kvp.Value)
                {
                    if (!r.TargetKey.Equals(entity.OriginKey))
                    {
                        return false;
                    }

                    if (!backwardRelations.ContainsKey(r.TargetKey))
                    {
                        return false;
                    }

                    if (!backwardRelations[r.TargetKey].Contains(r.SourceKey))
                    {
                        return false;
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Each shape must have an item and a diagram, and the shape index must map its key back to
        /// the very same instance, with Equals holding both ways.
        /// </summary>
        internal bool TestValidShapes()
        {
            if (!this._doTestValidShapes)
            {
                return true;
            }

            foreach (IShape s in this.Shapes)
            {
                if (s.Item == null)
                {
                    return false; // item not set
                }

                if (s.Diagram == null)
                {
                    return false; // diagram not set
                }

                if (!this.ShapesByPrimaryKey.ContainsKey(s.PrimaryKey))
                {
                    return false;
                }

                if (!ReferenceEquals(s, this.ShapesByPrimaryKey[s.PrimaryKey]))
                {
                    return false;
                }

                if (!s.Equals(this.ShapesByPrimaryKey[s.PrimaryKey]))
                {
                    return false;
                }

                if (!this.ShapesByPrimaryKey[s.PrimaryKey].Equals(s))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// The lock makes remove-then-add one step for the origin-key index. GetOrAdd keeps any
        /// entity already under the new key, so a key owned by another entity is not taken over.
        /// </summary>
        internal void UpdateEntitiesOriginKey(string oldOriginKey, string newOriginKey, BulkEntity entity)
        {
            lock (this._entitiesByOriginKey)
            {
                if (oldOriginKey != null)
                {
                    this._entitiesByOriginKey.TryRemove(oldOriginKey);
                }

                this._entitiesByOriginKey.GetOrAdd(newOriginKey, entity);
            }
        }

        // ReSharper disable once VirtualMemberNeverOverridden.Global
        // ReSharper disable once UnusedParameter.Local
        protected virtual void Dispose(bool disposing)
        {
            // Runs once; later calls find the flag set. Everything, including the hierarchy, is
            // dropped; no collection is cleared item by item.
            if (!this._disposedValue)
            {
                this.AttributeDisplays = null;
                this.Attributes = null;
                this.Diagrams = null;
                this.Files = null;
                this.Folders = null;
                this.FontStyles = null;
                this.ItemRelations = null;
                this.Items = null;
                this.Lanes = null;
                this.Links = null;
                this.Memberships = null;
                this.ShapeRelations = null;
                this.Shapes = null;
                this.UserGroups = null;
                this.Users = null;

                this._permissionRedirects = null;
                this._permissions = null;
                this._entitiesByOriginKey = null;
                this.StorableByPrimaryKey = null;
                this._storageObjects = null;

                this._attributesByPrimaryKey = null;
                this.AttributesByEntityPrimaryKey = null;
                this.AttributeDisplaysByPrimaryKey = null;
                this._attributeDisplaysByShape = null;
                this.DiagramsByPrimaryKey = null;
                this.FilesByPrimaryKey = null;
                this.FoldersByPrimaryKey = null;
                this.FontStylesByPrimaryKey = null;
                this.ItemsByPrimaryKey = null;
                this.LanesByPrimaryKey = null;
                this.ShapesByPrimaryKey = null;
                this._usersByPrimaryKey = null;
                this.UserGroupsByPrimaryKey = null;

                this.DiagramLanes = null;
                this.DiagramShapes = null;
                this.ItemShapes = null;

                this._linkedItems = null;
                this._linkedDiagrams = null;
                this._linksDict = null;
                this._members = null;
                this._memberOf = null;
                this.RelatedSourceItems = null;
                this.RelatedTargetItems = null;
                this._relatedItemsDict = null;
                this.RelatedSourceShapes = null;
                this._relatedTargetShapes = null;
                this._relatedShapesDict = null;

                this._hierarchy = null;

                this._disposedValue = true;
            }
        }

        /// <summary>
        /// All or nothing per entity: if any key attribute has no value in the given culture, null
        /// is returned and the entity contributes no mapping rows. For example, keys [A, B] with B
        /// unset yield null.
        /// </summary>
        private static List<BulkMappingAttribute> GetActualEntityKeyMappings(CultureInfo culture, List<string> keyAttributes, IEntity entity)
        {
            var mappings = new List<BulkMappingAttribute>();

            foreach (var keyAttributeType in keyAttributes)
            {
                var value = entity.GetAttributeValue(keyAttributeType, culture);

                if (value == null)
                {
                    mappings = null;
                    break;
                }

                mappings.Add(new BulkMappingAttribute
                {
                    AttributeType = keyAttributeType,
                    Culture = culture.LCID,
                    EntityType = entity.Type,
                    OriginKey = entity.OriginKey,
                    Value = value
                });
            }

            return mappings;
        }

        private DataTable CreateAttributeDataTable(string tenant)
        {
            var attributesTable = new DataTable("BulkAttribute");
            this.CreateIdAndTenantColumns(tenant, attributesTable);
            var entityColumn = attributesTable.Columns.Add("EntityOriginKey", typeof(string));
            var typeColumn = attributesTable.Columns.Add("Type", typeof(string));
            var lcidColumn = attributesTable.Columns.Add("LCID", typeof(int));
            var dataTypeColumn = attributesTable.Columns.Add("DataType", typeof(string));
            var valueColumn = attributesTable.Columns.Add("Value", typeof(string));
            var plainTextColumn = attributesTable.Columns.Add("PlainTextValue", typeof(string));

            // Persistent attributes, file attributes included, each with a plain-text column
            // filled only for Html values.
            foreach (var attribute in this.PersistentAttributes)
            {
                var row = attributesTable.NewRow();

                row[entityColumn] = attribute.EntityOriginKey ?? (object) DBNull.Value;
                row[typeColumn] = attribute.Type ?? (object) DBNull.Value;
                row[lcidColumn] = attribute.Lcid;
                row[dataTypeColumn] = attribute.DataType ?? (object) DBNull.Value;
                row[valueColumn] = attribute.SerializedValue ?? (object) DBNull.Value;
                row[plainTextColumn] = this.GetPlainTextValueFromAttribute(attribute);

                attributesTable.Rows.Add(row);
            }

            // Adds one synthetic row per persistent shape, carrying its ZIndex as an int-typed
            // property in the invariant culture.
            foreach (var shape in this.PersistentShapes)
            {
                var row = attributesTable.NewRow();

                row[entityColumn] = shape.OriginKey ?? (object) DBNull.Value;
                row[typeColumn] = APPLICATION_PROPERTY_PREFIX + nameof(BulkShape.ZIndex);
                row[lcidColumn] = CultureInfo.InvariantCulture.LCID;
                row[dataTypeColumn] = typeof(int).FullName;
                row[valueColumn] = shape.ZIndex;
                row[plainTextColumn] = DBNull.Value;

                attributesTable.Rows.Add(row);
            }

            // Users contribute up to two synthetic rows, Name and Password, each only when not
            // null.
            foreach (var user in this.PersistentUsers)
            {
                if (user.Name != null)
                {
                    var row = attributesTable.NewRow();

                    row[entityColumn] = user.OriginKey ?? (object) DBNull.Value;
                    row[typeColumn] = APPLICATION_PROPERTY_PREFIX + nameof(BulkUser.Name);
                    row[lcidColumn] = CultureInfo.InvariantCulture.LCID;
                    row[dataTypeColumn] = typeof(string).FullName;
                    row[valueColumn] = user.Name;
                    row[plainTextColumn] = DBNull.Value;

                    attributesTable.Rows.Add(row);
                }

                if (user.Password != null)
                {
                    var row = attributesTable.NewRow();

                    row[entityColumn] = user.OriginKey ?? (object) DBNull.Value;
                    row[typeColumn] = APPLICATION_PROPERTY_PREFIX + nameof(BulkUser.Password);
                    row[lcidColumn] = CultureInfo.InvariantCulture.LCID;
                    row[dataTypeColumn] = typeof(string).FullName;
                    row[valueColumn] = user.Password;
                    row[plainTextColumn] = DBNull.Value;

                    attributesTable.Rows.Add(row);
                }
            }

            return attributesTable;
        }

        private DataTable CreateDiagramDataTable(string tenant)
        {
            var diagramsTable = new DataTable("BulkDiagram");
            this.CreateIdAndTenantColumns(tenant, diagramsTable);
            var originAppColumn = diagramsTable.Columns.Add("OriginApp", typeof(string));
            var originKeyColumn = diagramsTable.Columns.Add("OriginKey", typeof(string));
            var originReleaseKeyColumn = diagramsTable.Columns.Add("ReleaseVersionOriginKey", typeof(string));
            var typeColumn = diagramsTable.Columns.Add("Type", typeof(string));

            foreach (var diagram in this.PersistentDiagrams)
            {
                var row = diagramsTable.NewRow();

                row[originAppColumn] = diagram.OriginApp ?? (object) DBNull.Value;
                row[originKeyColumn] = diagram.OriginKey ?? (object) DBNull.Value;
                row[originReleaseKeyColumn] = diagram.ReleaseVersionEntity?.OriginKey ?? (object) DBNull.Value;
                // Null and empty Type both become DBNull here, unlike OriginApp and OriginKey,
                // where only null does. The other entity tables do the same.
                row[typeColumn] = !string.IsNullOrEmpty(diagram.Type) ? diagram.Type : (object) DBNull.Value;

                diagramsTable.Rows.Add(row);
            }

            return diagramsTable;
        }

        /// <summary>
        /// Files carry their bytes in a byte[] Data column, with DBNull when GetData returns null.
        /// </summary>
        private DataTable CreateFilesDataTable(string tenant)
        {
            var filesTable = new DataTable("BulkFile");
            this.CreateIdAndTenantColumns(tenant, filesTable);
            var originAppColumn = filesTable.Columns.Add("OriginApp", typeof(string));
            var originKeyColumn = filesTable.Columns.Add("OriginKey", typeof(string));
            var originReleaseKeyColumn = filesTable.Columns.Add("ReleaseVersionOriginKey", typeof(string));
            var nameColumn = filesTable.Columns.Add("Name", typeof(string));
            var typeColumn = filesTable.Columns.Add("Type", typeof(string));
            var extensionColumn = filesTable.Columns.Add("Extension", typeof(string));
            var mimeTypeColumn = filesTable.Columns.Add("MimeType", typeof(string));
            var dataColumn = filesTable.Columns.Add("Data", typeof(byte[]));

            foreach (var file in this.PersistentFiles)
            {
                var row = filesTable.NewRow();

                row[originAppColumn] = file.OriginApp ?? (object) DBNull.Value;
                row[originKeyColumn] = file.OriginKey ?? (object) DBNull.Value;
                row[originReleaseKeyColumn] = file.ReleaseVersionEntity?.OriginKey ?? (object) DBNull.Value;
                row[nameColumn] = file.Name ?? (object) DBNull.Value;
                row[typeColumn] = !string.IsNullOrEmpty(file.Type) ? file.Type : (object) DBNull.Value;
                row[extensionColumn] = file.Extension ?? (object) DBNull.Value;
                row[mimeTypeColumn] = file.MimeType ?? (object) DBNull.Value;
                row[dataColumn] = file.GetData() ?? (object) DBNull.Value;

                filesTable.Rows.Add(row);
            }

            return filesTable;
        }

        /// <summary>
        /// Both columns get default values, so every NewRow in the table already carries this
        /// import's id and the tenant.
        /// </summary>
        private void CreateIdAndTenantColumns(string tenant, DataTable usersTable)
        {
            var idColumn = usersTable.Columns.Add("BulkImportId", typeof(Guid));
            idColumn.DefaultValue = this._id;

            var tenantColumn = usersTable.Columns.Add("Tenant", typeof(string));
            tenantColumn.DefaultValue = tenant;
        }

        private DataTable CreateItemDataTable(string tenant)
        {
            var itemsTable = new DataTable("BulkItem");
            this.CreateIdAndTenantColumns(tenant, itemsTable);
            var originAppColumn = itemsTable.Columns.Add("OriginApp", typeof(string));
            var originKeyColumn = itemsTable.Columns.Add("OriginKey", typeof(string));
            var originReleaseKeyColumn = itemsTable.Columns.Add("ReleaseVersionOriginKey", typeof(string));
            var typeColumn = itemsTable.Columns.Add("Type", typeof(string));
            var kindColumn = itemsTable.Columns.Add("Kind", typeof(int));

            foreach (var item in this.PersistentItems)
            {
                var row = itemsTable.NewRow();

                row[originAppColumn] = item.OriginApp ?? (object) DBNull.Value;
                row[originKeyColumn] = item.OriginKey ?? (object) DBNull.Value;
                row[originReleaseKeyColumn] = item.ReleaseVersionEntity?.OriginKey ?? (object) DBNull.Value;
                row[typeColumn] = !string.IsNullOrEmpty(item.Type) ? item.Type : (object) DBNull.Value;
                // Stores the item kind as its int value.
                row[kindColumn] = item.KindValue;

                itemsTable.Rows.Add(row);
            }

            return itemsTable;
        }

        private DataTable CreateItemRelationDataTable(string tenant)
        {
            var itemRelationsTable = new DataTable("BulkItemRelation");
            this.CreateIdAndTenantColumns(tenant, itemRelationsTable);
            var sourceColumn = itemRelationsTable.Columns.Add("SourceKey", typeof(string));
            var targetColumn = itemRelationsTable.Columns.Add("TargetKey", typeof(string));

            foreach (var relation in this.PersistentItemRelations)
            {
                var row = itemRelationsTable.NewRow();

                row[sourceColumn] = relation.SourceKey ?? (object) DBNull.Value;
                row[targetColumn] = relation.TargetKey ?? (object) DBNull.Value;

                itemRelationsTable.Rows.Add(row);
            }

            return itemRelationsTable;
        }

        /// <summary>
        /// One row per key attribute of each entity whose key attributes all have values, all in
        /// the invariant culture.
        /// </summary>
        private DataTable CreateKeyMappingDataTable(string tenant, List<ISetBulkDataKeyMappingsCommand.KeyMapping> keyMappings)
        {
            var mappingsTable = new DataTable("BulkKeyMapping");
            this.CreateIdAndTenantColumns(tenant, mappingsTable);
            var entityTypeColumn = mappingsTable.Columns.Add("EntityType", typeof(string));
            var attributeTypeColumn = mappingsTable.Columns.Add("AttributeType", typeof(string));
            var culureColumn = mappingsTable.Columns.Add("Lcid", typeof(int));
            var valueColumn = mappingsTable.Columns.Add("Value", typeof(string));
            var originKeyColumn = mappingsTable.Columns.Add("OriginKey", typeof(string));

            foreach (var mapping in this.GetAllActualKeyMappings(keyMappings))
            {
                var row = mappingsTable.NewRow();

                row[entityTypeColumn] = mapping.EntityType ?? (object) DBNull.Value;
                row[attributeTypeColumn] = mapping.AttributeType ?? (object) DBNull.Value;
                row[culureColumn] = mapping.Culture;
                row[valueColumn] = mapping.SerializedValue ?? (object) DBNull.Value;
                row[originKeyColumn] = mapping.OriginKey ?? (object) DBNull.Value;

                mappingsTable.Rows.Add(row);
            }

            return mappingsTable;
        }

        private DataTable CreateLinkDataTable(string tenant)
        {
            var linksTable = new DataTable("BulkLink");
            this.CreateIdAndTenantColumns(tenant, linksTable);
            var diagramColumn = linksTable.Columns.Add("DiagramOriginKey", typeof(string));
            var itemColumn = linksTable.Columns.Add("ItemOriginKey", typeof(string));

            foreach (var link in this.PersistentLinks)
            {
                var row = linksTable.NewRow();

                row[diagramColumn] = link.DiagramOriginKey ?? (object) DBNull.Value;
                row[itemColumn] = link.ItemOriginKey ?? (object) DBNull.Value;

                linksTable.Rows.Add(row);
            }

            return linksTable;
        }

        private DataTable CreateMembershipDataTable(string tenant)
        {
            var membershipsTable = new DataTable("BulkMembership");
            this.CreateIdAndTenantColumns(tenant, membershipsTable);
            var userColumn = membershipsTable.Columns.Add("UserKey", typeof(string));
            var userGroupColumn = membershipsTable.Columns.Add("UserGroupKey", typeof(string));

            foreach (var membership in this.PersistentMemberships)
            {
                var row = membershipsTable.NewRow();

                row[userColumn] = membership.UserKey ?? (object) DBNull.Value;
                row[userGroupColumn] = membership.UserGroupKey ?? (object) DBNull.Value;

                membershipsTable.Rows.Add(row);
            }

            return membershipsTable;
        }

        private DataTable CreateShapeDataTable(string tenant)
        {
            var shapesTable = new DataTable("BulkShape");
            this.CreateIdAndTenantColumns(tenant, shapesTable);
            var originAppColumn = shapesTable.Columns.Add("OriginApp", typeof(string));
            var originKeyColumn = shapesTable.Columns.Add("OriginKey", typeof(string));
            var originItemKeyColumn = shapesTable.Columns.Add("ItemOriginKey", typeof(string));
            var originDiagramKeyColumn = shapesTable.Columns.Add("DiagramOriginKey", typeof(string));
            var originReleaseKeyColumn = shapesTable.Columns.Add("ReleaseVersionOriginKey", typeof(string));
            var typeColumn = shapesTable.Columns.Add("Type", typeof(string));

            foreach (var shape in this.PersistentShapes)
            {
                var row = shapesTable.NewRow();

                row[originAppColumn] = shape.OriginApp ?? (object) DBNull.Value;
                row[originKeyColumn] = shape.OriginKey ?? (object) DBNull.Value;
                row[originItemKeyColumn] = shape.ItemOriginKey ?? (object) DBNull.Value;
                row[originDiagramKeyColumn] = shape.DiagramOriginKey ?? (object) DBNull.Value;
                row[originReleaseKeyColumn] = shape.ReleaseVersionEntity?.OriginKey ?? (object) DBNull.Value;
                row[typeColumn] = !string.IsNullOrEmpty(shape.Type) ? shape.Type : (object) DBNull.Value;

                shapesTable.Rows.Add(row);
            }

            return shapesTable;
        }

        private DataTable CreateShapeRelationDataTable(string tenant)
        {
            var shapeRelationsTable = new DataTable("BulkShapeRelation");
            this.CreateIdAndTenantColumns(tenant, shapeRelationsTable);
            var sourceColumn = shapeRelationsTable.Columns.Add("SourceKey", typeof(string));
            var targetColumn = shapeRelationsTable.Columns.Add("TargetKey", typeof(string));

            foreach (var relation in this.PersistentShapeRelations)
            {
                var row = shapeRelationsTable.NewRow();

                row[sourceColumn] = relation.SourceKey ?? (object) DBNull.Value;
                row[targetColumn] = relation.TargetKey ?? (object) DBNull.Value;

                shapeRelationsTable.Rows.Add(row);
            }

            return shapeRelationsTable;
        }

        private DataTable CreateUserDataTable(string tenant)
        {
            var usersTable = new DataTable("BulkUser");
            this.CreateIdAndTenantColumns(tenant, usersTable);
            var originAppColumn = usersTable.Columns.Add("OriginApp", typeof(string));
            var originKeyColumn = usersTable.Columns.Add("OriginKey", typeof(string));
            var originReleaseKeyColumn = usersTable.Columns.Add("ReleaseVersionOriginKey", typeof(string));
            var isPrivilegedColumn = usersTable.Columns.Add("IsPrivileged", typeof(bool));
            var typeColumn = usersTable.Columns.Add("Type", typeof(string));

            foreach (var user in this.PersistentUsers)
            {
                var row = usersTable.NewRow();

                row[originAppColumn] = user.OriginApp ?? (object) DBNull.Value;
                row[originKeyColumn] = user.OriginKey ?? (object) DBNull.Value;
                row[originReleaseKeyColumn] = user.ReleaseVersionEntity?.OriginKey ?? (object) DBNull.Value;
                row[isPrivilegedColumn] = user.IsPrivileged;
                row[typeColumn] = !string.IsNullOrEmpty(user.Type) ? user.Type : (object) DBNull.Value;

                usersTable.Rows.Add(row);
            }

            return usersTable;
        }

        private DataTable CreateUserGroupDataTable(string tenant)
        {
            var usergroupsTable = new DataTable("BulkUserGroup");
            this.CreateIdAndTenantColumns(tenant, usergroupsTable);
            var originAppColumn = usergroupsTable.Columns.Add("OriginApp", typeof(string));
            var originKeyColumn = usergroupsTable.Columns.Add("OriginKey", typeof(string));
            var originReleaseKeyColumn = usergroupsTable.Columns.Add("ReleaseVersionOriginKey", typeof(string));
            var typeColumn = usergroupsTable.Columns.Add("Type", typeof(string));

            foreach (var usergroup in this.PersistentUserGroups)
            {
                var row = usergroupsTable.NewRow();

                row[originAppColumn] = usergroup.OriginApp ?? (object) DBNull.Value;
                row[originKeyColumn] = usergroup.OriginKey ?? (object) DBNull.Value;
                row[originReleaseKeyColumn] = usergroup.ReleaseVersionEntity?.OriginKey ?? (object) DBNull.Value;
                row[typeColumn] = !string.IsNullOrEmpty(usergroup.Type) ? usergroup.Type : (object) DBNull.Value;

                usergroupsTable.Rows.Add(row);
            }

            return usergroupsTable;
        }

        /// <summary>
        /// Unlike the public overloads, this takes the relation-attribute step as a parameter, so
        /// the batch delete can defer it. A null key is ignored.
        /// </summary>
        private void Delete(IPrimaryKey primaryKey, bool doRemoveOriginKeyFromRelationAttributes)
        {
            if (primaryKey == null)
            {
                return;
            }

            var entity = primaryKey.Load() as BulkEntity;
            if (entity != null)
            {
                // Called while the entity is still in every set and index.
                entity.PrepareDelete();

                lock (this._entitiesByOriginKey)
                {
                    this._entitiesByOriginKey.TryRemove(entity.OriginKey);
                }

                // The entity's own holder map goes. For a user, that user's entry is also removed
                // from every entity's map, iterating a snapshot array of the outer map.
                this._permissions.TryRemove(entity.BulkPrimaryKey, out _);

                if (entity is BulkUser user)
                {
                    foreach (var bulkUserPermissions in this._permissions.ToArray())
                    {
                        var userPermissions = bulkUserPermissions.Value;

                        userPermissions.TryRemove(user.BulkPrimaryKey, out _);
                    }
                }

                // Removes redirects where this key is the slave. The cast requires a
                // BulkPrimaryKey.
                this._permissionRedirects.RemoveRedirects(((BulkPrimaryKey) primaryKey).YieldThis());

                if (doRemoveOriginKeyFromRelationAttributes)
                {
                    this.RemoveOriginKeyFromRelationAttributes(entity.YieldThis<IEntity>());
                }
            }

            // The key is removed from every typed set, since the key alone does not say which set
            // holds it. This runs even when no entity loaded, which covers attributes and
            // displays.
            this.Attributes.Remove(this._attributesByPrimaryKey.GetValue(primaryKey));
            this.AttributeDisplays.Remove(this.AttributeDisplaysByPrimaryKey.GetValue(primaryKey));
            this.Items.Remove(this.ItemsByPrimaryKey.GetValue(primaryKey));
            this.Diagrams.Remove(this.DiagramsByPrimaryKey.GetValue(primaryKey));
            this.Files.Remove(this.FilesByPrimaryKey.GetValue(primaryKey));
            this.Shapes.Remove(this.ShapesByPrimaryKey.GetValue(primaryKey));
            this.Lanes.Remove(this.LanesByPrimaryKey.GetValue(primaryKey));
            this.Folders.Remove(this.FoldersByPrimaryKey.GetValue(primaryKey));
            this.FontStyles.Remove(this.FontStylesByPrimaryKey.GetValue(primaryKey));
            this.Users.Remove(this._usersByPrimaryKey.GetValue(primaryKey));
            this.UserGroups.Remove(this.UserGroupsByPrimaryKey.GetValue(primaryKey));

            // Hierarchy node keys are collected into a list before RemoveNodes changes the
            // hierarchy.
            this._hierarchy.RemoveNodes(this._hierarchy.GetNodes(primaryKey).Select(n => n.Key).ToList());

            this.StorableByPrimaryKey.TryRemove(primaryKey);
        }

        /// <summary>
        /// A null list gives no mappings, and a mapping with no key attributes is skipped. Entities
        /// are found without permission checks, and an entity missing any key value is left out.
        /// </summary>
        private List<BulkMappingAttribute> GetAllActualKeyMappings(List<ISetBulkDataKeyMappingsCommand.KeyMapping> keyMappings)
        {
            var mappings = new List<BulkMappingAttribute>();
            if (keyMappings == null)
            {
                return mappings;
            }

            var culture = CultureInfo.InvariantCulture;

            foreach (var keyMapping in keyMappings)
            {
                var keyAttributes = keyMapping.KeyAttributeTypeStrings;
                if (!keyAttributes.IsNotEmpty())
                {
                    continue;
                }

                // Finds entities by the mapping's entity type and type string, with every other
                // filter null.
                var entities = StorageFindEntitiesUtility.FindEntities(this, keyMapping.EntityType.YieldThis(), (IEnumerable<ItemKind>) null, keyMapping.EntityTypeString.YieldThis(), (IEnumerable<string>) null, (IEnumerable<CultureInfo>) null, (string) null, (Paging) null, (IContextToken) null, (bool?) null, LastVersionStrategy.DetectFromRole, PermissionType.None);

                foreach (var entity in entities)
                {
                    var mappingsCandidate = GetActualEntityKeyMappings(culture, keyAttributes, entity);
                    if (mappingsCandidate != null)
                    {
                        mappings.AddRange(mappingsCandidate);
                    }
                }
            }

            return mappings;
        }

        /// <summary>
        /// A stored plain text wins. Otherwise Html attributes known to the target's method are
        /// converted from their string value, and anything else gives DBNull.
        /// </summary>
        private object GetPlainTextValueFromAttribute(BulkAttribute attribute)
        {
            if (!string.IsNullOrEmpty(attribute.PlainTextValue))
            {
                return attribute.PlainTextValue;
            }

            if (this.TargetStorage != null && MethodHelper.TryGetAttributeType(this.TargetStorage.Context.Method, attribute.Type, out IAttributeType attributeType) && attributeType.DataType == AttributeDataType.Html && attribute.Value is string stringValue)
            {
                return HtmlUtility.HtmlToPlainText(stringValue);
            }

            return DBNull.Value;
        }

        /// <summary>
        /// Raises StorageChanged with the given sender and arguments when there is at least one
        /// subscriber.
        /// </summary>
        private void OnStorageChanged(object sender, StorageChangedEventArgs e)
        {
            if (this.StorageChanged != null)
            {
                this.StorageChanged(sender, e);
            }
        }

        /// <summary>
        /// Relation attributes hold origin keys between "||" delimiters; this deletes the keys of
        /// removed entities from them. Shapes, CXN items, folders, font styles and lanes are not
        /// collected as keys to remove.
        /// </summary>
        private void RemoveOriginKeyFromRelationAttributes(IEnumerable<IEntity> entitiesToRemove)
        {
            var removeKeys = new HashSet<string>(entitiesToRemove.ExcludeNullValues().Where(e => !(e is IShape) && !(e is IItem item && item.Kind == ItemKind.CXN) && !(e is IFolder) && !(e is IFontStyle) && !(e is ILane)).Select(u => u.OriginKey));

            if (removeKeys.Count == 0)
            {
                // there is nothing to delete
                return;
            }

            // Without the relation-attribute types set through Execute, there is no way to know
            // which attributes to scan.
            if (this.AllRelationAttributeTypes == null || this.AllRelationAttributeTypes.Count == 0)
            {
                // no IRelationAttribute type information
                return;
            }

            var attributeTypes = this.AllRelationAttributeTypes.Keys;

            // Finds entities of the registered types whose relation attributes contain "||", in
            // the invariant culture.
            var entities = StorageFindEntitiesUtility.FindEntities(this, Enumerable.Empty<OrderByAttribute>(), -1, this.AllEntityTypesWithRelationAttribute, this.AllEntityTypeStringsWithRelationAttribute, new Or(attributeTypes.Select(a => new ViewAttributeFilter(a, "||", ViewAttributeFilter.ViewAttributeFilterOperator.Contains))), CultureInfo.InvariantCulture, null, null, null, LastVersionStrategy.DetectFromRole, PermissionType.OpenElement);

            // Keeps attributes whose string value contains at least one removed key as a whole
            // delimited token.
            var attributes = entities.SelectMany(e => e.GetAttributes(attributeTypes, _invariantDataCultureArray).Where(a => 
            {
                var value = a.Value;
                return value is string aString && removeKeys.Any(s => aString.Contains("||" + s + "||"));
            }));

            // Matches a removed key preceded by "||" and followed by "||", and removes the key
            // with its trailing delimiter. Example: "||A||B||C||" with B removed becomes
            // "||A||C||". Keys are escaped, so regex characters in them match literally.
            var originKeyRegex = new Regex("(?<=\\|\\|)(?:" + string.Join("|", removeKeys.Select(Regex.Escape)) + ")\\|\\|");
            foreach (var attribute in attributes)
            {
                var stringValue = attribute.Value as string;
                attribute.Value = originKeyRegex.Replace(stringValue, string.Empty);
            }
        }

        /// <summary>
        /// Runs the find over the live origin-key index without the lock that the IFindArgs
        /// overload takes.
        /// </summary>
        private bool Search(IViewArgs args)
        {
            StorageFindEntitiesUtility.FindEntities(this._entitiesByOriginKey.Values, args);
            return true;
        }

        private bool Search(IFindArgs args)
        {
            lock (this._entitiesByOriginKey)
            {
                StorageFindEntitiesUtility.FindEntities(this._entitiesByOriginKey.Values, args);
            }

            return true;
        }

        private bool Search(ISearchArgs searchArgs)
        {
            // Fast path, used only when the sole active filter is an included, non-empty list of
            // IItem, IShape and IDiagram types. It scans the typed sets instead of every entity.
            // For example, {IItem, IShape} qualifies, {IItem, IFolder} does not.
            if (searchArgs.AttributeTypeStringFilterMode == SearchArgsFilterMode.Ignore && searchArgs.CultureFilterMode == SearchArgsFilterMode.Ignore && searchArgs.SearchPatternMode == SearchArgsFilterMode.Ignore && searchArgs.EntityTypeFilterMode == SearchArgsFilterMode.Include && searchArgs.EntityTypeFilter.IsNotEmpty() && searchArgs.EntityTypeFilter.All(f => this._optimizedSearchTypes.Contains(f)))
            {
                // Results come in item, diagram, shape order whatever the order of the filter.
                var allTypes = new HashSet<Type>(searchArgs.EntityTypeFilter);
                var itemEntities = new List<IEntity>();
                if (allTypes.Contains(typeof(IItem)))
                {
                    itemEntities.AddRange(SearchItemsInStorage(searchArgs));
                }

                if (allTypes.Contains(typeof(IDiagram)))
                {
                    itemEntities.AddRange(SearchDiagramsInStorage(searchArgs));
                }

                if (allTypes.Contains(typeof(IShape)))
                {
                    itemEntities.AddRange(SearchShapesInStorage(searchArgs));
                }

                searchArgs.SearchResult = itemEntities.AsReadOnly();
            }
            else
            {
                // General path: any other combination of filters goes through the full find over
                // all indexed entities.
                searchArgs.SearchResult = StorageFindEntitiesUtility.FindEntities(this._entitiesByOriginKey.Values, searchArgs).AsReadOnly();
            }

            return true;
        }

        private IEnumerable<IEntity> SearchDiagramsInStorage(ISearchArgs searchArgs)
        {
            foreach (var entity in this.Diagrams)
            {
                if (searchArgs.TypeStringFilterMode != SearchArgsFilterMode.Ignore)
                {
                    // Reads as (mode is Include) != contains. Include skips entities whose type is
                    // missing from the filter; any other non-Ignore mode skips those whose type is
                    // in it. A null type is tested as the empty string.
                    if (searchArgs.TypeStringFilterMode == SearchArgsFilterMode.Include != searchArgs.TypeStringFilter.Contains(entity.Type ?? string.Empty))
                    {
                        continue;
                    }
                }

                yield return entity;
            }
        }

        private IEnumerable<IEntity> SearchItemsInStorage(ISearchArgs searchArgs)
        {
            foreach (var entity in this.Items)
            {
                if (searchArgs.TypeStringFilterMode != SearchArgsFilterMode.Ignore)
                {
                    if (searchArgs.TypeStringFilterMode == SearchArgsFilterMode.Include != searchArgs.TypeStringFilter.Contains(entity.Type ?? string.Empty))
                    {
                        continue;
                    }
                }

                // The same include or exclude logic, applied to the item kind.
                if (searchArgs.ItemKindFilterMode != SearchArgsFilterMode.Ignore && searchArgs.ItemKindFilterMode == SearchArgsFilterMode.Include != searchArgs.ItemKindFilter.Contains(entity.Kind))
                {
                    continue;
                }

                yield return entity;
            }
        }

        private IEnumerable<IEntity> SearchShapesInStorage(ISearchArgs searchArgs)
        {
            foreach (var entity in this.Shapes)
            {
                if (searchArgs.TypeStringFilterMode != SearchArgsFilterMode.Ignore)
                {
                    if (searchArgs.TypeStringFilterMode == SearchArgsFilterMode.Include != searchArgs.TypeStringFilter.Contains(entity.Type ?? string.Empty))
                    {
                        continue;
                    }
                }

                yield return entity;
            }
        }

        /// <summary>
        /// Makes the entity its own only master, then writes holders for the given users, or for
        /// all users when none are given. A user found in the granted map gets that holder. A user
        /// missing from it keeps any existing holder or gets a default one. A null map overwrites
        /// every holder with the default.
        /// </summary>
        private void SetEntityPermissions(IEnumerable<IPrimaryKey> users, IPrimaryKey entityKey, UserPermissions<IPrimaryKey> grantedPermissions)
        {
            var bulkUserKeys = (users.IsEmpty() ? StorageFindEntitiesUtility.GetAllUsers(this).Select(u => u.PrimaryKey) : users).OfType<BulkPrimaryKey>();
            var bulkEntityKey = entityKey as BulkPrimaryKey;

            // Replaces any redirects with a redirect to itself, so IsPermitted and GetPermissions
            // read exactly the holders written below.
            this._permissionRedirects.RemoveRedirects(bulkEntityKey.YieldThis());
            this._permissionRedirects.AddRedirect(bulkEntityKey, bulkEntityKey);

            var entityPermissions = this._permissions.GetOrAdd(bulkEntityKey, _ => UserPermissions<BulkPrimaryKey>.Create(true));
            foreach (var user in bulkUserKeys)
            {
                if (grantedPermissions != null)
                {
                    if (grantedPermissions.TryGetValue(user, out var permissions))
                    {
                        entityPermissions.SetPermissions(user, permissions);
                    }
                    else
                    {
                        entityPermissions.GetOrAdd(user, _ => default(PermissionsHolder));
                    }
                }
                else
                {
                    entityPermissions.SetPermissions(user, default(PermissionsHolder));
                }
            }
        }

        #endregion
    }
}
