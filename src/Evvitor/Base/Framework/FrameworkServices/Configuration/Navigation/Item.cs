using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Xml.Serialization;
using Evvitor.Base.Framework.BusinessObjects;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Method;
using Evvitor.Base.Framework.Serialization;
using Evvitor.Base.Framework.Services;
using Evvitor.Base.Framework.Services.ContextService;
using Evvitor.Base.Framework.Storage;
using Evvitor.Base.Framework.Utilities;

using MSJson = Newtonsoft.Json;

namespace Evvitor.Base.Framework.FrameworkServices.Configuration.Navigation;

/// <summary>
/// A navigation item that can nest further items and narrow them through configured filters.
/// </summary>
public class Item : NavigationMember
{
private readonly SyncableLinkedList<Item> _orderedChildren = new();

/// <summary>
/// Children is keyed by Key and built from the ordered list, so both views hold the same items.
/// </summary>
public Item() => Children = ((SynchingBase<Item>)_orderedChildren).CreateDictionary(c => c.Key);

[XmlIgnore] // To avoid duplicate values during serialization
public ReadOnlyDictionary<string, Item> Children { get; }

/// <summary>
/// Without an item filter all children are returned in configured order.
/// </summary>
[XmlIgnore]
public IEnumerable<Item> FilteredItems => ItemFilter is null ? _orderedChildren : ItemFilter.Filter(this);

/// <summary>The filter to apply on the navigation item.</summary>
[XmlIgnore] // This will be configured via the ItemFilterSetting
[MSJson.JsonIgnore]
public IItemFilter? ItemFilter => ItemFilterSetting?.GetInstance();

/// <summary>The setting of how to retrieve an item filter.</summary>
[XmlElement("Filter", Order = 10)]
[DefaultValue(null)]
[MSJson.JsonIgnore]
public ItemFilterSetting? ItemFilterSetting { get; set; }

/// <summary>
/// Children are written after the Filter and SelectionFilter elements to match their declared XML
/// order.
/// </summary>
[XmlElement("Item", Order = 12)]
[MSJson.JsonIgnore]
public SyncableLinkedList<Item> OrderedChildren => _orderedChildren;

/// <summary>An object containing information about the query collection.</summary>
[MSJson.JsonIgnore]
[XmlIgnore]
public ProxyBase? Proxy { get; set; }

[XmlIgnore]
[MSJson.JsonIgnore]
public ISelectionItemFilter? SelectionItemFilter => SelectionItemFilterSetting?.GetInstance();

/// <summary>The setting of how to retrieve an item filter.</summary>
[XmlElement("SelectionFilter", Order = 11)]
[DefaultValue(null)]
[MSJson.JsonIgnore]
public SelectionItemFilterSetting? SelectionItemFilterSetting { get; set; }

/// <summary>Style specification of the item.</summary>
[XmlAttribute("Style")]
public string? Style { get; set; }

/// <summary>Indicates what should be displayed for the given navigation item.</summary>
[XmlAttribute("Type")]
[DefaultValue(MenuItemType.Label)]
public virtual MenuItemType Type { get; set; }

/// <summary>Returns the filtered children of this item</summary>
/// <param name="context">Context to use to get the items</param>
/// <param name="filters">An optional collection of filters the filtered-by resources need to have.</param>
/// <returns>The filtered children of this item</returns>
public IEnumerable<Item> GetFilteredChildren(IContext? context, HashSet<string>? filters = null)
{
  // The item filter is applied first; the result then goes through the general menu filtering with
  // an inherited location.
  var items = ItemFilter is null ? _orderedChildren : ItemFilter.Filter(this);

  return (Navigation.GetMenuItems(items, MenuItemLocation.Inherit, filters, context));
}

/// <summary>Verifies whether the item should be permitted for the user based on the rules, entity etc.</summary>
/// <param name="context">Context in which we got the item</param>
/// <param name="user">The user to evaluate the item for</param>
/// <returns>true if the item should be permitted otherwise false</returns>
internal bool ShouldBePermitted(IContext? context, IUser? user)
{
  // With no context or user there is nothing to check against, so the item is allowed.
  if (context is null || user is null)
  {
    return true;
  }

  // Only facet navigation commands are restricted; every other command is allowed.
  if (Command != NavigationCommand.NavigateToFacet && Command != NavigationCommand.NavigateToFacetView)
  {
    return true;
  }

  // The facet to check comes from the setting named "Facet"; a missing or blank value allows the
  // item.
  var setting = Settings.Find(s => s.Name == "Facet")?.ValueAsText;

  if (string.IsNullOrWhiteSpace(setting))
  {
    return true;
  }

  // An unknown facet has no entity to check permissions on, so the item is allowed.
  if (!context.Rules.FacetConfigItems.TryGetValue(setting, out IItem primaryEntity))
  {
    return true;
  }

  // Privileged users skip the per-entity storage check.
  if (UserUtility.IsPermittedEverywhereOrPrivileged(user))
  {
    return true;
  }

  // Otherwise the user needs the show-element permission on the facet's primary entity.
  return context.Storage.IsPermitted(primaryEntity.PrimaryKey, user, PermissionType.ShowElement);
}
}
