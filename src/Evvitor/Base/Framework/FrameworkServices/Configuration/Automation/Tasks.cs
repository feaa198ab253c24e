/*
 * Runs a configured list of importer and exporter plugins in order, deserialized from XML as
 * Importer and Exporter elements. For each plugin, Run builds a setting collection from the
 * plugin's defaults and then overwrites it in layers: global configuration values with data-folder
 * paths, values from the tasks file, caller overrides, and web-execution values such as the
 * download folder and upload file. The merged settings are turned back into XML and passed to the
 * plugin. One download folder is shared by all plugins through the ref parameter. A failed or
 * throwing plugin is logged, marks the run as failed, and does not stop the remaining plugins.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Serialization;
using Evvitor.Base.Framework.BusinessObjects;
using Evvitor.Base.Framework.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Configuration.StorageConverter;
using Evvitor.Base.Framework.FrameworkServices.Plugins;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Serialization;
using Evvitor.Base.Framework.Services;
using Evvitor.Base.Framework.Services.ContextService;

namespace Evvitor.Base.Framework.FrameworkServices.Configuration.Automation
{
  [Serializable]
  [XmlRoot("Tasks", Namespace = NamespaceUriConstants.V3, IsNullable = true)]
  [XmlType(Namespace = NamespaceUriConstants.V3)]
  public class Tasks
  {
    /// <summary>
    /// Overwrites settings by name or by web handling type and returns the download folder, which
    /// may have been created here. The three named web settings are replaced only when a context is
    /// given; with a null context those names fall through to the handling-type checks. Settings
    /// that match no branch keep their earlier value.
    /// </summary>
    private static string AdjustFinalSettingsForWebBasedExecution(IContext context, string downloadFolder, IEventLog eventLog, string uploadFile, Plugin plugin,
      SettingCollection pluginSettings)
    {
      foreach (var setting in pluginSettings)
      {
        // Computed for every setting, even when one of the named branches below is taken instead.
        var webHandlingType = GetWebHandlingType(setting, plugin, eventLog);
        if (context != null && setting.Name == "EvvitorWebBaseUrl")
        {
          setting.Value = context.EvvitorWebAppUrl;
        }
        else if (context != null && setting.Name == "EvvitorWebViewMode")
        {
          setting.Value = context.EvvitorWebViewMode;
        }
        else if (context != null && setting.Name == "EvvitorWebFileProtocolDownloadUrl")
        {
          setting.Value = context.EvvitorWebFileProtocolDownloadUrl(plugin.GetContextToken(context));
        }
        else if (webHandlingType == SettingType.WebHandlingType.Download || webHandlingType == SettingType.WebHandlingType.ForceDownload)
        {
          // The temp folder is created at most once per call. Every later download setting (also
          // one that is always downloaded), and the caller through the return value, reuses it.
          if (string.IsNullOrWhiteSpace(downloadFolder))
          {
            downloadFolder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("n"));
            Directory.CreateDirectory(downloadFolder);
          }
          setting.Value = downloadFolder;
        }
        else if (webHandlingType == SettingType.WebHandlingType.FromRequest)
        {
          // A null uploadFile is stored as is, so a FromRequest setting can end up with a null
          // value.
          setting.Value = uploadFile;
        }
      }
      return downloadFolder;
    }

    /// <summary>
    /// Copies values from the first settings entry of the plugin's named global configuration onto
    /// matching plugin settings. It returns early when the plugin names no configuration, that name
    /// is not registered, or the entry has no settings. The context must not be null because it is
    /// dereferenced before any check.
    /// </summary>
    private static void AdjustPathsInPluginSettings(IContext context, Plugin plugin, SettingCollection pluginSettings)
    {
      if (string.IsNullOrEmpty(plugin.Configuration) || !context.PluginConfigurations.Configurations.ContainsKey(plugin.Configuration))
        return;
      var global = context.PluginConfigurations.Configurations[plugin.Configuration]?.Settings?.FirstOrDefault()?.Settings;
      if (global == null)
        return;

      var folder = ApplicationPaths.DataFolder;

      // Only current-UI-culture and invariant entries are used; if both exist for one name, the
      // later one in the sequence wins.
      foreach (var setting in global.Where(x => x.Culture == CultureInfo.CurrentUICulture || x.Culture == CultureInfo.InvariantCulture))
      {
        var pluginSetting = pluginSettings.GetSetting(setting.Name);
        if (pluginSetting != null)
        {
          var settingValue = setting.Value;
          var settingType = pluginSetting.GetSettingType();

          switch (settingType.BaseType)
          {
            case "file-path":
              {
                // Example: with data folder D, a value that decodes to a.txt and sub/b.txt becomes
                // D/a.txt and D/sub/b.txt. An already rooted path is kept unchanged by
                // Path.Combine. The multi-file subtype decides whether the value is decoded as
                // several paths.
                var paths = SettingType.DecodeFilePaths(settingValue, settingType.SubType == "multi-file").OfType<string>().Select(path => Path.Combine(folder, path)).ToList();

                settingValue = SettingType.EncodeFilePaths(paths);
              }

              break;
            case "folder-path":
              {
                var paths = SettingType.DecodeFolderPaths(settingValue).OfType<string>().Select(path => Path.Combine(folder, path)).ToList();

                settingValue = SettingType.EncodeFolderPaths(paths);
              }

              break;
          }

          // Do not test for null since the plugin may define new settings that could not be
          // part of the global setting definition

          pluginSetting.Value = settingValue;
        }
      }
    }

    /// <summary>
    /// Applies caller overrides in order, so a later override with the same name wins. A name that
    /// matches the LCID pattern first gets a new option-typed setting, which the inner loop then
    /// fills along with any other setting of that name.
    /// </summary>
    private static void ApplyOverrideSettings(IEnumerable<KeyValuePluginSetting> overridePluginSettings, SettingCollection pluginSettings)
    {
      foreach (var overridePluginSetting in overridePluginSettings)
      {
        if (LcidRegex.Value.IsMatch(overridePluginSetting.Name))
        {
          var lcidSetting = new Setting(overridePluginSetting.Name);
          lcidSetting.SetSettingType(SettingType.CreateOptionType("LCID"));
          lcidSetting.Value = overridePluginSetting.Value;
          pluginSettings.AddSetting(lcidSetting);
        }

        // We need to loop over all of them because there may be duplicate definitions like in the case of Mappings2
        foreach (var setting in pluginSettings)
        {
          if (setting.Name.Equals(overridePluginSetting.Name, StringComparison.InvariantCultureIgnoreCase))
          {
            setting.Value = overridePluginSetting.Value;
          }
        }
      }
    }

    /// <summary>
    /// Starts from the handling type of the setting's own type. It is replaced by the type of the
    /// first tasks-file entry with the same name, but only when that type parses and yields a
    /// handling type.
    /// </summary>
    private static SettingType.WebHandlingType GetWebHandlingType(Setting setting, Plugin plugin, IEventLog eventLog)
    {
      // See if the type has a hardcoded web exception
      var webHandlingType = setting.GetSettingType().GetWebHandlingType(ExternalServices.SystemEventLog);

      // The override plugin settings can change the type
      if (plugin.SettingsByName.ContainsKey(setting.Name) && plugin.SettingsByName[setting.Name].IsNotEmpty() &&
          SettingType.TryParse(plugin.SettingsByName[setting.Name].First().Type, out var settingType) &&
          settingType.TryGetWebHandlingType(eventLog, out var overrideWebHandlingType))
        webHandlingType = overrideWebHandlingType;

      return webHandlingType;
    }

    /// <summary>
    /// Copies tasks-file values onto the default settings by name. Names missing from the defaults
    /// are dropped, except LCID-pattern names, which are added first as option settings.
    /// </summary>
    private static void ReadSettingsFromTasksFile(Plugin plugin, SettingCollection pluginSettings)
    {
      foreach (var setting in plugin.Settings)
      {
        if (LcidRegex.Value.IsMatch(setting.Name))
        {
          var lcidSetting = new Setting(setting.Name);
          lcidSetting.SetSettingType(SettingType.CreateOptionType("LCID"));
          lcidSetting.Value = setting.Value;
          pluginSettings.AddSetting(lcidSetting);
        }

        var entry = pluginSettings.GetSetting(setting.Name);
        if (entry != null)
          entry.Value = setting.Value;
      }
    }

    /// <summary>
    /// Dispatches on the plugin interface. A classic exporter runs BeginExport and then EndExport
    /// for its result. A stateless exporter blocks on its task and succeeds only on
    /// OperationResultType.Success. The override context token takes precedence over the plugin's
    /// own token. Any other plugin type throws, and Run catches and logs that exception.
    /// </summary>
    private static bool RunExporter(IContext context, ContextToken overrideContextToken, (IEventLog EventLog, IReportLog ReportLog) logs, (Plugin Plugin, IPlugin PluginInstance) pluginDetails, string settings,
      Exporter exporter, IEnumerable<IEntity> entities)
    {
      var (eventLog, reportLog) = logs;
      var (plugin, pluginInstance) = pluginDetails;

      bool exportResult;
      switch (pluginInstance)
      {
        case IExporter imp:
          var result = imp.BeginExport(overrideContextToken ?? plugin.GetContextToken(context), settings, entities, new PluginOptions(eventLog, reportLog), null, context);
          exportResult = imp.EndExport(result);

          break;

        case IStatelessExporter imp:
          var opResult = imp.ExportAsync(overrideContextToken ?? plugin.GetContextToken(context), settings, entities, new PluginOptions(eventLog, reportLog)).Result;
          exportResult = opResult.Type == OperationResultType.Success;

          break;

        default:
          throw new InvalidOperationException($"The configured exporter {exporter.Name} was not an exporter plugin.");
      }

      return exportResult;
    }

    /// <summary>
    /// Follows the same dispatch as RunExporter. On success with a non-null importer, the converter
    /// runs on the classic instance's ImportedEntities or on the stateless result's Data. Only the
    /// classic path receives the storage and task proxy.
    /// </summary>
    private static bool RunImporter(IContext context, ContextToken overrideContextToken, (IEventLog EventLog, IReportLog ReportLog) logs, (Plugin Plugin, IPlugin PluginInstance) pluginDetails, string settings,
      Importer importer, ProxyBase taskProxy)
    {
      var (eventLog, reportLog) = logs;
      var (plugin, pluginInstance) = pluginDetails;

      bool result;
      switch (pluginInstance)
      {
        case IImporter imp:
          var asyncResult = imp.BeginImport(overrideContextToken ?? plugin.GetContextToken(context), settings, context.Storage, new PluginOptions(eventLog, reportLog), null, context);
          result = imp.EndImport(asyncResult, taskProxy);

          if (result && importer != null)
            importer.Converter?.Run(imp.ImportedEntities, new ConverterOptions(eventLog, reportLog));

          break;

        case IStatelessImporter imp:
          var opResult = imp.ImportAsync(overrideContextToken ?? plugin.GetContextToken(context), settings, new PluginOptions(eventLog, reportLog)).Result;
          result = opResult.Type == OperationResultType.Success;

          if (result && importer != null)
            importer.Converter?.Run(opResult.Data, new ConverterOptions(eventLog, reportLog));

          break;

        default:
          throw new InvalidOperationException($"The configured importer {importer.Name} was not an importer plugin.");
      }

      return result;
    }

    [XmlElement("Importer", typeof(Importer))]
    [XmlElement("Exporter", typeof(Exporter))]
    public List<Plugin> Plugins { get; } = new();

    /// <summary>
    /// Built on first use and shared by all instances; the default Lazy mode also makes the first
    /// creation thread-safe.
    /// </summary>
    public static Lazy<Regex> LcidRegex { get; } = new(() => new Base.RegularExpressions.LcidRegex());

    public bool Run(IContext context, ref string downloadFolder, (IEventLog EventLog, IReportLog ReportLog) logs, AutomationRunOptions options,
      IEnumerable<IEntity> selectedEntities = null, string uploadFile = null, ProxyBase taskProxy = null)
    {
      var (eventLog, reportLog) = logs;
      var overridePluginSettings = options?.OverridePluginSettings ?? Enumerable.Empty<KeyValuePluginSetting>();
      // An empty plugin list returns false. Because of the &= below, one failure keeps the result
      // false; for example, with two plugins where the second returns false, Run returns false.
      var succeededAll = Plugins.Count > 0;
      foreach (var plugin in Plugins)
      {
        // A plugin that cannot be instantiated is logged as a warning and skipped, and it still
        // counts as a failure.
        var instance = PluginManager.GetInstance().TryCreatePluginInstance(plugin.Name);
        if (instance == null)
        {
          eventLog.LogEvent(this, System.Diagnostics.TraceEventType.Warning, 0, $"Plugin instantiation of {plugin.Name} failed.", Array.Empty<object>());
          succeededAll = false;

          continue;
        }

        var settingsBuilder = new SettingsBuilder();
        settingsBuilder.FromXml(instance.GetDefaultSettings());

        var settings = settingsBuilder.ToSettingCollection();
        // The order matters because each step overwrites the previous one: global paths, then
        // tasks-file values, then overrides, then web values. An override therefore beats the
        // tasks file, and web values beat everything for download and FromRequest settings.
        AdjustPathsInPluginSettings(context, plugin, settings);
        ReadSettingsFromTasksFile(plugin, settings);
        ApplyOverrideSettings(overridePluginSettings, settings);
        downloadFolder = AdjustFinalSettingsForWebBasedExecution(context, downloadFolder, eventLog, uploadFile, plugin, settings);

        settingsBuilder.FromSettingCollection(settings);
        var xml = settingsBuilder.ToXml(plugin.Name);

        try
        {
          switch (plugin)
          {
            case Importer importer:
              // Compile is reached only when RunImporter returns rather than throws, whatever its
              // result.
              succeededAll &= RunImporter(context, options?.OverrideContextToken, logs, (plugin, instance), xml, importer, taskProxy);
              // We must compile those imported entities, because plugin might have inserted new dependencies
              context.Compile();

              break;

            case Exporter exporter:
              // Entities are chosen in this order: the caller's selection, then the exporter's
              // Selection expanded against storage, then an empty list. The exporter still runs
              // when the list is empty.
              var entities = selectedEntities ?? exporter.Selection?.Expand(context.Storage) ?? new List<IEntity>();
              succeededAll &= RunExporter(context, options?.OverrideContextToken, logs, (plugin, instance), xml, exporter, entities);

              break;
          }
        }
        catch (Exception ex)
        {
          // The exception is logged with its message and the loop continues with the next plugin.
          eventLog.LogEvent(this, System.Diagnostics.TraceEventType.Error, 0, "Error during plug-in execution of {Name}: {Message}", new object[] { plugin.Name, ex.Message });
          succeededAll = false;
        }
      }

      return succeededAll;
    }
  }
}
