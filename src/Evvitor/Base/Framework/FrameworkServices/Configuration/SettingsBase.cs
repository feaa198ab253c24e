/*
 * Keeps named string settings, each optionally tied to a culture, in a list serialized as Setting
 * elements, with a by-name grouping built over it in the constructor.
 */
namespace Evvitor.Base.Framework.FrameworkServices.Configuration {
  using System;
  using System.Collections.Generic;
  using System.Collections.ObjectModel;
  using System.Globalization;
  using System.Linq;
  using System.Xml.Serialization;
  using Evvitor.Base.Framework.Configuration;
  using Evvitor.Base.Framework.Serialization;
  using Evvitor.Base.Framework.Utilities;

  [NonSerializable]
  public class SettingsBase {
    private readonly ReadOnlyDictionary<String, IEnumerable<KeyValueSetting>> _settingsByName;

    public SettingsBase() {
      this.Settings = new SyncableLinkedList<KeyValueSetting>();
      this._settingsByName = this.Settings.CreateGroupedDictionary(s => s.Name);
    }

    [XmlElement("Setting", Order = 0)]
    public SyncableLinkedList<KeyValueSetting> Settings { get; }

    public void AddOrUpdateValue(String name, String value) {
      // The lookup ignores culture here, so the first setting of that name is updated whatever its
      // culture; a new one is added without a culture.
      if (this.TryGetValue(name, out var setting)) {
        setting.Value = value;
      }
      else {
        this.Settings.Add(new KeyValueSetting { Name = name, Value = value });
      }
    }

    public Boolean TryGetValue(String name, out KeyValueSetting setting) {
      return this.TryGetValue(name, null, out setting);
    }

    public Boolean TryGetValue(String name, CultureInfo culture, out KeyValueSetting setting) {
      setting = null;
      if (!this._settingsByName.TryGetValue(name, out var settings)) {
        return false;
      }

      // A null culture accepts the first setting of the name; otherwise cultures match by LCID and
      // a setting without culture never matches. With "Title" stored for en-US, then de-DE, asking
      // for de-DE returns the second and null returns the first.
      setting = settings.FirstOrDefault(s => culture == null || s.Culture?.LCID == culture.LCID);
      return setting != null;
    }
  }
}
