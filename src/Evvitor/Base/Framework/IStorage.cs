using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Drawing;
using System.Globalization;
using System.Threading.Tasks;
using Evvitor.Base.Framework.FrameworkServices.Permissions.Utilities;
using Evvitor.Base.Framework.FrameworkServices.Storage.BulkOperations;
using Evvitor.Base.Framework.Storage;

namespace Evvitor.Base.Framework
{
  /// <summary>
  /// Contract for a repository backend. Implementations are disposable, so callers that open or
  /// create a storage own it and must dispose it.
  /// </summary>
  public interface IStorage : System.IDisposable
  {
    /// <summary>
    /// Raised for the actions listed in StorageChangedAction, including commit and rollback.
    /// </summary>
    event StorageChangedEventHandler StorageChanged;

    string ConnectionString { get; }

    bool IsEmpty { get; }

    /// <summary>
    /// True while a transaction obtained from BeginTransaction has neither been committed nor
    /// rolled back.
    /// </summary>
    bool IsInTransaction { get; }

    int SchemaVersion { get; }

    /// <summary>
    /// A redirect makes the slave key's permissions resolve through the master key.
    /// GetPermissionRedirectMasters returns the masters for a slave, so one slave can have several
    /// masters.
    /// </summary>
    bool AddPermissionRedirect(IPrimaryKey slaveKey, IPrimaryKey masterKey);

    bool AddPermissionRedirects(RedirectSlaveToMasters<IPrimaryKey> slaveToMasterRedirects);

    /// <summary>
    /// The returned transaction is disposable; dispose it after Commit or Rollback so the storage
    /// leaves the transaction state.
    /// </summary>
    ITransaction BeginTransaction();

    bool ClearPermissions(IEnumerable<IPrimaryKey> entityPrimaryKeys);

    void CopyPermissionsFromUserToUser(IUser sourceUser, IUser targetUser, IEnumerable<IEntity> withdrawnEntities);

    /// <summary>
    /// Filters are combined with each other; how a null filter is treated is left to the
    /// implementation.
    /// </summary>
    int Count(ViewFilter attributeFilter, CultureInfo culture, IEnumerable<System.Type> entityTypeFilter, IEnumerable<string> typeStringFilter);

    /// <summary>
    /// Returns a scope object; referenced entities are loaded to the given depth until the scope is
    /// disposed.
    /// </summary>
    System.IDisposable CreateLoadReferencedEntitiesScope(LoadReferencesDepth depth);

    /// <summary>
    /// Transient objects are not persisted until passed to StoreWithDependencies.
    /// </summary>
    IAttribute CreateTransientAttribute(IEntity entity, string type, CultureInfo culture);

    IAttributeDisplay CreateTransientAttributeDisplay(IShape shape, string type);

    IDiagram CreateTransientDiagram();

    IFile CreateTransientFile(string name, byte[] data);

    IFolder CreateTransientFolder();

    IFontStyle CreateTransientFontStyle();

    IItem CreateTransientItem(ItemKind kind);

    ILane CreateTransientLane();

    IShape CreateTransientShape();

    IUser CreateTransientUser(string name);

    IUserGroup CreateTransientUserGroup();

    void Delete(IPrimaryKey primaryKey);

    void Delete(IEnumerable<IEntity> entitiesToDelete);

    void DropObject(string key);

    void DropObject(System.Type objectType, string key);

    bool Execute(ICommandArgs args);

    IPrimaryKey FromKeyString(string key);

    IDictionary<string, StorageObject> GetAllObjects();

    /// <summary>
    /// Depth defaults to 1, meaning direct children only.
    /// </summary>
    IEnumerable<IEntity> GetChildEntities(IEntity parent, string hierarchyName, int depth = 1);

    string GetName();

    object GetObject(System.Type objectType, string key);

    IEntity GetParentEntity(IEntity entity, string hierarchyName);

    IEnumerable<IPrimaryKey> GetPermissionRedirectMasters(IPrimaryKey slaveKey);

    UserPermissions<IPrimaryKey> GetPermissions(IPrimaryKey entityPrimaryKey, IEnumerable<IPrimaryKey> userPrimaryKeys);

    IPrimaryKey GetPrimaryKeyByOriginKey(string originKey);

    IEnumerable<IEntity> GetRootEntities(string hierarchyName);

    IEnumerable<IFolder> GetRootFolders();

    /// <summary>
    /// Returns the entities on the path from a root of the named hierarchy down to the given child.
    /// </summary>
    IEnumerable<IEntity> GetRootPathEntities(IEntity childEntity, string hierarchyName);

    ITransaction GetTransaction();

    bool IsContainedInHierarchy(IEntity entity, string hierarchyName, IEnumerable<IEntity> rootNodes);

    bool IsPermitted(IPrimaryKey entityPrimaryKey, IUser user, PermissionType permissionType);

    IStorable Load(IPrimaryKey primaryKey);

    void Maintain();

    bool RemovePermissionRedirects(IEnumerable<IPrimaryKey> slaveKeys);

    void SetObject(System.Type objectType, string key, object o);

    /// <summary>
    /// The users parameter is optional and defaults to null.
    /// </summary>
    bool SetPermissions(EntityUserPermissions<IPrimaryKey> grantedPermissions, IEnumerable<IPrimaryKey> users = null);

    /// <summary>
    /// Stores a transient object together with the objects it depends on, such as members marked
    /// with StorageDependency.
    /// </summary>
    void StoreWithDependencies(IStorable transientStorable);

    void StoreWithDependencies(IEnumerable<IStorable> transientStorables);

    bool UpdateHierarchy(IEntity parent, IEntity child, string hierarchyName);

    void WithdrawAllSpecialPermissionsForEntities(IEnumerable<IEntity> entities);

    /// <summary>
    /// Returns the entities whose permissions were affected, which CopyPermissionsFromUserToUser
    /// accepts as withdrawnEntities.
    /// </summary>
    IEnumerable<IEntity> WithdrawAllSpecialPermissionsForUsers(IEnumerable<IUser> users);
  }

  public interface IStorageAttributeProvider
  {
    List<StorageAttribute> RegisterAttributes();
  }

  /// <summary>
  /// Storage that wraps another storage, exposed through BackingStorage.
  /// </summary>
  public interface IStorageBacking : IStorage, System.IDisposable
  {
    IStorage BackingStorage { get; }
  }

  /// <summary>
  ///   Extension that allows an bulk import.
  /// </summary>
  public interface IStorageBulkImport : IStorage, System.IDisposable
  {
    /// <summary>
    /// Check this before calling RunBulkImport.
    /// </summary>
    bool CanRunBulkImport { get; }

    /// <summary>
    /// The log is optional; null means no event log is written.
    /// </summary>
    FrameworkServices.Configuration.OperationDataResult<IEnumerable<IEntity>> RunBulkImport(BulkData importData, IEventLog log = null);
  }

  public interface IStorageCaching : IStorage, System.IDisposable
  {
    void ClearCache();
  }

  public interface IStorageHierarchySupport : IStorage, System.IDisposable
  {
    IReadonlyStorageHierarchy GetHierarchy();

    /// <summary>
    /// When relevantKeys is null, no key restriction is passed; otherwise only the given keys are
    /// meant to be imported.
    /// </summary>
    void ImportHierarchy(IStorageHierarchySupport sourceStorageHierarchy, HashSet<IPrimaryKey> relevantKeys = null);
  }

  /// <summary>
  /// Plugin that creates, opens and deletes storages for connection strings it accepts. Check the
  /// matching Can method first.
  /// </summary>
  public interface IStorageProvider : IPlugin
  {
    bool CanCreateStorage(string connectionString);

    bool CanDeleteStorage(string connectionString);

    bool CanOpenStorage(string connectionString);

    StorageConnectionStringBuilder CreateLocationConnectionStringBuilder(string connectionString);

    IStorage CreateStorage(string connectionString);

    bool DeleteStorage(string connectionString);

    IStorage OpenStorage(string connectionString);
  }

  public interface IStorageSaving : IStorage, System.IDisposable
  {
    bool SaveStorage();
  }

  public enum LaneOrientation
  {
    Floating,

    ColumnLike,

    RowLike
  }

  public enum StorageLockState
  {
    Unknown,

    Read,

    ReadWrite,

    NoPermission,

    NoLocksAquired
  }

  public enum ReportLogType
  {
    Success,
    
    Information,
    
    Warning,
    
    Error
  }

  public interface IReportLog
  {
    /// <summary>
    /// Results are grouped by message group. The types are a params array, so callers can pass any
    /// number of levels.
    /// </summary>
    IDictionary<string, IEnumerable<IReportLogMessage>> GetMessages(params ReportLogType[] types);

    /// <summary>
    /// Returns per group a count of messages for each requested log type.
    /// </summary>
    IDictionary<string, IDictionary<ReportLogType, int>> GetSummary(params ReportLogType[] types);

    bool IsEmpty();

    void Log(ReportLogType type, string group, string message, params ReportLogMessageProperty[] properties);
  }

  public interface IReportLogMessage
  {
    string Group { get; }

    string Message { get; }

    IEnumerable<ReportLogMessageProperty> Properties { get; }

    ReportLogType Type { get; }
  }

  /// <summary>
  ///   Describes the local permission of a <see cref="IEntity" /> that has a hierarchy.
  /// </summary>
  public enum PermissionType
  {
    /// <summary>
    ///   Factory value.
    /// </summary>
    None = 0,

    /// <summary>
    ///   <see cref="IEntity" /> instances that can be added to the hierarchy.
    /// </summary>
    NewElement,

    /// <summary>
    ///   <see cref="IEntity" /> instances that can be modified.
    /// </summary>
    EditElement,

    /// <summary>
    ///   <see cref="IEntity" /> instances that can be eliminated.
    /// </summary>
    DeleteElement,

    /// <summary>
    ///   <see cref="IEntity" /> instances that can be displayed in the hierarchy.
    /// </summary>
    ShowElement,

    /// <summary>
    ///   <see cref="IEntity" /> instances that can be approved by the user.
    /// </summary>
    ApproveElement,

    /// <summary>
    ///   <see cref="IEntity" /> instances that can be opened by the user.
    /// </summary>
    OpenElement,

    /// <summary>
    ///   <see cref="IEntity" /> instances that can be added to the hierarchy.
    /// </summary>
    NewArchitecturalElement,

    /// <summary>
    ///   <see cref="IEntity" /> instances that can be modified.
    /// </summary>
    EditArchitecturalElement,

    /// <summary>
    ///   <see cref="IEntity" /> instances that can be eliminated.
    /// </summary>
    DeleteArchitecturalElement
  }

  /// <summary>
  /// Every filter has its own mode. Per SearchArgsFilterMode, a null or empty filter is treated as
  /// Ignore.
  /// </summary>
  public interface ISearchArgs : IQueryArgs, ICommandArgs
  {
    IEnumerable<string> AttributeTypeStringFilter { get; }

    SearchArgsFilterMode AttributeTypeStringFilterMode { get; }

    FrameworkServices.Configuration.Rules.IContextToken ContextToken { get; }

    IEnumerable<CultureInfo> CultureFilter { get; }

    SearchArgsFilterMode CultureFilterMode { get; }

    IEnumerable<System.Type> EntityTypeFilter { get; }

    SearchArgsFilterMode EntityTypeFilterMode { get; }

    IEnumerable<ItemKind> ItemKindFilter { get; }

    SearchArgsFilterMode ItemKindFilterMode { get; }

    LastVersionStrategy LastVersionStrategy { get; }

    Paging Paging { get; }

    PermissionType PermissionType { get; }

    /// <summary>
    /// When true, a wildcard is placed before the search pattern.
    /// </summary>
    bool PrependWildcard { get; }

    string SearchPattern { get; }

    SearchArgsFilterMode SearchPatternMode { get; }

    IEnumerable<string> TypeStringFilter { get; }

    SearchArgsFilterMode TypeStringFilterMode { get; }
  }

  public interface ISetLinksValueAttributesCommand : ICommandArgs
  {
    System.Collections.Generic.HashSet<string> LinksValueAttributeTypes { get; }
  }

  /// <summary>
  /// Sets the related and duplicateRelated attributes on the db. Depends on the IUpateAttributeRelatedAttributeCommand.
  /// </summary>
  public interface ISetPipesOnAttributes : IDbStorageCommand
  {
    /// <summary>
    /// Gets the types of the attribute that represents a wirte in the relation_type table.
    /// </summary>
    /// <value>
    /// The attribute types.
    /// </value>
    IEnumerable<string> AttributeTypes { get; }
  }

  public interface ISetRelationAttributeTypesCommand : ICommandArgs
  {
    /// <summary>
    /// Gets the types that are to be set as defined by attribute types
    /// </summary>
    /// <value>
    /// The entity types.
    /// </value>
    HashSet<System.Type> EntityTypes { get; }

    /// <summary>
    /// Gets from types and porcentual parent. When the bool is false, there is no porcentual parent and the porcentual stuff must be deleted from the db.
    /// </summary>
    /// <value>
    /// The relation attribute types.
    /// </value>
    Dictionary<string, bool> RelationAttributeTypes { get; }

    /// <summary>
    /// Gets the type string that represents the types that are written once from entityTypes to the entity_type_string with the keyowrd -1 which triggers the infinite loop detection for the fetch of write and read types.
    /// </summary>
    /// <value>
    /// The type strings.
    /// </value>
    HashSet<string> TypeStrings { get; }
  }

  public interface ISetSearchableAttributesCommand : ICommandArgs
  {
    HashSet<string> KeywordAttributeTypes { get; }

    HashSet<string> SearchableAttributeTypes { get; }
  }

  public interface IUpdatePlainTextValueAndSetKeyWords : IDbStorageCommand
  {
    IEnumerable<string> HtmlAttributeTypes { get; }
  }

  public interface IRemoveAllButOneParentRelationsArgs : ICommandArgs
  {
    /// <summary>
    /// The only settable member, so the implementation can report how many relations it changed.
    /// </summary>
    int Changes { get; set; }
    string OrderRelationsByAttribute { get; }
    IEnumerable<ParentRelation> Relations { get; }
  }

  public interface IServicesPlugin : IPlugin
  {
    IEnumerable<Services.IService> Services { get; }
  }

  public interface IShape : IEntity, IStorable
  {
    BrushInfo Brush { get; set; }

    /// <summary>
    /// StorageDependency marks the diagram as a dependency stored along with the shape.
    /// </summary>
    [StorageDependency]
    IDiagram Diagram { get; set; }

    /// <summary>
    /// Key counterpart of Diagram, used to refer to the diagram by key.
    /// </summary>
    IPrimaryKey DiagramKey { get; set; }

    bool HasShadow { get; set; }

    bool IsActive { get; set; }

    bool IsVisible { get; set; }

    [StorageDependency]
    IItem Item { get; set; }

    IPrimaryKey ItemKey { get; set; }

    PenInfo Pen { get; set; }

    /// <summary>
    /// Point list for line-like shapes. Position and Size describe the box.
    /// </summary>
    PointF[] Points { get; set; }

    PointF Position { get; set; }

    SizeF Size { get; set; }

    ArrowheadInfo SourceArrow { get; set; }

    ArrowheadInfo TargetArrow { get; set; }

    /// <summary>
    /// Stacking order on the diagram.
    /// </summary>
    int ZIndex { get; set; }

    void AddSourceShape(IShape shape);

    void AddTargetShape(IShape shape);

    IAttributeDisplay GetAttributeDisplay(string type);

    IEnumerable<IAttributeDisplay> GetAttributeDisplays(IEnumerable<string> types);

    IEnumerable<IShape> GetSourceShapes();

    /// <summary>
    /// With no shape types given, this matches the parameterless overload only if the
    /// implementation treats an empty array as no filter.
    /// </summary>
    IEnumerable<IShape> GetSourceShapes(params string[] shapeTypes);

    IEnumerable<IShape> GetTargetShapes();

    IEnumerable<IShape> GetTargetShapes(params string[] shapeTypes);

    bool RemoveSourceShape(IShape shape);

    bool RemoveTargetShape(IShape shape);
  }

  public interface IShapeProxy
  {
    IShape OriginalShape { get; }
  }

  public interface IStatelessExporter : IStatelessPlugin, IPlugin
  {
    /// <summary>
    /// Stateless export: all input comes through the token, the settings string and the options;
    /// the result carries the affected entities.
    /// </summary>
    Task<FrameworkServices.Configuration.OperationDataResult<ReadOnlyCollection<IEntity>>> ExportAsync(FrameworkServices.Configuration.Rules.ContextToken token, string settings, IEnumerable<IEntity> selection, PluginOptions pluginOptions);
  }

  public interface IStatelessImporter : IStatelessPlugin, IPlugin
  {
    Task<FrameworkServices.Configuration.OperationDataResult<ReadOnlyCollection<IEntity>>> ImportAsync(FrameworkServices.Configuration.Rules.ContextToken token, string settings, PluginOptions pluginOptions);
  }

  public interface IUser : INamedEntity, IEntity, IStorable
  {
    bool IsPrivileged { get; }

    string Password { get; set; }

    void AddUserGroup(IUserGroup userGroup);

    IEnumerable<IUserGroup> GetUserGroups();

    bool RemoveUserGroup(IUserGroup userGroup);
  }

  public interface IUserGroup : IEntity, IStorable
  {
    void AddUser(IUser user);

    IEnumerable<IUser> GetUsers();

    bool RemoveUser(IUser user);
  }

  public interface IWebPlugin : IPlugin
  {
    void Install();
  }

  /// <summary>
  /// Explicit numbers keep stored values stable. Container kinds start at 100, apart from the item
  /// kinds 0 to 10.
  /// </summary>
  public enum ItemKind
  {
    OBJ = 0,

    CXN = 1,

    TXT = 2,

    OLE = 3,

    GFX = 4,

    SYS = 5,

    APP = 6,

    CFG = 7,

    DialogProxy = 8,

    StorageConnections = 9,

    SVC = 10,

    VersionContainer = 100,

    ElementContainer = 101
  }
}
