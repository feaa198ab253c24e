using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Reflection;

using Evvitor.Base.Framework.Configuration;
using Evvitor.Base.Framework.Exceptions;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Localization;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Services;
using Evvitor.Base.Framework.FrameworkServices.Storage.ApplicationLayer;
using Evvitor.Base.Framework.Method;
using Evvitor.Base.Framework.Services.ContextService;
using Evvitor.Base.Framework.Storage;

using LinqUtility = Evvitor.LinqUtility;
using ReadOnlyCollectionContext = Evvitor.Base.Framework.Configuration.ReadOnlyCollectionContext;

namespace Evvitor.Base.Framework.FrameworkServices.Utilities
{
  /// <summary>
  /// Collection of useful extension methods for Storables
  /// </summary>
  public static partial class StorageUtility
  {
    /// <summary>
    /// Gets the name for debugging purposes. The name value for a title is taken, the Culture keys from the first name in the collection is added
    /// </summary>
    /// <param name="entity">The entity.</param>
    /// <param name="removeLineBreaks">True, to remove line breaks. Default is <value>True</value></param>
    /// <returns>The name as string</returns>
    public static string GetDebuggingName(this IEntity entity, bool removeLineBreaks = true)
    {
      if (entity == null)
      {
        return string.Empty;
      }

      var name = string.Empty;

      // The entity is narrowed to a diagram, item or folder, or to the item behind a shape. Any
      // other kind of entity becomes null here, so the method returns an empty string for it.
      entity = (entity as IDiagram) as IEntity ??
        (entity as IItem) as IEntity ??
          (entity as IFolder) as IEntity ??
            (entity as IShape)?.Item as IEntity;

      name = entity?.GetAttributeValue("AT_NAME", string.Empty, CultureInfo.CurrentUICulture) ?? string.Empty;

      if (string.IsNullOrWhiteSpace(name))
      {
        // If the name is blank in the current UI culture, every culture's AT_NAME value is
        // scanned. The first non-blank value is used and tagged with its culture name, e.g.
        // "Invoice[de-DE]", so the debug output shows that the name came from another culture.
        var titleAtributes = entity?.GetAttributes(YieldThis("AT_NAME"), null);

        foreach (var titleAttribute in LinqUtility.CheckNull(titleAtributes))
        {
          name = titleAttribute != null ? CommonUtility.ChangeType<string>(titleAttribute.Value) : string.Empty;

          if (!string.IsNullOrWhiteSpace(name))
          {
            name = name + "[" + titleAttribute.Culture.Name + "]";
            break;
          }
        }
      }

      if (removeLineBreaks)
      {
        // Order matters: a space followed by CRLF is dropped first so that a wrapped line does not
        // end up with a double space, then each remaining CRLF becomes a single space, and stray
        // CR or LF characters are removed. For example, "Order \r\nentry" becomes "Order entry",
        // and "A\r\nB" becomes "A B".
        return name.Replace(" \r\n", "").Replace("\r\n", " ").Replace("\r", "").Replace("\n", "");
      }

      return name;
    }

    /// <summary>
    /// Gets the default data culture from the repository.
    /// </summary>
    /// <param name="storage">The storage.</param>
    /// <returns>The culture as <see cref="CultureInfo"/></returns>
    public static CultureInfo GetDefaultDataCulture(this IStorage storage)
    {
      var currentContext = ServiceLocator.Current.GetService<IContextService>()?.Current;
      // The current context's cached default culture is used only when that context belongs to
      // this exact storage instance. Any other storage falls through to a repository query.
      if (currentContext != null && currentContext.Storage != null && ReferenceEquals(currentContext.Storage, storage) && currentContext.DefaultDataCulture != null)
      {
        return currentContext.DefaultDataCulture;
      }

      var itemsWithDefaultCulture = storage.FindEntities(
          new OrderByAttribute[] { new OrderByAttribute("ATX_LCID", true) },
          -1,
          new[] { typeof(IItem) },
          new[] { "OTX_CONFIG_CULTURE" },
          new ViewAttributeFilter("ATX_CULTURE_IS_DEFAULT", true, ViewAttributeFilter.ViewAttributeFilterOperator.Equals),
          CultureInfo.InvariantCulture);

      // The query already filters on the default flag; this check reads the flag again on the
      // loaded items and takes the first one in ascending ATX_LCID order. If no item matches, the
      // fixed LCID in the fallback branch is used, and 127 is the value returned when the item has
      // no ATX_LCID.
      var item = itemsWithDefaultCulture.OfType<IItem>().FirstOrDefault(i => i.GetAttributeValue<bool>("ATX_CULTURE_IS_DEFAULT"));

      return CultureInfo.GetCultureInfo(item == null ? 1033 : item.GetAttributeValue<int>("ATX_LCID", 127));
    }

    /// <summary>
    /// Gets the default shape types of the specified item from the storage.
    /// </summary>
    /// <param name="item">The item.</param>
    /// <param name="baseType">The base type.</param>
    /// <param name="customType">The custom type.</param>
    public static void GetDefaultShapeType(this IItem item, out string baseType, out string customType)
    {
      baseType = item.GetAttributeValue("application/x-attribute.aml.symbol-num", CultureInfo.InvariantCulture, false);
      customType = item.GetAttributeValue("application/x-attribute.aml.symbol-guid", CultureInfo.InvariantCulture, false);
    }

    /// <summary>
    /// Gets all indirect dependencies identifier of the storable.
    /// </summary>
    /// <param name="storable">The storable.</param>
    /// <param name="filter">An optional callback predicate to filter out unused dependencies</param>
    /// <returns>The dependencies of the storable</returns>
    public static IEnumerable<IStorable> GetDependencies(this IStorable storable, Predicate<IStorable> filter = null)
    {
      // searchedStorables collects storables that have already been visited across the recursive
      // walk, and deps collects the results. Both are keyed by primary key, so each storable
      // appears at most once in the result.
      Dictionary<IPrimaryKey, IStorable> searchedStorables = new Dictionary<IPrimaryKey, IStorable>();
      Dictionary<IPrimaryKey, IStorable> deps = new Dictionary<IPrimaryKey, IStorable>();
      storable.GetDependencies(searchedStorables, deps, filter);
      return deps.Values;
    }

    /// <summary>
    /// Gets the diagram of an entity, if there is one.
    /// </summary>
    /// <param name="entity">The entity.</param>
    /// <returns>The diagram of the entity</returns>
    /// <remarks>
    /// For a IDiagram, the entity is returned;
    /// for a IShape, the diagram of the item associated with the shape is returned;
    /// for a IItem, the first diagram ist returned.
    /// 
    /// If none of the above applies, null is returned.
    /// </remarks>
    public static IDiagram GetDiagramOfEntity(this IEntity entity)
    {
      if (entity is IDiagram diagram)
      {
        return diagram;
      }

      if (entity is IItem item)
      {
        // An item may have several linked diagrams; only the first one is returned.
        return item.GetLinkedDiagrams().FirstOrDefault();
      }

      return entity is IShape shape ? shape.Item?.GetLinkedDiagrams().FirstOrDefault() : null;
    }

    /// <summary>
    /// Gets only direct dependencies identifier of the storable.
    /// </summary>
    /// <param name="storable">The storable.</param>
    /// <param name="filter">An optional callback predicate to filter out unused dependencies</param>
    /// <returns>The dependencies of the storable</returns>
    public static IEnumerable<IStorable> GetDirectDependencies(this IStorable storable, Predicate<IStorable> filter = null)
    {
      if (storable == null)
      {
        throw new ArgumentNullException("storable");
      }

      if (storable.Storage == null)
      {
        throw new ArgumentException("Storable is not associated with a storage", "storable");
      }

      LinkedList<IStorable> deps = new LinkedList<IStorable>();

      // The filter is applied to the storable itself first. If it rejects the storable, no
      // properties are read and the result is empty.
      if (filter == null || filter(storable))
      {
        List<PropertyInfo> dependencyProperties = new List<PropertyInfo>();
        // Only properties declared on interfaces deriving from IStorable are considered. A
        // property must be readable, carry StorageDependencyAttribute, and be typed as an
        // IStorable to count as a dependency. Properties of the concrete class that are not on
        // such an interface are never inspected.
        foreach (Type i in storable.GetType().GetInterfaces())
        {
          if (typeof(IStorable).IsAssignableFrom(i))
          {
            foreach (var property in i.GetProperties())
            {
              if (property.CanRead && property.IsDefined(typeof(StorageDependencyAttribute), true) && typeof(IStorable).IsAssignableFrom(property.PropertyType))
              {
                dependencyProperties.Add(property);
              }
            }
          }
        }

        foreach (var property in dependencyProperties)
        {
          // Null property values are skipped. Each non-null dependency must also pass the filter
          // before it is added.
          IStorable dep = property.GetValue(storable, null) as IStorable;
          if (dep != null)
          {
            if (filter == null || filter(dep))
            {
              deps.AddLast(dep);
            }
          }
        }
      }

      return deps;
    }

    /// <summary>
    /// Gets only direct transient dependencies identifier of the storable.
    /// </summary>
    /// <param name="transientStorable">The storable.</param>
    /// <returns>The transient dependencies of the storable</returns>
    public static IEnumerable<IStorable> GetDirectTransientDependencies(this IStorable transientStorable)
    {
      // Only transient storables pass: the storable itself must be transient, or the result is
      // empty.
      return transientStorable.GetDirectDependencies(s => s.IsTransient);
    }

    /// <summary>
    /// Returns nice display name for this <paramref name="entity"/>.
    /// </summary>
    /// <param name="entity">The entity for which a display name should be returned; may be <value>null</value>.</param>
    /// <param name="culture">The required culture; if this is <see langword="null"/> the default culture will be used instead.</param>
    /// <returns>The display name of this <paramref name="entity"/>.</returns>
    public static string GetDisplayName(this IEntity entity, CultureInfo culture = null)
    {
      if (entity == null)
      {
        // Marker strings are returned instead of null, so the result can always be used in log
        // text.
        return "null";
      }

      var method = entity.Storage?.GetFromApplicationLayerStorage(als => als.Context.Method);
      if (method == null)
      {
        return "method null";
      }

      if (culture == null)
      {
        culture = ExternalServices.GetDataCulture();
      }

      var entityType = MethodHelper.FindEntityType(method, entity);
      if (entityType != null)
      {
        // When the method defines a type for the entity, the display name is built from all
        // attribute types flagged ProxyName, in their defined order. Blank values are dropped and
        // the rest are joined with ", ", e.g. "Order, 4711". If no attribute has a value, the
        // result is an empty string, not AT_NAME.
        var visualAttributeTypes = entityType.OrderedAttributeTypes.Where(a => a.Kind.HasFlag(KindType.ProxyName)).ToArray();
        return string.Join(", ", visualAttributeTypes.Select(a => entity.GetAttributeValue(a.Key, culture)).Select(v => string.Format("{0}", v)).Where(v => !string.IsNullOrWhiteSpace(v)));
      }

      return entity.GetAttributeValue<string>("AT_NAME", culture);
    }

    /// <summary>
    /// Returns the download url of this <paramref name="file"/>.
    /// </summary>
    /// <param name="file">The file; may be <see langword="null"/>.</param>
    /// <param name="context">The current context; may be <see langword="null"/>.</param>
    /// <returns>The download url for this <paramref name="file"/> in the context of the given context; or <see langword="null"/>, if the <c>file</c> and/or <c>context</c> is <see langword="null"/>.</returns>
    public static string GetDownloadUrl(this IFile file, IContext context)
    {
      if (file == null || context == null)
      {
        return null;
      }

      // The {locator} placeholder in the context's URL template is replaced by the file's origin
      // key, and {protocol} is replaced by "Storage".
      var downloadUrl = context.EvvitorWebFileProtocolDownloadUrl().Replace("{locator}", file.OriginKey).Replace("{protocol}", "Storage");

      return downloadUrl;
    }

    public static IItem GetDynamicAttributeItem(this IStorage storage, IAttribute attr)
    {
      if (storage == null)
      {
        throw new ParameterException("storage", nameof(GetDynamicAttributeItem));
      }

      if (attr == null)
      {
        throw new ParameterException("attr", nameof(GetDynamicAttributeItem));
      }

      return storage.GetDynamicAttributeItem(attr.Type);
    }

    /// <summary>
    /// Gets the item refered to by a dynamic attribute type.
    /// </summary>
    /// <param name="storage">The storage.</param>
    /// <param name="attrType">Type of the of attr.</param>
    /// <returns>The referenced item, or <c>null</c>, if this is not a dynamic attribute type</returns>
    public static IItem GetDynamicAttributeItem(this IStorage storage, string attrType)
    {
      if (storage == null)
      {
        throw new ParameterException("storage", nameof(GetDynamicAttributeItem));
      }

      if (attrType == null)
      {
        throw new ParameterException("attrType", nameof(GetDynamicAttributeItem));
      }

      // A null or empty origin key means attrType is not a dynamic attribute type, so null is
      // returned instead of loading anything.
      var originKey = StorageAttributes.ItemOriginKeyFromDynamicAttributeType(attrType);
      if (string.IsNullOrEmpty(originKey))
      {
        return null;
      }
      return storage.LoadByOriginKey<IItem>(originKey);
    }

    /// <summary>
    /// Gets the type of the entity.
    /// </summary>
    /// <param name="entity">The entity.</param>
    /// <returns>The type of the entity</returns>
    public static Type GetEntityType(this IEntity entity)
    {
      // The order of these checks decides the result for an object that implements several
      // interfaces. The first match wins, and IEntity is the fallback.
      if (entity is IItem)
      {
        return typeof(IItem);
      }

      if (entity is IDiagram)
      {
        return typeof(IDiagram);
      }

      if (entity is IShape)
      {
        return typeof(IShape);
      }

      if (entity is IUser)
      {
        return typeof(IUser);
      }

      if (entity is IUserGroup)
      {
        return typeof(IUserGroup);
      }

      if (entity is IFile)
      {
        return typeof(IFile);
      }

      if (entity is ILane)
      {
        return typeof(ILane);
      }

      if (entity is IFontStyle)
      {
        return typeof(IFontStyle);
      }

      if (entity is IFolder)
      {
        return typeof(IFolder);
      }

      return typeof(IEntity);
    }

    /// <summary>
    /// Gets the name of the entity type for debugging purposes.
    /// </summary>
    /// <param name="entity">The entity.</param>
    /// <returns>
    /// The name of the entity type for debugging purpose
    /// </returns>
    public static string GetEntityTypeDebuggingName(this IEntity entity)
    {
      var typeName = entity.GetEntityType()?.Name;

      // The leading "I" of the interface name is removed, e.g. IDiagram becomes "Diagram".
      return typeName.StartsWith("I") ? typeName.Substring(1) : typeName;
    }

    /// <summary>
    /// Gets the event log of the specified storage.
    /// </summary>
    /// <param name="storage">The storage.</param>
    /// <param name="baseEventLog"><c>Optional</c> The base event log to return as fallback.</param>
    /// <returns>
    /// The IEventLog
    /// </returns>
    public static IEventLog GetEventLog(this IStorage storage, IEventLog baseEventLog = null)
    {
      var applicationLayerStorage = storage as ApplicationLayerStorage;

      // Only an ApplicationLayerStorage supplies its context's event log. Any other storage uses
      // baseEventLog, and the system event log is the last resort, so the result is not null
      // unless SystemEventLog is null.
      var eventLog = applicationLayerStorage != null ? applicationLayerStorage.Context.EventLog : baseEventLog;

      if (eventLog == null)
      {
        eventLog = ExternalServices.SystemEventLog;
      }

      return eventLog;
    }

    /// <summary>
    /// Gets the event log of the specified entity.
    /// </summary>
    /// <param name="entity">An identifier for event log receiving.</param>
    /// <param name="baseEventLog"><c>Optional</c> The base event log to return as fallback.</param>
    /// <returns>
    /// The IEventLog
    /// </returns>
    public static IEventLog GetEventLog(this IEntity entity, IEventLog baseEventLog = null)
    {
      var entityProxy = entity as EntityProxy;

      // Only an EntityProxy carries its own event log. Otherwise baseEventLog is used, and the
      // system event log is the fallback.
      var eventLog = entityProxy != null ? entityProxy.EventLog : baseEventLog;

      if (eventLog == null)
      {
        eventLog = ExternalServices.SystemEventLog;
      }

      return eventLog;
    }

    /// <summary>
    /// Gets the method from the application layer storage.
    /// </summary>
    /// <typeparam name="TObject">The type of the object.</typeparam>
    /// <param name="storage">The storage.</param>
    /// <param name="accessor">The accessor.</param>
    /// <returns>The value provided by the accessor call, when found from the application layer storage</returns>
    public static TObject GetFromApplicationLayerStorage<TObject>(this IStorage storage, Func<ApplicationLayerStorage, TObject> accessor)
    {
      if (accessor == null)
      {
        throw new ArgumentNullException("accessor");
      }

      var originalStorage = storage;

      // The accessor runs on the first ApplicationLayerStorage found, either the storage itself or
      // one reached through the chain of IStorageBacking wrappers. A storage that is not a backing
      // wrapper ends the walk.
      do
      {
        if (storage is ApplicationLayerStorage applicationLayerStorage)
        {
          return accessor(applicationLayerStorage);
        }

        storage = (storage as IStorageBacking)?.BackingStorage;
      }
      while (storage != null);

      // This point is reached only when no layer of the chain is an ApplicationLayerStorage. A
      // warning is logged to the original storage's event log before throwing, so the failure is
      // recorded even if the caller swallows the exception.
      var errorMessage = "Storage is expected to be an application layer storage, but wasn't.";

      if (originalStorage != null)
      {
        originalStorage.GetEventLog().LogEvent(null, TraceEventType.Warning, 0, "{0}", errorMessage);
      }

      throw new InvalidOperationException(errorMessage);
    }

    /// <summary>
    /// Gets the highest role assigned to the entity.
    /// </summary>
    /// <param name="entity">The entity.</param>
    /// <param name="isDeactivated">Optional reference to return whether the user's role is deactivated.</param>
    /// <param name="fallbackRole">The fallback role, defaults to <see cref="Role.Deactivated"/>.</param>
    /// <returns>The highest role; or the fallback role, if the <c>entity</c> is <see langword="null"/>.</returns>
    public static Role GetHighestRole(this IEntity entity, out bool isDeactivated, Role fallbackRole = Role.Deactivated)
    {
      // The deactivation flag starts out true only when the fallback is Deactivated. The
      // null-entity path and role-less entities that carry no inactive attribute keep this value.
      isDeactivated = fallbackRole == Role.Deactivated;
      if (entity == null)
      {
        return fallbackRole;
      }

      try
      {
        isDeactivated = entity.GetAttributeValue<bool>("ATX_ROLE_INACTIVE", CultureInfo.InvariantCulture);
        // Roles are tested from highest to lowest, and the first set flag wins. For example, an
        // entity flagged as both editor and architect yields Architect.
        if (entity.GetAttributeValue<bool>("ATX_ROLE_ADMINISTRATOR", CultureInfo.InvariantCulture))
        {
          return Role.Administrator;
        }
        if (entity.GetAttributeValue<bool>("ATX_ROLE_ARCHITECT", CultureInfo.InvariantCulture))
        {
          return Role.Architect;
        }
        if (entity.GetAttributeValue<bool>("ATX_ROLE_ANALYZER", CultureInfo.InvariantCulture))
        {
          return Role.Analyzer;
        }
        if (entity.GetAttributeValue<bool>("ATX_ROLE_APPROVER", CultureInfo.InvariantCulture))
        {
          return Role.Approver;
        }
        if (entity.GetAttributeValue<bool>("ATX_ROLE_EDITOR", CultureInfo.InvariantCulture))
        {
          return Role.Editor;
        }
        if (entity.GetAttributeValue<bool>("ATX_ROLE_VIEWER", CultureInfo.InvariantCulture))
        {
          return Role.Viewer;
        }

        return fallbackRole;
      }
      catch (Exception ex)
      {
        LoggingUtility.LogWarning(entity.GetEventLog(), 0, "Error determining highest role of entity '{Entity}': {Message}", entity, ex.Message);

        return fallbackRole;
      }
    }

    /// <summary>
    /// Gets the item of the specified entity.
    /// </summary>
    /// <param name="entity">The entity that may be associated with an item.</param>
    /// <returns>
    /// The <see cref="IItem"/> from the entity; or <c>null</c>, if no item is found.
    /// </returns>
    /// <remarks>
    /// The following rules apply for mapping an entity to item:
    /// * IDiagram can be mapped to a linked IItem, if such item can be found;
    /// * IItem is already an item, so it is returned as is
    /// * IShape is mapped to the item associated with the shape;
    /// * IFolder an IFile have no mapping to items!
    /// </remarks>
    public static IItem GetItemOfEntity(this IEntity entity)
    {
      if (entity is IItem)
      {
        return (IItem)entity;
      }

      if (entity is IShape)
      {
        return ((IShape)entity).Item;
      }

      if (entity is IDiagram)
      {
        return DiagramHelper.GetLinkedObjectItem((IDiagram)entity);
      }

      return null;
    }

    /// <summary>
    /// Gets the last export date of the entity from the Evvitor.NET repository
    /// </summary>
    /// <param name="entity">The entity.</param>
    /// <returns>The UTC timestamp saved in the attribute.</returns>
    public static DateTime GetLastExportDate(this IEntity entity)
    {
      // A missing or unparsable attribute value yields DateTime.MinValue, which callers can treat
      // as "never exported".
      if (!TryToTimeStamp(CultureInfo.InvariantCulture, entity.GetAttributeValue("application/x-attribute.last-export-date", CultureInfo.InvariantCulture), out var date))
      {
        return DateTime.MinValue;
      }

      return date;
    }

    /// <summary>
    /// Gets the last import date of the entity from the Evvitor.NET repository
    /// </summary>
    /// <param name="entity">The entity.</param>
    /// <returns>The UTC timestamp saved in the attribute.</returns>
    public static DateTime GetLastImportDate(this IEntity entity)
    {
      // A missing or unparsable attribute value yields DateTime.MinValue, which callers can treat
      // as "never imported".
      if (!TryToTimeStamp(CultureInfo.InvariantCulture, entity.GetAttributeValue("application/x-attribute.last-import-date", CultureInfo.InvariantCulture), out var date))
      {
        return DateTime.MinValue;
      }

      return date;
    }

    /// <summary>
    /// Gets the linked entities of an entity.
    /// </summary>
    /// <param name="entity">The entity for which the linked entities should be found.</param>
    /// <returns>The list of linked entities.</returns>
    /// <remarks>
    /// For an IDiagram, the linked objects are returned;
    /// for an IItem, the linked diagrams are returned;
    /// in all other cases, an empty enumeration is returned.
    /// </remarks>
    public static IEnumerable<IEntity> GetLinkedEntities(this IEntity entity)
    {
      if (entity != null)
      {
        if (entity is IDiagram diagram)
        {
          // Linked items of a diagram and linked diagrams of an item are returned; every other
          // entity gets an empty sequence.
          return diagram.GetLinkedItems();
        }

        if (entity is IItem item)
        {
          return item.GetLinkedDiagrams();
        }
      }

      return Enumerable.Empty<IEntity>();
    }

    /// <summary>
    /// Gets the not default data cultures from the repository.
    /// </summary>
    /// <param name="storage">The storage.</param>
    /// <returns>An enumurable of cultures</returns>
    public static IEnumerable<CultureInfo> GetNotDefaultDataCulture(this IStorage storage)
    {
      var currentContext = ServiceLocator.Current.GetService<IContextService>()?.Current;
      if (currentContext != null && currentContext.Storage != null && ReferenceEquals(currentContext.Storage, storage))
      {
        // For the context's own storage, every context data culture except the default one is
        // returned. Otherwise the cultures are loaded from the storage and filtered by their
        // IsDefault flag.
        return currentContext.DataCultures.Except(YieldThis(currentContext.DefaultDataCulture));
      }

      return LoadDataCultures(storage).Where(c => !c.Value.IsDefault).Select(c => c.Value.Culture);
    }

    public static TObject GetObject<TObject>(this IStorage storage, string key = null)
    {
      var result = storage.GetObject(typeof(TObject), key);

      // A null result becomes default(TObject). For a value type this gives its default value
      // instead of a failing unboxing cast.
      return (TObject)(result ?? default(TObject));
    }

    /// <summary>
    /// Gets the type of the readonly context.
    /// </summary>
    /// <param name="entity">The entity.</param>
    /// <returns>The ReadOnlyCollectionContext of the entity</returns>
    public static ReadOnlyCollectionContext GetReadOnlyCollectionContext(this IEntity entity)
    {
      if (entity == null)
      {
        throw new ParameterException("entity", nameof(GetReadOnlyCollectionContext));
      }

      // A diagram with a persistent layout in the method is always fully read-only. The stored
      // attribute is only consulted for other entities, and the check throws if the diagram's
      // storage has no application layer.
      if (entity is IDiagram && ((IDiagram)entity).Storage.GetFromApplicationLayerStorage(als => als.Context.Method).HasPersistentLayout((IDiagram)entity))
      {
        return ReadOnlyCollectionContext.All;
      }

      return entity.GetAttributeValue<ReadOnlyCollectionContext>("application/x-attribute.readonly-collection-context", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Gets the type of the readonly context.
    /// </summary>
    /// <param name="entity">The entity.</param>
    /// <returns>The ReadOnlyContext of the entity</returns>
    public static ReadOnlyContext GetReadOnlyContext(this IEntity entity)
    {
      if (entity == null)
      {
        throw new ParameterException("entity", nameof(GetReadOnlyContext));
      }

      // A diagram with a persistent layout in the method is always fully read-only. The stored
      // attribute is only consulted for other entities.
      if (entity is IDiagram && ((IDiagram)entity).Storage.GetFromApplicationLayerStorage(als => als.Context.Method).HasPersistentLayout((IDiagram)entity))
      {
        return ReadOnlyContext.All;
      }

      return entity.GetAttributeValue<ReadOnlyContext>("application/x-attribute.readonly-context", CultureInfo.InvariantCulture);
    }
  }
}
