using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using Evvitor.Base.Framework.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Method;
using Evvitor.Base.Framework.Serialization;
using Evvitor.Base.Framework.Utilities;

using MSJson = Newtonsoft.Json;
using S = System;
using SXS = System.Xml.Serialization;

namespace Evvitor.Base.Framework.FrameworkServices.Configuration.Navigation;

/// <summary>Navigation members contain rules information which can be used to hide certain fields for certain users.</summary>
public abstract class NavigationMember
: ILocalizedDisplayName
, IThumbnail
, ITypeColor
, IRoleFilters
, IFilters
{
/// <summary>
/// Backing list is read-only so the Settings property always returns the same instance;
/// deserializers add to it instead of replacing it.
/// </summary>
private readonly List<KeyValueSetting> _settings = new();
private MenuItemLocation _location;

/// <summary>Caption access key.</summary>
[SXS.XmlAttribute("AccessKey")]
[DefaultValue(null)]
public string? AccessKey { get; set; }

/// <summary>Indicates what should happen when a user clicks a navigation item. For example, <see cref="NavigationCommand.NavigateToFacetViewFilter" />, will navigate to a <see cref="BusinessObjects.DataSource" />  that uses a filter.</summary>
[SXS.XmlAttribute("Command")]
[DefaultValue(NavigationCommand.None)]
public NavigationCommand Command { get; set; }

/// <summary>Id value which is composed of all object ids through the tree that lead to this element's id</summary>
public string CompoundId =>
    CommonUtility.TryGet(Parent, p => $"{p.CompoundId}.{Key}", Key);

/// <summary>Returns the description for a navigation element</summary>
[SXS.XmlIgnore] // Since this is only for export
[MSJson.JsonIgnore]
public string? Description { get; internal set; }

/// <summary>Returns the display name for a navigation element</summary>
[SXS.XmlIgnore] // Since this is only for export
[MSJson.JsonIgnore]
public string? DisplayName { get; internal set; }

/// <summary>Compound filters that should be satisfied to show item</summary>
[SXS.XmlArray("Filters", Order = 2)]
[SXS.XmlArrayItem("Filter")]
public HashSet<Filter>? Filters { get; set; }

///<summary>Specifies whether this navigation member can be hidden</summary>
[SXS.XmlAttribute("IsHiddenable")]
[DefaultValue(false)]
public bool IsHiddenable { get; set; }

/// <summary>Unique identifier for element</summary>
[SXS.XmlAttribute("Key")]
public string Key { get; set; } = null!;

/// <summary>Indicates where to put the menu item in the widget or menu bar.</summary>
[SXS.XmlAttribute("Location")]
[DefaultValue(MenuItemLocation.Inherit)]
public MenuItemLocation Location
{
  // An explicit location wins; Inherit walks up the Parent chain, so a whole branch left on
  // Inherit takes the first explicit ancestor value, or Inherit when none exists.
  get => _location is not MenuItemLocation.Inherit
         ? _location
         : CommonUtility.TryGet(Parent, p => p.Location, _location);
  set => _location = value;
}

/// <summary>
/// Parent points back up the tree, so serializing it would recurse through the owner and its
/// children again.
/// </summary>
[SXS.XmlIgnore] // Avoid recursive definition when serializing
[MSJson.JsonIgnore]
public NavigationMember? Parent { get; internal set; }

/// <summary>Compound role filters that are activated with the parent folder.</summary>
[SXS.XmlArray("RoleFilters", Order = 1)]
[SXS.XmlArrayItem("RoleFilter")]
public SyncableLinkedList<RoleFilter>? RoleFilters { get; set; }

/// <summary>Settings each providing a name/value pair that can be used by clients.</summary>
[SXS.XmlElement("Setting", Order = 3)]
public List<KeyValueSetting> Settings => _settings;

/// <summary>Translation key, usually pointing to a <see cref="LocalizedLabel" /> element, but also may be AX specific.</summary>
[SXS.XmlAttribute("TextKey")]
public string? TextKey { get; set; }

/// <summary>Thumbnail for the item containing a base 64 encoded image or an asset id for infrastructure resources.</summary>
[SXS.XmlElement("Thumbnail", Order = 0)]
[DefaultValue(null)]
public string? Thumbnail { get; set; }

/// <summary>Returns the description for a navigation element of the tooltip.</summary>
[SXS.XmlIgnore] // Since this is only for export
[MSJson.JsonIgnore]
public string? ToolTip { get; internal set; }

/// <summary>Color information used by a client to color certain item types.</summary>
[SXS.XmlAttribute("TypeColor")]
[DefaultValue(null)]
public string? TypeColor { get; set; }

/// <summary>
/// Explicit implementations expose the concrete collections as plain sequences for code that works
/// against the interfaces.
/// </summary>
IEnumerable<Filter>? IFilters.Filters => Filters;

IEnumerable<RoleFilter>? IRoleFilters.RoleFilters => RoleFilters;

public string? GetDescription(CultureInfo culture) => Description;

public string? GetDisplayName(CultureInfo culture) => DisplayName;

/// <summary>
///   Returns the value for a given setting.
/// </summary>
/// <param name="settingName">Name of the setting</param>
/// <param name="defaultValue">Default value</param>
/// <returns>The setting's value</returns>
public string GetSetting(string settingName, string? defaultValue = null)
{
  // A blank or whitespace setting name skips the lookup and yields an empty string, even when a
  // default is supplied.
  var retVal = string.Empty;

  if (!string.IsNullOrWhiteSpace(settingName))
  {
    // Names are matched case-sensitively and the first match wins when a name appears twice.
    var sett = Settings.FirstOrDefault(s => s.Name.Equals(settingName));
    // A missing setting falls back to the default, or to an empty string when the default is null.
    retVal = sett == null ? defaultValue ?? string.Empty : sett.Value;
  }

  return retVal;
}

/// <summary>
///   Returns the value for a given setting
/// </summary>
/// <param name="settingName">Name of the setting</param>
/// <param name="defaultValue">Default value</param>
/// <returns>The setting's value</returns>
public int GetSetting(string settingName, int defaultValue)
{
  var value = GetSetting(settingName);

  // Any non-integer text, including the empty string from a missing setting, gives the default;
  // "42" gives 42, "4.2" gives the default.
  return int.TryParse(value, out var retVal)
         ? retVal
         : defaultValue;
}

public string? GetToolTip(CultureInfo culture) => ToolTip;

/// <summary>
/// Generated once per object and never serialized, so it tells apart in-memory instances even when
/// their keys match.
/// </summary>
[SXS.XmlIgnore]
public S.Guid InstanceId { get; } = S.Guid.NewGuid();
}
