using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Security.Cryptography;
using Evvitor;
using Evvitor.Base.Framework;
using Evvitor.Base.Framework.Configuration;
using Evvitor.Base.Framework.Exceptions;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Services;
using Evvitor.Base.Framework.FrameworkServices.Storage;
using Evvitor.Base.Framework.FrameworkServices.Storage.ApplicationLayer;
using Evvitor.Base.Framework.FrameworkServices.Storage.BulkOperations;
using Evvitor.Base.Framework.Services;
using Evvitor.Base.Framework.Services.ContextService;
using Evvitor.Base.Framework.Storage;
using System.Collections.Concurrent;
using System.IO;
using System.Xml.Schema;
using System.Xml.XPath;
using System.Dynamic;
using System.Threading.Tasks;
using Evvitor.Base.Framework.Method;
using Evvitor.Base.Framework.Utilities;
using Evvitor.Base.Framework.FrameworkServices.Utilities.BpmnLayout;
using System.Globalization;
using System.Resources;

namespace Evvitor.Base.Framework.FrameworkServices.Utilities
{
    /// <summary>
    /// <para>A utility class that exposes extension methods on <see cref="T:Evvitor.Base.Framework.IStorage" /> and <see cref="T:Evvitor.Base.Framework.IStorable" />.</para>
    /// </summary>
    public static partial class StorageUtility
    {
        #region Methods

        /// <summary>
        /// <para>Provides the time zone of the given <paramref name="storage"/> <see cref="T:Evvitor.Base.Framework.IStorage"/> instance. If a <paramref name="user"/>
        /// is given (the parameter can be null) and if the user's attribute time zone is set, it has priority.
        /// <para>This method is based on region settings.</para>
        /// <var>Creates <see cref="P:Evvitor.Base.Framework.Access.AccessMode.Read"/> <see cref="T:Evvitor.Base.Framework.Access.Access"/>.</var>
        /// </para>
        /// </summary>
        /// <param name="storage">The <see cref="T:Evvitor.Base.Framework.IStorage"/> instance whose time zone to provide. Must not be <b>null</b>.</param>
        /// <param name="user"><para>The <see cref="T:Evvitor.Base.Framework.IUser"/> whose time zone to provide. Can be <b>null</b>.</para></param>
        /// <returns>The <see cref="T:System.TimeZoneInfo"/> of the given <paramref name="storage"/> context.</returns>
        /// <exception cref="T:Evvitor.Base.Framework.Exceptions.StorageException">Thrown if an error occurs while accessing the <see cref="T:Evvitor.Base.Framework.IStorage"/> instance.</exception>
        /// <exception cref="T:Evvitor.Base.Framework.Exceptions.ParameterException">Thrown if the given <paramref name="storage"/> is <b>null</b>.</exception>
        /// <example>The following code example shows how to get the <see cref="T:System.TimeZoneInfo"/> of the given ds.
        /// <code source="..\..\..\..\Code\Tests\Fw\Framework.Tests\FrameworkServices\Utilities\StorageUtilityTests.cs" lang="cs" region="GetStorageTimeZoneSnippet" />
        /// </example>
        public static TimeZoneInfo GetStorageTimeZone(this IStorage storage, IUser user = null)
        {
            // Stays null unless a user or the region settings give a usable zone; every path that
            // ends without one returns the default time zone, never null.
            TimeZoneInfo result = null;
            if (user == null)
            {
                user = ServiceLocator.Current.GetService<IUserService>()?.CurrentUserEntity;
            }
            // A user whose origin key matches this fixed key is skipped, so its own time zone
            // attribute is never consulted and the store's region settings decide instead.
            if ((user != null) && !user.OriginKey.Equals("D899223B-5896-4E5E-89CD-2281FB6A683A"))
            {
                // The user's own time zone wins over region settings; a null result falls through
                // to the store lookup rather than returning.
                result = UserUtility.GetTimeZone(user);
                if (result != null)
                {
                    return result;
                }
            }
            // Bulk data is resolved to its target storage first, so region settings are read from
            // the store the bulk operation writes into; without a target the bulk data itself is
            // searched.
            if (storage is BulkData bulkData)
            {
                IStorage targetStorage = bulkData.TargetStorage;
                if (targetStorage != null)
                {
                    storage = targetStorage;
                }
            }

            // Region settings are one item found by a fixed origin key; if the store holds none,
            // the default time zone is used.
            IEntity regionSettings = LoadByOriginKey<IItem>(storage, REGION_SETTING_ORIGINKEY);

            if (regionSettings == null)
            {
                return ExternalServices.GetDefaultTimeZone();
            }

            string timeZoneId = GetAttributeValue<string>(regionSettings, "ATX_LOCALE_TIMEZONE");
            // A missing or empty time zone id counts as unset and also yields the default time
            // zone.
            if (String.IsNullOrEmpty(timeZoneId))
            {
                return ExternalServices.GetDefaultTimeZone();
            }

            // An unknown or corrupt id in region settings is logged as an error and replaced by
            // the default, so a bad setting never surfaces as an exception from this method.
            try
            {
                result = TimeZoneInfo.FindSystemTimeZoneById(timeZoneId);
            }
            catch (TimeZoneNotFoundException exception)
            {
                exception.LogException(eventType: TraceEventType.Error);
                result = null;
            }
            catch (InvalidTimeZoneException exception)
            {
                exception.LogException(eventType: TraceEventType.Error);
                result = null;
            }

            if (result == null)
            {
                return ExternalServices.GetDefaultTimeZone();
            }

            return result;
        }

        /// <summary>
        /// <para>Provides the target items for a given <paramref name="item"/> and <paramref name="itemTypes"/>. The
        /// <paramref name="item"/> is the source item, but the source-target relation is not provided.</para>
        /// </summary>
        /// <param name="item">The <see cref="Evvitor.Base.Framework.IItem"/> to get the target items from. Must not be <c>null</c>.</param>
        /// <param name="itemTypes">The item types of the target items. If <c>null</c> or empty, all target items are provided.</param>
        /// <returns>The target items.</returns>
        /// <exception cref="Evvitor.Base.Framework.Exceptions.ParameterException" guarantees="strong">Thrown if <paramref name="item"/> is <c>null</c>.</exception>
        /// <exception cref="Evvitor.Base.Framework.Exceptions.StorageException" guarantees="strong">Thrown if an error occurs while accessing the source <see cref="Evvitor.Base.Framework.IStorage"/> instance.</exception>
        public static IEnumerable<IItem> GetTargetItems(this IItem item, IEnumerable<string> itemTypes)
        {
            if (item == null)
            {
                throw new ParameterException(nameof(item), nameof(GetTargetItems));
            }

            // Null or empty types mean no filter, so all target items come back in one call
            // instead of one query per type.
            if (itemTypes.IsEmpty())
            {
                return item.GetTargetItems();
            }

            // One lookup per type, concatenated; an item whose type appears twice in itemTypes is
            // returned twice.
            return itemTypes.SelectMany(i => item.GetTargetItems(i));
        }

        /// <summary>
        /// <para>Provides a collection of transient dependencies for the given <paramref name="transientStorable"/>, including itself.</para>
        /// </summary>
        /// <param name="transientStorable">The transient <see cref="T:Evvitor.Base.Framework.IStorable"/>. Must not be <c>null</c>.</param>
        /// <returns>The collection of transient dependencies.</returns>
        /// <exception cref="Evvitor.Base.Framework.Exceptions.ParameterException" guarantees="strong">Thrown if the given <paramref name="transientStorable"/> is <c>null</c>.</exception>
        /// <exception cref="Evvitor.Base.Framework.Exceptions.StorageException" guarantees="strong">Thrown if an error occurs while accessing the <see cref="Evvitor.Base.Framework.IStorage"/> instance.</exception>
        public static IEnumerable<IStorable> GetTransientDependencies(this IStorable transientStorable)
        {
            // The predicate keeps only transient storables, so persisted dependencies are left
            // out.
            return transientStorable.GetDependencies(storable => storable.IsTransient);
        }

        /// <summary>
        /// <para>Provides the substring from the beginning to the last delimiter of the typed key.</para>
        /// </summary>
        /// <param name="storage">The <see cref="Evvitor.Base.Framework.IStorage"/> instance to use. Must not be <c>null</c>.</param>
        /// <param name="typedKey">A typed key. Must not be <c>null</c>.</param>
        /// <returns>The substring from the beginning to the last delimiter of the typed key, which is presumably a Type element.</returns>
        /// <exception cref="Evvitor.Base.Framework.Exceptions.ParameterException" guarantees="strong">Thrown if one of the given <paramref name="storage" /> or <paramref name="typedKey" /> is null.</exception>
        /// <exception cref="Evvitor.Base.Framework.Exceptions.StorageException" guarantees="strong">Thrown if an error occurs while accessing the <see cref="Evvitor.Base.Framework.IStorage"/> instance.</exception>
        public static string GetTypeFromTypedKey(this IStorage storage, string typedKey)
        {
            // Only null or blank keys are rejected; storage is not checked or used here.
            if (String.IsNullOrWhiteSpace(typedKey))
            {
                throw new ParameterException(nameof(typedKey), nameof(GetTypeFromTypedKey));
            }
            // Cuts before the last dot, e.g. "a.b.c" gives "a.b". A key with no dot makes
            // LastIndexOf return -1 and Substring throw ArgumentOutOfRangeException.
            return typedKey.Substring(0, typedKey.LastIndexOf('.'));
        }

        /// <summary>
        /// <para>Provides the url of the given user's profile image or creates a short name profile image link, when no
        /// profile image can be provided.</para>
        /// </summary>
        /// <param name="user">
        /// The <see cref="T:Evvitor.Base.Framework.IUser"/> whose profile image to get.
        /// This parameter must not be <b>null</b>.
        /// </param>
        /// <param name="size">
        /// The optional size of the profile image, by default it is 31.
        /// </param>
        /// <returns>
        /// A profile image link for the user specified. Never <b>null</b>.
        /// </returns>
        public static string GetUserProfileImageUrl(this IUser user, int size = 31)
        {
            if (user is null)
            {
                return user.GetAutoShortNameUrl(31);
            }

            LinksValue linksValue = GetAttributeValue(user, "ATX_PROFILE_IMAGE", CultureInfo.InvariantCulture) as LinksValue;
            if (linksValue != null)
            {
                var firstLink = linksValue?.Links.FirstOrDefault();
                string locator = firstLink?.Locator;
                string protocol = firstLink?.FileProtocolKey;
                // Both locator and protocol must be non-blank to build a download link.
                if (locator != null && !string.IsNullOrWhiteSpace(locator) && protocol != null && !string.IsNullOrWhiteSpace(protocol))
                {
                    // Without a current context no download url can be built, and the short-name
                    // image is returned here.
                    var ctxService = ServiceLocator.Current?.GetService<IContextService>();
                    var context = ctxService?.Current;
                    if (context == null)
                    {
                        return user.GetAutoShortNameUrl(size);
                    }

                    var fileProvider = context.EvvitorWebFileProtocolDownloadUrl();
                    // The context's url template carries "{locator}" and "{protocol}"
                    // placeholders; each occurrence is replaced by the first link's values.
                    string url = fileProvider.Replace("{locator}", locator).Replace("{protocol}", protocol);

                    return url;
                }
                else
                {
                    // With a locator but no protocol, the raw locator is returned; with no
                    // locator, a short-name image of the requested size is built.
                    return locator ?? user.GetAutoShortNameUrl(size);
                }
            }
            else
            {
                // No profile image attribute, or a value that is not a LinksValue, falls back to
                // the short-name image.
                return user.GetAutoShortNameUrl(size);
            }
        }

        /// <summary>
        /// <para>Provides the version-predecessor of the specified <paramref name="entity"/>
        /// </para>
        /// </summary>
        /// <param name="entity">The <see cref="IEntity"/> whose version-predecessor to get. Must not be <b>null</b>.</param>
        /// <returns>The version-predecessor of the specified <paramref name="entity"/> or <b>null</b> if there is no version-predecessor.</returns>
        /// <exception cref="Evvitor.Base.Framework.Exceptions.ParameterException">
        /// Thrown if the parameter <paramref name="entity"/> is <b>null</b>.
        /// </exception>
        public static IEntity GetVersionPredecessor(this IEntity entity)
        {
            if (entity == null)
            {
                throw new ParameterException(nameof(entity), nameof(GetVersionPredecessor));
            }

            // The predecessor is stored as the origin key of the earlier version; no key means no
            // predecessor and no storage lookup.
            string pred = GetAttributeValue<string>(entity, "application/x-attribute.version-predecessor");
            return pred != null ? LoadByOriginKey<IEntity>(entity.Storage, pred) : null;
        }

        /// <summary>
        /// <para>Provides the version-predecessor of the specified <paramref name="diagram"/>
        /// </para>
        /// </summary>
        /// <param name="diagram">The <see cref="IDiagram"/> whose version-predecessor to get. Must not be <b>null</b>.</param>
        /// <returns>The version-predecessor of the specified <paramref name="diagram"/> or <b>null</b> if there is no version-predecessor.</returns>
        /// <exception cref="Evvitor.Base.Framework.Exceptions.ParameterException">
        /// Thrown if the parameter <paramref name="diagram"/> is <b>null</b>.
        /// </exception>
        public static IDiagram GetVersionPredecessor(this IDiagram diagram)
        {
            if (diagram == null)
            {
                throw new ParameterException(nameof(diagram), nameof(GetVersionPredecessor));
            }

            // Reuses the entity lookup; a predecessor that is not a diagram gives null.
            return ((IEntity)diagram).GetVersionPredecessor() as IDiagram;
        }

        /// <summary>
        /// <para>Provides the version successors of the specified <paramref name="diagram"/> if the release behaviour allows searching for successors based on an attribute.
        /// <para>Then, any box which is connecting both a box from the element container and the version container of the specified
        /// diagram are version successors of the specified <paramref name="diagram"/>.
        /// </para></para>
        /// </summary>
        /// <param name="diagram">The <see cref="T:Evvitor.Base.Framework.IDiagram"/> whose version successors to get. Must not be <b>null</b>.</param>
        /// <returns>The collection of version successors of the given <paramref name="diagram"/>. If no successors are found, an empty collection is returned.</returns>
        /// <exception cref="Evvitor.Base.Framework.Exceptions.StorageException" guarantees="strong">Thrown if an error occurs while accessing the <see cref="Evvitor.Base.Framework.IStorage"/> instance.</exception>
        public static IEnumerable<IDiagram> GetVersionSucccessors(this IDiagram diagram)
        {
            if (diagram == null)
            {
                throw new ParameterException(nameof(diagram), nameof(GetVersionSucccessors));
            }
            // Behaviours come from the application layer storage; when no release behaviour is
            // available, no container is found and an empty result is returned.
            Behaviours behaviours = diagram.Storage.GetFromApplicationLayerStorage(als => als.Context.Behaviours);

            // The version container is preferred; the element container is only tried when the
            // diagram has no version container.
            IItem container = behaviours?.ReleaseBehaviour?.GetVersionContainer(diagram);
            if (container == null)
            {
                container = behaviours?.ReleaseBehaviour?.GetElementContainer(diagram);
            }

            if (container == null)
            {
                return Enumerable.Empty<IDiagram>();
            }

            // Successors are searched in all version entities below the container found.
            IEnumerable<IEntity> versionContainers = behaviours?.ReleaseBehaviour?.GetSubjacentVersionEntities(container);
            // Successors are the diagrams whose predecessor attribute equals this diagram's origin
            // key, compared in the invariant culture.
            var query = new EntityViewQuery(null, null, new[] { typeof(IDiagram) }, null,
                                                new ViewAttributeFilter("application/x-attribute.version-predecessor", diagram.OriginKey,
                                                        ViewAttributeFilter.ViewAttributeFilterOperator.Equals),
                                                CultureInfo.InvariantCulture, null, null, LastVersionStrategy.DetectFromRole, PermissionType.None, null);
            return StorageFindEntitiesUtility.FindEntities(versionContainers, query).OfType<IDiagram>();
        }

        /// <summary>
        /// <para>Provides the related model elements of the specified <paramref name="items"/>. It solely query items connected by an item, a shape or a shape connector via (out) shapes.</para>
        /// </summary>
        /// <param name="items">The <see cref="IItem"/> elements.</param>
        /// <param name="direction">The direction.</param>
        /// <param name="connectedItemOrShapeTypes"><para>The types of the items or shapes connected to the items via 
        /// (In)Shapes. Can be <b>null</b> or empty to indicate that all connected items are wanted.</para></param>
        /// <param name="connectionItemOrShapeTypes"><para>The types of items or shapes that represent a connection between 
        /// the item and the items (Shapes) connected via (In)Shapes. Can be <b>null</b> or empty to indicate that connections 
        /// by all not filtered item types and all not filtered shapes or a combination of between both (connecting items 
        /// by shapes and connecting shapes by items) are wanted.</para></param>
        /// <param name="paging">The <see cref="Paging"/> object is optional, can be null. It handles the paging and its 
        /// options on this view. Defines start and count of entities on this view.</param>
        /// <returns>The connected items.</returns>
        /// <exception cref="ParameterException">Thrown if the parameter <paramref name="items"/> is <b>null</b>.</exception>
        /// <exception cref="StorageException">Thrown if an error occurs while accessing the storage. The storage
        /// is defined by the first element of the parameter <paramref name="items"/>.</exception>
        public static IEnumerable<IItem> GetViaShapesConnectedItems(
            this IEnumerable<IItem> items, Method.Direction direction,
            IEnumerable<string> connectedItemOrShapeTypes, IEnumerable<string> connectionItemOrShapeTypes, Paging paging = null)
        {
            // Null and empty input both give an empty result rather than an exception, so the
            // storage of the first item is only read when one exists.
            if (items == null || items.IsEmpty())
            {
                return Enumerable.Empty<IItem>();
            }

            var q = new ViaShapesConnectedItemsQuery(items, direction, connectedItemOrShapeTypes, connectionItemOrShapeTypes, paging);
            // The first item's storage runs the query for all items, so all items are expected to
            // share one storage.
            bool ex = items.First().Storage.Execute(q);
            // A failed execution yields an empty result, not the partial search result.
            if (!ex)
            {
                return Enumerable.Empty<IItem>();
            }

            return q.SearchResult;
        }

        /// <summary>
        /// <para>Provides the related model elements of the specified <paramref name="items"/>. 
        /// It solely query items connected by an item, a shape or a shape connector via (in)shapes.</para>
        /// </summary>
        /// <param name="items">The <see cref="IItem"/> elements.</param>
        /// <param name="connectedItemOrShapeTypes"><para>The types of the items or shapes connected to the items via 
        /// (In)Shapes. Can be <b>null</b> or empty to indicate that all connected items are wanted.</para></param>
        /// <param name="connectionItemOrShapeTypes"><para>The types of items or shapes that represent a connection between 
        /// the item and the items (Shapes) connected via (In)Shapes. Can be <b>null</b> or empty to indicate that connections 
        /// by all not filtered item types and all not filtered shapes or a combination of between both (connecting items 
        /// by shapes and connecting shapes by items) are wanted.</para></param>
        /// <param name="paging">The <see cref="Paging"/> object is optional, can be null. It handles the paging and its 
        /// options on this view. Defines start and count of entities on this view.</param>
        /// <param name="direction">The direction.</param>
        /// <returns>The connected items.</returns>
        /// <exception cref="ParameterException">Thrown if the parameter <paramref name="items"/> is <b>null</b>.</exception>
        /// <exception cref="StorageException">Thrown if an error occurs while accessing the <see cref="Evvitor.Base.Framework.IStorage"/>. The storage
        /// is defined by the first element of the parameter <paramref name="items"/>.</exception>
        public static IEnumerable<IItem> GetViaShapesConnectedItems(
            this IEnumerable<IItem> items,
            IEnumerable<string> connectedItemOrShapeTypes, IEnumerable<string> connectionItemOrShapeTypes, Paging paging, Method.Direction direction = Method.Direction.Both)
        {
            // Only reorders the parameters so that direction can default to both; the work is done
            // by the overload above.
            return items.GetViaShapesConnectedItems(direction, connectedItemOrShapeTypes, connectionItemOrShapeTypes, paging);
        }

        /// <summary>
        /// <para>Checks whether the specified <paramref name="entity"/> has the relation to the specified type <paramref name="type"/></para>
        /// </summary>
        /// <param name="entity">The <see cref="IEntity"/> in question. Can be <b>null</b>.</param>
        /// <param name="type">The type key that represents the related entity.</param>
        /// <returns>
        /// The method returns <b>true</b> if the specified <paramref name="entity"/> has the relation to the specified <paramref name="type"/> otherwise <b>false</b> otherwise.
        /// </returns>
        public static bool HasRelatedEntity(this IEntity entity, string type)
        {
            if (entity == null)
            {
                return false;
            }

            if (string.IsNullOrWhiteSpace(type))
            {
                return false;
            }

            // Type keys are resolved through the method of the entity's storage; with no storage
            // or method the answer is false.
            IMethod method = entity.Storage?.GetFromApplicationLayerStorage(als => als.Context.Method);
            if (method == null)
            {
                return false;
            }

            // An unknown type key gives false instead of an exception.
            IEntityType entityType = method.FindEntityType(type);
            if (entityType == null)
            {
                return false;
            }

            return entity.HasRelatedEntity(entityType);
        }

        /// <summary>
        /// <para>Checks whether the specified <paramref name="entity"/> has the relation to the specified type <paramref name="type"/></para>
        /// </summary>
        /// <param name="entity">The <see cref="IEntity"/> in question. Can be <b>null</b>.</param>
        /// <param name="type">The type that represents the related entity.</param>
        /// <returns>
        /// The method returns <b>true</b> if the specified <paramref name="entity"/> has the relation to the specified <paramref name="type"/> otherwise <b>false</b> otherwise.
        /// </returns>
        public static bool HasRelatedEntity(this IEntity entity, IEntityType type)
        {
            if (entity == null)
            {
                return false;
            }

            if (type == null)
            {
                return false;
            }

            // Like the overload taking a type key, a null entity gives false.
            IStorage storage = entity.Storage;
            IMethod method = storage?.GetFromApplicationLayerStorage(als => als.Context.Method);
            if (method == null)
            {
                return false;
            }

            if (entity is IDiagram diagram)
            {
                if (type is IDiagramType)
                {
                    // A diagram relates to a diagram type only if it is of that type itself.
                    return method.MethodEntryComparer.Equals(diagram.Type, type.Name);
                }

                if (type is IShapeType)
                {
                    // find a type in any element shape
                    if (diagram.GetAssociationDiagram()?
                            .GetShapes()
                            .Any(s => method.MethodEntryComparer.Equals(s.Type, type.Name))
                        == true)
                    {
                        // Shapes in the association diagram are checked first; the
                        // null-conditional chain compares to true so that a missing association
                        // diagram counts as no match.
                        return true;
                    }

                    if (diagram.GetShapes()
                            .Any(s => method.MethodEntryComparer.Equals(s.Type, type.Name)))
                    {
                        return true;
                    }

                    return false;
                }

                if (type is IItemType)
                {
                    // find a type in any element shape item
                    return diagram.GetLinkedItems()
                        .Any(i => method.MethodEntryComparer.Equals(i.Type, type.Name));
                }

                if (type is IUserGroupType)
                {
                    // A user group is related when any linked-entity attribute of the diagram type
                    // holds an origin key that loads as a user group; loading runs per attribute
                    // until the first hit.
                    return method.GetDiagramType(diagram).AttributeTypes.Any(a => a.Value.DataType == AttributeDataType.LinkedEntity
                        && LoadByOriginKey<IUserGroup>(storage, diagram.GetAttributeValue<string>(a.Key)) != null);
                }

                if (type is IUserType)
                {
                    return method.GetDiagramType(diagram).AttributeTypes.Any(a => a.Value.DataType == AttributeDataType.LinkedEntity
                        && LoadByOriginKey<IUser>(storage, diagram.GetAttributeValue<string>(a.Key)) != null);
                }
            }

            // Entity kinds are tested in turn; a type not handled for the entity's kind falls
            // through to the final false.
            if (entity is IItem item)
            {
                if (type is IDiagramType)
                {
                    return item.GetLinkedDiagrams()
                        .Any(d => method.MethodEntryComparer.Equals(d.Type, type.Name));
                }

                if (type is IShapeType)
                {
                    // find a type in the item-shape or any connected shape (connection element)
                    return item.GetShapes().Any(s => method.MethodEntryComparer.Equals(s.Type, type.Name)
                        || s.GetConnectedShapes(type.Name).IsNotEmpty() || s.GetConnectedShapes(null, type.Name).IsNotEmpty());
                }

                if (type is IItemType)
                {
                    // find a type in any connected item or shape via the item-shape
                    return item.GetConnectedItems(type.Name).IsNotEmpty() || item.GetConnectedItems(null, type.Name).IsNotEmpty();
                }

                if (type is IUserGroupType)
                {
                    return method.GetItemType(item).AttributeTypes.Any(a => a.Value.DataType == AttributeDataType.LinkedEntity
                        && LoadByOriginKey<IUserGroup>(storage, item.GetAttributeValue<string>(a.Key)) != null);
                }

                if (type is IUserType)
                {
                    return method.GetItemType(item).AttributeTypes.Any(a => a.Value.DataType == AttributeDataType.LinkedEntity
                        && LoadByOriginKey<IUser>(storage, item.GetAttributeValue<string>(a.Key)) != null);
                }
            }

            if (entity is IShape shape)
            {
                if (type is IDiagramType)
                {
                    // Matches the diagram holding the shape or the shape's child diagram;
                    // GetChildDiagram is called twice when a child exists.
                    return method.MethodEntryComparer.Equals(shape.Diagram.Type, type.Name)
                        || (shape.GetChildDiagram() != null
                        && method.MethodEntryComparer.Equals(shape.GetChildDiagram().Type, type.Name));
                }

                if (type is IItemType)
                {
                    // The shape's own item decides first, before any connected shapes are loaded.
                    if (method.MethodEntryComparer.Equals(shape.Item.Type, type.Name))
                    {
                        return true;
                    }

                    // find a type in the shape item or any connected shape if the shape is a connection shape
                    if (shape.GetConnectedShapes().Any(s => method.MethodEntryComparer.Equals(s.Item.Type, type.Name)))
                    {
                        return true;
                    }

                    // or resulting from relative addressing (source or target)
                    if (shape.GetSourceShapes().Concat(shape.GetTargetShapes()).Any(s => method.MethodEntryComparer.Equals(s.Item.Type, type.Name)))
                    {
                        return true;
                    }

                    return false;
                }

                if (type is IShapeType)
                {
                    // find a type in any connected shape, if the shape is an element shape
                    return shape.GetConnectedShapes(type.Name).IsNotEmpty() || shape.GetConnectedShapes(null, type.Name).IsNotEmpty();
                }

                if (type is IUserGroupType)
                {
                    // User and user group relations are read from the attributes of the shape's
                    // item, not the shape itself.
                    return method.GetItemType(shape.Item).AttributeTypes.Any(a => a.Value.DataType == AttributeDataType.LinkedEntity
                        && LoadByOriginKey<IUserGroup>(storage, shape.Item.GetAttributeValue<string>(a.Key)) != null);
                }

                if (type is IUserType)
                {
                    return method.GetItemType(shape.Item).AttributeTypes.Any(a => a.Value.DataType == AttributeDataType.LinkedEntity
                        && LoadByOriginKey<IUser>(storage, shape.Item.GetAttributeValue<string>(a.Key)) != null);
                }
            }

            return false;
        }

        /// <summary>
        /// This method heals swim lanes that might have wrongly been created by migration of older versions or any other form of 
        /// diagram version adaption to the present method version. It is indodent to check whether the given diagram can be repaired.
        /// </summary>
        /// <returns>Healed entities.</returns>
        public static IEnumerable<IStorable> HealSwimLaneForItemTypes(
            this IDiagram diagram,
            IStorage storage,
            Dictionary<string, string> itemConnectionMapping,
            IEnumerable<string> ignoredItemTypes,
            bool useFallback = true)
        {
            // define scan pattern
            var scanPatternBuilder = new BpmnParser.DiagramLayoutScanPatternBuilder();
            // The scan pattern lists the item types the layout reconstruction recognises; ignored
            // types are excluded and the connection mapping adds types keyed by connection type.
            var scanPattern = scanPatternBuilder
                .ForItemType("Organizational Unit", Definitions.MTX_BPMN20_ORG_UNIT, useFallback)
                .ForItemTypesMapByConnectionType(itemConnectionMapping)
                .WithIgnoredItemTypes(ignoredItemTypes)
                .AnchoredWithinItemType("Process", Definitions.MTX_BPMN20_PROCESS)
                .ForItemTypes("Task", "User Task", "Business Rule Task", "Publish Event", "Send Task", "Subprocess", "Message Event", "Message Event Start")
                .ForItemTypes("Start Event", "Blank Start Event", "Message Start Event", "End Event", "Message End Event", "Signal End Event", "Gateway", "Exclusive Gateway", "Error End Event")
                .ForItemTypes("Intermediate Event", "Blank Intermediate Event", "On Event Intermediate Event", "Catch Event Intermediate Event")
                .ForItemTypes("Data Object", "Data Store")
                .ForItemTypes(Enum.GetValues(typeof(ArtifactItemKind)).Cast<ArtifactItemKind>().Select(kind => MetaModel.ItemTypes.NominalType.ForBpmn(Definitions.BPMN20_NS, kind.ToString())))
                .Build();

            // Verify the diagram diagramLayout and create a diagram layout scan instance
            var diagramLayout = new BpmnParser().ReconstructLayout(diagram, scanPattern);
            // The layout must hold a vertex for every item plus one more; any other count means
            // items were not placed, and nothing is healed or returned.
            if (diagram.GetShapes().Count() + 1 != diagramLayout.VertexCount)
            {
                // The diagram layout does not contain all items and can therefore not be analysed or healed
                yield break;
            }

            // Recover diagram layout:
            IEnumerable<IShape> forcedPositionShapes = diagram.GetForcedPositionShapes();
            // (1) Containers where they belong
            // all able to bind pools
            IEnumerable<ShapeNode> poolCandidateNodes = Enumerable.Empty<ShapeNode>();
            // Pool candidates depend on which of pool, organizational unit and shared pool are
            // ignored: an ignored pool leaves org units and shared pools, an ignored org unit as
            // well leaves only shared pools, all three ignored leave none.
            if (!ignoredItemTypes.Contains(Definitions.MTX_BPMN20_POOL))
            {
                poolCandidateNodes = diagramLayout.VerticesOfType(Definitions.MTX_BPMN20_POOL)
                                                  .Concat(diagramLayout.VerticesOfType(Definitions.MTX_BPMN20_ORG_UNIT))
                                                  .Concat(diagramLayout.VerticesOfType(Definitions.MTX_BPMN20_SHARED_POOL));
            }
            else if (!ignoredItemTypes.Contains(Definitions.MTX_BPMN20_ORG_UNIT))
            {
                poolCandidateNodes = diagramLayout.VerticesOfType(Definitions.MTX_BPMN20_ORG_UNIT)
                                                  .Concat(diagramLayout.VerticesOfType(Definitions.MTX_BPMN20_SHARED_POOL));
            }
            else if (!ignoredItemTypes.Contains(Definitions.MTX_BPMN20_SHARED_POOL))
            {
                poolCandidateNodes = diagramLayout.VerticesOfType(Definitions.MTX_BPMN20_SHARED_POOL);
            }

            // bind query by rotating calipers within containing pool
            var containerTypes = new[] {
                Definitions.MTX_BPMN20_PROCESS,
                Definitions.MTX_BPMN20_EXCL_GATEWAY,
                Definitions.MTX_BPMN20_SUBPROCESS,
                Definitions.MTX_BPMN20_OUTPUTSET,
                Definitions.MTX_BPMN20_PROCESS_DOCUMENTATION,
                Definitions.MTX_BPMN20_MAP,
                Definitions.MTX_BPMN20_MAP_BEGIN,
                Definitions.MTX_BPMN20_LANE
            };
            var containerCandidates = diagramLayout
                .VerticesOfType(containerTypes);

            if (containerCandidates.Any())
            {
                // Cycle paths are computed from the first container candidate before PathsTo is
                // queried for each candidate.
                diagramLayout.ComputeCyclePaths(containerCandidates.First());

                // Candidates are ordered by descending path weight, then by border shape type,
                // then by ascending area, so smaller containers are tried before wrapping ones.
                var containerCandidatesByPath = containerCandidates
                    .Select(containerCandidate => new
                    {
                        Node = containerCandidate,
                        Path = diagramLayout.PathsTo(containerCandidate).First(),
                        BoardersShapeType = containerCandidate.ContentRectangle().BoardersShapeType,
                        Bounds = containerCandidate.Bounds
                    })
                    .OrderByDescending(data => data.Path.PathWeight)
                    .ThenByDescending(data => data.BoardersShapeType)
                    .ThenBy(data => data.Bounds.Height * data.Bounds.Width) // ascending; wrapping things must be outer most
                    .Select(data => data.Node);

                // Items and Lanes not yet bound to a pool
                var elementCandidates = diagramLayout.VerticesOfType(containerTypes.Concat(Enum.GetValues(typeof(ArtifactItemKind)).Cast<ArtifactItemKind>().Select(kind => Definitions.MTX_BPMN20_NS + kind.ToString())).ToArray());

                foreach (var poolCandidate in poolCandidateNodes)
                {
                    // Each pool candidate is reported as a location change before its containers
                    // are bound.
                    yield return new LocationChange { Diagram = diagram, Shape = poolCandidate.Shape, ItemType = poolCandidate.Shape.Item.Type };

                    // (2) ... horizontal parent binding, note the order is not unimportant. Moreover, the order is undetermined and cannot be derived from diagramLayout.VerticesOfType
                    foreach (var containerCandidate in containerCandidatesByPath)
                    {
                        // Only the first container candidate in the order above that produces
                        // changes is bound to this pool; the loop stops after its changes are
                        // yielded.
                        IEnumerable<IStorable> change = TrackingHoveringLogic.VirtualHovering(storage, diagram, containerCandidate.Shape, poolCandidate.Shape, forcedPositionShapes);
                        if (change.Any())
                        {
                            foreach (var resultUnit in change)
                            {
                                yield return resultUnit;
                            }
                            break;
                        }
                    }

                    // (3) ... re-ordering of shapes

                    var process = diagramLayout.VerticesOfType(Definitions.MTX_BPMN20_PROCESS).FirstOrDefault();
                    if (process != null)
                    {
                        // The pool's vertices and their aggregated nodes are reordered; the
                        // process nodes are added when the process is not already among them.
                        var vertices = diagramLayout.VerticesOf(poolCandidate.Shape);
                        var shapesToMove = vertices.SelectMany(v => v.AggregatedNodes()).ToList();
                        if (!vertices.Contains(process))
                        {
                            shapesToMove.AddRange(process.AggregatedNodes());
                        }

                        // The sorted z-indexes of the moved shapes are redistributed by container
                        // level, so a node's new z-index is the one at its level's rank; e.g.
                        // z-indexes 7, 3, 5 sort to 3, 5, 7 and a node at level 1 gets 5.
                        var zIndexes = shapesToMove.Select(node => node.Shape.ZIndex).OrderBy(i => i).ToArray();
                        foreach (var node in shapesToMove)
                        {
                            node.Shape.ZIndex = zIndexes[node.ContainerLevel];
                            yield return node.Shape;
                            // Both the shape and its item are yielded as healed entities.
                            yield return node.Item;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Get the attributes of all <see cref="T:DynamicAttribute"/> items in <paramref name="items"/>
        /// </summary>
        /// <param name="storage">The storage.</param>
        /// <param name="items">The items whose attributes to update.</param>
        /// <returns>A collection with all the induced attributes.</returns>
        public static IEnumerable<IAttribute> InducedDynamicAttributes(
                this IStorage storage,
                IEnumerable<IItem> items)
        {
            if (storage == null)
            {
                throw new ParameterException(nameof(storage), nameof(InducedDynamicAttributes));
            }
            if (items == null)
            {
                throw new ParameterException(nameof(items), nameof(InducedDynamicAttributes));
            }

            // Only dynamic attribute items contribute, each naming one attribute type.
            var attributeTypes = items
                .Where(i => i.IsDynamicAttributeItem())
                .Select(i => StorageAttributes.GetDynamicAttributeTypeName(i)).ToArray();

            // With no dynamic attribute item the storage is not searched at all.
            if (attributeTypes.Length == 0)
            {
                yield break;
            }

            // Searches items and diagrams carrying any of these attribute types and yields their
            // attributes lazily.
            var attributes = storage
                .FindEntities<IItem, IDiagram>(attributeTypeStringFilter: attributeTypes)
                .SelectMany(entity => entity.GetAttributes(attributeTypes));

            foreach (var attribute in attributes)
            {
                yield return attribute;
            }
        }

        /// <summary>
        /// <para>Check whether the given <see cref="Evvitor.Base.Framework.IItem"/> is a application item or not.
        /// <para>An application item is an item which is logically part of an application layer and cannot be 
        /// used in a presentation layer.</para>
        /// </para>
        /// </summary>
        /// <param name="item"><para>The item in question. Can be <b>null</b>.</para></param>
        /// <returns><b>true</b> if the given <paramref name="item" /> is valid and is an application item otherwise <b>false</b>.</returns>
        public static bool IsApplicationItem(this IItem item)
        {
            if (item == null)
            {
                return false;
            }

            return item.Kind == ItemKind.APP;
        }

        /// <summary>
        /// <para>Check whether an attribute with the given type/name and culture is possible for the given <see cref="T:Evvitor.Base.Framework.IEntity"/>
        /// instance. The data culture will be renegotiated, if it is not possible today, but would be some days before or after. The negotiated
        /// culture will be given back (no invariant culture specified by the parameter!), if the parameter <paramref name="dataCulture"/>
        /// was invalid, but a valid culture may be found after renegotiation.</para>
        /// </summary>
        /// <param name="entity">The <see cref="T:Evvitor.Base.Framework.IEntity"/> in question. Must not be <c>null</c>.</param>
        /// <param name="attributeType">The attribute name. Must not be <c>null</c> or empty.</param>
        /// <param name="dataCulture">The <see cref="T:System.Globalization.CultureInfo"/>. Can be <c>null</c>.</param>
        /// <param name="validatedCulture">The <see cref="T:System.Globalization.CultureInfo"/> used despite of the given <paramref name="dataCulture"/> which may have been invalid.</param>
        /// <returns><c>true</c> if the attribute is possible, otherwise <c>false</c></returns>
        /// <example>This code example shows how to check if a specific attribute can exist on a given storable entity.
        /// <code source="..\..\..\..\Code\Tests\Fw\Framework.Tests\FrameworkServices\Utilities\StorageUtilityTests.cs" lang="cs" region="IsAttributePossibleSnippet" />
        /// </example>
        public static bool IsAttributePossible(this IEntity entity, string attributeType, CultureInfo dataCulture, out CultureInfo validatedCulture)
        {
            if (entity == null)
            {
                throw new ParameterException(nameof(entity), nameof(IsAttributePossible));
            }

            // The out value is set before any return, so callers get the given culture or the
            // invariant one even when the storage is not an application layer storage.
            validatedCulture = dataCulture ?? CultureInfo.InvariantCulture;
            var als = entity.Storage as ApplicationLayerStorage;
            if (als == null)
            {
                // Outside an application layer storage every attribute counts as possible.
                return true;
            }

            // The language fallback path is enabled here, and the test may replace
            // validatedCulture with a negotiated culture.
            if (!als.TryTestAttributeTypeForEntity(entity, attributeType, dataCulture, true, out validatedCulture, false))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// <para>Checks whether the <c>attribute</c> is possible on the <paramref name="entity"/>.</para>
        /// </summary>
        /// <param name="entity">The <see cref="Evvitor.Base.Framework.IStorable"/> to check for.</param>
        /// <param name="attributeType">The type of the attribute.</param>
        /// <param name="dataCulture">The <see cref="CultureInfo"/> of the attribute.</param>
        /// <returns>Returns <c>true</c> if the attribute is possible, otherwise <c>false</c>.</returns>
        /// <exception cref="Evvitor.Base.Framework.Exceptions.ParameterException">Thrown if the parameter <paramref name="entity"/> is <see lang="null"/>.</exception>
        /// <example>This code example shows how to check if a specific attribute can exist on a given storable entity.
        /// <code source="..\..\..\..\Code\Tests\Fw\Framework.Tests\FrameworkServices\Utilities\StorageUtilityTests.cs" lang="cs" region="IsAttributePossibleSnippet" />
        /// </example>
        public static bool IsAttributePossible(this IEntity entity, string attributeType, CultureInfo dataCulture)
        {
            if (entity == null)
            {
                throw new ParameterException(nameof(entity), nameof(IsAttributePossible));
            }
            var als = entity.Storage as ApplicationLayerStorage;
            if (als == null)
            {
                // Outside an application layer storage every attribute counts as possible.
                return true;
            }

            CultureInfo validatedCulture;
            // do not use languages fallback path, since it always returns true even for not assignable attribute types
            if (!als.TryTestAttributeTypeForEntity(entity, attributeType, dataCulture, false, out validatedCulture, false))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// <para>Checks whether the <c>attribute</c> is possible on the <paramref name="entity"/>.</para>
        /// </summary>
        /// <param name="entity">The <see cref="T:Evvitor.Base.Framework.IStorable"/> to check for.</param>
        /// <param name="attributeType">The type of the attribute.</param>
        /// <returns>Returns <c>true</c> if the attribute is possible, otherwise <c>false</c>.</returns>
        /// <exception cref="T:Evvitor.Base.Framework.Exceptions.ParameterException">Thrown if the parameter <paramref name="entity"/> is <see lang="null"/>.</exception>
        /// <example>This code example shows how to check if a specific attribute can exist on a given storable entity.
        /// <code source="..\..\..\..\Code\Tests\Fw\Framework.Tests\FrameworkServices\Utilities\StorageUtilityTests.cs" lang="cs" region="IsAttributePossibleSnippet" />
        /// </example>
        public static bool IsAttributePossible(this IEntity entity, string attributeType)
        {
            if (entity == null)
            {
                throw new ParameterException(nameof(entity), nameof(IsAttributePossible));
            }

            CultureInfo dummy;
            // A null culture is passed, so the check runs with the invariant culture as its
            // starting point.
            return entity.IsAttributePossible(attributeType, null, out dummy);
        }

        /// <summary>
        /// <para>Checks whether the <c>attribute</c> of the <paramref name="entity"/> with the given type and culture is a member of
        /// the given optional <paramref name="values"/>. The method returns <see langword="false"/> if either the <paramref name="values"/> are empty,
        /// the sought for attribute does not exist on the <paramref name="entity"/> or if the <paramref name="values"/> do not contain the value. If the
        /// has multiple values (from restricted textbox), for now depending on the DS behavior, we retrieve only the first value.</para>
        /// </summary>
        /// <param name="entity">The <see cref="T:Evvitor.Base.Framework.IStorable"/> to check for.</param>
        /// <param name="type">The type of the attribute.</param>
        /// <param name="culture">The <see cref="T:System.Globalization.CultureInfo"/> of the attribute.</param>
        /// <param name="values">The attribute values to check for.</param>
        /// <typeparam name="TAttribute">May either be <b><c>string</c></b> or an <b><c>enum</c></b>.</typeparam>
        /// <returns>Returns <c>true</c> if the value of the attribute is in the given values, otherwise <c>false</c>.</returns>
        /// <exception cref="T:Evvitor.Base.Framework.Exceptions.ParameterException">Thrown if either the parameter <paramref name="entity"/> or <paramref name="type"/> or
        /// <paramref name="culture"/> or <paramref name="values"/> is <see langword="null"/>.</exception>
        public static bool IsAttributeValueIn<TAttribute>(this IEntity entity, string type, CultureInfo culture, params TAttribute[] values)
        {
            if (entity == null)
            {
                throw new ParameterException(nameof(entity), nameof(IsAttributeValueIn));
            }
            if (String.IsNullOrWhiteSpace(type))
            {
                throw new ParameterException(nameof(type), nameof(IsAttributeValueIn));
            }
            if (culture == null)
            {
                throw new ParameterException(nameof(culture), nameof(IsAttributeValueIn));
            }
            if (values == null)
            {
                throw new ParameterException(nameof(values), nameof(IsAttributeValueIn));
            }

            // No attribute value gives false; an empty values array also gives false.
            var attrValue = entity.GetAttributeValue(type, culture);
            if (attrValue != null)
            {
                // Enums are parsed from the value's text, so an unknown name throws
                // ArgumentException; for other types a direct cast is made and a mismatched type
                // throws InvalidCastException.
                TAttribute attributeValue = typeof(TAttribute).IsEnum
                    ? (TAttribute)Enum.Parse(typeof(TAttribute), attrValue.ToString())
                    : (TAttribute)attrValue;

                return values.Contains(attributeValue);
            }

            return false;
        }

        /// <summary>
        /// <para>Checks whether the <c>attribute</c> of the <paramref name="entity"/> with the given type and culture is a member of
        /// the given optional <paramref name="values"/>. The method returns <see langword="false"/> if either the <paramref name="values"/> are empty,
        /// the sought for attribute does not exist on the <paramref name="entity"/> or if the <paramref name="values"/> do not contain the value. If the
        /// has multiple values (from restricted textbox), for now depending on the DS behavior, we retrieve only the first value.</para>
        /// </summary>
        /// <param name="storage">The <see cref="Evvitor.Base.Framework.IStorage"/>.</param>
        /// <param name="originKey">The origin key of the entity to load.</param>
        /// <param name="type">The type of the attribute.</param>
        /// <param name="culture">The <see cref="T:System.Globalization.CultureInfo"/> of the attribute.</param>
        /// <param name="values">The attribute values to check for.</param>
        /// <typeparam name="TAttribute">May either be <b><c>string</c></b> or an <b><c>enum</c></b>.</typeparam>
        /// <returns>Returns <c>true</c> if the value of the attribute is in the given values, otherwise <c>false</c>.</returns>
        public static bool IsAttributeValueIn<TAttribute>(this IStorage storage, string originKey, string type, CultureInfo culture, params TAttribute[] values)
        {
            if (storage == null)
            {
                throw new ParameterException(nameof(storage), nameof(IsAttributeValueIn));
            }
            if (String.IsNullOrWhiteSpace(originKey))
            {
                throw new ParameterException(nameof(originKey), nameof(IsAttributeValueIn));
            }

            // An entity that cannot be loaded gives false; type, culture and values are validated
            // by the entity overload.
            IEntity entity = storage.LoadByOriginKey<IEntity>(originKey);
            if (entity == null)
            {
                return false;
            }

            return entity.IsAttributeValueIn(type, culture, values);
        }

        /// <summary>
        /// <para>Checks whether this <paramref name="item" /> is connected with another <paramref name="other" /> by the specified connection item type <paramref name="cxnItemType" />.</para>
        /// </summary>
        /// <param name="item">The <see cref="IItem" /> in question. Can be <b>null</b>.</param>
        /// <param name="other">The <see cref="IItem" /> in question. Can be <b>null</b>.</param>
        /// <param name="cxnItemType">The connection item type. Can be <b>null</b> or empty.</param>
        /// <returns>The method returns <b>true</b> if the specified <b>null</b> is connected with another <see cref="IItem"/> 
        /// either assigned to an source item or target item by the specified connection item type otherwise <b>false</b> otherwise.</returns>
        public static bool IsConnected(this IItem item, IItem other, string cxnItemType)
        {
            if (item == null || other == null || String.IsNullOrWhiteSpace(cxnItemType))
            {
                return false;
            }
            else
            {
                // The two items are connected when they share a source or target item of the given
                // connection type; the type comparison is case-sensitive.
                return item.GetTargetItems().Union(item.GetSourceItems()).Intersect(
                    other.GetTargetItems().Union(other.GetSourceItems())).Any(x => x.Type.Equals(cxnItemType));
            }
        }

        /// <summary>
        /// Checks whether it is possible to delete the <paramref name="entity"/>.
        /// </summary>
        /// <param name="entity">The <see cref="IEntity"/> to check.</param>
        /// <returns>A value indicating whether it is possible to delete the <paramref name="entity"/>.</returns>
        /// <exception cref="ParameterException">Thrown if the parameter <paramref name="entity"/> is <see langword="null"/>.</exception>
        /// <example>This example shows how to check if an entity can be deleted.
        /// <code source="..\..\..\..\Code\Tests\Fw\Framework.Tests\FrameworkServices\Utilities\StorageUtilityTests.cs" lang="cs" region="IsDeletableSnippet" />
        /// </example>
        public static bool IsDeletable(this IEntity entity)
        {
            if (entity == null)
            {
                throw new ParameterException(nameof(entity), nameof(IsDeletable));
            }
            // A fresh set is passed in, presumably so the recursive check can track primary keys
            // already visited.
            return entity.IsDeletable(new HashSet<IPrimaryKey>());
        }

        /// <summary>
        /// <para>Checks whether the <see cref="Evvitor.Base.Framework.IItem"/> is an object item.</para>
        /// </summary>
        /// <param name="item">The item in question. Can be <b>null</b>.</param>
        /// <returns><b>True</b> if the given <paramref name="item" /> is an object item otherwise <b>false</b>.</returns>
        /// <exception cref="Evvitor.Base.Framework.Exceptions.StorageException">Thrown if an error occurs while accessing the <see cref="Evvitor.Base.Framework.IStorage"/> instance.</exception>
        public static bool IsObjectItem(this IItem item)
        {
            if (item == null)
            {
                return false;
            }

            // Element and version containers count as object items too.
            return item.Kind.In(ItemKind.OBJ, ItemKind.ElementContainer, ItemKind.VersionContainer);
        }

        /// <summary>
        /// <para>Check whether the given <paramref name="entity"/> is read only.</para>
        /// </summary>
        /// <param name="entity">
        ///   <para>The <see cref="IEntity"/> in question. Must not be <c>null</c>.</para>
        /// </param>
        /// <returns>
        ///   <para>If the value of <paramref name="entity"/> attribute named <c>ATX_READ_ONLY_CONTEXT</c> equals <see cref="ReadOnlyContext.All"/> then <c>true</c>,
        /// otherwise <c>false</c>. If the value is unknown then <c>false</c>.</para>
        /// </returns>
        public static bool IsReadOnly(this IEntity entity)
        {
            // A null entity is not checked here; a missing value compares unequal to All and gives
            // false.
            return ReadOnlyContext.All == entity.GetAttributeValue<ReadOnlyContext>("application/x-attribute.readonly-context");
        }

        /// <summary>
        /// <para>Check whether the given <see cref="Evvitor.Base.Framework.IItem"/> is a system item or not.
        /// <para>A system item is an item which is the topmost element in any item aggregation hierarchy assigned to this metaphor.</para>
        /// </para>
        /// </summary>
        /// <param name="item"><para>The item in question. Can be <b>null</b>.</para></param>
        /// <returns><b>true</b> if the given <paramref name="item" /> is valid and is a system item otherwise <b>false</b>.</returns>
        public static bool IsSystemItem(this IItem item)
        {
            if (item == null)
            {
                return false;
            }

            return item.Kind == ItemKind.SYS;
        }

        /// <summary>
        /// <para>Determines whether a key is the key of an instance of <c>T</c>.</para>
        /// </summary>
        /// <param name="key">The key.</param>
        /// <param name="type">The type.</param>
        /// <returns>The returned value indicates whether the key is a key of <c>T</c> (<paramref name="type" />).</returns>
        public static bool IsTypeKeyForType(this string key, Type type)
        {
            // A prefix match by ordinal comparison, so a type name that starts another type's name
            // also matches.
            return key.StartsWith(type.FullName, StringComparison.Ordinal);
        }
        #endregion
    }
}
