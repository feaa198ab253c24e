using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Dynamic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Timers;
using System.Xml.Schema;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Evvitor;
using Evvitor.Base.Framework.Exceptions;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.IO;
using Evvitor.Base.Framework.FrameworkServices.Services;
using Evvitor.Base.Framework.FrameworkServices.Storage;
using Evvitor.Base.Framework.FrameworkServices.Storage.ApplicationLayer;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Method;
using Evvitor.Base.Framework.Services;
using Evvitor.Base.Framework.Services.ContextService;
using Evvitor.Base.Framework.Storage;
using Evvitor.Base.RegularExpressions;

namespace Evvitor.Base.Framework.FrameworkServices.Utilities
{
    public static partial class StorageUtility
    {
        #region Fields

        private const string REGION_SETTING_ORIGINKEY = "F3BA3DC1-7771-4AD5-B1EA-FA32A78489D6";
        public const string XML_PREFACE = "<?xml version=\"1.0\" encoding=\"utf-16\"?>";
        public const string XML_PREFIX2 = "<?xml version=\"1.0\" encoding=\"utf - 16\"?>";

        #endregion

        public static bool AddToDiagram(this IItem item, IDiagram diagram)
        {
            IShape shape;
            return AddToDiagram(item, diagram, out shape);
        }

        public static bool AddToDiagram(this IItem item, IDiagram diagram, out IShape shape)
        {
            shape = null;

            // Returns false rather than throwing for any missing input. shape stays null whenever
            // false is returned.
            if (item == null || diagram == null) return false;

            var itemStorage   = item.Storage;
            var diagramStorage = diagram.Storage;
            // Item and diagram must belong to the same storage, because the shape is created in
            // the item's storage.
            if (!itemStorage.Equals(diagramStorage)) return false;

            var method = itemStorage.GetFromApplicationLayerStorage(als => als.Context.Method);
            if (method == null) return false;

            var sh = method.FindShapeType(item, diagram);
            if (sh == null) return false;

            // The shape's position argument is always 0 in this overload.
            shape = method.CreateNewShape(itemStorage, sh, diagram, 0, item);
            return shape != null;
        }

        /// <summary>
        /// Applies the read only attributes to child diagrams recursively.
        /// </summary>
        /// <param name="diagram">The diagram.</param>
        /// <param name="recursive">if set to <c>true</c> [recursive].</param>
        public static void ApplyReadOnlyAttributesToChildDiagrams(this IDiagram diagram, bool recursive = true)
        {
            // Attributes for diagram and collection level.
            var isReadOnly           = diagram.GetAttributeValue<bool>("application/x-attribute.is-child-readonly-on-assignment", CultureInfo.InvariantCulture);
            // Both flags are read in invariant culture and default to false when absent.
            var isReadOnlyCollection = diagram.GetAttributeValue<bool>("application/x-attribute.is-child-readonly-collection-on-assignment", CultureInfo.InvariantCulture);
            SetReadOnlyAttributesToChildDiagrams(diagram, isReadOnly, isReadOnlyCollection, recursive);
        }

        public static void ClearDiagram(this IDiagram diagram, bool deletesObjItems, bool deletesCxnItems)
        {
            // ToList takes a snapshot first, because deleting shapes would otherwise change the
            // collection being enumerated.
            foreach (var shape in diagram.GetShapes().ToList())
            {
                var item = shape.Item;
                if (item != null)
                {
                    // Items of any other kind are never deleted. The shape itself is always
                    // deleted, whatever the flags say.
                    switch (item.Kind)
                    {
                        case ItemKind.CXN:
                            if (deletesCxnItems) item.Storage.Delete(item.PrimaryKey);
                            break;
                        case ItemKind.OBJ:
                        case ItemKind.TXT:
                            if (deletesObjItems) item.Storage.Delete(item.PrimaryKey);
                            break;
                    }
                }

                shape.Storage.Delete(shape.PrimaryKey);
            }
        }

        /// <summary>
        /// Close the storage and if needed save the data before
        /// </summary>
        /// <param name="storage">The storage</param>
        /// <param name="saveBeforeClose">Wether the data should be saved.</param>
        public static void Close(this IStorage storage, bool saveBeforeClose = false)
        {
            IStorage realStorage = storage.GetRealStorage();
            // Nothing is closed here. Only the save runs, and only for a storage that resolves to
            // a real storage.
            if (realStorage == null) return;

            if (saveBeforeClose) Save(realStorage);
        }

        public static bool Connect(this IItem item1, IItem item2)
        {
            IItem sourceItem;
            IItem targetItem;
            IItem connectionItem;
            IItemType connectionItemType;
            return Connect(item1, item2, out sourceItem, out targetItem, out connectionItem, out connectionItemType);
        }

        public static bool Connect(this IItem item1, IItem item2, out IItem sourceItem, out IItem targetItem, out IItem connectionItem, out IItemType connectionItemType, Func<IItemType, bool> connectionItemTypeFilter = null, Direction direction = Direction.Both, bool forceNewItem = false)
        {
            if (item1 == null) throw new ParameterException(nameof(item1), "Connect");
            if (item2 == null) throw new ParameterException(nameof(item2), "Connect");

            var storage = item1.Storage;
            var method  = storage.GetFromApplicationLayerStorage(als => als.Context.Method);
            connectionItemType = method.GetConnection(item1, item2, out sourceItem, out targetItem, out connectionItem, connectionItemTypeFilter, direction);
            if (connectionItemType != null)
            {
                // forceNewItem throws away an existing connection found by the method, so a
                // duplicate connection item is created.
                if (forceNewItem) connectionItem = null;
                if (connectionItem == null) connectionItem = storage.CreateTransientItem(connectionItemType.DefaultKind);
                connectionItem.Type = connectionItemType.Name;
                connectionItem.AddSourceItem(sourceItem);
                connectionItem.AddTargetItem(targetItem);

                // The new connection is stored only when both ends are already persistent.
                // Otherwise it stays transient, presumably so it can be stored together with its
                // ends.
                if (item1.IsPersistent && item2.IsPersistent && connectionItem.IsTransient) storage.StoreWithDependencies(connectionItem);

                return true;
            }
            return false;
        }

        [Obsolete("Use DeleteAttribute(this IEntity entity, IStorage storage, String type, CultureInfo culture)!")]
        public static void DeleteAttribute(this IEntity entity, string type, CultureInfo culture)
        {
            entity.DeleteAttribute(entity.Storage, type, culture);
        }

        /// <summary>
        /// Deletes an attribute and saves the changes.
        /// </summary>
        /// <param name="entity">The entity.</param>
        /// <param name="storage">The storage, which should be used for deletion.</param>
        /// <param name="type">The type.</param>
        /// <param name="culture">The culture.</param>
        public static void DeleteAttribute(this IEntity entity, IStorage storage, string type, CultureInfo culture)
        {
            if (entity == null) throw new ArgumentNullException(nameof(entity));
            if (storage == null) throw new ArgumentNullException(nameof(storage));

            var attribute = entity.GetAttribute(type, culture);
            // A missing attribute is not an error: nothing is deleted.
            if (attribute != null) storage.Delete(attribute.PrimaryKey);
        }

        /// <summary>
        /// Deletes the diagram shape metadata.
        /// </summary>
        /// <param name="entity">The entity.</param>
        public static void DeleteDiagramShapeMetaData(this IEntity entity)
        {
            if (entity == null) throw new ParameterException(nameof(entity), nameof(DeleteDiagramShapeMetaData));

            // Setting the value to null is how the rendered-diagram-options attribute is removed.
            SetAttributeValue(entity, "application/x-attribute.rendered-diagram-options", CultureInfo.InvariantCulture, (object)null, (HashSet<IEntity>)null);
        }

        public static void DeleteWithConnections(this IItem item)
        {
            if (item == null) return;

            // Removes the item together with every connection item attached to it in either
            // direction. AppendUnique keeps the item from being listed twice.
            item.Storage.Delete(item.GetTargetItems().Union(item.GetSourceItems()).Where(i => i != null && i.Kind == ItemKind.CXN).AppendUnique(item));
        }

        /// <summary>
        /// Disables the attribute creation while storing objects.
        /// </summary>
        /// <param name="storage">The storage.</param>
        /// <param name="token">if not null the disablement is applied if token is in effect as defined under ContextToken.DisablingCreateAttributes.</param>
        /// <param name="continueOnError">if set to <c>true</c> then continue on error.</param>
        /// <param name="createAttributesAfterwards">Determines whether the storage has to create the dynamic attributes after executing a delete or persist call.
        /// <b>For extreme performance-oriented scenarios only:</b>
        /// If set to <c>true</c> the created attributes cannot be committed with the operation. The caller needs to either delete the created attributes in case the operation will not be committed.
        /// <b>Minimizes performance, but can prevent the storage from producing a potential deadlock scenario. Only possible if the AttributeCreatunRulesBehaviour is not applied by the caller.</b></param>
        /// <returns>A Scope which causes the re-eneabling of the attribute creation</returns>
        public static IDisposable DisableCreateAttributes(this IStorage storage, ContextToken token = null, bool continueOnError = false, bool createAttributesAfterwards = true)
        {
            var als = storage as ApplicationLayerStorage;
            // Storages that are not application-layer storages get a plain scope whose disposal
            // has no effect on attribute creation.
            return als?.DisableCreateAttributes(token, continueOnError, createAttributesAfterwards) ?? new ResetScope();
        }

        public static void DropObject<TObject>(this IStorage storage, string key)
        {
            storage.DropObject(typeof(TObject), key);
        }

        public static ApplicationLayerStorage EnableApplicationLayerStorage(this IStorage storage, IContext context, ApplicationLayerStorageSettings settings = null)
        {
            if (storage == null) return null;

            var als = storage as ApplicationLayerStorage;
            // An existing application-layer storage is returned as it is. The context and settings
            // passed in are then ignored.
            if (als != null) return als; // we're done

            if (settings == null) settings = new ApplicationLayerStorageSettings();
            return new ApplicationLayerStorage(storage, context, settings);
        }

        /// <summary>
        /// End an asynchronus export.
        /// This method should be called once even if the export operation could not be started or threw an exception.
        /// </summary>
        /// <param name="storage">The storage</param>
        /// <param name="exportOperation">The export operation</param>
        public static bool EndExport(this IStorage storage, IAsyncOperation exportOperation)
        {
            var operation = exportOperation as AsyncOperationContext<IExporter>;
            // Anything that is not an export operation context, including null, is reported as
            // ArgumentNullException.
            if (operation == null) throw new ArgumentNullException(nameof(exportOperation));

            try
            {
                return operation.OperationStarter.EndExport(operation.AsyncOperation);
            }
            finally
            {
                // The operation is finished even when EndExport throws, so that this method can be
                // called once after any failure.
                operation.FinishOperation();
            }
        }

        /// <summary>
        /// Ensures the origin key.
        /// </summary>
        /// <typeparam name="TEntity">The type of the entity.</typeparam>
        /// <param name="entity">The entity.</param>
        /// <returns>Do not acces the <see cref="IEntity.OriginKey" /> of the <see cref="TEntity">passed-in instance</see> after this call. Use the return value of this method instead.</returns>
        /// <remarks>
        /// The passed-in <paramref name="entity" /> must be a normal <see cref="IEntity" /> instance and not a dynamic <see cref="EntityProxy" />.
        /// </remarks>
        public static TEntity EnsureOriginKey<TEntity>(this TEntity entity) where TEntity : class, IEntity
        {
            if (entity == null) return null;
            
            // A null, empty or whitespace key is replaced by a new GUID string. Existing keys are
            // kept, so calling this twice is harmless.
            if (string.IsNullOrWhiteSpace(entity.OriginKey))
                entity.OriginKey = Guid.NewGuid().ToString();
            
            return entity;
        }

        /// <summary>
        /// Ensures the origin key.
        /// </summary>
        /// <typeparam name="TEntity">The type of the entity.</typeparam>
        /// <param name="entities">The entities.</param>
        /// <returns>Do not acces the <see cref="IEntity.OriginKey" /> of the <see cref="TEntity">passed-in instances</see> getting enumerated in this LINQ query. Use the yielded return values instead.</returns>
        /// <remarks>
        /// The passed-in <paramref name="entities" /> must be normal <see cref="IEntity" /> instances and not a dynamic <see cref="EntityProxy" />.
        /// </remarks>
        public static IEnumerable<TEntity> EnsureOriginKey<TEntity>(this IEnumerable<TEntity> entities) where TEntity : class, IEntity
        {
            // Deferred: keys are assigned only while the result is enumerated, and again on each
            // enumeration for entities that still have no key.
            foreach (var entity in entities)
                yield return entity.EnsureOriginKey();
        }

        /// <summary>
        /// Finds an Attribute for the entity. 
        /// The entity and its containers (child diagram container, mask element container) are checked recursively.
        /// </summary>
        /// <remarks>findAttributes is a private method. DO NOT use it for performance critical scenarios. This method is just a shorthand.</remarks>
        public static object FindAttributeValue(this IEntity entity, string type, CultureInfo culture, Role role, IContext context, IUser user)
        {
            IEntity attributeEntity;
            return entity.FindAttributeValue(type, culture, role, context, user, out attributeEntity);
        }

        /// <summary>
        /// Finds an Attribute for the entity. 
        /// The entity and its containers (child diagram container, mask element container) are checked recursively.
        /// </summary>
        public static object FindAttributeValue(this IEntity entity, string type, CultureInfo culture, Role role, IContext context, IUser user, out IEntity attributeEntity)
        {
            // Parameters checkup.
            if (entity == null) throw new ParameterException(nameof(entity), nameof(FindAttributeValue));
            if (string.IsNullOrWhiteSpace(type)) throw new ParameterException(nameof(type), nameof(FindAttributeValue));

            // context is dereferenced without a null check, so a null context throws here. A
            // missing ReleaseBehaviour only disables the container and version branches.
            var releaseCycleBehaviour = context.Behaviours.ReleaseBehaviour;

            // Determine some dependend objects.
            var attributeValue = entity.GetAttributeValue(type, culture);

            // First try to find the attribute on the entity itself.
            attributeEntity = entity;
            if (attributeValue != null) return attributeValue;

            // In case there is no attribute value then try to find it using the local dependenies of the object (here diagram or item).
            var objectItem = entity as IItem;
            var diagram    = entity as IDiagram;
            var shape      = entity as IShape;

            // There was no inheritance from a shape to an item (DidControlShapeBase is missing!)
            if (shape != null)
            {
                // Try to retrieve the child diagram of the shape.
                if (releaseCycleBehaviour?.IsElementContainer(shape.Item) == true)
                {
                    // Only element containers are searched through a child diagram. The first
                    // argument passed here is null and the caller's context, user and role select
                    // which diagram is found.
                    diagram = shape.GetChildDiagram(null, context, user, role);
                    if (diagram != null)
                    {
                        attributeValue = diagram.GetAttributeValue(type, culture);
                        attributeEntity = diagram;
                        if (attributeValue != null) return attributeValue;
                    }
                    // If there is no child diagram, try to find the current version of the object in the this container (with right version).
                    // E. g. a Mask element diagram may not be stored, but we want to find at least the attribute on the current version.
                    else
                    {
                        // Without a user no last-version lookup is tried, so the search falls
                        // through to the shape's own item.
                        if (user != null)
                        {
                            var current = releaseCycleBehaviour.GetLastVersionEntity(shape.Item, role, user);
                            if (current != null)
                            {
                                attributeValue = current.GetAttributeValue(type, culture);
                                attributeEntity = current;
                                if (attributeValue != null) return attributeValue;
                            }
                        }
                    }
                }

                // objectItem is reassigned here, so the element-container check below runs again
                // on the shape's item. That second pass uses the current user from the service
                // locator instead of the user parameter.
                objectItem = shape.Item;
                if (objectItem != null)
                {
                    attributeValue = objectItem.GetAttributeValue(type, culture);
                    attributeEntity = objectItem;
                    if (attributeValue != null) return attributeValue;
                }
            }
            // There was no inheritance from a mask diagram to an item (DidControlDocumentBase is missing!)
            // In case of a container diagram we want to change the role if it is not the actual version.
            // CASE1: Delta.Name
            // We want to find an attribute with the attribute definition [NAME] if there is a [DELTA] container which
            // has an 'IsElementContainer' type. In this some cases the version of the object container does not fit
            // the role of the entire mask. E. g. if you are displaying the [DELTA] content as a [CR] in a CR form.
            if (objectItem != null)
            {
                if (releaseCycleBehaviour?.IsElementContainer(objectItem) == true)
                {
                    // The version lookup is keyed to the user from IUserService, not the user
                    // parameter. If no user service is registered or it has no current user, this
                    // step is skipped.
                    var userEntity = ServiceLocator.Current.GetService<IUserService>()?.CurrentUserEntity;
                    if (userEntity != null)
                    {
                        var current = releaseCycleBehaviour.GetLastVersionEntity(objectItem, role, userEntity);
                        if (current != null)
                        {
                            attributeValue = current.GetAttributeValue(type, culture);
                            attributeEntity = current;
                            if (attributeValue != null) return attributeValue;
                        }
                    }
                }

                // Falls back to the item itself when no version-specific value exists. The order
                // matters: a value on the last version takes precedence over one on the item.
                attributeValue = objectItem.GetAttributeValue(type, culture);
                attributeEntity = objectItem;
                if (attributeValue != null) return attributeValue;
            }

            if (diagram != null)
            {
                attributeValue = diagram.GetAttributeValue(type, culture);
                attributeEntity = diagram;
                if (attributeValue != null) return attributeValue;

                // A diagram with no value of its own inherits it from the object item it is linked
                // to.
                objectItem = diagram.GetLinkedObjectItem();
                if (objectItem != null)
                {
                    attributeValue = objectItem.GetAttributeValue(type, culture);
                    attributeEntity = objectItem;
                    if (attributeValue != null) return attributeValue;
                }
            }
            // attributeEntity is reset so that callers never see the last entity that was checked
            // when nothing was found.
            attributeEntity = null;
            return null;
        }

        /// <summary>
        /// Finds by key attributes.
        /// </summary>
        /// <typeparam name="TEntity">The type of the t entity.</typeparam>
        /// <param name="entity">The entity.</param>
        /// <param name="storage">The storage.</param>
        /// <param name="method">The method.</param>
        /// <returns>A found entity or null.</returns>
        public static TEntity FindByKeyAttributes<TEntity>(this TEntity entity, IStorage storage, IMethod method) where TEntity : IEntity
        {
            if (entity == null || method == null || storage == null) return default(TEntity);
            var entityClrType = GetEntityType(entity);
            var entityTpye = method.FindEntityType(entity);
            if (entityTpye == null) return default(TEntity);
            // Only attribute types flagged as Key take part in the filter. Every key attribute
            // must be equal (And), and each value is read as a string with a null culture.
            var at = entityTpye.OrderedAttributeTypes.Where(a => a.Kind.HasFlag(KindType.Key));
            // An entity type with no key attributes never matches anything. This avoids an
            // unfiltered query returning every entity of the type.
            if (at.IsEmpty()) return default(TEntity);
            
            var found = storage.UseViewArgs()
                               .AppendEntityTypes(YieldThis(entityClrType))
                               .WithTypeStrings(new[] { entityTpye.Name })
                               .Filter(new And(at.Select(a => new ViewAttributeFilter(a.Key, entity.GetAttributeValue<string>(a.Key, (string)null), ViewAttributeFilter.ViewAttributeFilterOperator.Equals))))
                               .Execute().OfType<TEntity>().SingleOrDefault();
            
            return found;
        }

        /// <summary>
        /// Finds references to free texts for a given origin key in the storage.
        /// </summary>
        /// <param name="storage">The storage that is queried.</param>
        /// <param name="originKey">The origin key that is referenced from other objects.</param>
        /// <returns>An enumerator of additional origin keys in no specific order (no duplicates).</returns>
        public static IEnumerable<string> FindFreeTextReferencesForOriginKey(this IStorage storage, string originKey)
        {
            var allRefers = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (String.IsNullOrWhiteSpace(originKey)) return allRefers;

            // Case-insensitive set, so origin keys differing only in case count once. Only items
            // of type OTX_TEXT whose origin key attribute equals the given key are returned.
            allRefers.UnionWith(storage.FindEntities<IEntity>("OTX_TEXT", new[] { "application/x-attribute.originkey" }, CultureInfo.InvariantCulture, originKey).Select(e => e.OriginKey));
            return allRefers;
        }

        /// <summary>
        /// The free texts (OTX_TEXT items) bound to the diagram through their origin key attribute,
        /// as a diagram's fixed drawing places them; false for other entities or when there are none.
        /// </summary>
        public static bool TryGetFreeTextElements(this IEntity entity, out IEnumerable<IEntity> freeTextElements)
        {
            freeTextElements = entity is IDiagram diagram && !String.IsNullOrWhiteSpace(diagram.OriginKey)
                ? diagram.Storage.FindEntities<IEntity>("OTX_TEXT", new[] { "application/x-attribute.originkey" }, CultureInfo.InvariantCulture, diagram.OriginKey).ToList()
                : null;
            return freeTextElements.IsNotEmpty();
        }

        /// <summary>
        /// Finds references to free texts in the given XML content in the storage.
        /// </summary>
        /// <param name="storage">The storage that is queried.</param>
        /// <param name="xml">The XML content that is queried for references to free text origin keys.</param>
        /// <returns>An enumerator of additional origin keys in no specific order (no duplicates).</returns>
        public static IEnumerable<string> FindFreeTextReferencesInEditorXml(this IStorage storage, string xml)
        {
            var allFreeTexts = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (String.IsNullOrWhiteSpace(xml)) return allFreeTexts;

            // Find all origin key references of free texts.
            MatchCollection matches = new StorageUtilityRegex().Matches(xml);
            foreach (Match aMatch in matches.OfType<Match>())
            {
                var originKey = aMatch.Groups["originKey"].Value;
                // Repeated references are checked once. Keys that were loaded but are not free
                // texts are not recorded, so they are loaded again for each repeated match.
                if (allFreeTexts.Contains(originKey)) continue;

                // First load and verify that the reference is a free text.
                var referencedItem = LoadByOriginKey<IItem>(storage, originKey);
                // A reference that does not resolve, or that resolves to an item of another type,
                // is dropped. Only confirmed OTX_TEXT items are returned.
                if ("OTX_TEXT".Equals(referencedItem?.Type, StringComparison.OrdinalIgnoreCase)) allFreeTexts.Add(originKey);
            }

            return allFreeTexts;
        }

        /// <summary>
        /// Gets all dynamic attribute types of an entity.
        /// </summary>
        /// <param name="entity">The entity.</param>
        /// <returns>An enumerator of attribute types in no specific order (no duplicates).</returns>
        /// <exception cref="ParameterException">entity</exception>
        /// <remarks>
        /// The passed-in <paramref name="entity" /> must be a dynamic <see cref="EntityProxy" /> and not a normal <see cref="IEntity" /> instance. 
        /// Otherwise the method returns an empty enumerator.
        /// </remarks>
        public static ReadOnlyDictionary<string, IAttributeType> GetAllDynamicAttributeTypes(this IEntity entity)
        {
            if (entity == null) throw new ParameterException(nameof(entity), nameof(GetAllDynamicAttributeTypes));
            // Plain entities have no dynamic attribute types and get an empty read-only
            // dictionary, never null.
            if (!(entity is EntityProxy)) return new ReadOnlyDictionary<string, IAttributeType>(new Dictionary<string, IAttributeType>());

            var proxy = entity as EntityProxy;
            return proxy.GetDynamicAttributeTypes();
        }

        /// <summary>
        /// Gets the first value of a potential other attribute type from an entity.
        /// </summary>
        /// <param name="entity">The entity. If null then null is returned.</param>
        /// <param name="alternativeTypes">The alternative attribute types separated by pipe character | . If null then null is returned.</param>
        /// <param name="culture">The culture. If null then null is returned.</param>
        /// <returns>The first attribute value or null.</returns>
        public static object GetAlternativeAttributeValue(this IEntity entity, string alternativeTypes, CultureInfo culture)
        {
            if (entity == null || alternativeTypes == null || culture == null) return null;

            // Types are tried left to right. For example, "A | B" returns B's value only when A
            // has none; surrounding spaces are trimmed from each name.
            var types = alternativeTypes.Split('|');

            foreach (var type in types)
            {
                var value = entity.GetAttributeValue(type.Trim(), culture);
                if (value != null) return value;
            }

            return null;
        }

        public static AttributeDataType GetAttributeDataType(this IAttribute attribute)
        {
            if (attribute == null) throw new ParameterException(nameof(attribute), nameof(GetAttributeDataType));

            var ap = attribute as AttributeProxy;
            var attributeDataType = ap?.AttributeType?.DataType;
            
            // The type held by the proxy is preferred. Otherwise the storage's method is asked,
            // which throws for unknown types.
            return attributeDataType ?? GetAttributeDataType(attribute.Storage, attribute.Type);
        }

        /// <summary>
        /// Gets the attribute's data type.
        /// </summary>
        /// <param name="storage">The storage.</param>
        /// <param name="attributeType">The attribute's type.</param>
        /// <exception cref="ArgumentException">The attribute type '" + attributeType + "' is unknown to the method.;attributeType</exception>
        public static AttributeDataType GetAttributeDataType(this IStorage storage, string attributeType)
        {
            if (string.IsNullOrEmpty(attributeType)) throw new ParameterException(nameof(attributeType), nameof(GetAttributeDataType));

            AttributeDataType dataType;
            if (!TryGetAttributeDataType(storage, attributeType, out dataType)) throw new ArgumentException("The attribute type '" + attributeType + "' is unknown to the method.", nameof(attributeType));

            return dataType;
        }

        public static string GetAttributeValue(this IEntity entity, string type, CultureInfo culture, bool removesLineBreaks)
        {
            return entity.GetAttributeValue(type, culture, removesLineBreaks, false);
        }
        
        public static string GetAttributeValue(this IEntity entity, string type, CultureInfo culture, bool removesLineBreaks, bool dehyphenize)
        {
            var standardValue = entity.GetAttributeValue(type, culture);
            // A missing attribute becomes an empty string rather than null, so callers cannot tell
            // absent from empty.
            if (standardValue == null) return string.Empty;

            var text = standardValue.ToString();
            if (removesLineBreaks) text = RemoveLineBreaks(text, dehyphenize);

            return text;
        }

        public static object GetAttributeValue(this IEntity entity, IAttributeType attributeType, CultureInfo culture = null)
        {
            if (entity == null || attributeType == null) return null;
            
            // Invariant-culture types ignore the culture argument entirely.
            if (attributeType.IsInvariantCulture) return entity.GetAttributeValue(attributeType.Name, CultureInfo.InvariantCulture);

            var value = entity.GetAttributeValue(attributeType.Name, culture ?? ExternalServices.GetDataCulture());
            // Falls back to the default data culture of the storage's context. For storages that
            // are not application-layer storages, it uses the externally configured default.
            if (value == null) value = entity.GetAttributeValue(attributeType.Name, (entity.Storage as ApplicationLayerStorage)?.Context?.DefaultDataCulture ?? ExternalServices.GetDefaultDataCulture(entity.Storage));
            
            return value;
        }

        public static object GetAttributeValue(this IEntity entity, string type, CultureInfo culture)
        {
            // Parameters checkup.
            if (entity == null) throw new ParameterException(nameof(entity), nameof(GetAttributeValue));
            if (string.IsNullOrWhiteSpace(type)) throw new ParameterException(nameof(type), nameof(GetAttributeValue));

            var attribute = entity.GetAttribute(type, culture);
            if (attribute == null) return null;

            return attribute.Value;
        }

        public static object GetAttributeValue(this IEntity entity, string type, CultureInfo culture, out bool canWrite)
        {
            // Parameters checkup.
            if (entity == null) throw new ParameterException(nameof(entity), nameof(GetAttributeValue));
            if (string.IsNullOrWhiteSpace(type)) throw new ParameterException(nameof(type), nameof(GetAttributeValue));

            var attribute = entity.GetAttribute(type, culture);
            // canWrite defaults to true when the attribute is missing or is not an IAutoAttribute.
            // Only auto attributes can report themselves as read-only.
            canWrite = (attribute as IAutoAttribute)?.CanWrite ?? true;
            if (attribute == null) return null;

            return attribute.Value;
        }

        public static TValue GetAttributeValue<TValue>(this IEntity entity, string type, CultureInfo culture = null)
        {
            // Unlike the untyped overload, a null culture here means invariant culture, not the
            // current data culture.
            var value = entity.GetAttributeValue(type, culture ?? CultureInfo.InvariantCulture);
            if (value == null) return default(TValue);

            return (TValue)value.ChangeType(typeof(TValue));
        }

        /// <summary>
        /// Whether the entity's (invariant) value of the attribute is one of the given values.
        /// </summary>
        public static bool MatchEntityAttributeValues(this IEntity entity, string type, params string[] values)
        {
            return values.Contains(entity.GetAttributeValue<string>(type));
        }

        public static TValue GetAttributeValue<TValue>(this IEntity entity, string type, TValue defaultValue, CultureInfo culture = null)
        {
            // Parameters checkup.
            if (entity == null) throw new ParameterException(nameof(entity), nameof(GetAttributeValue));

            if (culture == null) culture = CultureInfo.InvariantCulture;

            var attribute = entity.GetAttribute(type, culture);
            // A present attribute with a null Value also yields defaultValue. A type that is null
            // or blank is not checked here and is passed straight to GetAttribute.
            if (attribute == null || attribute.Value == null) return defaultValue;

            return attribute.Value.ChangeType<TValue>();
        }

        /// <summary>
        /// Whether the entity's invariant value of the attribute type equals the given value, e.g. a version's
        /// state attribute and one state key.
        /// </summary>
        public static bool MatchEntityAttributeValues(this IEntity entity, string type, string value)
        {
            return string.Equals(entity.GetAttributeValue<string>(type), value, StringComparison.Ordinal);
        }

        /// <summary>
        /// Gets the attribute value for display.
        /// </summary>
        /// <param name="entity">The entity.</param>
        /// <param name="type">The type.</param>
        /// <param name="externalCulture">Culture to use if the attribute hasn't an invariant culture. If null detected automatically.</param>
        /// <param name="defaultCulture">Culture to use if the attribute couldn't be found with the external culture.</param>
        /// <param name="asPlainText">if set to <c>true</c> returns result as plain text.</param>
        /// <param name="maxLength">Determines the maximum number of chars returned.</param>
        public static string GetAttributeValueForDisplay(this IEntity entity, string type, CultureInfo externalCulture = null, CultureInfo defaultCulture = null, bool asPlainText = false, int maxLength = Int32.MaxValue)
        {
            // Parameters checkup.
            if (entity == null) throw new ParameterException(nameof(entity), nameof(GetAttributeValueForDisplay));
            if (string.IsNullOrWhiteSpace(type)) throw new ParameterException(nameof(type), nameof(GetAttributeValueForDisplay));

            IAttributeType attributeType;
            // The method comes from the application-layer context and is used without a null
            // check, so an entity whose storage has no method throws here.
            var method = entity.Storage.GetFromApplicationLayerStorage(als => als.Context.Method);
            var actualCulture = externalCulture ?? ExternalServices.GetDataCulture();
            var actualDefaultCulture = defaultCulture ?? ExternalServices.GetDefaultDataCulture(entity.Storage);

            if (method.TryGetAttributeType(type, out attributeType))
            {
                // ConstNameReturn types store no value. Their display text is the localized name
                // of the type itself.
                if (attributeType.DataType == AttributeDataType.ConstNameReturn)
                    return attributeType.GetLocalizedDisplayName(entity.Storage, actualCulture);

                var value = entity.GetAttributeValue(type, attributeType.IsInvariantCulture ? CultureInfo.InvariantCulture : actualCulture);

                // Order of cultures: the requested culture, then the default data culture, then
                // any culture that holds a value. The default lookup is skipped when both cultures
                // are the same instance. Invariant-culture types never fall back.
                if (attributeType.IsEmpty(value) && !attributeType.IsInvariantCulture && !ReferenceEquals(actualCulture, actualDefaultCulture))
                    value = entity.GetAttributeValue(type, actualDefaultCulture);

                if (attributeType.IsEmpty(value) && !attributeType.IsInvariantCulture)
                    value = entity.GetAttributes(new[] { type }).OrderBy(a => a.Culture.LCID).FirstOrDefault(a => !attributeType.IsEmpty(a.Value))?.Value;

                if (value == null) return null;

                return GetAttributeValueForDisplayFromValue(value, attributeType, actualCulture, entity, asPlainText, maxLength);
            }

            return null;
        }
    }
}
