/*
 * A configured group holding an ordered list of child items, read from XML elements whose names
 * pick the concrete GroupItem subclass. The same children are reachable by key through Items,
 * built over the ordered list in the constructor. Clone copies the group's settings and,
 * optionally, shallow copies of each child.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.ComponentModel;
using System.Xml.Serialization;
using Evvitor.Base.Framework.Configuration;
using Evvitor.Base.Framework.Security;
using Evvitor.Base.Framework.Utilities;
using Evvitor.Base.Framework.FrameworkServices.Utilities;

namespace Evvitor.Base.Framework.FrameworkServices.Configuration
{
    /// <summary>
    /// Represents an UI group target, e.g. WPF Expander
    /// </summary>
    public class GroupDefinition : GroupRef, IRequiredLicense, IHierarchicalGroupItem
    {
        /// <summary>
        /// The single backing list behind both OrderedItems and Items; being readonly, it stays the
        /// same instance the constructor built Items over.
        /// </summary>
        private readonly LicenseCheckedSyncableLinkedList<GroupItem> _orderedItems = new LicenseCheckedSyncableLinkedList<GroupItem>();

        #region Public Constructors
        public GroupDefinition()
        {
            // Items is keyed by each child's Key, compared with InvariantCultureIgnoreCase, so
            // "Name" and "name" are the same key.
            Items = _orderedItems.CreateDictionary(i                           => i.Key,
                                                   (System.StringComparer.InvariantCultureIgnoreCase));
        }
        #endregion

        /// <summary>
        /// Gets or sets whether to display icon to expand group and add new entries.
        /// </summary>
        [XmlAttribute("IsExtendable")]
        [DefaultValue(false)]
        public bool IsExtendable { get; set; }

        /// <summary>
        /// Gets or sets whether to display icon to remove groups from property view.
        /// </summary>
        [XmlAttribute("IsHiddenable")]
        [DefaultValue(false)]
        public bool IsHiddenable { get; set; }

        /// <summary>
        /// Gets the child items.
        /// </summary>
        [XmlIgnore]
        public ReadOnlyDictionary<string, GroupItem> Items { get; private set; }

        /// <summary>
        /// Gets the ordered child items.
        /// </summary>
        [XmlElement("Attribute", typeof(Attribute), Order = 10)]
        [XmlElement("ApplicationAttribute", typeof(ApplicationAttribute), Order = 10)]
        [XmlElement("SubGroup", typeof(SubGroup), Order = 10)]
        [XmlElement("ConnectedItems", typeof(ConnectedItemsContext), Order = 10)]
        [XmlElement("InvitedOAuthUsers", typeof(InvitedOAuthUsersContext), Order = 10)]
        [XmlElement("ExistingOAuthUsers", typeof(ExistingOAuthUsersContext), Order = 10)]
        [XmlElement("TransitiveConnectedItems", typeof(TransitiveConnectedItemsContext), Order = 10)]
        [XmlElement("ChildSubProcessesTasksConnectedItems", typeof(ChildSubProcessesTasksConnectedItemsContext), Order = 10)]
        [XmlElement("DisplayingDiagrams", typeof(DisplayingDiagramsContext), Order = 10)]
        [XmlElement("DisplayedItems", typeof(DisplayedItemsContext), Order = 10)]
        [XmlElement("DisplayedInterfaces", typeof(DisplayedInterfacesContext), Order = 10)]
        [XmlElement("StartInterfaces", typeof(StartInterfacesContext), Order = 10)]
        [XmlElement("EndInterfaces", typeof(EndInterfacesContext), Order = 10)]
        [XmlElement("DisplayedChildren", typeof(DisplayedChildrenContext), Order = 10)]
        [XmlElement("LinkedDiagrams", typeof(LinkedDiagramsContext), Order = 10)]
        [XmlElement("RelatedEntities", typeof(RelatedEntitiesContext), Order = 10)]
        [XmlElement("OrderedRelatedEntities", typeof(OrderedRelatedEntitiesContext), Order = 10)]
        [XmlElement("DiagramOfShapeRelatedEntities", typeof(DiagramOfShapeRelatedEntitiesContext), Order = 10)]
        [XmlElement("ReverseRelatedEntities", typeof(RelatedEntitiesReverseContext), Order = 10)]
        [XmlElement("RelatedEntitiesSynchronizingConnectedItems", typeof(RelatedEntitiesSynchronizingConnectedItemsContext), Order = 10)]
        [XmlElement("Members", typeof(UsersContext), Order = 10)]
        [XmlElement("MemberOf", typeof(UserGroupsContext), Order = 10)]
        [XmlElement("Participants", typeof(ParticipantsContext), Order = 10)]
        [XmlElement("ReleaseHistory", typeof(ReleaseHistoryContext), Order = 10)]
        [XmlElement("NotReleased", typeof(NotReleasedContext), Order = 10)]
        [XmlElement("ObsoleteItems", typeof(ObsoleteItemsContext), Order = 10)]
        [XmlElement("Item", typeof(SimpleGroupItem), Order = 10)]
        [XmlElement("Action", typeof(ActionDefinition), Order = 10)]
        [XmlElement("CustomData", typeof(CustomData), Order = 10)]
        [XmlElement("LinkedEntities", typeof(LinkedEntitiesContext), Order = 10)]
        [XmlElement("Favorites", typeof(FavoritesContext), Order = 10)]
        [XmlElement("Subscriptions", typeof(SubscriptionsContext), Order = 10)]
        [XmlElement("DynamicFacetRelatedEntities", typeof(DynamicFacetRelatedContext), Order = 10)]
        public SyncableLinkedList<GroupItem> OrderedItems
        {
            // There is no setter: the same list instance is returned each time, so Clone and XML
            // reading add children to it instead of replacing it.
            get
            {
                return _orderedItems;
            }
        }

        /// <summary>
        /// Gets the license whose presence is needed in order to display the group.
        /// </summary>
        [XmlAttribute("RequiredLicense")]
        public string RequiredLicense { get; set; }

        /// <summary>
        /// Returns a new group with the same settings; with cloneItems false it has no children.
        /// Filters go into a new set holding the same Filter objects. The clone gets a fresh
        /// InstanceId from its initializer, and DisplayingName-style runtime values such as
        /// DisplayName are not copied, since they are set at execution.
        /// </summary>
        public GroupDefinition Clone(bool cloneItems = true)
        {
            var clone = new GroupDefinition()
            {
                ConfiguredTextKey = this.ConfiguredTextKey,
                Filters = Filters.Select(x => x).ToHashSet(),
                Key = Key,
                RequiredLicense = RequiredLicense,
                Collapsed = Collapsed,
                GroupKey = GroupKey,
                IsAlwaysCollapsed = IsAlwaysCollapsed,
                IsExtendable = IsExtendable,
                IsHiddenable = IsHiddenable,
                Reverse = Reverse,
                RoleFilters = RoleFilters.Clone()
            };

            if(cloneItems)
            {
                // Children are added in iteration order, so the clone keeps the original's order;
                // each child comes from GroupItem.Clone, a memberwise copy that shares its lists
                // and filters with the original.
                foreach (GroupItem item in this.OrderedItems)
                {
                    clone.OrderedItems.Add(item.Clone());
                }
            }

            return clone;
        }
    }
}
