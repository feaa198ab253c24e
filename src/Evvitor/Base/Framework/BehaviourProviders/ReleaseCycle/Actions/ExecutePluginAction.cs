/*
 * Runs a configured import or export plugin as a release-cycle workflow step. The constructor
 * fixes the name of a plugin configuration. Execute looks that configuration up in the context and
 * resolves its plugin through PluginManager. It then merges the configuration's stored values into
 * the plugin's default settings XML and dispatches on which of four plugin interfaces the instance
 * implements. An unknown configuration, plugin or plugin kind raises WorkflowActionException.
 */
using System.Diagnostics;
using Evvitor.Base.Framework.BusinessObjects;
using Evvitor.Base.Framework.Configuration;
using Evvitor.Base.Framework.Exceptions;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Plugins;
using Evvitor.Base.Framework.FrameworkServices.Services;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using System.Linq;
using System.Threading;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.Method;
using System.Collections.Generic;
using System;

namespace Evvitor.Base.Framework.BehaviourProviders.ReleaseCycle.Actions
{
	public class ExecutePluginAction : WorkflowActionBase
	{
		/// <summary>
		/// Key into context.PluginConfigurations. It is read once here, but the lookup happens on
		/// each Execute, so a missing configuration only surfaces when the step runs.
		/// </summary>
		private readonly string _pluginConfigurationName;
		public ExecutePluginAction(WorkflowActionSettings settings) : base(settings)
		{
			if (settings == null) { throw new ParameterException(nameof(settings), ".ctor"); }

			// A missing 'Configuration' setting fails at construction rather than when the
			// transition runs.
			if (!settings.TryGetValue("Configuration", out var sValue))
			{
				throw new WorkflowActionException($"The setting 'Configuration' of workflow action '{GetType().Name} is missing.");
			}

			_pluginConfigurationName = sValue.Value;
		}

		public override bool Execute(Services.ContextService.IContext context, IEntity entity, IEntity parentEntity, IUser user, ReleaseCycleTransition transition)
		{
			if (context == null) { throw new ParameterException(nameof(context), nameof(Execute)); }
			if (entity == null) { throw new ParameterException(nameof(entity), nameof(Execute)); }
			if (user == null) { throw new ParameterException(nameof(user), nameof(Execute)); }

			var pluginManager = PluginManager.GetInstance();

			if (!context.PluginConfigurations.Configurations.TryGetValue(_pluginConfigurationName, out var config))
			{
				throw new WorkflowActionException($"The configuration '{_pluginConfigurationName}' could not be found.");
			}
			if (!pluginManager.Plugins.TryGetValue(config.PluginName, out var plugin))
			{
				throw new WorkflowActionException($"The plugin '{config.PluginName}' was not found.");
			}

			var thePlugin = plugin.GetInstance();

			// Only the first settings group of the configuration is used; when there is none,
			// pluginSettings is null.
			var pluginSettings = config.Settings?.FirstOrDefault()?.Settings;
			var settings = GetPluginSettings(pluginSettings, thePlugin.GetDefaultSettings());

			// The proxy supplies the facet and the element type's default view. The token uses the
			// Editor role, the storage's current user entity rather than the user parameter, and
			// no cancellation.
			var mainEntity = ProxyBase.Get(context, entity);
			var facet = context.Rules.Facets[mainEntity.FacetType.Name];
			var contextToken = new ContextToken(context, Role.Editor, context.Storage.CurrentUserEntity, facet, mainEntity.ElementType.DefaultView, CancellationToken.None);

			// The order of these checks decides which path runs for a plugin implementing several
			// interfaces. Importers are tried first, then stateless importers, exporters and
			// stateless exporters. Importers receive the storage, and exporters receive only this
			// entity as a one-element sequence.
			if (thePlugin is IImporter importer)
			{
				return importer.Import(contextToken, settings, context.Storage, new PluginOptions(context.EventLog, null));
			}

			if (thePlugin is IStatelessImporter statelessImporter)
			{
				// Blocks on the async call and maps only OperationResultType.Success to true.
				return statelessImporter.ImportAsync(contextToken, settings, new PluginOptions(context.EventLog, null)).Result.Type == OperationResultType.Success;
			}

			if (thePlugin is IExporter exporter)
			{
				return exporter.Export(contextToken, settings, entity.YieldThis(), new PluginOptions(context.EventLog, null));
			}

			if (thePlugin is IStatelessExporter statelessExporter)
			{
				return statelessExporter.ExportAsync(contextToken, settings, entity.YieldThis(), new PluginOptions(context.EventLog, null)).Result.Type == OperationResultType.Success;
			}

			throw new WorkflowActionException($"The plugin '{plugin?.Name}' could not be found.");
		}

		/// <summary>
		/// Starts from the plugin's defaults and overwrites only settings whose names already exist
		/// there, so unknown names are dropped. For example, defaults A=1,B=2 with predefined
		/// B=5,C=9 give A=1,B=5 and no C. The result is serialized back under the root 'Settings'.
		/// </summary>
		private static string GetPluginSettings(IEnumerable<KeyValueSetting> predefinedSettings, string defaultSettings)
		{
			var sb = new SettingsBuilder();
			sb.FromXml(defaultSettings);

			var collection = sb.ToSettingCollection();
			foreach (var setting in predefinedSettings.CheckNull())
			{
				var existing = collection.GetSetting(setting.Name);
				if (existing != null)
				{
					existing.Value = setting.Value;
				}
			}

			sb.FromSettingCollection(collection);

			return sb.ToXml("Settings");
		}
	}
}
