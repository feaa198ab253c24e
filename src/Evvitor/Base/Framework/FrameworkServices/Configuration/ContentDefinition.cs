using System.Collections.Generic;
using System.Linq;
using System.ComponentModel;
using System.Xml.Serialization;
using Evvitor.Base.Framework.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Storage.ApplicationLayer;
using System.Collections.ObjectModel;
using Evvitor.Base.Framework.Utilities;

namespace Evvitor.Base.Framework.FrameworkServices.Configuration
{
  /// <summary>
  /// Defines which groups, filters and sorters to use on the content
  /// </summary>
  public class ContentDefinition : IRequiredLicense
  {
    #region Fields

    private readonly SyncableLinkedList<TypeRef> _orderedFilters = new SyncableLinkedList<TypeRef>();

    private readonly Dictionary<string, GroupDefinition> _groups;

    #endregion

    #region Constructors

    /// <summary>
    /// Initializes a new instance of <see cref="ContentDefinition"/>
    /// </summary>
    public ContentDefinition()
    {
      // The keyed dictionaries are built over the ordered lists, so items added to the lists
      // (including by XML deserialization) are also found by key.
      this.Filters = _orderedFilters.CreateDictionary(f => f.Key);
      this.ContentFilters = this.OrderedContentFilters.CreateDictionary(f => f.Key);
      this.GroupRefs = this.OrderedGroups.CreateDictionary(g => g.Key);
      _groups = new Dictionary<string, GroupDefinition>();
      Groups = new ReadOnlyDictionary<string, GroupDefinition>(_groups);
    }

    #endregion

    #region Properties


    /// <summary>
    /// Gets or sets the content filters of this content
    /// </summary>
    [XmlArray("ContentFilters", Order = 1)]
    [XmlArrayItem("Filter")]
    public SyncableLinkedList<TypeRef> OrderedContentFilters { get; } = new SyncableLinkedList<TypeRef>();

    /// <summary>
    /// Gets the dictionary of the content filters by key
    /// </summary>
    [XmlIgnore]
    public ReadOnlyDictionary<string, TypeRef> ContentFilters { get; private set; }

    /// <summary>
    /// Gets or sets the key of this definition
    /// </summary>
    [XmlAttribute("Key")]
    public string Key { get; set; }

    /// <summary>
    /// Gets or sets the maximum number dataitems per content refresh, defaults to 0 which is no limit
    /// </summary>
    [XmlAttribute("Limit")]
    [DefaultValue(0)]
    public int Limit { get; set; }

    /// <summary>
    /// Gets the dictionary of the filters by key
    /// </summary>
    [XmlIgnore]
    public ReadOnlyDictionary<string, TypeRef> Filters { get; private set; }

    /// <summary>
    /// Gets or sets the filters of this content
    /// </summary>
    [XmlArray("Filters", Order = 0)]
    [XmlArrayItem("Filter")]
    public SyncableLinkedList<TypeRef> OrderedFilters
    {
      get
      {
        return this._orderedFilters;
      }
    }

    /// <summary>
    /// Gets or sets the groups of this content
    /// </summary>
    [XmlArray("Groups", Order = 2)]
    [XmlArrayItem("GroupRef", Type = typeof(GroupRef))]
    [XmlArrayItem("Group", Type = typeof(GroupDefinition))]
    public SyncableLinkedList<GroupRef> OrderedGroups { get; } = new SyncableLinkedList<GroupRef>();

    /// <summary>
    /// Gets the dictionary of the groups by key
    /// </summary>
    [XmlIgnore]
    public ReadOnlyDictionary<string, GroupRef> GroupRefs { get; }

    /// <summary>
    /// Gets the dictionary of the groups by key
    /// </summary>
    [XmlIgnore]
    public ReadOnlyDictionary<string, GroupDefinition> Groups { get; private set; }

    /// <summary>
    /// Gets a dictionary that maps camel-cased api names of all sorters and their columns to localizable text items.
    /// </summary>
    [XmlIgnore]
    public ReadOnlyDictionary<string, GroupItem> ItemsByApiName { get; private set; }

    /// <summary>
    /// Gets or sets the required feature
    /// </summary>
    [XmlAttribute("RequiredLicense")]
    public string RequiredLicense { get; set; }

    #endregion

    /// <summary>
    /// NOT meant to be called direcetly during runtime.
    /// </summary>
    internal ApplicationLayerStorage Storage
    {
      set
      {        
        // Rebuilds the api-name lookup from the groups resolved so far. Groups added after this
        // setter runs are not included, so it should follow AfterDeserialization.
        this.ItemsByApiName = this.Groups.Values
          .SelectMany(g => g.OrderedItems)
          .GetDictionaryByCultureVariant(value, null, CultureVariant.ApiName);
      }
    }

    /// <summary>
    /// Fills the group lookup from the deserialized group list. Entries already in the lookup are
    /// skipped, so a later duplicate key keeps the first match.
    /// </summary>
    internal void AfterDeserialization(ReadOnlyDictionary<string, GroupDefinition> globalGroupDefinitions)
    {
      var groupsToRemove = new List<GroupRef>();

      foreach (var groupRef in this.OrderedGroups)
      {
        if (_groups.ContainsKey(groupRef.Key))
          continue;

        // But if the group is not declared, the global definition is used
        if ((groupRef is GroupDefinition) == false && globalGroupDefinitions.ContainsKey(groupRef.Key))
        {
          _groups.Add(groupRef.Key, globalGroupDefinitions[groupRef.Key]);
        }
        else if (groupRef is GroupDefinition groupDefinition && groupDefinition.CheckLicense())
        {
          // Always true here, because the lookup was already checked at the top of the loop.
          if (_groups.ContainsKey(groupRef.Key) == false)
          {
            _groups.Add(groupRef.Key, (GroupDefinition)groupRef);
          }
        }
        else
        { 
          // Exclude some group we do not know, or that are not licensed
          groupsToRemove.Add(groupRef);
        }
      }

      // Remove the items in a second step, to prevent modification of the OrderedGroups collection within the loop
      groupsToRemove.ForEach(g => this.OrderedGroups.Remove(g));
    }
  }
}
