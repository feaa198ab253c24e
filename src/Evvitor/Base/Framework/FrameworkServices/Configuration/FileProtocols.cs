namespace Evvitor.Base.Framework.FrameworkServices.Configuration {
  using System;
  using System.Collections.Generic;
  using System.Collections.ObjectModel;
  using System.Linq;
  using System.Xml.Serialization;

  using Evvitor.Base.Framework.Configuration;
  using Evvitor.Base.Framework.Exceptions;
  using Evvitor.Base.Framework.FrameworkServices.Storage.ApplicationLayer;
  using Evvitor.Base.Framework.Serialization;
  using Evvitor.Base.Framework.Services;
  using Evvitor.Base.Framework.Utilities;

  using static Evvitor.ApplicationUtility;
  using static Evvitor.Base.Framework.FrameworkServices.Utilities.StorageUtility;
  using static Evvitor.Base.Framework.FrameworkServices.Utilities.CommonUtility;

  [XmlType(Namespace = "http://schemas.symbioworld.com/configuration/v3"), XmlRoot("FileProtocols", Namespace = "http://schemas.symbioworld.com/configuration/v3", IsNullable = true), DotNetFrameworkXmlSerializer(true)]
  public class FileProtocols : IApplicationObject {
    private readonly ReadOnlyDictionary<String, FileProtocolSetting> _settings;
    private ApplicationLayerStorage _storage;

    public FileProtocols() {
      // Keys match case-insensitively, so "File" and "file" reach the same setting.
      _settings = OrderedSettings.CreateDictionary(s => s.Key, StringComparer.InvariantCultureIgnoreCase);
    }

    [XmlElement("FileProtocol")]
    public SyncableLinkedList<FileProtocolSetting> OrderedSettings { get; } = new SyncableLinkedList<FileProtocolSetting>();

    [XmlIgnore]
    public ReadOnlyDictionary<String, FileProtocolSetting> Settings {
      get { return _settings; }
    }

    [XmlIgnore]
    public ApplicationLayerStorage Storage {
      get { return _storage; }
      // Only singleton providers receive the new storage here; other instances get it when fetched
      // through TryGetProtocol.
      set {
        _storage = value;
        // Reading GetInstance here creates any singleton not yet made, and only instances that
        // implement IApplicationObject receive the storage.
        foreach (var o in OrderedSettings.Where(s => s.IsSingleton).Select(s => s.GetInstance()).OfType<IApplicationObject>()) {
          o.Storage = value;
        }
      }
    }

    /// <summary>
    /// A setting without a "Role" entry, or whose role cannot be parsed, is filtered as Viewer.
    /// </summary>
    public IEnumerable<FileProtocolSetting> GetOrderedSettings(Func<Rules.Role, Boolean> filter) {
      // Because the method yields, this check runs when enumeration starts, not when the method is
      // called.
      if (filter == null) {
        throw new ParameterException(nameof(filter), nameof(GetOrderedSettings));
      }

      foreach (var setting in OrderedSettings) {
        // Only the first entry named exactly "Role" is parsed, because the name comparison is
        // case-sensitive.
        var role = setting.Settings.FirstOrDefault(s => "Role" == s.Name).TryGet(s => s.Value.ParseRole(), Rules.Role.Viewer);
        if (filter(role)) {
          yield return setting;
        }
      }
    }

    public Boolean IsSupported(String filename) {
      if (String.IsNullOrWhiteSpace(filename)) {
        return false;
      }

      return OrderedSettings.Any(s => filename.StartsWith($"{s.Key}://", StringComparison.InvariantCultureIgnoreCase));
    }

    public Boolean TryGetProtocol(String key, out IFileProtocol service) {
      service = null;
      if (!TryGetSetting(key, out var setting)) {
        return false;
      }

      // Each call fetches an instance from the setting and hands it the current storage.
      service = setting?.GetInstance();
      if (service is IApplicationObject o) {
        o.Storage = _storage;
      }

      // A setting can exist while this still returns false, if its GetInstance yields null.
      return service != null;
    }

    public Boolean TryGetSetting(String key, out FileProtocolSetting setting) {
      setting = null;
      // A null key is answered with false here and never reaches the dictionary lookup.
      if (key == null) {
        return false;
      }

      return this.Settings.TryGetValue(key, out setting);
    }
  }
}
