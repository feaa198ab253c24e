/*
 * Navigation group that holds its items in an ordered linked list, serialized as Item elements.
 * The constructor builds a read-only dictionary from that list, keyed by each item's Key, for
 * lookup.
 */
using System.Collections.ObjectModel;
using System.Xml.Serialization;
using Evvitor.Base.Framework.Utilities;

namespace Evvitor.Base.Framework.FrameworkServices.Configuration.Navigation;

public class Group : NavigationMember
{
  private readonly SyncableLinkedList<Item> _orderedItems = new();

  public Group() =>
      Items = ((SynchingBase<Item>)_orderedItems).CreateDictionary(i => i.Key);

  [XmlIgnore]  // To avoid duplicate values during serialization
  public ReadOnlyDictionary<string, Item> Items { get; }

  [XmlElement("Item", Order = 10)]
  public SyncableLinkedList<Item> OrderedItems => _orderedItems;
}
