using System.Collections.ObjectModel;
using System.Xml.Serialization;
using Evvitor.Base.Framework.Utilities;

namespace Evvitor.Base.Framework.FrameworkServices.Configuration.Navigation;

/// <summary>
/// Contains <see cref="Group"/> elements that group the functionality inside the navigation.
/// </summary>
public class Tab : NavigationMember
{
  /// <summary>
  /// A tab keeps its groups in configured order and also by key.
  /// </summary>
  private readonly SyncableLinkedList<Group> _orderedGroups = new();

  /// <summary>
  /// The Groups dictionary is derived from the ordered list, so both views stay in step.
  /// </summary>
  public Tab() =>
      Groups = ((SynchingBase<Group>)_orderedGroups).CreateDictionary(i => i.Key);

  /// <summary>
  /// Only OrderedGroups is serialized, which keeps each group from being written twice.
  /// </summary>
  [XmlIgnore]  // To avoid duplicate values during serialization
  public ReadOnlyDictionary<string, Group> Groups { get; }

  [XmlElement("Group", Order = 10)]
  public SyncableLinkedList<Group> OrderedGroups => _orderedGroups;
}
