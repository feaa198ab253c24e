/*
 * Holds a group item that contains other group items. The children live in one ordered list, which
 * XML serialization reads and writes through OrderedItems under many element names, one per item
 * type. The constructor builds the read-only, key-indexed Items dictionary from that same list.
 * DefaultTextKey derives a text resource key from the group's Key.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Xml.Serialization;
using Evvitor.Base.Framework.Security;
using Evvitor.Base.Framework.Utilities;

namespace Evvitor.Base.Framework.FrameworkServices.Configuration
{
	public class SubGroup : GroupItem, IHierarchicalGroupItem
	{
		/// <summary>
		/// Readonly and shared by both views: OrderedItems returns this exact instance, so children
		/// added during deserialization land in the list that Items was created from.
		/// </summary>
		readonly SyncableLinkedList<GroupItem> _orderedItems = new LicenseCheckedSyncableLinkedList<GroupItem>();


		/// <summary>
		/// XmlSerializer needs a public parameterless constructor, so Items has to be set up here
		/// rather than by a deserialized setter.
		/// </summary>
		public SubGroup()
		{
			// The dictionary is keyed by each child's Key and compared with
			// InvariantCultureIgnoreCase, so a lookup for "Name" and one for "NAME" reach the same
			// child.
			Items = _orderedItems.CreateDictionary(i => i.Key, StringComparer.InvariantCultureIgnoreCase);
		}


		#region Additional properties

		/// <inheritdoc />
		public override string DefaultTextKey
		{ get { return string.Format("Views.SubGroup.{0}", Key); } }

		#endregion

		#region Container management

		/// <summary>
		/// Gets the items.
		/// </summary>
		/// <value>The items.</value>
		[XmlIgnore]
		public ReadOnlyDictionary<string, GroupItem> Items { get; private set; }

		#endregion

		#region IHierarchicalGroupItem Members

		/// <summary>
		/// Gets the items ordered.
		/// </summary>
		[XmlElement("Attribute", typeof(Attribute), Order = 10)]
		[XmlElement("ApplicationAttribute", typeof(ApplicationAttribute), Order = 10)]
		[XmlElement("CustomData", typeof(CustomData), Order = 10)]
		[XmlElement("SubGroup", typeof(SubGroup), Order = 10)]
		[XmlElement("ConnectedItems", typeof(ConnectedItemsContext), Order = 10)]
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
		[XmlElement("Members", typeof(UsersContext), Order = 10)]
		[XmlElement("MemberOf", typeof(UserGroupsContext), Order = 10)]
		[XmlElement("Participants", typeof(ParticipantsContext), Order = 10)]
		[XmlElement("ReleaseHistory", typeof(ReleaseHistoryContext), Order = 10)]
		[XmlElement("NotReleased", typeof(NotReleasedContext), Order = 10)]
		[XmlElement("ObsoleteItems", typeof(ObsoleteItemsContext), Order = 10)]
		[XmlElement("Item", typeof(SimpleGroupItem), Order = 10)]
		[XmlElement("LinkedEntities", typeof(LinkedEntitiesContext), Order = 10)]
		[XmlElement("DynamicFacetRelatedEntities", typeof(DynamicFacetRelatedContext), Order = 10)]
		public SyncableLinkedList<GroupItem> OrderedItems { get { return _orderedItems; } }

		#endregion
	}
}
