/*
 * Converts between stored entities and the serializable Data model, which holds entities with
 * typed attribute lists, relations and hierarchy relations. On export, CreateInstance can expand
 * the selection and maps each stored entity to an Entity with serialized attributes and a type
 * tag. It also adds relations and hierarchy links, but only where both ends are part of the
 * exported selection. On import, CreateEntities runs ParseEntities, which finds or creates each
 * entity (with new versions or copies where read-only rules need them), rewrites relation keys and
 * deserializes attribute values. It then runs ParseRelations and ParseHierarchy, drops incomplete
 * connections and shapes, ensures containers and stores the result. The order matters: the
 * relation steps depend on the keys ParseEntities rewrote and on the origin-key dictionary it
 * filled. Problems found along the way are collected as Notification objects rather than thrown.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using Evvitor.Base.Framework.BusinessObjects;
using Evvitor.Base.Framework.Configuration;
using Evvitor.Base.Framework.Exceptions;
using Evvitor.Base.Framework;
using Evvitor.Base.Framework.FrameworkServices;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Storage;
using Evvitor.Base.Framework.FrameworkServices.Storage.ApplicationLayer;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Method;
using Evvitor.Base.Framework.Serialization;
using Evvitor.Base.Framework.Services;
using Evvitor.Base.Framework.Services.ContextService;
using Evvitor.Base.Framework.Storage;
using Evvitor.Base.Framework.Serialization.BasicXml;
using Evvitor.Base.Model.Entities;
using Relation = Evvitor.Base.Model.Entities.Relation;

namespace Evvitor.Base.Framework.Serialization.BasicXml
{
 /// <summary>
 /// All members are static and keep no state of their own. The state shared between steps is what
 /// callers pass in: the entities dictionary, keyed by origin key, and the Data instance, whose
 /// relation keys ParseEntities rewrites in place.
 /// </summary>
 public static class DataUtility
  {
   /// <summary>
   /// Attribute type names for entity properties that are not regular attributes, such as shape
   /// geometry, lane geometry and user name and password. AddSpecialAttribute writes them on
   /// export; ParseShapeInfo, ParseLaneInfo and the IUser import case read them back by exact
   /// string match.
   /// </summary>
   private static class ApplicationAttributes
    {
     #region Constants

     /// <summary>
     /// Every name below is built from this prefix, so a change here alters the attribute types
     /// written to and expected in serialized data.
     /// </summary>
     private const string APPATTRIBUTEPREFIX = "application/x-attribute.";

     internal const string LANE_HEIGHT = APPATTRIBUTEPREFIX + "lane.height";
     internal const string LANE_ORIENTATION = APPATTRIBUTEPREFIX + "lane.orientation";
     internal const string LANE_WIDTH = APPATTRIBUTEPREFIX + "lane.width";
     internal const string LANE_X_POSITION = APPATTRIBUTEPREFIX + "lane.x-position";
     internal const string LANE_Y_POSITION = APPATTRIBUTEPREFIX + "lane.y-position";
     /// <summary>
     /// On import the Value text of this attribute is copied directly onto IUser.Password.
     /// </summary>
     internal const string PASSWORD = APPATTRIBUTEPREFIX + "user.password";
     internal const string SHAPE_BRUSH_COLOR = APPATTRIBUTEPREFIX + "shape.brush-color";
     internal const string SHAPE_HAS_SHADOW = APPATTRIBUTEPREFIX + "shape.has-shadow";
     internal const string SHAPE_HEIGHT = APPATTRIBUTEPREFIX + "shape.height";
     internal const string SHAPE_IS_ACTIVE = APPATTRIBUTEPREFIX + "shape.is-active";
     internal const string SHAPE_PEN_COLOR = APPATTRIBUTEPREFIX + "shape.pen-color";
     internal const string SHAPE_WIDTH = APPATTRIBUTEPREFIX + "shape.width";
     internal const string SHAPE_X_POSITION = APPATTRIBUTEPREFIX + "shape.x-position";
     internal const string SHAPE_Y_POSITION = APPATTRIBUTEPREFIX + "shape.y-position";
     internal const string SHAPE_Z_INDEX = APPATTRIBUTEPREFIX + "shape.z-index";
     internal const string USERGROUPNAME = APPATTRIBUTEPREFIX + "usergroup.name";
     internal const string USERNAME = APPATTRIBUTEPREFIX + "user.name";

     #endregion
    }

   #region Enums

   #endregion

   #region Delegates, Events

   #endregion

   #region Static Methods

   /// <summary>
   /// Adds a relation between two <see cref="IEntity"/>s.
   /// </summary>
   /// <param name="source">The relation's source.</param>
   /// <param name="target">The relatio's target.</param>
   /// <param name="context">An optional <see cref="IContext"/> that allows to heal <see cref="IItem">connection items</see>, and <see cref="IShape">connection shapes</see>.</param>
   public static void AddRelation(IEntity source, IEntity target, IContext context = null)
    {
     {
      // Dispatches on the runtime type of the source first, then of the target. Combinations not
      // handled below are ignored without notice. A null source or target matches no pattern, so
      // links to entities that FindEntityForRelation could not resolve are dropped here.
      if (source is IItem sourceItem)
       {
        if (target is IItem targetItem)
         {
          // The link is made before healing, because healing reads the connection's source and
          // target items. Both ends are passed, since either one may be the connection item.
          sourceItem.AddTargetItem(targetItem);
          TryHealConnectionTypeIfNecessary(sourceItem, context);
          TryHealConnectionTypeIfNecessary(targetItem, context);
         }
        else if (target is IShape shape)
         {
          // Same effect as a shape-to-item relation, so the direction in the data does not matter
          // for this pair; export writes it as item to shape.
          shape.Item = sourceItem;
         }
        else if (target is IDiagram diagram)
         {
          sourceItem.AddLinkedDiagram(diagram);
         }
       }
      else if (source is IShape sourceShape)
       {
        if (target is IItem targetItem)
         {
          sourceShape.Item = targetItem;
         }
        else if (target is IShape targetShape && !(target is IItem))
         {
          // Shape edges get the same healing as items, here also taking the diagram type into
          // account.
          sourceShape.AddTargetShape(targetShape);
          TryHealConnectionTypeIfNecessary(sourceShape, context);
          TryHealConnectionTypeIfNecessary(targetShape, context);
         }
        else if (target is IDiagram diagram)
         {
          // Same effect as the diagram-to-shape branch below; export writes this pair as shape to
          // diagram.
          sourceShape.Diagram = diagram;
         }
       }
      else if (source is IDiagram sourceDiagram)
       {
        if (target is IItem targetItem)
         {
          sourceDiagram.AddLinkedItem(targetItem);
         }
        else if (target is IShape shape)
         {
          shape.Diagram = sourceDiagram;
         }
        else if (target is ILane lane)
         {
          lane.Diagram = sourceDiagram;
         }
       }
      else if (source is IUser sourceUser)
       {
        if (target is IUserGroup userGroup)
         {
          // User/group membership can arrive in either direction; export writes it as user to
          // group.
          sourceUser.AddUserGroup(userGroup);
         }
       }
      else if (source is IUserGroup sourceUserGroup)
       {
        if (target is IUser user)
         {
          sourceUserGroup.AddUser(user);
         }
       }
      else if (source is ILane sourceLane)
       {
        if (target is IDiagram diagram)
         {
          sourceLane.Diagram = diagram;
         }
       }
     }
    }

   /// <summary>
   /// Creates <see cref="IEntity">entities</see> in Evvitor's storage for a given (de-serialized) XML input.
   /// </summary>
   /// <param name="data">The (de-serialized) XML input values.</param>
   /// <param name="token">The <see cref="ContextToken"/>; if omitted, Evvitor's storage behaves like running in maintenance mode.</param>
   /// <param name="notifications">A list of <see cref="Notification"/>s that are created by this method (used e.g. for validations).</param>
   /// <param name="ensureContainers">Only considered if <paramref name="token"/> is not <c>null</c>. This boolean denotes whether the system tries to ensure that application entities created by this method have a valid container entity afterwards or not.</param>
   /// <returns>A dictionary containing all entity origin keys from the created data mapped to the stored entities.</returns>
   public static Dictionary<string, IEntity> CreateEntities(this Data data, ContextToken token, List<Notification> notifications, bool ensureContainers = true)
    {
     // Keyed by each stored entity's final origin key. ParseEntities fills it,
     // RemoveIncompleteEntities shrinks it, and the remainder is returned.
     var entities = new Dictionary<string, IEntity>();

     #region ValidatePropertyValue Entities

     // Collects everything to be stored at the end: parsed results, new version or copy entities,
     // and the transient attribute values they produced.
     IEnumerable<IStorable> storables;

     // ParseEntities throws ParameterException unless the token has a valid context with a method.
     // Every later step therefore relies on token.Context being present without checking it again.
     ParseEntities(data, entities, token, notifications, out storables);

     #endregion

     #region ValidatePropertyValue Relations

     // Must follow ParseEntities. Relation keys of reused entities have just been rewritten to
     // their stored origin keys, and FindEntityForRelation looks in the dictionary first.
     ParseRelations(data, entities, token, notifications);

     #endregion

     #region ValidatePropertyValue Hierarchy

     // Runs after relations, so hierarchy updates see entities already linked.
     ParseHierarchy(data, entities, token, notifications);

     #endregion

     // Must follow the relation steps, because whether a connection or shape is complete depends
     // on links that AddRelation has just made.
     RemoveIncompleteEntities(entities, token?.Context);

     // postprocessing
     var releaseBehaviour = token?.Context.Behaviours.ReleaseBehaviour;

     // Containers are ensured only for entities that survived RemoveIncompleteEntities, and only
     // when a release behaviour exists and the caller did not opt out.
     if (releaseBehaviour != null && ensureContainers)
      {
       foreach (var entity in entities)
        {
         releaseBehaviour.EnsureContainers(entity.Value);
        }
      }

     // Storing comes last, so containers, healed connection types and all attribute values are in
     // place before persistence.
     token?.Context.Storage.StoreWithDependencies(storables);

     return entities;
    }

   /// <summary>
   /// Creates a new instance of <see cref="Data"/> including the <paramref name="basicSelection">(expanded) selection</paramref>.
   /// </summary>
   /// <param name="basicSelection">The basic selection of <see cref="IEntity">entities</see> to be included.</param>
   /// <param name="cultures">An optional collection of <see cref="CultureInfo">cultures</see> that specifies which attribute values to include (<c>null</c> means just <see cref="CultureInfo.InvariantCulture"/>).</param>
   /// <param name="attributeTypes">An optional collection of attribute types to include.</param>
   /// <param name="expandSelection">An optional flag indicating whether the selection is to be expanded automatically (e.g. if an <see cref="IDiagram"/> was selected, this will include all children of the <see cref="IDiagram"/>).</param>
   /// <param name="includedHierarchy">An optional string specifying which <paramref name="includedHierarchy">hierarchy</paramref> to include in the output.</param>
   /// <returns>The created instance of <see cref="Data"/>.</returns>
   public static Data CreateInstance(IEnumerable<IEntity> basicSelection, IEnumerable<CultureInfo> cultures = null, IEnumerable<string> attributeTypes = null, bool expandSelection = true, string includedHierarchy = null)
    {
     // Expansion adds each diagram's shapes, their items and its linked items. DistinctBy on
     // PrimaryKey then removes repeats, for example an item shown by two shapes. Without expansion
     // the selection is used as given, repeats included. ToList fixes the set once, since it is
     // queried with Contains many times below.
     var expandedSelection = (expandSelection ? ExpandSelection(basicSelection).DistinctBy(x => x.PrimaryKey) : basicSelection).ToList();

     var data = new Data();

     foreach (var storageEntity in expandedSelection)
      {
       // The export key is the stored origin key, which import resolves back through
       // GetPrimaryKeyByOriginKey when no origin attribute is given.
       var entity = new Entity
                        {
                         EntityKey = storageEntity.OriginKey,
                         Type = storageEntity.Type
                        };

       // When cultures are given, the invariant culture is added through Union, so culture-neutral
       // values are always included. A null cultures argument is passed on to GetAttributes
       // unchanged.
       entity.Attributes.AddRange(storageEntity.GetAttributes(attributeTypes, cultures != null ? cultures.Union(StorageUtility.YieldThis(CultureInfo.InvariantCulture)) : null).Select(attribute =>
                                                                                 {
                                                                                  // A null value is recorded as System.Object so that
                                                                                  // DataType is never empty.
                                                                                  var type = attribute.Value?.GetType() ?? typeof(object);

                                                                                  // Holds the type's full name, a comma and the
                                                                                  // assembly's simple name, with no version or key
                                                                                  // parts. Import resolves this string through
                                                                                  // CommonUtility.TryGetType.
                                                                                  var dataTypeFullName = $"{type.FullName}, {type.Assembly.GetName().Name}";

                                                                                  // Culture is written as an LCID; import maps 0 to a
                                                                                  // default culture and any other number through
                                                                                  // CultureInfo.GetCultureInfo.
                                                                                  var serializedAttribute = new Model.Entities.Attribute
                                                                                                                {
                                                                                                                 Type = attribute.Type,
                                                                                                                 Culture = attribute.Culture.LCID,
                                                                                                                 Value = ExternalServices.Serializer.Serialize(attribute.Value),
                                                                                                                 DataType = dataTypeFullName
                                                                                                                };

                                                                                  return serializedAttribute;
                                                                                 })
                                                                      .Where(a => a.Value != null));

       // Sets EntityType and appends relations; it receives the whole selection so that only
       // relations with both ends exported are written.
       SetEntityFromStorageEntity(expandedSelection, data, storageEntity, entity);

       // The hierarchy link is written only when the parent is itself in the exported selection,
       // so every exported hierarchy relation has both ends present in the data.
       if (!string.IsNullOrEmpty(includedHierarchy))
        {
         var parentItem = storageEntity.Storage.GetParentEntity(storageEntity, includedHierarchy);

         if (expandedSelection.Contains(parentItem))
          {
           data.HierarchyRelations.Add(new HierarchyRelation
                                       {
                                        ChildKey = storageEntity.OriginKey,
                                        ParentKey = parentItem.OriginKey,
                                        Name = includedHierarchy
                                       });
          }
        }

       data.Entities.Add(entity);
      }

     return data;
    }

   #endregion

   #region Non-Public Static Methods

   /// <summary>
   /// Writes only non-default shape properties: colours when set, shadow only when true, size or
   /// position unless both coordinates are zero, and IsActive only when false. The z-index is
   /// always written. ParseShapeInfo reads them back, and anything missing keeps the value set by
   /// the shape type.
   /// </summary>
   private static void AddShapeAttributes(IShape shape, Entity entity)
    {
     if (!string.IsNullOrEmpty(shape.Brush.HtmlColor))
      {
       AddSpecialAttribute(entity, ApplicationAttributes.SHAPE_BRUSH_COLOR, shape.Brush.HtmlColor);
      }

     if (shape.HasShadow)
      {
       AddSpecialAttribute(entity, ApplicationAttributes.SHAPE_HAS_SHADOW, shape.HasShadow);
      }

     // A zero size has both dimensions at 0, so a 0 by 10 shape still exports both height and
     // width.
     if (!shape.Size.IsEmpty)
      {
       AddSpecialAttribute(entity, ApplicationAttributes.SHAPE_HEIGHT, shape.Size.Height);
       AddSpecialAttribute(entity, ApplicationAttributes.SHAPE_WIDTH, shape.Size.Width);
      }

     // Only the inactive state is stored, because import treats a missing or unparseable value as
     // active.
     if (!shape.IsActive)
      {
       AddSpecialAttribute(entity, ApplicationAttributes.SHAPE_IS_ACTIVE, shape.IsActive);
      }

     if (!string.IsNullOrEmpty(shape.Pen.HtmlColor))
      {
       AddSpecialAttribute(entity, ApplicationAttributes.SHAPE_PEN_COLOR, shape.Pen.HtmlColor);
      }

     if (!shape.Position.IsEmpty)
      {
       AddSpecialAttribute(entity, ApplicationAttributes.SHAPE_X_POSITION, shape.Position.X);
       AddSpecialAttribute(entity, ApplicationAttributes.SHAPE_Y_POSITION, shape.Position.Y);
      }

     AddSpecialAttribute(entity, ApplicationAttributes.SHAPE_Z_INDEX, shape.ZIndex);
    }

   /// <summary>
   /// Wraps a special value as an invariant-culture attribute, serialized and typed the same way as
   /// regular attributes in CreateInstance. Null values produce no attribute at all.
   /// </summary>
   private static void AddSpecialAttribute(Entity entity, string type, object value)
    {
     if (value == null)
      {
       return;
      }

     var type1 = value.GetType();

     var dataTypeFullName = $"{type1.FullName}, {type1.Assembly.GetName().Name}";

     var attribute = new Model.Entities.Attribute
                  {
                   Type = type,
                   Culture = CultureInfo.InvariantCulture.LCID,
                   Value = ExternalServices.Serializer.Serialize(value),
                   DataType = dataTypeFullName
                  };

     entity.Attributes.Add(attribute);
    }

   /// <summary>
   /// A null password adds no attribute, since AddSpecialAttribute drops null values.
   /// </summary>
   private static void AddUserAttributes(IUser user, Entity entity)
    {
     AddSpecialAttribute(entity, ApplicationAttributes.USERNAME, user.Name);
     AddSpecialAttribute(entity, ApplicationAttributes.PASSWORD, user.Password);
    }

   private static void AddUserGroupAttributes(IUserGroup userGroup, Entity entity)
    {
     // The group name is the AT_ID attribute value, read with a null culture argument. If that
     // read yields null, no attribute is written.
     AddSpecialAttribute(entity, ApplicationAttributes.USERGROUPNAME, userGroup.GetAttributeValue<string>("AT_ID", null));
    }

   /// <summary>
   /// Replaces entity with a copy in the same storage when writing to it directly is not allowed,
   /// and reports the copy through newEntities so the caller can store it. Throws when the token
   /// has no context or the context has no release behaviour. Entity types other than shapes and
   /// items are returned unchanged with an empty newEntities.
   /// </summary>
   private static void CreateCopyIfNecessary<TEntity>(ContextToken token, ref TEntity entity, out IEnumerable<IEntity> newEntities)
    where TEntity : class, IEntity
    {
     newEntities = Enumerable.Empty<IEntity>();

     var context = token?.Context;

     if (context == null)
      {
       throw new ParameterException(nameof(token), nameof(CreateCopyIfNecessary));
      }

     var releaseCycleBehaviour = context.Behaviours.ReleaseBehaviour;

     if (releaseCycleBehaviour == null)
      {
       throw new InvalidOperationException();
      }

     // Shapes are copied without any further condition, so every existing shape that ParseEntities
     // reaches this way is replaced by a new copy.
     if (entity is IShape shape)
      {
       entity = (TEntity)StorageCopyUtility.CopyTo(context.Storage, context.Storage, shape);
       newEntities = new[] { entity };
      }
     else if (entity is IItem item)
      {
       if (releaseCycleBehaviour.IsUnderVersionManagement(item) && releaseCycleBehaviour.IsVersionEntity(item))
        {
         // only write to version entity once after creation
         return;
        }

       // Only items that are not writable fall through to the copy below.
       if (releaseCycleBehaviour.IsReadOnly(entity) == false)
        {
         // still write to unreleased versions
         return;
        }

       entity = (TEntity)StorageCopyUtility.CopyTo(context.Storage, context.Storage, item);
       newEntities = new[] { entity };
      }
    }

   /// <summary>
   /// Redirects entity to a writable version when a version-managed entity is read-only. It sets
   /// entity to null when no writable version can be obtained, which makes ParseEntities skip that
   /// data entity. Like CreateCopyIfNecessary, it requires a context with a release behaviour.
   /// </summary>
   private static void CreateNewVersionIfNecessary<TEntity>(ContextToken token, ref TEntity entity, out IEnumerable<IEntity> newEntities)
    where TEntity : class, IEntity
    {
     newEntities = Enumerable.Empty<IEntity>();

     var context = token?.Context;

     if (context == null)
      {
       throw new ParameterException(nameof(token), nameof(CreateNewVersionIfNecessary));
      }

     var releaseCycleBehaviour = context.Behaviours.ReleaseBehaviour;

     if (releaseCycleBehaviour == null)
      {
       throw new InvalidOperationException();
      }

     if (!releaseCycleBehaviour.IsUnderVersionManagement(entity) || !releaseCycleBehaviour.IsVersionEntity(entity))
      {
       // no further process required
       return;
      }

     // A version other than the last may have matched the lookup, so the last version is used. If
     // that lookup returns null or another type, the as-cast fails and the original entity is
     // kept.
     entity = releaseCycleBehaviour.GetLastVersionEntity(entity, token, LastVersionStrategy.DetectFromRole) as TEntity ?? entity; // because the element could be in an older version as well

     if (releaseCycleBehaviour.IsReadOnly(entity) == false)
      {
       // still write to unreleased versions
       return;
      }

     // The new version is created through a proxy. The entities it creates come back through
     // newEntities, and the caller adds them to the storables.
     if (releaseCycleBehaviour.CanCreateNewVersion(entity))
      {
       var proxy = ProxyBase.Get(context, entity);

       var newProxy = releaseCycleBehaviour.CreateNewVersion(token, proxy, out newEntities);

       // The comparison is on the exact type argument. Only IItem and IDiagram map back; any other
       // TEntity ends as null even though a version was created. ParseEntities calls this only
       // with IItem and IDiagram.
       if (typeof(TEntity) == typeof(IItem))
        {
         entity = (TEntity)newProxy.GetMappedItem();
        }
       else if (typeof(TEntity) == typeof(IDiagram))
        {
         entity = (TEntity)newProxy.GetMappedDiagram();
        }
       else
        {
         entity = default(TEntity);
        }
      }
     else
      {
       // cannot create new version (most likely because principal is missing the EXECUTE permission); when inactive user is assumed, then the user could have the
       // EXECUTE permission as well

       entity = default(TEntity);
      }
    }

   /// <summary>
   /// Keeps order: each selected entity, then for a diagram each shape followed by its item, then
   /// the diagram's linked items. Entities can appear more than once; CreateInstance removes the
   /// repeats by primary key.
   /// </summary>
   private static IEnumerable<IEntity> ExpandSelection(IEnumerable<IEntity> selection)
    {
     var result = new List<IEntity>();

     foreach (var storageEntity in selection)
      {
       result.Add(storageEntity);

       if (storageEntity is IDiagram diagram)
        {
         foreach (var shape in diagram.GetShapes())
          {
           result.Add(shape);
           result.Add(shape.Item);
          }

       // this may leave some unconnected items as result (e.g. objects permanently put on the diagram)
result.AddRange(diagram.GetLinkedItems());
       }
      }

     return result;
    }

   /// <summary>
   /// Resolves one end of a relation in one of two modes. When both origin attribute and origin key
   /// are set, it matches on that attribute value. Otherwise it uses the plain entity key, first in
   /// this run's dictionary, then through LoadByOriginKey. A miss returns null and records at most
   /// one warning per key and attribute pair in localNotifications. The Tuple keys compare by
   /// value, so the same missing reference met repeatedly still yields one notification.
   /// </summary>
   private static IEntity FindEntityForRelation(Dictionary<string, IEntity> entities, ContextToken token, Dictionary<Tuple<string, string>, Notification> localNotifications, (string OriginAttribute, string EntityKey, string OriginKey) relationInfo)
    {
     IEntity source;

     if (!string.IsNullOrEmpty(relationInfo.OriginAttribute) && !string.IsNullOrEmpty(relationInfo.OriginKey))
      {
       // Entities created or reused in this run are searched first, comparing the
       // invariant-culture attribute value with ordinal string equality.
       source = entities.Values.FirstOrDefault(e =>
                                      {
                                       var value = e.GetAttributeValue<string>(relationInfo.OriginAttribute, CultureInfo.InvariantCulture);

                                       return value == relationInfo.OriginKey;
                                      });

       if (source == null)
        {
         // Falls back to a storage search filtered on attribute equality, ordered by that
         // attribute and restricted to entities the token may open. The version is detected from
         // the role, and the first hit wins.
         source = StorageFindEntitiesUtility.FindEntities(token.Context.Storage, 
                                                          StorageUtility.YieldThis(new OrderByAttribute(relationInfo.OriginAttribute, true)),
                                                          -1,
                                                          null,
                                                          null,
                                                          new ViewAttributeFilter(relationInfo.OriginAttribute, relationInfo.OriginKey, ViewAttributeFilter.ViewAttributeFilterOperator.Equals),
                                                          null,
                                                          null,
                                                          null,
                                                          token,
                                                          LastVersionStrategy.DetectFromRole,
                                                          PermissionType.OpenElement)
                           .FirstOrDefault();
        }

       if (source == null)
        {
         if (!localNotifications.ContainsKey(Tuple.Create(relationInfo.OriginKey, relationInfo.OriginAttribute)))
          {
           localNotifications[Tuple.Create(relationInfo.OriginKey, relationInfo.OriginAttribute)] = new MissingReferencedEntityNotification(TraceEventType.Warning, relationInfo.OriginKey, relationInfo.OriginAttribute);
          }
        }
      }
     else
      {
       // Uses token.Context without a null check, which holds because ParseEntities has already
       // validated the token before any relation is resolved.
       source = entities.ContainsKey(relationInfo.EntityKey) ? entities[relationInfo.EntityKey] : token.Context.Storage.LoadByOriginKey<IEntity>(relationInfo.EntityKey);

       if (source == null)
        {
         // A plain-key miss is tracked under a tuple with a null attribute, matching the
         // one-argument notification that ToString formats without an attribute.
         if (!localNotifications.ContainsKey(Tuple.Create<string, string>(relationInfo.EntityKey, null)))
          {
           localNotifications[Tuple.Create<string, string>(relationInfo.EntityKey, null)] = new MissingReferencedEntityNotification(TraceEventType.Warning, relationInfo.EntityKey);
          }
        }
      }

     return source;
    }

   private static void ParseEntities(Data data, Dictionary<string, IEntity> entities, ContextToken token, List<Notification> notifications, out IEnumerable<IStorable> storables)
    {
     // Both the storage and the method of the context are needed below: the storage to find and
     // create entities, the method to resolve attribute types.
     var context = token?.Context;

     if (context == null || !context.IsValid)
      {
       throw new ParameterException(nameof(context), nameof(ParseEntities));
      }

     var storage = context.Storage;

     var method = context.Method;

     if (method == null)
      {
       throw new ParameterException(nameof(method), nameof(ParseEntities));
      }

     var storableEntities = new List<IStorable>();

     foreach (var entity in data.Entities)
      {
       // A blank key is replaced by a fresh GUID string, so the duplicate check and the dictionary
       // always get a non-blank key.
       if (string.IsNullOrWhiteSpace(entity.EntityKey))
        {
         entity.EntityKey = Guid.NewGuid().ToString();
        }

       IEnumerable<IEntity> storageEntities = null;

       // Lookup by origin attribute starts with a quick search on the invariant attribute value,
       // then filters it by type. If that finds nothing, a full search runs that is restricted to
       // entity.Type, detects the version from the role and does not check permissions.
       if (!string.IsNullOrEmpty(entity.OriginAttribute) && !string.IsNullOrEmpty(entity.OriginKey))
        {
         var foundEntities = StorageFindEntitiesUtility.FindEntities(storage, entity.OriginAttribute, CultureInfo.InvariantCulture, entity.OriginKey);

         if (foundEntities.IsEmpty())
          {
           foundEntities = StorageFindEntitiesUtility.FindEntities(storage,
                                                                   StorageUtility.YieldThis(new OrderByAttribute(entity.OriginAttribute, true)),
                                                                   -1,
                                                                   null,
                                                                   StorageUtility.YieldThis(entity.Type),
                                                                   new ViewAttributeFilter(entity.OriginAttribute, entity.OriginKey, ViewAttributeFilter.ViewAttributeFilterOperator.Equals),
                                                                   CultureInfo.InvariantCulture,
                                                                   null,
                                                                   null,
                                                                   token,
                                                                   LastVersionStrategy.DetectFromRole,
                                                                   PermissionType.None);
          }
         else
          {
           foundEntities = foundEntities.Where(e => e.Type == entity.Type);
          }

         // Both search paths are narrowed by comparing the stored attribute value with the origin
         // key, using the entity's own OriginKeyComparer. The sequence is lazy and is evaluated by
         // IsEmpty and again by FindFirst.
         storageEntities = foundEntities.Where(x => entity.OriginKey.Equals(x.GetAttributeValue<string>(entity.OriginAttribute, CultureInfo.InvariantCulture), entity.OriginKeyComparer)); // search for the entity with the same origin key value
        }

       // Without an origin match, the data's EntityKey is treated as the origin key of an existing
       // stored entity. This is how data exported by CreateInstance finds its source entities
       // again.
       if (storageEntities == null || storageEntities.IsEmpty())
        {
         var uniqueId = storage.GetPrimaryKeyByOriginKey(entity.EntityKey);

         storageEntities = StorageUtility.YieldThis(uniqueId?.Load() as IEntity);
        }

       // True when a stored entity was reused, even if it was then replaced by a new version or a
       // copy. Such a result keeps its own origin key, and relations are rewritten to it.
       // Otherwise the new entity takes EntityKey as its origin key.
       var alreadyCloned = false;

       // The dictionary holds the results' origin keys, which equal EntityKey for newly created
       // entities. A repeated key is skipped with a warning instead of overwriting the first
       // entity.
       if (entities.ContainsKey(entity.EntityKey))
        {
         notifications?.Add(new EntityKeyAlreadyInUseEntitySkippedNotification(TraceEventType.Warning, entity.EntityKey, entity.EntityType));
        }
       else
        {
         IEntity result = null;

         switch (entity.EntityType)
          {
           // do not do string.Intern, because it will fill the process with thousands of switch keys (one for every entity!)
           case "IDiagram":
           {
            // A diagram found in storage may be moved to a new version. If versioning returns
            // null, ClearDiagram is skipped, result stays null, and the entity is left out of the
            // dictionary.
            var diagram = storageEntities.FindFirst<IEntity, IDiagram>();

            if (diagram == null)
             {
              diagram = storage.CreateTransientDiagram();
             }
            else
             {
              // handle version
              CreateNewVersionIfNecessary(token, ref diagram, out var newEntities);

              diagram?.ClearDiagram(false, false);

              storableEntities.AddRange(newEntities);

              alreadyCloned = true;
             }

            result = diagram;
           }

            break;

           // Both tags import as object items. Versioning is tried first; a copy is made only when
           // versioning kept the same reference, that is when no new version replaced the item.
           case "IItem":
           case "IObjectItem":
           {
            var item = storageEntities.FindFirst<IEntity, IItem>();

            if (item == null)
             {
              item = storage.CreateTransientItem(ItemKind.OBJ);
             }
            else
             {
              var oldItem = item;

              // handle version
              CreateNewVersionIfNecessary(token, ref item, out var newEntities);

              storableEntities.AddRange(newEntities);

              alreadyCloned = true;

              if (ReferenceEquals(oldItem, item))
               {
                // handle read only
                CreateCopyIfNecessary(token, ref item, out var newEntities2);

                storableEntities.AddRange(newEntities2);
               }
              }

            result = item;
           }

            break;

           // Application items found in storage are always reused in place; no version or copy is
           // made.
           case "IApplicationItem":
           {
            var item = storageEntities.FindFirst<IEntity, IItem>();

            if (item == null)
             {
              item = storage.CreateTransientItem(ItemKind.APP);
             }
            else
             {
              // no item replacement for app items

              alreadyCloned = true;
             }

            result = item;
           }

            break;

           case "IElementContainerItem":
           {
            var item = storageEntities.FindFirst<IEntity, IItem>();

            if (item == null)
             {
              item = storage.CreateTransientItem(ItemKind.ElementContainer);
             }
            else
             {
              alreadyCloned = true;
             }

            result = item;
           }

            break;

           case "IVersionContainerItem":
           {
            var item = storageEntities.FindFirst<IEntity, IItem>();

            if (item == null)
             {
              item = storage.CreateTransientItem(ItemKind.VersionContainer);
             }
            else
             {
              alreadyCloned = true;
             }

            result = item;
           }

            break;

           case "ISystemItem":
           {
            var item = storageEntities.FindFirst<IEntity, IItem>();

            if (item == null)
             {
              item = storage.CreateTransientItem(ItemKind.SYS);
             }
            else
             {
              alreadyCloned = true;
             }

            result = item;
           }

            break;

           // Connection items skip versioning, but a read-only one may still be copied.
           case "IConnectionItem":
           {
            var item = storageEntities.FindFirst<IEntity, IItem>();

            if (item == null)
             {
              item = storage.CreateTransientItem(ItemKind.CXN);
             }
            else
             {
              CreateCopyIfNecessary(token, ref item, out var newEntities);

              storableEntities.AddRange(newEntities);

              alreadyCloned = true;
             }

            result = item;
           }

            break;

           // All shape tags written by export share this branch. The shape type itself comes from
           // entity.Type, which ParseShapeInfo and the assignment after the switch apply.
           case "IShape":
           case "ICoronaShape":
           case "IStructureShape":
           case "IObjectShape":
           case "IEdge":
           {
            var shape = storageEntities.FindFirst<IEntity, IShape>();

            if (shape == null)
             {
              shape = storage.CreateTransientShape();
             }
            else
             {
              CreateCopyIfNecessary(token, ref shape, out var newEntities);

              storableEntities.AddRange(newEntities);

              alreadyCloned = true;
             }

            // Runs on the new shape or on the copy, so the stored original is never changed.
            ParseShapeInfo(entity, shape);

            result = shape;
           }

            break;

           // An IFile entity without a File payload leaves result null and is skipped with no
           // notification. For a reused file only extension and MIME type are overwritten; name
           // and data stay as stored.
           case "IFile":
           {
            if (entity.File == null)
             {
              break;
             }

            var file = storageEntities.FindFirst<IEntity, IFile>();

            if (file == null)
             {
              file = storage.CreateTransientFile(entity.File.Name, entity.File.Data);
             }
            else
             {
              alreadyCloned = true;
             }

            file.Extension = entity.File.Extension;
            file.MimeType = entity.File.MimeType;

            result = file;
           }

            break;

           // A user needs a non-empty name attribute, whose Value text is used directly without
           // going through the serializer. Without a name the entity is skipped with a warning.
           case "IUser":
           {
            var name = entity.Attributes.FirstOrDefault(x => x.Type == ApplicationAttributes.USERNAME)?.Value;

            if (!string.IsNullOrEmpty(name))
             {
              var user = storageEntities.FindFirst<IEntity, IUser>();

              if (user == null)
               {
                user = storage.CreateTransientUser(name);
               }
              else
               {
                alreadyCloned = true;
               }

              // The password is taken from the data even for reused users; a missing attribute
              // sets it to null.
              user.Password = entity.Attributes.FirstOrDefault(x => x.Type == ApplicationAttributes.PASSWORD)?.Value;

              result = user;
             }
            else
             {
              notifications?.Add(new MissingUserNameNotification(TraceEventType.Warning, entity.EntityKey));
             }
           }

            break;

           case "IUserGroup":
           {
            var userGroup = storageEntities.FindFirst<IEntity, IUserGroup>();

            if (userGroup == null)
             {
              userGroup = storage.CreateTransientUserGroup();
             }
            else
             {
              alreadyCloned = true;
             }

            result = userGroup;
           }

            break;

           case "ILane":
           {
            var lane = storageEntities.FindFirst<IEntity, ILane>();

            if (lane == null)
             {
              lane = storage.CreateTransientLane();
             }
            else
             {
              alreadyCloned = true;
             }

            ParseLaneInfo(entity, lane);

            result = lane;
           }

            break;

           // Any other tag yields a Verbose notification and no entity.
           default:
            notifications?.Add(new UnknownEntityTypeNotification(TraceEventType.Verbose, "unknown entity type: {0}", entity.EntityType));

            break;
          }

         if (result != null)
          {
           // Makes sure OriginKey is set before it is read for the key rewrite and the dictionary.
           result.EnsureOriginKey();

           result.Type = entity.Type;

           // Rewrites data.Relations in place so that later lookups find the stored entity. For
           // example, data key A reused as stored origin key X turns relation A to B into X to B,
           // which FindEntityForRelation then finds in the dictionary. Only the Relations list is
           // rewritten here.
           if (alreadyCloned || string.IsNullOrEmpty(entity.EntityKey))
            {
             // this had to be done first for all entities, because relations may still place some other data
foreach (var relation in data.Relations)
               {
                if (relation.TargetKey == entity.EntityKey)
                 {
                  relation.TargetKey = result.OriginKey;
                 }

                if (relation.SourceKey == entity.EntityKey)
                 {
                  relation.SourceKey = result.OriginKey;
                 }
               }
            }
           else
            {
             // A newly created entity adopts the data key, so relations that use that key resolve
             // without any rewriting.
             result.OriginKey = entity.EntityKey;
            }

           if (!string.IsNullOrEmpty(entity.OriginAttribute) && !string.IsNullOrEmpty(entity.OriginKey))
            {
             // overwrite origin relation information if it is already there; else newly create the attribute with the given information
             result.SetAttributeValue(entity.OriginAttribute, CultureInfo.InvariantCulture, entity.OriginKey);
            }

           #region Synchronize Atomic Values

           // Every attribute of the data entity, including the special application attributes,
           // passes through this loop. Attributes whose type cannot be resolved are skipped
           // without a notification.
           foreach (var attribute in entity.Attributes)
            {
             try
              {
               var typeName = attribute.DataType;

#pragma warning disable S2955 // Generic parameters not constrained to reference types should not be compared to "null"
               Type dataType = null;
#pragma warning restore S2955 // Generic parameters not constrained to reference types should not be compared to "null"

               IAttributeType attributeType = null;

               // With no DataType given, the method's declared attribute type decides the value
               // type. attributeType stays set in that case, which skips the checks at the next
               // step and allows the invariant-culture default further down.
               if (string.IsNullOrWhiteSpace(typeName) && method.TryGetAttributeType(attribute.Type, out attributeType))
                {
                 dataType = attributeType.GetAttributeValueType();
                }

               // Otherwise DataType is resolved by name; if it cannot be resolved, the attribute
               // is skipped.
               if (dataType == null && CommonUtility.TryGetType(typeName, out dataType, true) == false)
                {
                 continue;
                }

               // A declared type other than object overrides a DataType it cannot accept. For
               // example, if the data says System.String but the method declares Int32, the value
               // is deserialized as Int32. Without a usable declaration, only plain types from
               // IsPlainDataType are accepted.
               if (attributeType == null)
                {
                 var declaredType = method.TryGetAttributeType(attribute.Type, out var declaredAttributeType) ? declaredAttributeType.GetAttributeValueType() : null;

                 if (declaredType != null && declaredType != typeof(object))
                  {
                   if (!declaredType.IsAssignableFrom(dataType))
                    {
                     dataType = declaredType;
                    }
                  }
                 else if (!IsPlainDataType(dataType))
                  {
                   continue;
                  }
                }

               // Only MethodValidationException is caught below. Other exceptions, for example
               // from deserialization or from an LCID that GetCultureInfo does not know, leave
               // this method.
               var value = ExternalServices.Serializer.Deserialize(attribute.Value, dataType);

               // Culture 0 means invariant when the resolved attribute type is invariant-culture,
               // and the data culture otherwise. Because attributeType is non-null only on the
               // blank-DataType path, culture 0 with an explicit DataType always gets the data
               // culture.
               var transientAttributeValues = result.SetTransientAttributeValue(attribute.Type,
                                                                                attribute.Culture == 0 ? (attributeType != null && attributeType.IsInvariantCulture ? CultureInfo.InvariantCulture : ExternalServices.GetDataCulture()) : CultureInfo.GetCultureInfo(attribute.Culture),
                                                                                value);

               storableEntities.AddRange(transientAttributeValues);
              }
             catch (ApplicationLayerStorage.MethodValidationException ex)
              {
               // A validation failure costs only this attribute: it is reported and logged, and
               // the loop goes on.
               notifications?.Add(new MethodValidationExceptionNotification(TraceEventType.Warning, ex));

               LoggingUtility.LogException(ex);
              }
            }

           #endregion

           // Dictionary.Add throws if two data entities resolve to the same stored origin key.
           entities.Add(result.OriginKey, result);

           storableEntities.Add(result);
          }
        }
      }

     storables = storableEntities;
    }

   /// <summary>
   /// Accepted only for attributes the method does not declare: strings, primitives, enums and a
   /// few common value types. Anything else is skipped.
   /// </summary>
   private static bool IsPlainDataType(Type dataType)
    {
     return dataType == typeof(string) || dataType.IsPrimitive || dataType.IsEnum || dataType == typeof(decimal) || dataType == typeof(DateTime) || dataType == typeof(DateTimeOffset) || dataType == typeof(TimeSpan) || dataType == typeof(Guid);
    }

   /// <summary>
   /// Resolves parent and child of each hierarchy relation with FindEntityForRelation and passes
   /// them to UpdateHierarchy even when one end is null. Missing-entity warnings are deduplicated
   /// across both ends and all relations, then appended once.
   /// </summary>
   private static void ParseHierarchy(Data data, Dictionary<string, IEntity> entities, ContextToken token, List<Notification> notifications)
    {
     var localNotifications = new Dictionary<Tuple<string, string>, Notification>();

     // foreach entity create hierarchy due to relations
     foreach (var relation in data.HierarchyRelations)
      {
       var parent = FindEntityForRelation(entities, token, localNotifications, (relation.ParentOriginAttribute, relation.ParentKey, relation.ParentOriginKey));
       var child = FindEntityForRelation(entities, token, localNotifications, (relation.ChildOriginAttribute, relation.ChildKey, relation.ChildOriginKey));

       token.Context.Storage.UpdateHierarchy(parent, child, relation.Name);
      }

     notifications?.AddRange(localNotifications.Values);
    }

   /// <summary>
   /// Size and position start at zero, so a missing or unparseable value becomes 0. Numbers are
   /// parsed with the invariant culture, so "12.5" is read as twelve and a half. Unlike shapes,
   /// lane size and position are always assigned.
   /// </summary>
   private static void ParseLaneInfo(Entity entity, ILane lane)
    {
     SizeF size = default(SizeF);
     PointF position = default(PointF);

     foreach (var attribute in entity.Attributes)
      {
       if (attribute.Type == ApplicationAttributes.LANE_HEIGHT)
        {
         size.Height = float.TryParse(attribute.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out var h) ? h : 0.0f;
        }
       else if (attribute.Type == ApplicationAttributes.LANE_ORIENTATION)
        {
         // Enum.TryParse accepts a member name or a number. Anything else gives ColumnLike, and
         // without the attribute the orientation is left unchanged.
         lane.Orientation = Enum.TryParse<LaneOrientation>(attribute.Value, out var o) ? o : LaneOrientation.ColumnLike;
        }
       else if (attribute.Type == ApplicationAttributes.LANE_WIDTH)
        {
         size.Width = float.TryParse(attribute.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out var w) ? w : 0.0f;
        }
       else if (attribute.Type == ApplicationAttributes.LANE_X_POSITION)
        {
         position.X = float.TryParse(attribute.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out var x) ? x : 0.0f;
        }
       else if (attribute.Type == ApplicationAttributes.LANE_Y_POSITION)
        {
         position.Y = float.TryParse(attribute.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out var y) ? y : 0.0f;
        }
      }

     lane.Position = position;
     lane.Size = size;
    }

   /// <summary>
   /// Resolves both ends of each relation and links them through AddRelation with the context, so
   /// connection types can be healed. The missing-entity notification handling is the same as in
   /// ParseHierarchy.
   /// </summary>
   private static void ParseRelations(Data data, Dictionary<string, IEntity> entities, ContextToken token, List<Notification> notifications)
    {
     var localNotifications = new Dictionary<Tuple<string, string>, Notification>();

     // foreach entity create all relations
     foreach (var relation in data.Relations)
      {
       var source = FindEntityForRelation(entities, token, localNotifications, (relation.SourceOriginAttribute, relation.SourceKey, relation.SourceOriginKey));

       var target = FindEntityForRelation(entities, token, localNotifications, (relation.TargetOriginAttribute, relation.TargetKey, relation.TargetOriginKey));

       AddRelation(source, target, token.Context);
      }

     notifications?.AddRange(localNotifications.Values);
    }

   /// <summary>
   /// Applies the shape type's defaults first, when entity.Type names a known shape type, so that
   /// explicit special attributes after it override them.
   /// </summary>
   private static void ParseShapeInfo(Entity entity, IShape shp)
    {
     var methodService = shp.Storage.GetFromApplicationLayerStorage(als => als.Context.Method);;

     if (!String.IsNullOrEmpty(entity.Type) && methodService.ShapeTypes.TryGetValue(entity.Type, out var shapeTypeInfo))
      {
       methodService.SetShapeFromShapeType(shp, shapeTypeInfo);
      }

     // Size and position are collected first and applied only if not both zero. For example, a
     // width of 40 with no height applies a 40 by 0 size, while no geometry at all keeps the
     // type's defaults.
     SizeF size = default(SizeF);
     PointF position = default(PointF);

     foreach (var attribute in entity.Attributes)
      {
       switch (attribute.Type)
        {
         // A new BrushInfo carries only the colour, replacing any brush set from the shape type.
         case ApplicationAttributes.SHAPE_BRUSH_COLOR:
          shp.Brush = new BrushInfo
                      {
                       HtmlColor = attribute.Value
                      };
          break;
         case ApplicationAttributes.SHAPE_HAS_SHADOW:
          // An unparseable value counts as no shadow.
          shp.HasShadow = bool.TryParse(attribute.Value, out var hs) && hs;
          break;
         case ApplicationAttributes.SHAPE_HEIGHT:
          size.Height = float.TryParse(attribute.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out var h) ? h : 0.0f;
          break;
         case ApplicationAttributes.SHAPE_IS_ACTIVE:
          // An unparseable value counts as active, matching export, which writes this attribute
          // only for inactive shapes.
          shp.IsActive = (bool.TryParse(attribute.Value, out var isActive) == false) || isActive;
          break;
         case ApplicationAttributes.SHAPE_PEN_COLOR:
          shp.Pen = new PenInfo
                    {
                     HtmlColor = attribute.Value
                    };
          break;
         case ApplicationAttributes.SHAPE_WIDTH:
          size.Width = float.TryParse(attribute.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out var w) ? w : 0.0f;
          break;
         case ApplicationAttributes.SHAPE_X_POSITION:
          position.X = float.TryParse(attribute.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out var x) ? x : 0.0f;
          break;
         case ApplicationAttributes.SHAPE_Y_POSITION:
          position.Y = float.TryParse(attribute.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out var y) ? y : 0.0f;
          break;
         case ApplicationAttributes.SHAPE_Z_INDEX:
          // The fallback applies when the value does not parse as an invariant integer; without a
          // z-index attribute this case is not reached and ZIndex keeps its earlier value.
          shp.ZIndex = int.TryParse(attribute.Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var z) ? z : int.MaxValue; // no z-index means to put the shape on top
          break;
        }
      }

     if (size != SizeF.Empty)
      {
       shp.Size = size;
      }

     if (position != PointF.Empty)
      {
       shp.Position = position;
      }
    }

   /// <summary>
   /// Deletes from storage, and from the dictionary, connection items that lack a source, a target
   /// or a type. It does the same for shapes that lack an item, a diagram or a type, and for corona
   /// shapes with no connected shapes. Entities reused from storage are checked as well.
   /// </summary>
   private static void RemoveIncompleteEntities(Dictionary<string, IEntity> entities, IContext context)
    {
     // Both lists are fixed with ToList, because entities are removed from the dictionary while
     // they are being iterated.
     var shapes = entities.Values.OfType<IShape>().ToList();
     var items = entities.Values.OfType<IItem>().ToList();

     foreach (var item in items)
      {
       if (item.Kind == ItemKind.CXN)
        {
         if (item.GetSourceItems().IsEmpty()
             || item.GetTargetItems().IsEmpty()
             || string.IsNullOrWhiteSpace(item.Type))
          {
           context.Storage.Delete(item.PrimaryKey);

           entities.Remove(item.OriginKey);
          }
        }
      }

     foreach (var shape in shapes)
      {
       if (shape.Item == null
           || shape.Diagram == null
           || string.IsNullOrWhiteSpace(shape.Type)
           || (shape.IsCoronaShape() && shape.GetConnectedShapes(null).IsEmpty()))
        {
         context.Storage.Delete(shape.PrimaryKey);

         entities.Remove(shape.OriginKey);
        }
      }
    }

   /// <summary>
   /// Sets the entity's type tag and appends relations to data. Relations to another entity are
   /// added only when that entity is in the selection, except the item-to-shape link of a shape.
   /// Storage entities of other kinds get no tag here.
   /// </summary>
   private static void SetEntityFromStorageEntity(IEnumerable<IEntity> expandedSelection, Data data, IEntity storageEntity, Entity entity)
    {
     if (storageEntity is IDiagram diagra)
      {
       entity.EntityType = "IDiagram";

       foreach (var linkedItem in diagra.GetLinkedItems())
        {
         if (expandedSelection.Contains(linkedItem))
          {
           data.Relations.Add(new Relation
                              {
                               SourceKey = storageEntity.OriginKey,
                               TargetKey = linkedItem.OriginKey
                              });
          }
        }

       // Shape links are written as shape to diagram, which AddRelation handles through the
       // shape-source branch.
       foreach (var linkedShape in ((IDiagram)storageEntity).GetShapes())
        {
         if (expandedSelection.Contains(linkedShape))
          {
           data.Relations.Add(new Relation
                              {
                               SourceKey = linkedShape.OriginKey,
                               TargetKey = storageEntity.OriginKey
                              });
          }
        }
      }
     else if (storageEntity is IItem itm)
      {
       // The kind decides the tag that ParseEntities switches on; unknown kinds fall back to
       // IObjectItem.
       switch (itm.Kind)
        {
         case ItemKind.APP:
          entity.EntityType = "IApplicationItem";
          break;

         case ItemKind.CFG:
          entity.EntityType = "IConfigurationItem";
          break;

         case ItemKind.CXN:
          entity.EntityType = "IConnectionItem";
          break;

         case ItemKind.SYS:
          entity.EntityType = "ISystemItem";
          break;

         case ItemKind.ElementContainer:
          entity.EntityType = "IElementContainerItem";
          break;
         case ItemKind.VersionContainer:
          entity.EntityType = "IVersionContainerItem";
          break;

         case ItemKind.OBJ:
         default:
          entity.EntityType = "IObjectItem";
          break;
        }

       foreach (var targetItem in itm.GetTargetItems())
        {
         if (expandedSelection.Contains(targetItem))
          {
           data.Relations.Add(new Relation
                              {
                               SourceKey = itm.OriginKey,
                               TargetKey = targetItem.OriginKey
                              });
          }
        }
      }
     else if (storageEntity is IShape shp)
      {
       AddShapeAttributes(shp, entity);

       // Connection shapes become IEdge; the listed object-like kinds become structure or corona
       // shapes, depending on IsStructureBuilding. Other kinds leave EntityType unchanged.
       switch (shp.Item.Kind)
        {
         case ItemKind.CXN:
          entity.EntityType = "IEdge";
          break;
         case ItemKind.OBJ:
         case ItemKind.APP:
         case ItemKind.CFG:
         case ItemKind.SYS:
          if (shp.IsStructureBuilding())
           {
            entity.EntityType = "IStructureShape";
           }
          else
           {
            entity.EntityType = "ICoronaShape";
           }

          break;
        }

       // Written without the selection check, so a shape always names its item. If that item is
       // not exported, the import reports the missing item and RemoveIncompleteEntities later
       // drops the shape.
       data.Relations.Add(new Relation
                          {
                           SourceKey = shp.Item.OriginKey,
                           TargetKey = shp.OriginKey
                          });

       foreach (var targetShape in shp.GetTargetShapes())
        {
         if (expandedSelection.Contains(targetShape))
          {
           data.Relations.Add(new Relation
                              {
                               SourceKey = shp.OriginKey,
                               TargetKey = targetShape.OriginKey
                              });
          }
        }
      }
     else if (storageEntity is IFile fle)
      {
       // The file's full data is embedded in the entity, and import creates a new file from it
       // when no match is found.
       entity.File = new Model.Entities.File
                     {
                      Data = fle.GetData(),
                      Extension = fle.Extension,
                      MimeType = fle.MimeType,
                      Name = fle.Name
                     };
       entity.EntityType = "IFile";
      }
     else if (storageEntity is IUser usr)
      {
       entity.EntityType = "IUser";

       AddUserAttributes(usr, entity);

       foreach (var userUserGroup in usr.GetUserGroups())
        {
         if (expandedSelection.Contains(userUserGroup))
          {
           data.Relations.Add(new Relation
                              {
                               SourceKey = usr.OriginKey,
                               TargetKey = userUserGroup.OriginKey
                              });
          }
        }
      }
     else if (storageEntity is IUserGroup userGroup)
      {
       entity.EntityType = "IUserGroup";
       AddUserGroupAttributes(userGroup, entity);
      }
    }

   /// <summary>
   /// Sets a blank connection item type from the first connection type the method allows between
   /// its first source and first target. Both must be object items with a type. Because it runs
   /// after every link, the type is set at the first call where both ends qualify. If the method
   /// allows none, FirstOrDefault leaves the type blank and RemoveIncompleteEntities later deletes
   /// the item.
   /// </summary>
   private static void TryHealConnectionTypeIfNecessary(IItem item, IContext context)
    {
     // Without a context there is no method to ask, so healing is skipped. This is the default
     // when AddRelation is called without a context.
     if (context == null)
      {
       return;
      }

     if (item != null && item.Kind == ItemKind.CXN && string.IsNullOrWhiteSpace(item.Type))
      {
       var sourceItem = item.GetSourceItems().FirstOrDefault();
       var targetItem = item.GetTargetItems().FirstOrDefault();

       if (sourceItem.IsObjectItem() && !string.IsNullOrWhiteSpace(sourceItem.Type) && targetItem.IsObjectItem() && !string.IsNullOrWhiteSpace(targetItem.Type))
        {
         item.Type = context.Method.GetPossibleConnectionTypes(sourceItem.Type, targetItem.Type).FirstOrDefault();
        }
      }
    }

   /// <summary>
   /// Shape counterpart of the item healing: it uses the items behind the first source and target
   /// shapes, and passes the diagram type to narrow the allowed connection types.
   /// </summary>
   private static void TryHealConnectionTypeIfNecessary(IShape shape, IContext context)
    {
     if (context == null)
      {
       return;
      }

     if (shape?.Item?.Kind == ItemKind.CXN && string.IsNullOrWhiteSpace(shape.Type))
      {
       var sourceShape = shape.GetSourceShapes().FirstOrDefault();
       var targetShape = shape.GetTargetShapes().FirstOrDefault();

       if (sourceShape != null && sourceShape.Item.IsObjectItem() && !string.IsNullOrWhiteSpace(sourceShape.Item.Type) && targetShape != null && targetShape.Item.IsObjectItem() && !string.IsNullOrWhiteSpace(targetShape.Item.Type))
        {
         shape.Type = context.Method.GetPossibleConnectionTypes(sourceShape.Item.Type, targetShape.Item.Type, shape.Diagram?.Type).FirstOrDefault();
        }
      }
    }

   #endregion

   #region Nested Classes

   /// <summary>
   /// An entity was ignored, because the entity key had already been used.
   /// </summary>
   public class EntityKeyAlreadyInUseEntitySkippedNotification : Notification
    {
     #region Constructors and Destructors

     /// <summary>
     /// Creates a new instance of type <see cref="EntityKeyAlreadyInUseEntitySkippedNotification"/>.
     /// </summary>
     public EntityKeyAlreadyInUseEntitySkippedNotification(TraceEventType eventType, string entityKey, string entityType)
      {
       EventType = eventType;
       EntityKey = entityKey;
       EntityType = entityType;
      }

     #endregion

     #region Properties

     /// <summary>
     /// The skipped entity key.
     /// </summary>
     public string EntityKey { get; }

     /// <summary>
     /// The skipped entity type.
     /// </summary>
     public string EntityType { get; }

     #endregion
    }

   /// <summary>
   /// Class <see cref="MethodValidationExceptionNotification"/> contains information about a method validation exception raised while setting an attribute value.
   /// </summary>
   public class MethodValidationExceptionNotification : Notification
    {
     #region Constructors and Destructors

     /// <summary>
     /// Creates a new instance of type <see cref="MethodValidationExceptionNotification"/>.
     /// </summary>
     public MethodValidationExceptionNotification(TraceEventType eventType, ApplicationLayerStorage.MethodValidationException exception)
      {
       EventType = eventType;
       Exception = exception;
      }

     #endregion

     #region Properties

     /// <summary>
     /// The raised exception.
     /// </summary>
     public ApplicationLayerStorage.MethodValidationException Exception { get; }

     #endregion
    }

   /// <summary>
   /// Class <see cref="MissingReferencedEntityNotification"/> contains information about a a link to an entity can not be added, reason: the entity does not exist.
   /// </summary>
   public class MissingReferencedEntityNotification : Notification
    {
     #region Constructors and Destructors

     /// <summary>
     /// Creates a new instance of type <see cref="MissingReferencedEntityNotification"/>.
     /// </summary>
     /// <param name="eventType">The <see cref="TraceEventType">severity level</see>.</param>
     /// <param name="referencedOriginKey">The missing entity's origin key.</param>
     /// <param name="referencedOriginAttribute">The optional missing entity's attribute type.</param>
     public MissingReferencedEntityNotification(TraceEventType eventType, string referencedOriginKey, string referencedOriginAttribute = null)
      {
       EventType = eventType;
       ReferencedOriginKey = referencedOriginKey;
       ReferencedOriginAttribute = referencedOriginAttribute;
      }

     #endregion

     #region Properties

     /// <summary>
     /// Accesses the missing entity's origin attribute.
     /// </summary>
     public string ReferencedOriginAttribute { get; private set; }

     /// <summary>
     /// Accesses the missing entity's origin key.
     /// </summary>
     public string ReferencedOriginKey { get; private set; }

     #endregion

     #region Public Methods and Operators

     /// <inheritdoc />
     public override string ToString()
      {
       // Plain-key lookups create this notification without an attribute, so they use the shorter
       // message format.
       if (string.IsNullOrEmpty(ReferencedOriginAttribute))
        {
         return string.Format(Resources.Log_MissingEntityWithOriginKey, ReferencedOriginKey);
        }

       return string.Format(Resources.Log_MissingEntityWithAttributeValue, ReferencedOriginAttribute, ReferencedOriginKey);
      }

     #endregion
    }

   /// <summary>
   /// An user group name is missing.
   /// </summary>
   public class MissingUserGroupNameNotification : Notification
    {
     #region Constructors and Destructors

     /// <summary>
     /// Creates a new instance of type <see cref="MissingUserGroupNameNotification"/>.
     /// </summary>
     public MissingUserGroupNameNotification(TraceEventType eventType, string entityKey)
      {
       EventType = eventType;
       EntityKey = entityKey;
      }

     #endregion

     #region Properties

     /// <summary>
     /// The skipped entity key.
     /// </summary>
     public string EntityKey { get; }

     #endregion
    }

   /// <summary>
   /// An user name is missing.
   /// </summary>
   public class MissingUserNameNotification : Notification
    {
     #region Constructors and Destructors

     /// <summary>
     /// Creates a new instance of type <see cref="MissingUserNameNotification"/>.
     /// </summary>
     public MissingUserNameNotification(TraceEventType eventType, string entityKey)
      {
       EventType = eventType;
       EntityKey = entityKey;
      }

     #endregion

     #region Properties

     /// <summary>
     /// The skipped entity key.
     /// </summary>
     public string EntityKey { get; }

     #endregion
    }

   /// <summary>
   /// Abstract base class for all specific <see cref="Notification"/>s.
   /// </summary>
   public abstract class Notification
    {
     #region Properties

     /// <summary>
     /// The <see cref="TraceEventType">severity level</see> triggering this <see cref="Notification"/>.
     /// </summary>
     public TraceEventType EventType { get; protected set; }

     #endregion
    }

   /// <summary>
   /// Class <see cref="UnknownEntityTypeNotification"/> contains information about an entity whose type is not known.
   /// </summary>
   public class UnknownEntityTypeNotification : Notification
    {
     #region Constructors and Destructors

     /// <summary>
     /// Creates a new instance of type <see cref="UnknownEntityTypeNotification"/>.
     /// </summary>
     public UnknownEntityTypeNotification(TraceEventType eventType, string message, params string[] p)
      {
       // ParseEntities passes a "{0}" format and the unknown entity type as the only parameter.
       EventType = eventType;
       Message = message;
       MessageParams = p;
      }

     #endregion

     #region Properties

     /// <summary>
     /// The message format.
     /// </summary>
     public string Message { get; }

     /// <summary>
     /// The message format parameters.
     /// </summary>
     public string[] MessageParams { get; }

     #endregion
    }

   #endregion
  }
}
