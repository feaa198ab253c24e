/*
 * Holds the default task behaviour setting for XML configuration, wrapping each assigned value in
 * a private setting that keeps it for serialization and, when that wrapper creates its instance,
 * merges the container's own settings ahead of the assigned ones.
 */
using System.ComponentModel;
using System.Linq;
using System.Xml.Serialization;
using Evvitor.Base.Framework.Exceptions;
using Evvitor.Base.Framework.FrameworkServices.Storage;
using Evvitor.Base.Framework.FrameworkServices.Storage.ApplicationLayer;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Services;
using Evvitor.Base.Framework.Services.ContextService;

namespace Evvitor.Base.Framework.FrameworkServices.Configuration
{
  public class TaskBehaviours : SettingsBase
  {
    private TaskBehaviourSetting _defaultSetting;

    [XmlIgnore]
    public TaskBehaviourBase Default => DefaultSetting?.GetInstance<TaskBehaviourBase>(null);

    /// <summary>Gets or sets the default setting for the task behaviour.</summary>
    /// <value>The default setting for the task behaviour.</value>
    [XmlElement("Default", Order = 1)]
    [DefaultValue(null)]
    public BehaviourSetting DefaultSetting
    {
      get => _defaultSetting?.OriginalSettings;
      // Assigning null still builds a wrapper, but its OriginalSettings is null, so the getter and
      // Default return null.
      set => _defaultSetting = new TaskBehaviourSetting(this, value);
    }

    #region Nested type: TaskBehaviourSetting

    private class TaskBehaviourSetting : BehaviourSetting
    {
      private readonly TaskBehaviours _taskBehaviours;

      public TaskBehaviourSetting(TaskBehaviours taskBehaviours, BehaviourSetting settings)
      {
        _taskBehaviours = taskBehaviours;
        OriginalSettings = settings;
      }

      /// <summary>
      /// The outer getter returns this, so serialization writes back the assigned object rather
      /// than the wrapper.
      /// </summary>
      public BehaviourSetting OriginalSettings { get; private set; }

      protected override void OnInstanceCreating()
      {
        foreach (var setting in _taskBehaviours.Settings)
        {
          Settings.Add(setting);
        }

        // Container settings were added first, so they win on a name clash. For example, container
        // Timeout=5 with assigned Timeout=10 and Retry=2 gives Timeout=5, then Retry=2.
        foreach (var setting in OriginalSettings.Settings)
        {
          if (!Settings.Any(s => s.Name == setting.Name))
          {
            Settings.Add(setting);
          }
        }
      }
    }

    #endregion
  }
}
