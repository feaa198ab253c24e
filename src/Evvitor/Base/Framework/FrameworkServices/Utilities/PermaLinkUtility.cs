/*
 * Manages permalink items and the favorite and subscription shapes that place them into per-user
 * group diagrams. Lookup runs through GetExistingPermalinkItem, which reads key lists kept on an
 * entity and its element container: a single default key and an all-links list.
 * GetOrCreatePermaLink adds a search by stored hash, and if that also fails it creates a new item;
 * the item and both key-list back-references are written in one transaction. Favorite and
 * subscription groups are diagrams whose origin keys are kept in a user attribute, and links are
 * shapes whose Item is a permalink item. GetUsersWithSubscriptions follows entity keys to
 * permalink items, then to subscription diagrams, then to their related users. The Try* helpers
 * build default properties through GetDefaultPermaLinkProperties.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using Evvitor.Base.Framework.BusinessObjects;
using Evvitor.Base.Framework.Exceptions;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Services;
using Evvitor.Base.Framework.FrameworkServices.Web;
using Evvitor.Base.Framework.Method;
using Evvitor.Base.Framework.Services;
using Evvitor.Base.Framework.Services.ContextService;
using Evvitor.Base.Framework.Storage;

namespace Evvitor.Base.Framework.FrameworkServices.Utilities
{
    /// <summary>
    /// Holds no state of its own; every method reads or writes storage through the context or
    /// entities passed in, and related writes are grouped with TransactionScope.
    /// </summary>
    public static class PermaLinkUtility
    {
        /// <summary>
        /// Adds the favorites to the group diagram.
        /// </summary>
        /// <param name="context">The context.</param>
        /// <param name="props">The properties.</param>
        /// <param name="groups">The groups.</param>
        /// <returns></returns>
        public static bool AddFavoritesToGroup(this IContext context, PermaLinkProperties props, IEnumerable<FacetViewSelection> groups)
        {
            // create permalink url
            if (props == null)
            {
                return false;
            }
            // An empty selection returns false before any permalink is looked up or created.
            if (groups.IsEmpty())
            {
                return false;
            }

            // get or create perma link
            PermaLink link = GetOrCreatePermaLink(context, props);

            // abort if nothing
            if (link == null)
            {
                // GetOrCreatePermaLink returns null when the method model has no PermaLink item
                // type, so no shapes are added.
                return false;
            }

            // iterate selected groups
            foreach (var selection in groups)
            {
                // get group diagram
                var groupProxy = selection.Token.FacetView.DataSource.GetProxy(selection);
                // Each selection is resolved to its group diagram through the facet view's data
                // source; a selection that does not resolve to a diagram is skipped, and the
                // method can still return true.
                IDiagram diagram = groupProxy?.PrimaryEntity as IDiagram;
                if (diagram == null)
                {
                    continue;
                }
                // check if diagram contains permalink shape
                bool exists = diagram.GetShapes().Any(s => s.Item.OriginKey == link.Item.OriginKey);
                if (!exists)
                {
                    // A separate transaction is opened for each group diagram that needs a new
                    // shape.
                    using (var transaction = new TransactionScope(context.Storage))
                    {
                        // create new shape
                        IShape group = selection.Token.Context.Storage.CreateTransientShape().EnsureOriginKey();
                        group.Type = FavoriteLink.ShapeType;
                        // Runs after Type is set, so it works from the favorite shape type;
                        // Diagram and Item are assigned afterwards.
                        selection.Token.Context.Method.SetShapeFromShapeType(group);
                        group.Diagram = diagram;
                        group.Item = link.Item;
                        context.Storage.StoreWithDependencies(group);
                        transaction.Commit();
                    }
                }
            }
            // True means a permalink was resolved, not that any shape was created.
            return true;
        }

        /// <summary>
        /// Consolidates the subscriptions.
        /// </summary>
        /// <param name="context">The context.</param>
        /// <param name="primaryDiagram">The primary diagram.</param>
        /// <param name="secondaryDiagrams">The secondary diagrams.</param>
        public static void ConsolidateSubscriptions(IContext context, IDiagram primaryDiagram, IEnumerable<IDiagram> secondaryDiagrams)
        {
            // If any argument is null, nothing is copied and no diagram is deleted.
            if (context != null && primaryDiagram != null && secondaryDiagrams != null)
            {
                foreach (var diagram in secondaryDiagrams)
                {
                    var shapes = diagram.GetShapes();
                    // The primary diagram's items are read again for each secondary diagram, with
                    // null items removed, and compared by item equality.
                    var primaryItems = primaryDiagram.GetShapes().Select(s => s.Item).ExcludeNullValues();
                    foreach (var shape in shapes)
                    {
                        if (!primaryItems.Contains(shape.Item))
                        {
                            // CreateSubscriptionShape returns null without writing anything unless
                            // the item is a permalink and the primary diagram is a subscription
                            // group, so other shapes are not carried over.
                            CreateSubscriptionShape(context, shape.Item, primaryDiagram);
                        }
                    }
                }
                // Deletion comes after copying because it removes the secondary diagrams together
                // with every shape on them, including the shapes read above.
                DeletePermaLinkDiagrams(context.Storage, secondaryDiagrams);
            }
        }

        /// <summary>
        /// Consolidates the subscriptions.
        /// </summary>
        /// <param name="token">The token.</param>
        /// <param name="primaryProxy">The primary proxy user.</param>
        /// <param name="secondaryProxies">The secondary proxy users.</param>
        public static void ConsolidateSubscriptions(ContextToken token, ProxyBase primaryProxy, IEnumerable<ProxyBase> secondaryProxies)
        {
            // An empty list of secondary proxies ends the call before any search is run.
            if (token == null || primaryProxy == null || secondaryProxies == null || secondaryProxies.IsEmpty())
            {
                return;
            }
            // The primary proxy must wrap a user, because the target group is taken from that
            // user's subscription groups.
            var primaryUser = primaryProxy.PrimaryEntity as IUser;
            if (primaryUser == null)
            {
                return;
            }

            // Origin keys of the secondary entities; duplicates collapse in the set.
            var secondaryKeys = new HashSet<string>(secondaryProxies.Select(p => p.PrimaryEntity.OriginKey));

            // find subscriptions
            var storage = token.Context.Storage;
            // Searches subscription-group diagrams in which any LinkedEntity or Related attribute
            // contains one of the secondary keys. Each key is wrapped in the "||" separator so the
            // Contains filter matches a whole list entry rather than part of a longer key.
            var views = storage.FindEntities(Enumerable.Empty<OrderByAttribute>(), -1, StorageUtility.YieldThis(typeof(IDiagram)), StorageUtility.YieldThis(SubscriptionLinkGroup.DiagramType), new Or(token.Context.Method.AttributeTypes.Values.Where(a => a.DataType == AttributeDataType.LinkedEntity || a.DataType == AttributeDataType.Related).SelectMany(a => secondaryKeys.Select(k => new ViewAttributeFilter(a.Key, "||" + k + "||", ViewAttributeFilter.ViewAttributeFilterOperator.Contains)))), CultureInfo.InvariantCulture, null, null);
            var diagrams = views.AsEnumerable<IDiagram>().ToList();
            // Only the user's first subscription group receives the merged shapes; a user without
            // groups leaves the found diagrams untouched.
            var group = GetSubscriptionLinkGroups(primaryUser)?.FirstOrDefault();
            if (group == null)
            {
                return;
            }
            // The found diagrams are merged into the group diagram and then deleted by the diagram
            // overload.
            ConsolidateSubscriptions(token.Context, group.Diagram, diagrams);
        }

        /// <summary>
        /// Creates the favorite link.
        /// </summary>
        /// <param name="context">The context.</param>
        /// <param name="group">The group.</param>
        /// <param name="properties">The properties.</param>
        /// <returns></returns>
        public static FavoriteLink CreateFavoriteLink(this IContext context, FavoriteLinkGroup group, PermaLinkProperties properties)
        {
            // A missing group or a group without a diagram yields null before any permalink is
            // created.
            if (group?.Diagram == null)
            {
                return null;
            }
            var link = GetOrCreatePermaLink(context, properties);
            // An existing shape for the same permalink item is reused, so a favorite is never
            // duplicated in one group.
            var shape = MethodHelper.GetShapesOf(group.Diagram, link.Item).FirstOrDefault();
            if (shape != null)
            {
                return shape.GetFavoriteLink();
            }

            // CreateFavoriteShape accepts only FavoriteLinkGroup.DiagramType, so a group whose
            // diagram has GroupDiagramType yields null here even though IsFavoriteLinkGroup
            // accepts it.
            var favortiteShape = CreateFavoriteShape(context, link.Item, group.Diagram);
            if (favortiteShape == null)
            {
                return null;
            }
            return favortiteShape.GetFavoriteLink();
        }

        /// <summary>
        /// Creates the favorite link group.
        /// </summary>
        /// <param name="storage">The storage.</param>
        /// <returns></returns>
        public static FavoriteLinkGroup CreateFavoriteLinkGroup(this IStorage storage)
        {
            using (var transaction = new TransactionScope(storage))
            {
                // The new diagram's origin key is the string form of a fresh GUID.
                var guid = Guid.NewGuid();
                var diagram = storage.CreateTransientDiagram();
                diagram.Type = FavoriteLinkGroup.DiagramType;
                diagram.OriginKey = guid.ToString();
                // The new group diagram is created with the is-expanded attribute set to true.
                diagram.SetAttributeValue("application/x-attribute.is-expanded", true);
                storage.StoreWithDependencies(diagram);
                transaction.Commit();
                // The diagram has the favorite group type, so the wrapper built here is never
                // null.
                return diagram?.GetFavoriteLinkGroup();
            }
        }

        /// <summary>
        /// Creates the favorite shape.
        /// </summary>
        /// <param name="context">The context.</param>
        /// <param name="permaLinkItem">The perma link item.</param>
        /// <param name="diagram">The diagram.</param>
        /// <returns></returns>
        public static IShape CreateFavoriteShape(this IContext context, IItem permaLinkItem, IDiagram diagram)
        {
            // Any null argument returns null without touching storage.
            if (context == null || permaLinkItem == null || diagram == null)
            {
                return null;
            }
            // The type is compared with != (case-sensitive), while IsPermaLink ignores case.
            if (permaLinkItem.Type != PermaLink.ItemType)
            {
                return null;
            }
            // Only FavoriteLinkGroup.DiagramType is accepted here; GroupDiagramType is not.
            if (diagram.Type != FavoriteLinkGroup.DiagramType)
            {
                return null;
            }

            // The shape is created and committed in its own transaction.
            return CreatePermaLinkShape(context, permaLinkItem, diagram, FavoriteLink.ShapeType);
        }

        /// <summary>
        /// Creates the subscription.
        /// </summary>
        /// <param name="context">The context.</param>
        /// <param name="group">The group.</param>
        /// <param name="properties">The properties.</param>
        /// <returns></returns>
        public static SubscriptionLink CreateSubscriptionLink(this IContext context, SubscriptionLinkGroup group, PermaLinkProperties properties)
        {
            // Same flow as CreateFavoriteLink, applied to subscription groups and shapes.
            if (group?.Diagram == null)
            {
                return null;
            }
            var link = GetOrCreatePermaLink(context, properties);
            // An existing subscription shape for this item is returned instead of adding a second
            // one.
            var shape = MethodHelper.GetShapesOf(group.Diagram, link.Item).FirstOrDefault();
            if (shape != null)
            {
                return shape.GetSubscriptionLink();
            }

            // Returns null when the group diagram is not of SubscriptionLinkGroup.DiagramType.
            var subscriptionShape = CreateSubscriptionShape(context, link.Item, group.Diagram);
            if (subscriptionShape == null)
            {
                return null;
            }
            return subscriptionShape.GetSubscriptionLink();
        }

        /// <summary>
        /// Creates the subscription link group.
        /// </summary>
        /// <param name="storage">The storage.</param>
        /// <returns></returns>
        public static SubscriptionLinkGroup CreateSubscriptionLinkGroup(this IStorage storage)
        {
            using (var transaction = new TransactionScope(storage))
            {
                var diagram = storage.CreateTransientDiagram();
                diagram.Type = SubscriptionLinkGroup.DiagramType;
                // Unlike CreateFavoriteLinkGroup, the origin key comes from EnsureOriginKey rather
                // than from a GUID generated here.
                diagram.EnsureOriginKey();
                diagram.SetAttributeValue("application/x-attribute.is-expanded", true);
                storage.StoreWithDependencies(diagram);
                transaction.Commit();
                // The diagram type matches, so a non-null SubscriptionLinkGroup wrapper is
                // returned.
                return diagram?.GetSubscriptionLinkGroup();
            }
        }

        /// <summary>
        /// Creates the subscription shape.
        /// </summary>
        /// <param name="context">The context.</param>
        /// <param name="permaLinkItem">The shape.</param>
        /// <param name="diagram">The group diagram.</param>
        /// <returns></returns>
        public static IShape CreateSubscriptionShape(this IContext context, IItem permaLinkItem, IDiagram diagram)
        {
            // Any null argument returns null without touching storage.
            if (context == null || permaLinkItem == null || diagram == null)
            {
                return null;
            }
            // The item type is compared case-sensitively, as in CreateFavoriteShape.
            if (permaLinkItem.Type != PermaLink.ItemType)
            {
                return null;
            }
            // Subscriptions can only be placed into diagrams of SubscriptionLinkGroup.DiagramType.
            if (diagram.Type != SubscriptionLinkGroup.DiagramType)
            {
                return null;
            }
            return CreatePermaLinkShape(context, permaLinkItem, diagram, SubscriptionLink.ShapeType);
        }

        /// <summary>
        /// Deletes the favorite link.
        /// </summary>
        /// <param name="shape">The shape.</param>
        public static void DeleteFavoriteLink(this IShape shape)
        {
            // IsFavoriteLink is null-safe, so a null shape or a shape of another type is ignored.
            if (shape.IsFavoriteLink())
            {
                shape.Storage.Delete(StorageUtility.YieldThis(shape));
            }
        }

        /// <summary>
        /// Deletes the subscription link.
        /// </summary>
        /// <param name="shape">The shape.</param>
        public static void DeleteSubscriptionLink(this IShape shape)
        {
            // Only subscription shapes are deleted; the permalink item they point to stays in
            // storage.
            if (shape.IsSubscriptionLink())
            {
                shape.Storage.Delete(StorageUtility.YieldThis(shape));
            }
        }

        /// <summary>
        /// Gets the favorite link.
        /// </summary>
        /// <param name="favoriteLinkShape">The favorite link diagram.</param>
        /// <returns></returns>
        public static FavoriteLink GetFavoriteLink(this IShape favoriteLinkShape)
        {
            // A null shape fails the type check, so null is returned.
            if (favoriteLinkShape.IsFavoriteLink())
            {
                // PermaLink in the wrapper is null when the shape has no item or the item is not a
                // permalink; the wrapper is still returned.
                var link = favoriteLinkShape?.Item?.GetPermaLink();
                return new FavoriteLink { Shape = favoriteLinkShape, PermaLink = link };
            }
            return null;
        }

        /// <summary>
        /// Gets the favorite link group.
        /// </summary>
        /// <param name="favoriteLinkGroupDiagram">The favorite link group diagram.</param>
        /// <returns></returns>
        public static FavoriteLinkGroup GetFavoriteLinkGroup(this IDiagram favoriteLinkGroupDiagram)
        {
            // A null diagram or one of another type yields null.
            if (favoriteLinkGroupDiagram.IsFavoriteLinkGroup())
            {
                return new FavoriteLinkGroup() { Diagram = favoriteLinkGroupDiagram };
            }
            return null;
        }

        /// <summary>
        /// Gets the favorite link groups.
        /// </summary>
        /// <param name="user">The user.</param>
        /// <returns></returns>
        public static IEnumerable<FavoriteLinkGroup> GetFavoriteLinkGroups(this IUser user)
        {
            if (user == null)
            {
                throw new ParameterException(nameof(user), nameof(GetFavoriteLinkGroups));
            }
            // The attribute holds group origin keys separated by "||"; for example "||a||b||"
            // splits into a and b, with the empty entries removed.
            var idList = user.GetAttributeValue<string>(FavoriteLinkGroup.UserRelatedEntitiesAttributeType);
            // A missing attribute returns null rather than an empty sequence.
            if (idList == null)
            {
                return null;
            }
            // Keys whose diagram cannot be loaded or is not a favorite group become null in
            // GetFavoriteLinkGroup and are filtered out. The query is lazy and reloads the
            // diagrams on each enumeration.
            return idList.Split(new string[] { "||" }, StringSplitOptions.RemoveEmptyEntries).Select(id => user.Storage.LoadByOriginKey<IDiagram>(id).GetFavoriteLinkGroup()).ExcludeNullValues();
        }

        /// <summary>
        /// Gets the or create favorite link groups.
        /// </summary>
        /// <param name="user">The user.</param>
        /// <returns></returns>
        public static IEnumerable<FavoriteLinkGroup> GetOrCreateFavoriteLinkGroups(this IUser user)
        {
            if (user == null)
            {
                throw new ParameterException(nameof(user), nameof(GetOrCreateFavoriteLinkGroups));
            }
            var favoriteLinkGroups = user.GetFavoriteLinkGroups();
            if (favoriteLinkGroups.IsEmpty())
            {
                // With no usable group, a new one is created and committed in its own transaction.
                favoriteLinkGroups = user.Storage.CreateFavoriteLinkGroup().YieldThis();
                // A single key is written with no separator; the split in GetFavoriteLinkGroups
                // reads it back as one entry.
                user.SetAttributeValue(FavoriteLinkGroup.UserRelatedEntitiesAttributeType, string.Concat(favoriteLinkGroups.Select(g => g.Diagram.OriginKey)));
            }
            return favoriteLinkGroups;
        }

        /// <summary>
        /// Gets the or create permalink.
        /// </summary>
        /// <param name="context">The context.</param>
        /// <param name="properties">The properties.</param>
        /// <returns></returns>
        /// <exception cref="ParameterException">context or properties</exception>
        public static PermaLink GetOrCreatePermaLink(this IContext context, PermaLinkProperties properties)
        {
            // Unlike the string overload, null arguments throw instead of returning null.
            if (context == null)
            {
                throw new ParameterException(nameof(context), nameof(GetOrCreatePermaLink));
            }
            if (properties == null)
            {
                throw new ParameterException(nameof(properties), nameof(GetOrCreatePermaLink));
            }
            // Callers must handle null: it is returned when the method model does not define the
            // PermaLink item type.
            if (!context.Method.ItemTypes.ContainsKey(PermaLink.ItemType))
            {
                return null;
            }

            // First looks the link up through the base entity's default key or the container's
            // all-links list; the out values are reused below for creation and registration.
            var item = GetExistingPermalinkItem(context, properties, out IEntity baseEntity, out IEntity containerEntity, out bool isDefault, out string propsXml, out string hash);
            if (item == null)
            {
                // If the key lists find nothing, any permalink item with the same property hash is
                // searched for; the first match is reused.
                item = context.Storage.FindEntities(new OrderByAttribute(PermaLink.IdAttributeType, true, AttributeDataType.SingleLineText, true).YieldThis(), -1, typeof(IItem).YieldThis(), PermaLink.ItemType.YieldThis(), new ViewAttributeFilter(PermaLink.LinkHashAttributeType, hash, ViewAttributeFilter.ViewAttributeFilterOperator.Equals), null, null, null, null).FirstOrDefault<IEntity>() as IItem;
                using (var transaction = new TransactionScope(context.Storage))
                {
                    // A new item is created only when neither the key lists nor the hash search
                    // found one.
                    if (item == null)
                    {
                        item = CreateNewPermalinkItem(context, properties, propsXml, hash);
                    }
                    // For default properties, the base entity's default-perma-link key is replaced
                    // with this item's key.
                    if (isDefault)
                    {
                        baseEntity.SetOriginKeys("application/x-attribute.default-perma-link", item.OriginKey);
                    }
                    // Every created or hash-matched item is added to the container's all-links
                    // list so later lookups find it without the hash search. Creation and
                    // registration commit together.
                    containerEntity.AddOriginKey("application/x-attribute.all-perma-links", item.OriginKey);
                    transaction.Commit();
                }
            }
            // An item found through the key lists is returned without registering it again.
            return item.GetPermaLink();
        }

        /// <summary>
        /// Gets the or create permaLinkString.
        /// </summary>
        /// <param name="context">The context.</param>
        /// <param name="entity">The entity.</param>
        /// <param name="viewMode">The view mode.</param>
        /// <param name="action">The action.</param>
        /// <param name="facetTypeName">The facet type name.</param>
        /// <param name="facetViewKey">The facet view key.</param>
        /// <returns></returns>
        public static string GetOrCreatePermaLink(IContext context, IEntity entity, string viewMode, string action, string facetTypeName, string facetViewKey = null)
        {
            // Unlike the PermaLinkProperties overload, every null argument yields null instead of
            // an exception.
            if (context == null)
            {
                return null;
            }
            if (entity == null)
            {
                return null;
            }
            if (viewMode == null)
            {
                return null;
            }
            if (action == null)
            {
                return null;
            }
            if (facetTypeName == null)
            {
                return null;
            }
            var behaviour = context.Behaviours.TaskBehaviour;
            // ContextKey and VersionKey are both the entity's key and LinkToLatestVersion is
            // false, so the link is pinned to this entity; the view mode becomes the role.
            var props = new PermaLinkProperties
            {
                AreaId = "BasePlugin",
                ControllerId = "Facet",
                ActionId = action,
                ContextKey = entity.OriginKey,
                VersionKey = entity.OriginKey,
                FacetTypeName = facetTypeName,
                LinkToLatestVersion = false,
                RoleId = viewMode,
                FacetViewKey = facetViewKey
            };
            var permaLink = GetOrCreatePermaLink(context, props);
            // The URL is built with the task behaviour's context.
            return permaLink.GetPermaLinkUrlString(behaviour.Context);
        }

        /// <summary>
        /// Gets the or create subscription link groups.
        /// </summary>
        /// <param name="user">The user.</param>
        /// <returns></returns>
        public static IEnumerable<SubscriptionLinkGroup> GetOrCreateSubscriptionLinkGroups(this IUser user)
        {
            if (user == null)
            {
                throw new ParameterException(nameof(user), nameof(GetOrCreateSubscriptionLinkGroups));
            }
            var subscriptionLinkGroups = user.GetSubscriptionLinkGroups();
            if (subscriptionLinkGroups.IsEmpty())
            {
                subscriptionLinkGroups = user.Storage.CreateSubscriptionLinkGroup().YieldThis();
                // Links both ways: the user lists the group's key, and the group lists the user's
                // key. GetUsersWithSubscriptions depends on the group-to-user direction.
                user.SetOriginKeys(SubscriptionLinkGroup.UserRelatedEntitiesAttributeType, subscriptionLinkGroups.Select(g => g.Diagram.OriginKey));
                foreach (var subscriptionLinkGroup in subscriptionLinkGroups)
                {
                    subscriptionLinkGroup.Diagram.SetOriginKeys(SubscriptionLinkGroup.DiagramRelatedUserAttributeType, user.OriginKey);
                }
            }
            return subscriptionLinkGroups;
        }

        /// <summary>
        /// Gets the permalink.
        /// </summary>
        /// <param name="storage">The storage.</param>
        /// <param name="properties">The properties.</param>
        /// <returns></returns>
        public static PermaLink GetPermaLink(this IStorage storage, PermaLinkProperties properties)
        {
            if (storage == null)
            {
                throw new ParameterException(nameof(storage), nameof(GetPermaLink));
            }

            if (properties == null)
            {
                throw new ParameterException(nameof(properties), nameof(GetPermaLink));
            }

            // The hash comes from serializing the properties to XML; only the hash is used for the
            // search.
            var xml = properties.GetXmlString(out string hash);
            // Looks only at the stored hash attribute, without consulting any entity's key lists;
            // the first match wins.
            var item = storage.FindEntities(new OrderByAttribute(PermaLink.IdAttributeType, true, AttributeDataType.SingleLineText, true).YieldThis(), -1, typeof(IItem).YieldThis(), PermaLink.ItemType.YieldThis(), new ViewAttributeFilter(PermaLink.LinkHashAttributeType, hash, ViewAttributeFilter.ViewAttributeFilterOperator.Equals), null, null, null, null).FirstOrDefault<IEntity>() as IItem;
            if (item == null)
            {
                return null;
            }

            return item.GetPermaLink();
        }

        /// <summary>
        /// Gets the permalink.
        /// </summary>
        /// <param name="storage">The storage.</param>
        /// <param name="shortGuidString">The string.</param>
        /// <returns></returns>
        public static PermaLink GetPermaLink(this IStorage storage, string shortGuidString)
        {
            if (storage == null)
            {
                throw new ParameterException(nameof(storage), nameof(GetPermaLink));
            }

            if (string.IsNullOrWhiteSpace(shortGuidString))
            {
                throw new ParameterException(nameof(shortGuidString), nameof(GetPermaLink));
            }

            // The short string is turned back into the GUID whose string form
            // CreateNewPermalinkItem stored as the item's origin key.
            var item = storage.LoadByOriginKey<IItem>(GuidUtility.FromShortGuidString(shortGuidString).ToString());
            // If no item is loaded, IsPermaLink sees null and null is returned.
            return item.GetPermaLink();
        }

        /// <summary>
        /// Gets the permalink.
        /// </summary>
        /// <param name="permaLinkItem">The permalink item.</param>
        /// <returns></returns>
        public static PermaLink GetPermaLink(this IItem permaLinkItem)
        {
            // The type check ignores case and handles null items.
            if (permaLinkItem.IsPermaLink())
            {
                PermaLinkProperties properties = new PermaLinkProperties();
                // The properties are deserialized from the stored XML on every call; the result is
                // not cached.
                properties.SetXmlString(permaLinkItem.GetAttributeValue<string>(PermaLink.LinkPropertiesAttributeType));
                return new PermaLink
                {
                    Id = permaLinkItem.GetAttributeValue<string>(PermaLink.IdAttributeType),
                    Item = permaLinkItem,
                    Properties = properties
                };
            }
            return null;
        }

        /// <summary>
        /// Gets the permalink.
        /// </summary>
        /// <param name="shape">The shape.</param>
        /// <returns></returns>
        public static PermaLink GetPermaLink(this IShape shape)
        {
            if (shape == null)
            {
                return null;
            }
            // Dispatches on shape type; shapes of any other type yield null.
            if (shape.IsFavoriteLink())
            {
                return shape?.GetFavoriteLink()?.PermaLink;
            }
            else if (shape.IsSubscriptionLink())
            {
                return shape.GetSubscriptionLink()?.PermaLink;
            }
            return null;
        }

        /// <summary>
        /// Gets the subscription link.
        /// </summary>
        /// <param name="shape">The shape.</param>
        /// <returns></returns>
        public static SubscriptionLink GetSubscriptionLink(this IShape shape)
        {
            // IsSubscriptionLink is null-safe, so a null shape returns null.
            if (shape.IsSubscriptionLink())
            {
                var link = shape?.Item?.GetPermaLink();
                return new SubscriptionLink { Shape = shape, PermaLink = link };
            }
            return null;
        }

        /// <summary>
        /// Gets the subscription link group.
        /// </summary>
        /// <param name="diagram">The subscription link group diagram.</param>
        /// <returns></returns>
        public static SubscriptionLinkGroup GetSubscriptionLinkGroup(this IDiagram diagram)
        {
            // A null diagram or one of another type yields null.
            if (diagram.IsSubscriptionLinkGroup())
            {
                return new SubscriptionLinkGroup() { Diagram = diagram };
            }
            return null;
        }

        /// <summary>
        /// Gets the subscription link groups.
        /// </summary>
        /// <param name="user">The user.</param>
        /// <returns></returns>
        public static IEnumerable<SubscriptionLinkGroup> GetSubscriptionLinkGroups(this IUser user)
        {
            if (user == null)
            {
                throw new ParameterException(nameof(user), nameof(GetSubscriptionLinkGroups));
            }
            // Keys are read with GetOriginKeys here rather than a manual split; missing or
            // wrong-type diagrams are dropped.
            return user.GetOriginKeys(SubscriptionLinkGroup.UserRelatedEntitiesAttributeType).Select(id => user.Storage.LoadByOriginKey<IDiagram>(id).GetSubscriptionLinkGroup()).ExcludeNullValues();
        }

        /// <summary>
        /// Gets the users with subscriptions.
        /// </summary>
        /// <param name="entity">The entity.</param>
        public static IEnumerable<IUser> GetUsersWithSubscriptions(this IEntity entity, ReleaseCycleBehaviourBase releaseBehaviour, IContext context = null)
        {
            if (entity == null)
            {
                throw new ParameterException(nameof(entity), nameof(GetUsersWithSubscriptions));
            }

            // The set removes users reached through more than one diagram.
            HashSet<IUser> users = new HashSet<IUser>();
            if (releaseBehaviour == null)
            {
                throw new ParameterException(nameof(releaseBehaviour), nameof(GetUsersWithSubscriptions));
            }

            // Starts with the entity's own key; more keys are added so that subscriptions made on
            // related entities also match.
            HashSet<string> keys = new HashSet<string> { entity.OriginKey };

            IEnumerable<IItem> permaLinkItems = null;

            // Without a context or the SubscriptionForCategoryFeature, only the container of a
            // version entity is added; with the feature, the container and the facet parent are
            // both added.
            if (context == null || !context.ActivatedFeatures.Contains("SubscriptionForCategoryFeature"))
            {
                var releaseCycleElementType = releaseBehaviour?.GetReleaseCycleElementType(entity);
                // == true treats a null element type as false.
                if (releaseCycleElementType?.IsVersionEntity(entity) == true)
                {
                    var entityContainer = releaseBehaviour.GetElementContainer(entity);
                    if (entityContainer != null)
                    {
                        keys.Add(entityContainer.OriginKey);
                    }
                }

                // Finds SYS permalink items whose origin-keys attribute contains any collected
                // key, keeping only those placed in a subscription group. For example, version V
                // in container C gives keys {V, C}, so an unversioned link stored with ContextKey
                // C also matches.
                permaLinkItems = entity.Storage.UseFindArgs().AppendEntityType<IItem>().WithItemKinds(new ItemKind[] { ItemKind.SYS }).WithTypeStrings(new string[] { PermaLink.ItemType }).WithCulture(CultureInfo.InvariantCulture).Filter(Or.Combine(keys.Select(x => new ViewAttributeFilter("application/x-attribute.origin-keys", x, ViewAttributeFilter.ViewAttributeFilterOperator.Contains)))).Execute().OfType<IItem>().Where(p => p.GetShapes().Any(s => s.Diagram != null && s.Diagram.Type == SubscriptionLinkGroup.DiagramType));
            }
            else
            {
                var proxy = ProxyBase.Get(context, entity);
                // A context token for the entity's facet with the Editor role and the current
                // user; it is needed to ask the facet view's data source for the parent.
                var token = ContextToken.CreateContextToken(context != null ? context.Rules.Facets[proxy.FacetType.Name] : null, context, Role.Editor, context != null ? context.Storage.CurrentUserEntity : null, null, default(CancellationToken));

                var entityContainer = releaseBehaviour.GetElementContainer(entity);
                if (entityContainer != null)
                {
                    keys.Add(entityContainer.OriginKey);
                }

                // The parent proxy's key is added so subscriptions placed on the parent entity
                // also match.
                var parentProxy = token.FacetView.DataSource.GetParentProxy(token, proxy);
                if (parentProxy != null)
                {
                    keys.Add(parentProxy.OriginKey);
                }

                permaLinkItems = entity.Storage.UseFindArgs().AppendEntityType<IItem>().WithItemKinds(new ItemKind[] { ItemKind.SYS }).WithTypeStrings(new string[] { PermaLink.ItemType }).WithCulture(CultureInfo.InvariantCulture).Filter(Or.Combine(keys.Select(x => new ViewAttributeFilter("application/x-attribute.origin-keys", x, ViewAttributeFilter.ViewAttributeFilterOperator.Contains)))).Execute().OfType<IItem>().Where(p => p.GetShapes().Any(s => s.Diagram != null && s.Diagram.Type == SubscriptionLinkGroup.DiagramType));
            }
            // collect group diagrams
            HashSet<IDiagram> diagrams = new HashSet<IDiagram>();
            // CheckNull protects the loop against a null sequence.
            foreach (var item in permaLinkItems.CheckNull())
            {
                // The same subscription-group filter as the search; the set keeps each diagram
                // once even if several permalink items share it.
                foreach (var shape in item.GetShapes().Where(s => s.Diagram != null && s.Diagram.Type == SubscriptionLinkGroup.DiagramType))
                {
                    diagrams.Add(shape.Diagram);
                }
            }

            // all collected diagrams get related user keys
            foreach (var diagram in diagrams)
            {
                // These are the user keys written to each group diagram by
                // GetOrCreateSubscriptionLinkGroups.
                foreach (var userKey in diagram.GetOriginKeys(SubscriptionLinkGroup.DiagramRelatedUserAttributeType))
                {
                    var user = diagram.Storage.LoadByOriginKey<IUser>(userKey);
                    // Users that cannot be loaded or have ATX_ROLE_INACTIVE set are left out.
                    if (user != null && !user.GetAttributeValue<bool>("ATX_ROLE_INACTIVE"))
                    {
                        // add user
                        users.Add(user);
                    }
                }
            }
            return users;
        }

        /// <summary>
        /// Determines whether the specified properties describe the default permalink.
        /// </summary>
        /// <param name="props">The properties.</param>
        /// <param name="context">The context.</param>
        /// <returns>
        ///   <c>true</c> if the specified properties describe the default permalink; otherwise, <c>false</c>.
        /// </returns>
        public static bool IsDefaultPermaLink(this PermaLinkProperties props, IContext context)
        {
            if (props == null)
            {
                return false;
            }
            // A selection key that differs from the version key points inside an element, so such
            // properties are never the default link.
            if (props.SelectionKey != null && props.SelectionKey != props.VersionKey)
            {
                return false;
            }

            // Without a resolvable base entity the properties cannot be compared with a default,
            // so the result is false.
            var baseEntity = props.GetBaseEnity(context);
            if (baseEntity == null)
            {
                return false;
            }
            var releaseBehaviour = context.Behaviours.ReleaseBehaviour;
            var proxy = ProxyBase.Get(context, baseEntity);
            // The versioned default applies only when the entity is both under version management
            // and a version entity; otherwise the latest-version default is used.
            var defaultProps = GetDefaultPermaLinkProperties(proxy, releaseBehaviour.IsUnderVersionManagement(baseEntity) && releaseBehaviour.IsVersionEntity(baseEntity));
            // Compares the XML serializations as strings; a null default gives Equals(null), which
            // is false.
            return props.GetXmlString().Equals(defaultProps?.GetXmlString());
        }

        /// <summary>
        /// Determines whether the specified shape is favorite link.
        /// </summary>
        /// <param name="shape">The shape.</param>
        /// <returns>
        ///   <c>true</c> if the specified shape is favorite link; otherwise, <c>false</c>.
        /// </returns>
        public static bool IsFavoriteLink(this IShape shape) => string.Equals(shape?.Type, FavoriteLink.ShapeType, StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Determines whether the specified diagram is favorite link group.
        /// </summary>
        /// <param name="diagram">The favorite link group diagram.</param>
        /// <returns>
        ///   <c>true</c> if the specified diagram is favorite link group; otherwise, <c>false</c>.
        /// </returns>
        public static bool IsFavoriteLinkGroup(this IDiagram diagram)
        {
            if (diagram == null)
            {
                return false;
            }
            // Both the diagram type and the group diagram type count as favorite groups, compared
            // ignoring case.
            return string.Equals(diagram?.Type, FavoriteLinkGroup.DiagramType, StringComparison.OrdinalIgnoreCase) ||
                string.Equals(diagram?.Type, FavoriteLinkGroup.GroupDiagramType, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Determines whether the specified item is permalink.
        /// </summary>
        /// <param name="item">The item.</param>
        /// <returns>
        ///   <c>true</c> if the specified item is permalink; otherwise, <c>false</c>.
        /// </returns>
        public static bool IsPermaLink(this IItem item) => string.Equals(item?.Type, PermaLink.ItemType, StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Determines whether the specified shape is subscription link.
        /// </summary>
        /// <param name="shape">The shape.</param>
        /// <returns>
        ///   <c>true</c> if the specified shape is subscription link; otherwise, <c>false</c>.
        /// </returns>
        public static bool IsSubscriptionLink(this IShape shape) => string.Equals(shape?.Type, SubscriptionLink.ShapeType, StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Determines whether the specified diagram is subscription link group.
        /// </summary>
        /// <param name="diagram">The subscription link group diagram.</param>
        /// <returns>
        ///   <c>true</c> if the specified diagram is subscription link group; otherwise, <c>false</c>.
        /// </returns>
        public static bool IsSubscriptionLinkGroup(this IDiagram diagram) => string.Equals(diagram?.Type, SubscriptionLinkGroup.DiagramType,
                StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Tries the create permalink.
        /// </summary>
        /// <param name="proxy">The proxy.</param>
        /// <param name="permaLink">The permaLink.</param>
        /// <returns></returns>
        public static bool TryCreatePermaLink(this ProxyBase proxy, out PermaLink permaLink, bool isVersioned = true)
        {
            // The out value is cleared first, so it is null on every false return.
            permaLink = null;
            if (proxy == null)
            {
                return false;
            }

            // Null when no facet type can be found, or when a versioned link is requested for an
            // entity that is not a version entity.
            var props = GetDefaultPermaLinkProperties(proxy, isVersioned);
            if (props == null)
            {
                return false;
            }

            // Wraps GetOrCreatePermaLink, which opens its own TransactionScope inside this one.
            using (var transaction = new TransactionScope(proxy.Storage))
            {
                permaLink = proxy.Context.GetOrCreatePermaLink(props);
                transaction.Commit();
                return true;
            }
        }

        /// <summary>
        /// Tries the delete permalink.
        /// </summary>
        /// <param name="proxy">The proxy.</param>
        public static void TryDeletePermaLink(ProxyBase proxy, bool isVersioned = true)
        {
            if (proxy == null)
            {
                return;
            }

            // Only the default link, found through the base entity's default-perma-link key, is
            // deleted here.
            if (!TryGetPermaLink(proxy, out PermaLink permaLink, isVersioned))
            {
                return;
            }
            using (var transaction = new TransactionScope(proxy.Storage))
            {
                // The item is removed by primary key inside its own transaction.
                proxy.Context.Storage.Delete(permaLink.Item.PrimaryKey);
                transaction.Commit();
            }
        }

        /// <summary>
        /// Tries to delete all permalinks.
        /// </summary>
        /// <param name="context">The context.</param>
        /// <param name="entity">The entity.</param>
        public static void TryDeletePermaLinks(IContext context, IEntity entity)
        {
            if (context == null)
            {
                return;
            }

            if (entity == null)
            {
                return;
            }

            using (var transaction = new TransactionScope(context.Storage))
            {
                // Collects every item on the container's all-links list that references this
                // entity's key, so links of sibling versions stay.
                var items = context.GetAllExistingPermalinkItems(entity);
                foreach (var item in items)
                {
                    context.Storage.Delete(item.PrimaryKey);
                }
                transaction.Commit();
            }
        }

        /// <summary>
        /// Tries the get permalink.
        /// </summary>
        /// <param name="proxy">The proxy.</param>
        /// <param name="permaLink">The permaLink.</param>
        /// <returns></returns>
        public static bool TryGetPermaLink(ProxyBase proxy, out PermaLink permaLink, bool isVersioned = true)
        {
            permaLink = null;
            if (proxy == null)
            {
                return false;
            }

            // Rebuilds the same default properties used at creation to find the base entity that
            // holds the default key.
            var props = GetDefaultPermaLinkProperties(proxy, isVersioned);
            if (props == null)
            {
                return false;
            }
            var baseEntity = props.GetBaseEnity(proxy.Context);
            // The default-perma-link attribute on the base entity points to the link; a blank key
            // means none exists.
            string permalinkOriginKey = baseEntity.GetOriginKey("application/x-attribute.default-perma-link");
            if (string.IsNullOrWhiteSpace(permalinkOriginKey))
            {
                return false;
            }
            var item = proxy.Storage.LoadByOriginKey<IItem>(permalinkOriginKey);
            // GetPermaLink returns null for a missing or non-permalink item, which makes the
            // result false.
            permaLink = item.GetPermaLink();
            return permaLink != null;
        }

        /// <summary>
        /// Tries the get permalink.
        /// </summary>
        /// <param name="context">The context.</param>
        /// <param name="properties">The proporties.</param>
        /// <param name="permaLink">The permaLink.</param>
        /// <returns></returns>
        public static bool TryGetPermaLink(IContext context, PermaLinkProperties properties, out PermaLink permaLink)
        {
            // Uses only the key-list lookup, with no hash search and no creation; the extra out
            // values are discarded.
            var item = GetExistingPermalinkItem(context, properties, out IEntity baseEntity, out IEntity containerEntity, out bool isDefault, out string propsXml, out string hash);
            permaLink = item?.GetPermaLink();
            return permaLink != null;
        }

        /// <summary>
        /// Tries the get permalink URL.
        /// </summary>
        /// <param name="proxy">The proxy.</param>
        /// <param name="url">The URL.</param>
        /// <param name="isVersioned">If set to <c>true</c> [is versioned].</param>
        /// <returns></returns>
        public static bool TryGetPermaLinkUrlString(ProxyBase proxy, out string url, bool isVersioned = true)
        {
            // The url is an empty string, not null, whenever false is returned.
            url = string.Empty;
            if (proxy == null)
            {
                return false;
            }

            var props = GetDefaultPermaLinkProperties(proxy, isVersioned);
            if (props == null)
            {
                return false;
            }

            var baseEntity = props.GetBaseEnity(proxy.Context);
            string key = baseEntity.GetOriginKey("application/x-attribute.default-perma-link");
            if (string.IsNullOrWhiteSpace(key))
            {
                return false;
            }

            // The stored key must parse as a GUID; items created by CreateNewPermalinkItem use
            // guid.ToString(), so their keys parse.
            Guid guid;
            if (!Guid.TryParse(key, out guid))
            {
                return false;
            }
            // Builds the URL from the short form of the key without loading the permalink item.
            url = PermaLinkProperties.GetPermaLinkUrlString(proxy.Context, GuidUtility.ToShortGuidString(guid));
            return true;
        }

        /// <summary>
        /// Tries the update target and permalink in case facetview was edited.
        /// </summary>
        /// <param name="token">The token.</param>
        /// <param name="target">The target.</param>
        /// <param name="newTarget">The new target.</param>
        /// <param name="isVersioned">If set to <c>true</c> [is versioned].</param>
        /// <returns></returns>
        public static bool TryUpdateTarget(ContextToken token, ProxyBase target, ProxyBase newTarget, bool isVersioned = false)
        {
            if (target == null)
            {
                return false;
            }
            if (newTarget == null)
            {
                return false;
            }
            // Versioned: only the target's own versioned default link is moved to the new target,
            // and its result is returned.
            if (isVersioned && TryGetPermaLink(target, out PermaLink permaLink))
            {
                return permaLink.UpdatePermaLink(GetDefaultPermaLinkProperties(newTarget, true), newTarget.OriginKey, token.Context);
            }
            else if (!isVersioned && TryGetPermaLink(target, out PermaLink unversionPermaLink, false))
            {
                unversionPermaLink.UpdatePermaLink(GetDefaultPermaLinkProperties(newTarget, false), newTarget.OriginKey, token.Context);
                var behaviour = token.Context.Behaviours.ReleaseBehaviour;
                // The container, when present, is used so that all of its version entities are
                // reached.
                var entity = behaviour.HasElementContainer(target.PrimaryEntity) ? behaviour.GetElementContainer(target.PrimaryEntity) : target.PrimaryEntity;
                var proxies = behaviour.GetSubjacentVersionEntities(entity).Select(e => ProxyBase.Get(token.Context, e));
                foreach (var proxy in proxies)
                {
                    // The default-argument TryGetPermaLink looks up each version's versioned
                    // default link, which is then rewritten with newTarget's unversioned
                    // properties.
                    if (TryGetPermaLink(proxy, out unversionPermaLink))
                    {
                        unversionPermaLink.UpdatePermaLink(GetDefaultPermaLinkProperties(newTarget, false), newTarget.OriginKey, token.Context);
                    }
                }
                // True is returned once the unversioned link was found, whatever the individual
                // updates returned.
                return true;
            }
            return false;
        }

        /// <summary>
        /// Gets the default permalink properties.
        /// </summary>
        /// <param name="proxy">The proxy.</param>
        /// <param name="isVersioned">If set to <c>true</c> [is versioned].</param>
        /// <returns></returns>
        internal static PermaLinkProperties GetDefaultPermaLinkProperties(ProxyBase proxy, bool isVersioned = true)
        {
            if (proxy == null)
            {
                return null;
            }

            var releaseBehaviour = proxy.Context.Behaviours.ReleaseBehaviour;
            var facetType = proxy.FacetType;
            // For an unversioned link with no facet type, the facet of the first version entity
            // under the container is used.
            if (facetType == null && !isVersioned)
            {
                var versionEntity = releaseBehaviour.GetSubjacentVersionEntities(releaseBehaviour.GetElementContainer(proxy.PrimaryEntity)).FirstOrDefault();
                if (versionEntity != null)
                {
                    facetType = proxy.Context.Rules.DetermineFacet(versionEntity)?.Type;
                }
            }
            if (facetType == null)
            {
                // Falls back to the facet rules applied to the entity itself; with no facet type
                // at all, no link can be described.
                facetType = proxy.Context.Rules.DetermineFacet(proxy.PrimaryEntity)?.Type;
            }
            if (facetType == null)
            {
                return null;
            }

            // Defaults point to the Facet controller's Index action with the editor role;
            // LinkToLatestVersion is the opposite of isVersioned.
            var props = new PermaLinkProperties
            {
                RoleId = "editor",
                AreaId = "BasePlugin",
                ControllerId = "Facet",
                ActionId = "Index",
                FacetTypeName = facetType.Name,
                LinkToLatestVersion = !isVersioned
            };
            if (isVersioned)
            {
                // A versioned link requires a version entity; both keys then name that version.
                if (!releaseBehaviour.IsVersionEntity(proxy.PrimaryEntity))
                {
                    return null;
                }
                props.ContextKey = proxy.PrimaryEntity.OriginKey;
                props.VersionKey = proxy.PrimaryEntity.OriginKey;
            }
            else
            {
                // An unversioned link targets the container key when one exists, so it follows the
                // latest version; VersionKey stays null unless a defining shape is present.
                props.ContextKey = releaseBehaviour.HasElementContainer(proxy.PrimaryEntity) ? releaseBehaviour.GetElementContainerOriginKey(proxy.PrimaryEntity) : proxy.PrimaryEntity.OriginKey;
                var definingShape = proxy.DefiningShape;
                if (definingShape != null)
                {
                    // A defining shape redirects the link to its diagram with the shape as
                    // selection. With shape S on diagram D, ContextKey = VersionKey = D and
                    // SelectionKey = S, so IsDefaultPermaLink rejects these properties.
                    props.ContextKey = definingShape.Diagram.OriginKey;
                    props.VersionKey = definingShape.Diagram.OriginKey;
                    props.SelectionKey = definingShape.OriginKey;
                    var facet = proxy.Context.Rules.DetermineFacet(definingShape.Diagram);
                    props.FacetTypeName = facet?.Type?.Name;
                    // The view is the default view of the diagram's element type, or null if the
                    // type or view is missing.
                    props.FacetViewKey = ProxyBase.Get(proxy.Context, definingShape.Diagram).ElementType?.DefaultView?.Key;
                }
            }
            return props;
        }

        /// <summary>
        /// Creates the new permalink item.
        /// </summary>
        /// <param name="context">The context.</param>
        /// <param name="properties">The properties.</param>
        /// <param name="propsXml">The properties serialized as XML.</param>
        /// <param name="hash">The hash.</param>
        /// <returns></returns>
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Structure", "MH003:Ressource \"guid\" not disposed.", Justification = "<Pending>")]
        private static IItem CreateNewPermalinkItem(IContext context, PermaLinkProperties properties, string propsXml, string hash)
        {
            // One GUID provides both the origin key (full string) and the Id (short string);
            // GetPermaLink(storage, string) reverses this mapping.
            var guid = Guid.NewGuid();
            var permaLinkItem = context.Storage.CreateTransientItem(ItemKind.SYS);
            permaLinkItem.Type = PermaLink.ItemType;
            permaLinkItem.OriginKey = guid.ToString();
            permaLinkItem.SetAttributeValue(PermaLink.IdAttributeType, GuidUtility.ToShortGuidString(guid));
            // The stored hash lets GetPermaLink and GetOrCreatePermaLink find this item by its
            // properties.
            permaLinkItem.SetAttributeValue(PermaLink.LinkHashAttributeType, hash);
            permaLinkItem.SetAttributeValue(PermaLink.LinkPropertiesAttributeType, propsXml);
            // The set drops duplicates and nulls; for a versioned default, ContextKey = VersionKey
            // = V gives just {V}. These keys are what GetUsersWithSubscriptions and
            // GetAllExistingPermalinkItems match.
            var keys = new HashSet<string> { properties.ContextKey, properties.VersionKey, properties.SelectionKey }.ExcludeNullValues();
            permaLinkItem.SetOriginKeys(PermaLink.OriginKeys, keys);
            // Stored inside the caller's transaction; the caller registers the new key on the
            // entities.
            context.Storage.StoreWithDependencies(permaLinkItem);
            return permaLinkItem;
        }

        /// <summary>
        /// Creates the shape in the diagram.
        /// </summary>
        /// <param name="context">The context.</param>
        /// <param name="permaLinkItem">The user.</param>
        /// <param name="diagram">The group diagram.</param>
        /// <param name="shapeType">Type of the shape.</param>
        /// <returns></returns>
        private static IShape CreatePermaLinkShape(IContext context, IItem permaLinkItem, IDiagram diagram, string shapeType)
        {
            // Each shape is created, stored and committed in its own transaction.
            using (var transaction = new TransactionScope(context.Storage))
            {
                var shape = context.Storage.CreateTransientShape();
                shape.Type = shapeType;
                shape.Item = permaLinkItem;
                shape.Diagram = diagram;
                // The origin key is ensured before storing, and the returned shape replaces the
                // local variable.
                shape = shape.EnsureOriginKey();
                context.Storage.StoreWithDependencies(shape);
                transaction.Commit();
                return shape;
            }
        }

        /// <summary>
        /// Deletes the permalink diagrams.
        /// </summary>
        /// <param name="storage">The storage.</param>
        /// <param name="diagrams">The diagrams.</param>
        private static void DeletePermaLinkDiagrams(IStorage storage, IEnumerable<IDiagram> diagrams)
        {
            // Null or empty input does nothing.
            if (storage == null || diagrams == null || diagrams.IsEmpty())
            {
                return;
            }
            List<IEntity> entities = new List<IEntity>();
            // The diagrams and all their shapes are combined with Union, which removes duplicates,
            // and deleted in one call.
            entities.AddRange(diagrams.AsEnumerable<IEntity>().Union(diagrams.SelectMany(d => d.GetShapes()).AsEnumerable<IEntity>()).ToList());
            storage.Delete(entities);
        }


        /// <summary>
        /// Gets all existing permalink items.
        /// </summary>
        /// <param name="context">The context.</param>
        /// <param name="entity">The entity.</param>
        /// <returns></returns>
        private static IEnumerable<IItem> GetAllExistingPermalinkItems(this IContext context, IEntity entity)
        {
            var elementContainer = context.Behaviours.ReleaseBehaviour.GetElementContainer(entity);
            // Links are registered on the container, so a version entity is looked up through its
            // container.
            var baseEntity = elementContainer ?? entity;
            if (baseEntity == null)
            {
                return Enumerable.Empty<IItem>();
            }
            var allPermaLinkKeys = baseEntity.GetOriginKeys("application/x-attribute.all-perma-links");
            // Missing items are dropped, and only links whose origin keys include this entity's
            // own key are kept.
            return allPermaLinkKeys.Select(ok => context.Storage.LoadByOriginKey<IItem>(ok)).ExcludeNullValues().Where(i => i.GetOriginKeys(PermaLink.OriginKeys).Contains(entity.OriginKey));
        }

        /// <summary>
        /// Gets the existing permalink item.
        /// </summary>
        /// <param name="context">The context.</param>
        /// <param name="properties">The properties.</param>
        /// <param name="baseEntity">The base entity.</param>
        /// <param name="containerEntity">The container entity.</param>
        /// <param name="isDefault">if set to <c>true</c> [is default].</param>
        /// <param name="propsXml">The properties serialized as XML.</param>
        /// <param name="hash">The hash.</param>
        /// <returns></returns>
        private static IItem GetExistingPermalinkItem(IContext context, PermaLinkProperties properties, out IEntity baseEntity, out IEntity containerEntity, out bool isDefault, out string propsXml, out string hash)
        {
            // The base entity is resolved from the properties; the out values are computed before
            // the null check so they are always assigned.
            baseEntity = properties?.GetBaseEnity(context);
            var elementContainer = context.Behaviours.ReleaseBehaviour.GetElementContainer(baseEntity);
            containerEntity = elementContainer ?? baseEntity;
            // Decides between reading the single default key and scanning the all-links list.
            isDefault = properties.IsDefaultPermaLink(context);
            // The hash starts as null because the conditional call below is skipped when the
            // properties are null.
            hash = null;
            propsXml = properties?.GetXmlString(out hash);

            if (baseEntity == null)
            {
                return null;
            }

            // The all-links list is kept on the container, or on the base entity when there is no
            // container.
            var allPermaLinkKeys = containerEntity.GetOriginKeys("application/x-attribute.all-perma-links");
            IItem item = null;
            if (isDefault)
            {
                // Only the first default key is used.
                var defaultPermaLinkKey = baseEntity.GetOriginKeys("application/x-attribute.default-perma-link").FirstOrDefault();
                if (!string.IsNullOrWhiteSpace(defaultPermaLinkKey))
                {
                    item = context.Storage.LoadByOriginKey<IItem>(defaultPermaLinkKey);
                }
            }
            else
            {
                // Scans every registered link, loading and deserializing each one, so the cost
                // grows with the number of links on the container.
                foreach (var permaLinkKey in allPermaLinkKeys)
                {
                    var permaLinkItem = context.Storage.LoadByOriginKey<IItem>(permaLinkKey);
                    var linkPropertiesXmlString = permaLinkItem?.GetAttributeValue<string>(PermaLink.LinkPropertiesAttributeType);
                    // Items that are missing or have no stored properties are skipped.
                    if (string.IsNullOrWhiteSpace(linkPropertiesXmlString))
                    {
                        continue;
                    }
                    var linkProperties = PermaLinkProperties.Create(linkPropertiesXmlString);
                    // Match by IsEquivalent on the deserialized properties rather than by
                    // comparing XML strings or hashes.
                    if (linkProperties.IsEquivalent(properties))
                    {
                        item = permaLinkItem;
                        break;
                    }
                }
            }
            return item;
        }

        /// <summary>
        /// Tries the update permalink.
        /// </summary>
        /// <param name="permaLink">The permalink.</param>
        /// <param name="newProperties">The new properties.</param>
        /// <param name="originKey">The origin key of the new target.</param>
        /// <param name="context">The context.</param>
        /// <returns></returns>
        private static bool UpdatePermaLink(this PermaLink permaLink, PermaLinkProperties newProperties, string originKey, IContext context)
        {
            if (permaLink == null)
            {
                return false;
            }
            if (newProperties == null)
            {
                return false;
            }

            // The XML and hash are recomputed so that later hash searches find the item under its
            // new properties.
            string xml = newProperties.GetXmlString(out string hash);
            // Origin keys are replaced by the single key of the new target, so lookups by an old
            // key no longer match this item.
            permaLink.Item.SetAttributeValue(PermaLink.OriginKeys, originKey);
            permaLink.Item.SetAttributeValue(PermaLink.LinkHashAttributeType, hash);
            permaLink.Item.SetAttributeValue(PermaLink.LinkPropertiesAttributeType, xml);

            var baseEntity = newProperties.GetBaseEnity(context);
            // If the new properties are a default, the new base entity's default key is set to
            // this item.
            if (newProperties.IsDefaultPermaLink(context))
            {
                baseEntity.SetOriginKeys("application/x-attribute.default-perma-link", permaLink.Item.OriginKey);
            }
            var elementContainer = context.Behaviours.ReleaseBehaviour.GetElementContainer(baseEntity);
            var containerEntity = elementContainer ?? baseEntity;
            // The item is added to the new container's all-links list so key-list lookups find it
            // there.
            containerEntity.AddOriginKey("application/x-attribute.all-perma-links", permaLink.Item.OriginKey);
            return true;
        }
    }
}
