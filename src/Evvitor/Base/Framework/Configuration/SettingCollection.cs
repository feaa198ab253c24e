using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Evvitor.Base.Framework.Configuration
{
  /// <summary>
  /// The settings of a plugin in their declared order. A name may occur more than once;
  /// <see cref="GetSetting"/> returns the first.
  /// </summary>
  public class SettingCollection : IEnumerable<Setting>
  {
    private readonly List<Setting> _settings = new List<Setting>();

    public void AddSetting(Setting setting)
    {
      if (setting == null)
      {
        throw new ArgumentNullException(nameof(setting));
      }

      _settings.Add(setting);
    }

    /// <summary>
    /// The first setting of this name (compared exactly), or null.
    /// </summary>
    public Setting GetSetting(string name)
    {
      return _settings.FirstOrDefault(s => string.Equals(s.Name, name, StringComparison.Ordinal));
    }

    public IEnumerator<Setting> GetEnumerator()
    {
      return _settings.GetEnumerator();
    }

    IEnumerator IEnumerable.GetEnumerator()
    {
      return GetEnumerator();
    }
  }
}
