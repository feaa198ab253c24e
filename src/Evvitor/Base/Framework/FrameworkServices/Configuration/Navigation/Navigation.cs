using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Xml.Serialization;
using Newtonsoft.Json;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Services;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Serialization;
using Evvitor.Base.Framework.Services;
using Evvitor.Base.Framework.Services.ContextService;
using Evvitor.Base.Framework.Utilities;

namespace Evvitor.Base.Framework.FrameworkServices.Configuration.Navigation
{
    [XmlType(Namespace = XsdNamespaces.Configuration_v3)]
    [XmlRoot("Navigation", Namespace = XsdNamespaces.Configuration_v3, IsNullable = true)]
    [DotNetFrameworkXmlSerializer(true)]
    public class Navigation : IAfterDeserialization
    {
        /// <summary>
        /// Filled only by AfterDeserialization and keyed by compound id. When ids repeat, the first
        /// member wins.
        /// </summary>
        private readonly Dictionary<string, NavigationMember> _allMembers;

        private readonly ReadOnlyDictionary<string, Item> _items;

        private readonly SyncableLinkedList<Tab> _orderedTabs = new SyncableLinkedList<Tab>();

        private readonly ReadOnlyDictionary<string, Tab> _tabs;

        /// <summary>
        ///     Gets an ordered collection of groups
        /// </summary>
        [XmlElement("Group", Order = 1)]
        public SyncableLinkedList<Group> OrderedGroups { get; } = new SyncableLinkedList<Group>();

        /// <summary>
        ///     Gets an ordered collection of items used when no tabs are defined.
        /// </summary>
        [XmlElement("Item", typeof(Item), Order = 2)]
        [XmlElement("Zone", typeof(Zone), Order = 2)]
        public SyncableLinkedList<Item> OrderedItems { get; } = new SyncableLinkedList<Item>();

        /// <summary>
        ///     Initializes an instance of <see cref="Navigation" />
        /// </summary>
        public Navigation()
        {
            // These dictionaries are views over the ordered lists, which stay the single source
            // that serialization reads and writes.
            _items = OrderedItems.CreateDictionary(x => x.Key);
            Groups = OrderedGroups.CreateDictionary(x => x.Key);
            _tabs = _orderedTabs.CreateDictionary(x => x.Key);

            _allMembers = new Dictionary<string, NavigationMember>();
            AllMembers = new ReadOnlyDictionary<string, NavigationMember>(_allMembers);
        }

        [XmlIgnore]
        [JsonIgnore]
        public ReadOnlyDictionary<string, NavigationMember> AllMembers { get; }

        /// <summary>
        ///     Gets a dictionary of groups.
        /// </summary>
        [XmlIgnore]
        public ReadOnlyDictionary<string, Group> Groups { get; }

        /// <summary>
        ///     Gets a dictionary of all items.
        /// </summary>
        [XmlIgnore]
        public ReadOnlyDictionary<string, Item> Items => _items;

        /// <summary>
        ///     Gets an ordered collection of tabs
        /// </summary>
        [XmlElement("Tab", Order = 0)]
        public SyncableLinkedList<Tab> OrderedTabs => _orderedTabs;

        /// <summary>
        ///     Gets a dictionary of tabs.
        /// </summary>
        [XmlIgnore]
        public ReadOnlyDictionary<string, Tab> Tabs => _tabs;

        public static IEnumerable<Item> FilterMenuItems(IEnumerable<Item> items, MenuItemLocation location, IContext context)
        {
            if (items == null)
            {
                return Enumerable.Empty<Item>();
            }

            // Without a context or user service, items are filtered by location only and
            // permission checks are skipped.
            context ??= ServiceLocator.Current.GetService<IContextService>()?.Current;
            if (context == null || !ServiceLocator.Current.TryGetService(out IUserService userService))
            {
                return items.
                    Where(i => location == MenuItemLocation.Inherit || i.Location == location);
            }

            var user = userService?.CurrentUserEntity;
            return items.
                Where(i => (location == MenuItemLocation.Inherit || i.Location == location) && i.ShouldBePermitted(context, user));
        }

        public static IEnumerable<Item> GetMenuItems(IEnumerable<Item> items, MenuItemLocation location,
            HashSet<string> filters, IContext context)
        {
            // Besides location and permission, items must also pass the role and tag checks
            // against the given filters.
            return items == null ? Enumerable.Empty<Item>() : FilterMenuItems(items, location, context).Where(
                i => i.IsValidByRoles(false) &&
                    i.IsValidByTags(filters));
        }

        /// <summary>
        /// Only items and their children are registered in AllMembers; tabs and groups are not.
        /// </summary>
        public void AfterDeserialization()
        {
            AfterDeserialization(OrderedItems);
        }

        /// <summary>
        ///     Gets the menu items. Menu items are tested against all filters and user roles.
        /// </summary>
        /// <param name="location">
        ///     Indicates the item's location. This can override an item's location settings. Use
        ///     <see cref="MenuItemLocation.Inherit" /> if menu items should not be filtered by location.
        /// </param>
        /// <param name="filters">
        ///     The rule filters to be applied. This can override an item's filter settings.
        /// </param>
        /// <param name="context">The current (optional) context</param>
        public IEnumerable<Item> GetMenuItems(MenuItemLocation location, HashSet<string> filters, IContext context)
        {
            return GetMenuItems(OrderedItems, location, filters, context);
        }

        public bool TryGetThumbnail(string compoundId, out byte[] thumbnail)
        {
            thumbnail = null;
            if (string.IsNullOrWhiteSpace(compoundId))
            {
                return false;
            }

            // A member found under its own id returns true even when it has no thumbnail.
            if (AllMembers.TryGetValue(compoundId, out var member))
            {
                thumbnail = member?.GetThumbnail();
                return true;
            }

            // Otherwise the last dotted segment is dropped and the lookup retried, so "a.b.c"
            // falls back to "a.b" and then "a". It stops once no dot is left past the first
            // character.
            var index = compoundId.LastIndexOf('.');
            return index > 0 && TryGetThumbnail(compoundId.Substring(0, index), out thumbnail);
        }

        private void AfterDeserialization(IEnumerable<NavigationMember> members, NavigationMember parent = null)
        {
            foreach (var navigationMember in members)
            {
                // Top-level members keep their existing Parent; only nested members are given
                // their containing item as parent.
                if (parent != null) navigationMember.Parent = parent;
                if (!_allMembers.ContainsKey(navigationMember.CompoundId))
                    _allMembers.Add(navigationMember.CompoundId, navigationMember);

                if (navigationMember is Item item) AfterDeserialization(item.OrderedChildren, item);
            }
        }
    }
}
