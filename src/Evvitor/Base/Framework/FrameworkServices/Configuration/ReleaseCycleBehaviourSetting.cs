/*
 * Holds a release cycle's element types and state transitions as ordered lists, which are the only
 * serialized data. The constructor creates read-only lookup dictionaries over those same list
 * instances; the serializer ignores them. Neither list can be replaced, being a readonly field and
 * a get-only property.
 */
namespace Evvitor.Base.Framework.FrameworkServices.Configuration {
  using System;
  using System.Collections.Generic;
  using System.Collections.ObjectModel;
  using System.Xml.Serialization;

  using Evvitor.Base.Framework.Utilities;

  using static Evvitor.Base.Framework.FrameworkServices.Utilities.CommonUtility;
  using static Evvitor.LinqUtility;

  public class ReleaseCycleBehaviourSetting : BehaviourSetting {
    private readonly SyncableLinkedList<ReleaseCycleElementType> _orderedTypes = new SyncableLinkedList<ReleaseCycleElementType>();

    public ReleaseCycleBehaviourSetting() {
      // Transitions are indexed by key and grouped by source and by target state, so a state maps
      // to all transitions leaving or entering it.
      this.Transitions = this.OrderedTransitions.CreateDictionary(t => t.Key);
      this.TransitionsBySourceState = this.OrderedTransitions.CreateGroupedDictionary(t => t.SourceState);
      this.TransitionsByTargetState = this.OrderedTransitions.CreateGroupedDictionary(t => t.TargetState);

      this.Types = this._orderedTypes.CreateDictionary(t => t.Key);
      // A type lacking a container type gets a fresh Guid-based key, so several such types don't
      // collide as duplicate keys; no real container type string finds them.
      this.TypesByElementContainerType = this._orderedTypes.CreateDictionary(t => t.ElementContainerType ?? $"NO_ELEMENT_TYPE_{Guid.NewGuid():N}");
      this.TypesByVersionContainerType = this._orderedTypes.CreateDictionary(t => t.VersionContainerType ?? $"NO_VERSION_TYPE_{Guid.NewGuid():N}");
      this.TypesByVersionType = this._orderedTypes.CreateDictionary(t => t.VersionType);
      // Each type is registered under each of its non-null type strings, ignoring case: element
      // container "Doc", no version container and version type "DocVersion" make it reachable as
      // "doc" and "docversion".
      this.TypesByTypeString = this._orderedTypes.CreateMultiDictionary(t => new[] { t.ElementContainerType, t.VersionContainerType, t.VersionType }.ExcludeNullValues(), StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Order 10 on Types puts them before Transitions in the XML, although Transitions are declared
    /// first.
    /// </summary>
    [XmlArray("Transitions", Order = 11), XmlArrayItem("Transition")]
    public SyncableLinkedList<ReleaseCycleTransition> OrderedTransitions { get; } = new SyncableLinkedList<ReleaseCycleTransition>();

    [XmlArray("Types", Order = 10), XmlArrayItem("Type")]
    public SyncableLinkedList<ReleaseCycleElementType> OrderedTypes {
      get { return this._orderedTypes; }
    }

    [XmlIgnore]
    public ReadOnlyDictionary<String, ReleaseCycleTransition> Transitions { get; }

    [XmlIgnore]
    public ReadOnlyDictionary<String, IEnumerable<ReleaseCycleTransition>> TransitionsBySourceState { get; }

    [XmlIgnore]
    public ReadOnlyDictionary<String, IEnumerable<ReleaseCycleTransition>> TransitionsByTargetState { get; }

    [XmlIgnore]
    public ReadOnlyDictionary<String, ReleaseCycleElementType> Types { get; }

    [XmlIgnore]
    public ReadOnlyDictionary<String, ReleaseCycleElementType> TypesByElementContainerType { get; private set; }

    [XmlIgnore]
    public ReadOnlyDictionary<String, ReleaseCycleElementType> TypesByTypeString { get; private set; }

    [XmlIgnore]
    public ReadOnlyDictionary<String, ReleaseCycleElementType> TypesByVersionContainerType { get; private set; }

    [XmlIgnore]
    public ReadOnlyDictionary<String, ReleaseCycleElementType> TypesByVersionType { get; private set; }
  }
}
