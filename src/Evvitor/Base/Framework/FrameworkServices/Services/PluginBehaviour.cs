/*
 * Starts plugin-driven exports and imports for a settings item and builds the plugin's settings
 * from several sources. StartExport and StartImport call ValidateSettings. It resolves the plugin
 * through ValidatePlugin from the settings entity's type and gathers the selected entities. It
 * merges the plugin's XML default settings with values from the plugin configuration
 * (DeterminePreConfiguredSettings) and from attributes of the settings item and its related items
 * (DetermineProcessedDataRelatedSettings), creates a task item and turns the result back into XML.
 * Each run is tried first as a stateless plugin and then as a begin/end plugin, and when it
 * finishes the report is written to the task, its in-progress flag is cleared and auto transitions
 * run. Running begin/end operations are tracked per task, and the type names and patterns used
 * throughout are read once from the behaviour settings in the constructor.
 */
namespace Evvitor.Base.Framework.FrameworkServices.Services
{
	using Evvitor.Base.Framework.BusinessObjects;
	using Evvitor.Base.Framework.Configuration;
	using Evvitor.Base.Framework.FrameworkServices.BusinessObjects;
	using Evvitor.Base.Framework.FrameworkServices.Configuration;
	using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
	using Evvitor.Base.Framework.FrameworkServices.Logging;
	using Evvitor.Base.Framework.FrameworkServices.Plugins;
	using Evvitor.Base.Framework.FrameworkServices.Utilities;
	using Evvitor.Base.Framework.Method;
	using Evvitor.Base.Framework.Services.ContextService;
	using Evvitor.Base.Framework.Utilities;
	using System;
	using System.Collections.Generic;
	using System.Diagnostics;
	using System.Globalization;
	using System.IO;
	using System.Linq;
	using System.Text.RegularExpressions;
	using System.Threading;
	using Converter = Evvitor.Base.Framework.FrameworkServices.Configuration.StorageConverter.Converter;
	using IEntityType = Evvitor.Base.Framework.Method.IEntityType;
	using IUserService = Evvitor.Base.Framework.Services.IUserService;
	using PluginConfiguration = Evvitor.Base.Framework.FrameworkServices.Configuration.Rules.PluginConfigurations.PluginConfiguration;

	public class PluginBehaviour : BehaviourBase
	{
		/// <summary>
		/// Relation type name taken from the behaviour settings, with a built-in default when the
		/// setting is missing or blank.
		/// </summary>
		private readonly string _cxnItemTypeIsSettingOf;
		private readonly string _downloadAttributeType;
		private readonly string _exportTaskElementType;
		/// <summary>
		/// Resolved from _exportTaskItemType at construction; its localized display name becomes
		/// the initial name of each export task, and its attribute types decide whether a download
		/// link can be offered.
		/// </summary>
		private readonly IEntityType _exportTaskEntityType;
		private readonly string _exportTaskItemType;
		private readonly string _importTaskElementType;
		private readonly IEntityType _importTaskEntityType;
		private readonly string _importTaskItemType;
		/// <summary>
		/// Running begin/end export and import operations, keyed by the task proxy Id; an entry is
		/// added right after Begin returns and removed in the finally block of that operation's
		/// completion callback.
		/// </summary>
		private readonly ThreadsafeDictionary<string, IAsyncOperation> _operations;
		/// <summary>
		/// Shared plugin manager used by ValidatePlugin to create plugin instances from a
		/// configuration's plugin name.
		/// </summary>
		private readonly PluginManager _pm;
		private readonly string _selectionAttributeType;
		/// <summary>
		/// Maps attribute types to setting names through the named group SettingName; with the
		/// default pattern "ATP_OutputFolder" yields "OutputFolder", matched without regard to
		/// case.
		/// </summary>
		private readonly Regex _settingAttributeTypeExpression;
		/// <summary>
		/// Maps the settings entity's type to a plugin configuration name through the named group
		/// ConfigName; with the default pattern "OTP_CsvExport" yields "CsvExport".
		/// </summary>
		private readonly Regex _settingEntityTypeExpression;
		private readonly BehaviourSetting _settings;
		private readonly string _uploadAttributeType;
		/// <summary>
		/// Cache filled by GetGlobalSettingItems on its first successful lookup and reused for
		/// every later call.
		/// </summary>
		private IEnumerable<IItem> _globalSettingsItems;

		/// <summary>
		/// Every string field falls back to a built-in default when its key is absent or its value
		/// is null, empty or whitespace. When settings is null, none of the fields except the
		/// plugin manager and the operations dictionary are assigned and all stay null.
		/// </summary>
		public PluginBehaviour(IContext context, BehaviourSetting settings) : base(context)
		{
			this._pm = PluginManager.GetInstance();
			this._operations = new ThreadsafeDictionary<string, IAsyncOperation>();
			this._settings = settings;
			if (this._settings != null)
			{
				this._cxnItemTypeIsSettingOf =
					this._settings.TryGetValue("CxnItemTypeIsSettingOf", out var s) &&
					!string.IsNullOrWhiteSpace(s.Value)
						? s.Value
						: "CTX_IS_SETTING_OF";
				this._exportTaskItemType = this._settings.TryGetValue("ExportTaskItemType", out s) &&
				                           !string.IsNullOrWhiteSpace(s.Value)
					                           ? s.Value
					                           : "OTX_SYSTASK_INFO_EXPORT";
				// Null when the context, its method or a matching entity type is missing; the
				// export path later reads its display name and attribute types.
				this._exportTaskEntityType =
					context?.Method?.FindEntityType(this._exportTaskItemType);
				this._importTaskItemType = this._settings.TryGetValue("ImportTaskItemType", out s) &&
				                           !string.IsNullOrWhiteSpace(s.Value)
					                           ? s.Value
					                           : "OTX_SYSTASK_INFO_IMPORT";
				this._importTaskEntityType =
					context?.Method?.FindEntityType(this._importTaskItemType);
				this._exportTaskElementType = this._settings.TryGetValue("ExportTaskElementType", out s) &&
				                              !string.IsNullOrWhiteSpace(s.Value)
					                              ? s.Value
					                              : "ExportInfoTask";
				this._importTaskElementType = this._settings.TryGetValue("ImportTaskElementType", out s) &&
				                              !string.IsNullOrWhiteSpace(s.Value)
					                              ? s.Value
					                              : "ImportInfoTask";
				this._downloadAttributeType = this._settings.TryGetValue("DownloadAttributeType", out s) &&
				                              !string.IsNullOrWhiteSpace(s.Value)
					                              ? s.Value
					                              : "ATX_DOWNLOAD";
				this._uploadAttributeType = this._settings.TryGetValue("UploadAttributeType", out s) &&
				                            !string.IsNullOrWhiteSpace(s.Value)
					                            ? s.Value
					                            : "ATX_UPLOAD";
				this._selectionAttributeType = this._settings.TryGetValue("SelectionAttributeType", out s) &&
				                               !string.IsNullOrWhiteSpace(s.Value)
					                               ? s.Value
					                               : "ATX_SELECTION";
				// Both patterns are compiled once here and must define the named groups
				// SettingName and ConfigName, because the code below reads those groups by name.
				this._settingAttributeTypeExpression =
					new Regex(
						this._settings.TryGetValue("SettingAttributeTypeExpression", out s) &&
						!string.IsNullOrWhiteSpace(s.Value)
							? s.Value
							: "^ATP_(?<SettingName>.+)$", RegexOptions.IgnoreCase);
				this._settingEntityTypeExpression =
					new Regex(
						this._settings.TryGetValue("SettingEntityTypeExpression", out s) &&
						!string.IsNullOrWhiteSpace(s.Value)
							? s.Value
							: "^OTP_(?<ConfigName>.+)$", RegexOptions.IgnoreCase);
			}
		}

		/// <summary>
		/// Returns the option settings that a plugin declares for one selection attribute of the
		/// settings entity. Every failed check returns the empty list instead of throwing.
		/// </summary>
		public IEnumerable<ISelectableValue> GetSelectionOptions(ProxyBase settingsProxy, string type)
		{
			var options = new List<ISelectableValue>();
			//Get plugin configuration
			if (!this.ValidatePlugin<IPlugin>(settingsProxy, out var plugin, out var config, out var entityType))
			{
				return options;
			}

			//Validate if the type is a selection attribute type and get all options
			var selectionAttributeMatch = this._settingAttributeTypeExpression.Match(type);
			if (!selectionAttributeMatch.Success)
			{
				return options;
			}

			var selectionName = selectionAttributeMatch.Groups["SettingName"].Value;
			// Only attributes of data type SelectionValue are offered options; other data types
			// end with an empty list.
			var attributeType = entityType.AttributeTypes[type];
			if (attributeType == null || attributeType.DataType != AttributeDataType.SelectionValue)
			{
				return options;
			}

			// Options are read from the plugin's default XML settings, not from the configured
			// values, so the list reflects what the plugin itself declares.
			var pluginDefaultSettings = plugin.GetDefaultSettings();
			var builder = new SettingsBuilder();
			builder.FromXml(pluginDefaultSettings);
			var pluginSettingCollection = builder.ToSettingCollection();
			var selectionSetting = pluginSettingCollection.GetSetting(selectionName);
			var selectionSettingType = selectionSetting?.GetSettingType();
			// The named setting must be a simple selection; other selection subtypes are not
			// handled here.
			if (selectionSettingType == null || selectionSettingType.BaseType != "selection" ||
			    selectionSettingType.SubType != "simple")
			{
				return options;
			}

			// An option belongs to the selection when it is a simple option whose "selection"
			// property equals the selection setting's name; for "Format", options "Csv" and "Xml"
			// carrying selection="Format" are both returned.
			foreach (var setting in pluginSettingCollection)
			{
				var settingType = setting.GetSettingType();
				if (settingType.BaseType == "option" && settingType.SubType == "simple" &&
				    settingType.Properties.TryGetValue("selection", out var selection) &&
				    selectionSetting.Name == selection)
				{
					options.Add(new SelectionOption(setting));
				}
			}

			return options;
		}

		/// <summary>
		/// Records the entity's origin key under the selection relation attribute of the settings
		/// entity, which ValidateSettings later reads back through RelatedEntitiesContext to build
		/// the plugin's selection. Null arguments are ignored.
		/// </summary>
		public void SetSelection(ProxyBase settingsProxy, IEntity entity)
		{
			if (settingsProxy == null || entity == null)
			{
				return;
			}

			var entityType = settingsProxy.Context.Method.FindEntityType(settingsProxy.PrimaryEntity);
			if (entityType == null || entityType.AttributeTypes.ContainsKey(this._selectionAttributeType))
			{
				RelatedEntitiesContext.SetOriginKeys(settingsProxy.PrimaryEntity, this._selectionAttributeType,
					new[] {entity.OriginKey});
			}
		}

		/// <summary>
		/// Convenience overload that forwards the selection proxy's primary entity.
		/// </summary>
		public void SetSelection(ProxyBase settingsProxy, ProxyBase selectionProxy)
		{
			if (settingsProxy == null || selectionProxy == null)
			{
				return;
			}

			this.SetSelection(settingsProxy, selectionProxy.PrimaryEntity);
		}

		/// <summary>
		/// Validates the settings, creates an export task, and starts the export without waiting
		/// for it; the returned success only means the export was started. Completion is signalled
		/// through exportEndedAction.
		/// </summary>
		public OperationDataResult<IEnumerable<FacetViewSelection>> StartExport(
			ContextToken settingsToken,
			ContextToken selectionToken,
			ProxyBase settingsProxy,
			IEnumerable<ProxyBase> selection = null,
			Action exportEndedAction = null)
		{
			IExporter exporter = null;
			IStatelessExporter statelessExporter = null;
			PluginConfiguration config;
			string settings;
			IEnumerable<IEntity> newSelection;
			ProxyBase taskProxy;
			// Task creation, naming, linking and the read-only switch happen inside one
			// transaction committed before the plugin runs.
			using (var transaction = new TransactionScope(settingsToken.Context.Storage))
			{
				// First attempt asks for a stateless exporter; ValidatePlugin fails the type test
				// when the plugin instance does not implement that interface.
				var result = this.ValidateSettings(
					selectionToken,
					settingsToken,
					settingsProxy,
					selection,
					this._exportTaskElementType,
					out statelessExporter,
					out config,
					out settings,
					out newSelection,
					out var selectionContext,
					out taskProxy);
				// Any failed first attempt, including missing required settings, is retried as a
				// begin/end exporter; only the second attempt's error is returned.
				if (result.Type != OperationResultType.Success)
				{
					result = this.ValidateSettings(
						selectionToken,
						settingsToken,
						settingsProxy,
						selection,
						this._exportTaskElementType,
						out exporter,
						out config,
						out settings,
						out newSelection,
						out selectionContext,
						out taskProxy);
					if (result.Type != OperationResultType.Success)
					{
						return result;
					}
				}

				// The task's initial name is the localized display name of the export task entity
				// type.
				taskProxy.PrimaryEntity.SetInitialNamingAttributeValue(this
					._exportTaskEntityType.GetLocalizedDisplayName(settingsProxy.Context.Storage));

				// Links the settings item and the new task in both directions, so the task is
				// found from its settings item.
				if (settingsProxy.PrimaryEntity is IItem i && taskProxy.PrimaryEntity is IItem j)
				{
					i.Connect(j, out _, out _, out _, out _, null, Direction.Both, false);
				}

				/*
				 	Disable changes in the settings program. When a plugin is in progress,
				 	the setting is still in process to gather the parameters and should not
				 	be editable anymore.
				 */
				settingsProxy.ReadOnlyCollectionContext = ReadOnlyCollectionContext.All;
				settingsProxy.ReadOnlyContext = ReadOnlyContext.All;
				transaction.Commit();
			}

			//  Start new export
			var eventLog = new TaskEventLog(taskProxy);
			var reportLog = new ReportLog();

			// After validation exactly one of the two exporter variables holds the plugin,
			// depending on which attempt succeeded.
			if (statelessExporter != null)
			{
				var task = statelessExporter.ExportAsync(
					selectionToken,
					settings,
					newSelection,
					new PluginOptions(eventLog, reportLog));
				// ContinueWith without options also runs when the export task faults or is
				// cancelled, so the task is always finished and the end action always invoked.
				task.ContinueWith(x =>
				{
					// Only error and warning entries of the report are written to the task.
					reportLog.WriteReport(taskProxy, ReportLogType.Error, ReportLogType.Warning);
					// Clearing the in-progress attribute, which ValidateSettings set to true on
					// creation, marks the task as no longer running before auto transitions are
					// evaluated.
					taskProxy.SetAttributeValue("application/x-attribute.plugin-operation-in-progress",
						CultureInfo.InvariantCulture, null);
					selectionToken.Context.Behaviours.ReleaseBehaviour.ExecuteAutoTransitions(taskProxy.PrimaryEntity);
					exportEndedAction?.Invoke();
				});
			}
			else if (exporter != null)
			{
				// The selection is passed as a factory returning the list computed during
				// validation; the start callback is empty and all finishing work happens in the
				// completion callback.
				var op = settingsProxy.Context.BeginExport(
					selectionToken,
					exporter,
					config,
					settings,
					() => newSelection,
					new PluginOptions(eventLog, reportLog),
					() => { },
					result =>
					{
						try
						{
							// A failing EndExport is logged to the settings item and does not stop
							// the report, flag reset and end action that follow.
							try
							{
								settingsProxy.Context.EndExport(exporter, result as IAsyncOperation);
							}
							catch (Exception ex)
							{
								settingsProxy.EventLog.LogException(ex, 0,
									"Ending the exporter '" + exporter?.GetType().Name + "' threw an exception.");
							}

							reportLog.WriteReport(taskProxy, ReportLogType.Error, ReportLogType.Warning);
							taskProxy.SetAttributeValue("application/x-attribute.plugin-operation-in-progress",
								CultureInfo.InvariantCulture, null);
							selectionToken.Context.Behaviours.ReleaseBehaviour.ExecuteAutoTransitions(taskProxy
								.PrimaryEntity);
							exportEndedAction?.Invoke();
						}
						finally
						{
							// Removal in finally keeps the operations dictionary free of finished
							// tasks even when a finishing step throws.
							DictionaryUtility.TryRemove(this._operations, taskProxy.Id);
						}
					}
				);
				// Registers the running operation under the task Id, replacing any entry with the
				// same key.
				this._operations.AddOrUpdate(taskProxy.Id, op, (k, v) => op);
			}

			return new OperationDataResult<IEnumerable<FacetViewSelection>>(null, OperationResultType.Success,
				Resources.OpResult_ExportStarted);
		}

		/// <summary>
		/// Import counterpart of StartExport: validates settings, creates an import task and starts
		/// the import without waiting. Unlike the export path, these steps run without a
		/// transaction scope. After the import, a converter script named in the plugin
		/// configuration may run over the imported entities.
		/// </summary>
		public OperationDataResult<IEnumerable<FacetViewSelection>> StartImport(
			ContextToken settingsToken,
			ContextToken contextToken,
			ProxyBase settingsProxy = null,
			ProxyBase selectionProxy = null,
			Action importEndedAction = null)
		{
			// Captured up front so the completion callback can log through the context's event
			// log.
			var systemEventLog = contextToken.Context.EventLog;
			IImporter importer = null;
			// As in export, a stateless importer is tried first and a begin/end importer second,
			// with the single selection proxy wrapped as a sequence.
			var result = this.ValidateSettings(
				contextToken,
				settingsToken,
				settingsProxy,
				selectionProxy.YieldThis(),
				this._importTaskElementType,
				out IStatelessImporter statelessImporter,
				out var config,
				out var settings,
				out var newSelection,
				out var selectionContext,
				out var taskProxy);
			if (result.Type != OperationResultType.Success)
			{
				result = this.ValidateSettings(
					contextToken,
					settingsToken,
					settingsProxy,
					selectionProxy.YieldThis(),
					this._importTaskElementType,
					out importer,
					out config,
					out settings,
					out newSelection,
					out selectionContext,
					out taskProxy);
				if (result.Type != OperationResultType.Success)
				{
					return result;
				}
			}

			taskProxy.PrimaryEntity.SetInitialNamingAttributeValue(this
				._importTaskEntityType.GetLocalizedDisplayName(settingsProxy.Context.Storage));

			if (settingsProxy.PrimaryEntity is IItem i && taskProxy.PrimaryEntity is IItem j)
			{
				i.Connect(j, out _, out _, out _, out _, null, Direction.Both, false);
			}

			/*
			 Disable changes in the settings program. When a plugin is in progress,
			 the setting is still in process to gather the parameters and should not
			 be editable anymore.
			*/
			settingsProxy.ReadOnlyCollectionContext = ReadOnlyCollectionContext.All;
			settingsProxy.ReadOnlyContext = ReadOnlyContext.All;

			//  Start new import
			var eventLog = new TaskEventLog(taskProxy);
			var reportLog = new ReportLog();
			// ValidateSettings sets a separate selection context only when the selection lives in
			// another storage context; otherwise the settings proxy's context is used.
			selectionContext = selectionContext ?? settingsProxy.Context;

			if (statelessImporter != null)
			{
				var task = statelessImporter.ImportAsync(contextToken, settings,
					new PluginOptions(eventLog, reportLog));

				// Runs whether the import succeeded, faulted or was cancelled.
				task.ContinueWith(x =>
				{
					// User name and entity are read on the continuation's thread and handed to the
					// new thread, which registers them as fixed services so storage work there
					// runs as the same user.
					var currentUserName = settingsProxy.Context.Storage.CurrentUserName;
					var currentUserEntity = settingsProxy.Context.Storage.CurrentUserEntity;

					ThreadManager.RunInNewThread(() =>
					{
						ServiceLocator.Current
							.RegisterInstance(
								(IUserService) new FixedUserService(currentUserName, currentUserEntity));
						// The fixed context service exposes the selection context and the caller's
						// role to code running in the new thread, such as the converter.
						ServiceLocator.Current
							.RegisterInstance<IContextService>(new FixedContextService(selectionContext,
								() => contextToken.Role));

						try
						{
							//Try to find all craeted objects in the import
							var all = importer?.ImportedEntities;
							//Colculate all
							if (all != null && all.Count > 0
							                && !string.IsNullOrEmpty(config.ConverterScript)
							                && contextToken.Context.Storage.TryGetObject(config.ConverterScript,
								                out Converter converter))
							{
								converter.Run(all);
							}
						}
						catch (Exception ex)
						{
							// On failure the exception is logged to the task, and a separate
							// selection context is disposed while the settings context is left
							// untouched.
							eventLog.LogException(ex);
							if (!ReferenceEquals(selectionContext, settingsProxy.Context))
							{
								selectionContext.Dispose();
							}
						}
					}, true, false, true, null, nameof(PluginBehaviour.StartImport));

					reportLog.WriteReport(taskProxy, ReportLogType.Error, ReportLogType.Warning);
					taskProxy.SetAttributeValue("application/x-attribute.plugin-operation-in-progress",
						CultureInfo.InvariantCulture, null);
					contextToken.Context.Behaviours.ReleaseBehaviour.ExecuteAutoTransitions(taskProxy.PrimaryEntity);
					contextToken.Context.Storage.Maintain();
					importEndedAction?.Invoke();
				});
			}
			else if (importer != null)
			{
				// The import is begun on the selection context, which may be a storage context
				// other than the settings one.
				var op = selectionContext.BeginImport(
					contextToken,
					importer,
					config,
					settings,
					new PluginOptions(eventLog, reportLog),
					() => { },
					asyncResult =>
					{
						// Each finishing step writes an information entry to the system event log,
						// so a stalled callback can be traced to its last completed step.
						LoggingUtility.LogInformation(systemEventLog, 0,
							"Starting finish callback of importer '{Name}'",
							importer?.GetType().Name);
						try
						{
							try
							{
								// EndImport receives the task proxy along with the operation.
								selectionContext.EndImport(importer, asyncResult as IAsyncOperation, taskProxy);
							}
							catch (Exception ex)
							{
								settingsProxy.EventLog.LogException(ex, 0,
									"Ending the importer '" + importer?.GetType().Name + "' threw an exception.");
							}

							LoggingUtility.LogInformation(systemEventLog, 0, "EndImport done in importer '{Name}'",
								importer?.GetType().Name);
							// The converter work is wrapped separately so that a failure to start
							// it is logged and the task is still finished below.
							try
							{
								var currentUserName = settingsProxy.Context.Storage.CurrentUserName;
								var currentUserEntity = settingsProxy.Context.Storage.CurrentUserEntity;

								ThreadManager.RunInNewThread(() =>
								{
									ServiceLocator.Current
										.RegisterInstance(
											(IUserService) new FixedUserService(currentUserName, currentUserEntity));
									ServiceLocator.Current
										.RegisterInstance<IContextService>(new FixedContextService(selectionContext,
											() => contextToken.Role));

									try
									{
										// Same converter condition as in the stateless path.
										var all = importer.ImportedEntities;
										if (all != null && all.Count > 0
										                && !string.IsNullOrEmpty(config.ConverterScript)
										                && contextToken.Context.Storage.TryGetObject(
											                config.ConverterScript,
											                out Converter converter))
										{
											converter.Run(all);
										}
									}
									catch (Exception ex)
									{
										eventLog.LogException(ex);
										if (!ReferenceEquals(selectionContext, settingsProxy.Context))
										{
											selectionContext.Dispose();
										}
									}
								}, true, false, true, null, nameof(PluginBehaviour.StartImport));
							}
							catch (Exception e)
							{
								LoggingUtility.LogError(systemEventLog, 0,
									"Converting after importer '{Name}' threw an exception: {Message}",
									importer?.GetType().Name, e.Message);
							}

							LoggingUtility.LogInformation(systemEventLog, 0,
								"After import converter done in importer '{Name}'",
								importer?.GetType().Name);

							// As in the export path and the stateless import path, the report is
							// written here before the task is released.
							reportLog.WriteReport(taskProxy, ReportLogType.Error, ReportLogType.Warning);
							taskProxy.SetAttributeValue("application/x-attribute.plugin-operation-in-progress",
								CultureInfo.InvariantCulture, null);
							contextToken.Context.Behaviours.ReleaseBehaviour.ExecuteAutoTransitions(taskProxy
								.PrimaryEntity);

							LoggingUtility.LogInformation(systemEventLog, 0, "task set to done in importer '{Name}'",
								importer?.GetType().Name);

							// Storage maintenance runs after every import, before the end action
							// is invoked.
							contextToken.Context.Storage.Maintain();

							LoggingUtility.LogInformation(systemEventLog, 0, "maintain started in importer '{Name}'",
								importer?.GetType().Name);
							importEndedAction?.Invoke();
							LoggingUtility.LogInformation(systemEventLog, 0,
								"importEndedAction invoked in importer '{Name}'",
								importer?.GetType().Name);
						}
						catch (Exception e)
						{
							LoggingUtility.LogError(systemEventLog, 0,
								"finish callback of '{Name}' threw an exception: {Message}", importer?.GetType().Name,
								e.Message);
						}
						finally
						{
							// Removes the operation in every case, as in the export path.
							DictionaryUtility.TryRemove(this._operations, taskProxy.Id);
						}
					}
				);
				this._operations.AddOrUpdate(taskProxy.Id, op, (k, v) => op);
			}

			return new OperationDataResult<IEnumerable<FacetViewSelection>>(null, OperationResultType.Success,
				Resources.OpResult_ImportStarted);
		}

		/// <summary>
		/// Adds a setting only when no setting with the same name exists, so calling it for a
		/// setting already in the collection does nothing.
		/// </summary>
		private void AddSetting(SettingCollection pluginSettingCollection, Setting setting)
		{
			if (pluginSettingCollection == null || setting == null)
			{
				return;
			}

			if (!pluginSettingCollection.Any(s => s.Name == setting.Name))
			{
				pluginSettingCollection.AddSetting(setting);
			}
		}

		/// <summary>
		/// Copies values from the plugin configuration into the plugin's settings and records each
		/// one in preConfiguredSettings, which ValidateSettings uses to decide which required
		/// settings are still missing.
		/// </summary>
		private void DeterminePreConfiguredSettings(ProxyBase settingsProxy, PluginConfiguration config,
			string firstType, SettingCollection pluginSettingCollection,
			Dictionary<string, Setting> preConfiguredSettings)
		{
			if (config != null && config.Settings != null)
			{
				PluginConfiguration.PluginSettings pluginSetting = null;
				// The settings block whose Type equals the type of the first selected entity wins,
				// compared with the method's entry comparer.
				if (!String.IsNullOrWhiteSpace(firstType))
				{
					pluginSetting = config.Settings.FirstOrDefault(
						x => settingsProxy.Context.Method.MethodEntryComparer.Equals(x.Type, firstType));
				}

				// Without a type-specific block, the block with an empty Type serves as the
				// default.
				if (pluginSetting == null)
				{
					pluginSetting = config.Settings.FirstOrDefault(x => String.IsNullOrEmpty(x.Type));
				}

				if (pluginSetting != null && pluginSetting.Settings != null)
				{
					var dataFolder = ApplicationPaths.DataFolder;

					// Only values whose culture is the data culture's two-letter language, or that
					// have no culture, are used; with German data culture, values for "de" and
					// culture-less values apply and "en" values are skipped.
					foreach (var keyValueSetting in pluginSetting.Settings.Where(x =>
						         ExternalServices.GetDataCulture().TwoLetterISOLanguageName
							         .Equals(x.CultureName, StringComparison.InvariantCultureIgnoreCase) ||
						         String.IsNullOrEmpty(x.CultureName)))
					{
						var pcSetting = pluginSettingCollection.GetSetting(keyValueSetting.Name);
						if (pcSetting != null)
						{
							var settingValue = keyValueSetting.Value;

							var settingType = pcSetting.GetSettingType();
							switch (settingType.BaseType)
							{
								// Configured paths are relative to the data folder. Each decoded
								// path is joined with it, so "in/a.xml" becomes the data folder
								// plus "in/a.xml"; Path.Combine returns rooted paths unchanged.
								case "file-path":
									var filePaths = new List<string>();
									foreach (var filePath in
										SettingType.DecodeFilePaths(settingValue, settingType.SubType == "multi-file"))
									{
										filePaths.Add(System.IO.Path.Combine(dataFolder, filePath));
									}

									settingValue = SettingType.EncodeFilePaths(filePaths);

									break;
								// Folder paths are joined with the data folder the same way,
								// always decoded as a single path.
								case "folder-path":
									var folderPaths = new List<string>();
									foreach (var folderPath in
										SettingType.DecodeFolderPaths(settingValue, false))
									{
										folderPaths.Add(System.IO.Path.Combine(dataFolder, folderPath));
									}

									settingValue = SettingType.EncodeFolderPaths(folderPaths);

									break;
							}

							pcSetting.Value = settingValue;
							preConfiguredSettings[keyValueSetting.Name] = pcSetting;
						}
						else
						{
							pcSetting = new Setting(keyValueSetting.Name);
							pcSetting.SetSettingType(SettingType.CreateTextType(true));
							pcSetting.Value = keyValueSetting.Value;
							preConfiguredSettings[keyValueSetting.Name] = pcSetting;
							pluginSettingCollection.AddSetting(pcSetting);
						}
					}
				}
			}

			// When the plugin declares this setting, it always receives the settings entity's
			// origin key, as a text setting, and overrides any configured value.
			if (pluginSettingCollection.Any(x => x.Name == "PrimarySettingsItemOriginKey"))
			{
				var setting = pluginSettingCollection.GetSetting("PrimarySettingsItemOriginKey");
				setting.SetSettingType(SettingType.CreateTextType(false));
				setting.Value = settingsProxy.PrimaryEntity.OriginKey;
				preConfiguredSettings[setting.Name] = setting;
				this.AddSetting(pluginSettingCollection, setting);
			}
		}

		/// <summary>
		/// Turns attribute values of the settings item and its related items into plugin settings.
		/// Attributes are visited entity by entity and later values replace earlier ones, so the
		/// settings entity, added last, wins for plain values while links are merged.
		/// </summary>
		private void DetermineProcessedDataRelatedSettings(ProxyBase settingsProxy,
			SettingCollection pluginSettingCollection, Dictionary<string, Setting> preConfiguredSettings)
		{
			var entities = new List<IEntity>();

			// Related entities are only collected when the settings entity is an item; otherwise
			// only its own attributes are read.
			if (settingsProxy.PrimaryEntity is IItem pItem)
			{
				foreach (var item in this.GetGlobalSettingItems())
				{
					// Global setting items are included only when Connect returns true for them.
					if (pItem.Connect(item))
					{
						entities.Add(item);
					}
				}

				entities.AddRange(pItem.GetConnectedSourceItems());
				entities.AddRange(pItem.GetConnectedTargetItems());
			}

			entities.Add(settingsProxy.PrimaryEntity);

			var attributes = entities.SelectMany(e => e.GetAttributes());

			foreach (var attribute in attributes)
			{
				// Only attributes whose type fits the setting-attribute pattern become settings;
				// the captured name is the setting name.
				var settingAttributeMatch = this._settingAttributeTypeExpression.Match(attribute.Type);
				if (settingAttributeMatch.Success)
				{
					var settingName = settingAttributeMatch.Groups["SettingName"].Value;
					// The name "LCID" marks the license-key case, which changes the selection type
					// created below and enables the older option format.
					var isLicenseKey = settingName.Equals("LCID", StringComparison.OrdinalIgnoreCase);
					var attributeType = settingsProxy.Context.Method.FindEntityType(attribute.Entity)
						?.AttributeTypes[attribute.Type];
					if (attributeType != null)
					{
						var setting = pluginSettingCollection.GetSetting(settingName);
						// A setting missing from the collection may still have been created by the
						// configuration step, so that one is reused.
						if (setting == null && preConfiguredSettings.ContainsKey(settingName))
						{
							setting = preConfiguredSettings[settingName];
						}

						switch (attributeType.DataType)
						{
							case AttributeDataType.Unknown:
							case AttributeDataType.Date:
							case AttributeDataType.Time:
							case AttributeDataType.Timespan:
							case AttributeDataType.Timestamp:
							case AttributeDataType.MultiLineText:
							case AttributeDataType.SingleLineText:
							case AttributeDataType.ConstNameReturn:
							case AttributeDataType.Html:
							case AttributeDataType.Password:
							case AttributeDataType.LinkedEntity:
							case AttributeDataType.Email:
							case AttributeDataType.PhoneNumber:
							case AttributeDataType.FaxNumber:
							case AttributeDataType.SkypeName:
							case AttributeDataType.SipAddress:
							case AttributeDataType.MaskedText:
								// Text-like types become a text setting holding the value
								// formatted with the invariant culture.
								if (setting == null)
								{
									setting = new Setting(settingName);
									setting.SetSettingType(SettingType.CreateTextType(true));
								}

								setting.Value =
									String.Format(CultureInfo.InvariantCulture, "{0}", attribute.Value);
								preConfiguredSettings[settingName] = setting;
								this.AddSetting(pluginSettingCollection, setting);
								break;
							case AttributeDataType.SelectionValue:
							{
								// Formatted without an explicit culture, so a null value gives an
								// empty string and is skipped below.
								var selectionAttributeValue = String.Format("{0}", attribute.Value);
								if (setting == null)
								{
									setting = new Setting(settingName);
									setting.SetSettingType(SettingType.CreateSelectionType(isLicenseKey));
								}

								var settingType = setting.GetSettingType();
								// The continue moves on to the next attribute, leaving this
								// setting unrecorded when it is not a selection or the value is
								// blank.
								if (settingType.BaseType != "selection" ||
								    String.IsNullOrWhiteSpace(selectionAttributeValue))
								{
									continue;
								}

								// For a simple selection, every option pointing at this setting is
								// set to "True" or "False" by name; with value "Csv", option "Csv"
								// becomes True and "Xml" False.
								if (settingType.SubType == "simple")
								{
									setting.Value = selectionAttributeValue;
									foreach (var subSetting in pluginSettingCollection)
									{
										var type = subSetting.GetSettingType();
										if (type.BaseType == "option" && type.SubType == "simple" &&
										    type.Properties.TryGetValue("selection", out var selection) &&
										    settingName == selection)
										{
											subSetting.Value =
												subSetting.Name == selectionAttributeValue
													? bool.TrueString
													: bool.FalseString;
											preConfiguredSettings[subSetting.Name] = subSetting;
											this.AddSetting(pluginSettingCollection, subSetting);
										}
									}
								}
								//Only used for backwards compatibility because new metadata is always simple
								else if (isLicenseKey)
								{
									// Creates an option named after the setting and value, for
									// example "LCID_X" for value "X", set to True.
									var optionSetting = new Setting(settingName + "_" + selectionAttributeValue);
									optionSetting.SetSettingType(SettingType.CreateOptionType(settingName));
									optionSetting.Value = bool.TrueString;
									preConfiguredSettings[optionSetting.Name] = optionSetting;
									this.AddSetting(pluginSettingCollection, optionSetting);
								}

								preConfiguredSettings[settingName] = setting;
								this.AddSetting(pluginSettingCollection, setting);
								break;
							}
							case AttributeDataType.MultiSelectionValue:
								if (setting == null)
								{
									setting = new Setting(settingName);
									setting.SetSettingType(
										SettingType.CreateSelectionType(true));
								}

								// Multi-selection values are cast to a string array and joined
								// with "||", so {"a","b"} becomes "a||b".
								setting.Value = String.Join("||", (string[]) attribute.Value);
								preConfiguredSettings[settingName] = setting;
								this.AddSetting(pluginSettingCollection, setting);
								break;
							case AttributeDataType.Integer:
							case AttributeDataType.Float:
								if (setting == null)
								{
									setting = new Setting(settingName);
									// A new number setting takes its limits from the attribute
									// type and is added before its value is set; an existing
									// setting is only updated in place.
									setting.SetSettingType(SettingType.CreateNumberType(attributeType.LowerLimit,
										attributeType.UpperLimit));
									this.AddSetting(pluginSettingCollection, setting);
								}

								// The invariant culture keeps the decimal point, so 1.5 becomes
								// "1.5" whatever the current culture.
								setting.Value =
									String.Format(CultureInfo.InvariantCulture, "{0}", attribute.Value);
								preConfiguredSettings[settingName] = setting;
								break;
							case AttributeDataType.Boolean:
								if (setting == null)
								{
									setting = new Setting(settingName);
									// Booleans become an option setting with no parent selection,
									// holding "True" or "False".
									setting.SetSettingType(SettingType.CreateOptionType(null));
									this.AddSetting(pluginSettingCollection, setting);
								}

								setting.Value =
									String.Format(CultureInfo.InvariantCulture, "{0}", attribute.Value);
								preConfiguredSettings[settingName] = setting;
								break;
							case AttributeDataType.LinksValue:
							{
								if (setting == null)
								{
									setting = new Setting(settingName);
									// An attribute type whose upper limit is not 1 yields a
									// multi-file path setting.
									setting.SetSettingType(
										SettingType.CreateFilePathType(attributeType.UpperLimit != 1, null, null,
											SettingType.WebHandlingType.Local));
									this.AddSetting(pluginSettingCollection, setting);
								}

								var linksValue = (attribute.Value as LinksValue);
								if (linksValue != null && linksValue.Links.IsNotEmpty())
								{
									// With no value yet, the links are encoded as the file path
									// list; otherwise they are appended to the decoded existing
									// paths and duplicates are dropped.
									if (setting.Value == null)
									{
										var filePaths = new List<object>();
										foreach (var link in linksValue.Links)
										{
											filePaths.Add(String.Format("{0}", link));
										}

										setting.Value = SettingType.EncodeFilePaths(filePaths);
									}
									else
									{
										var filePaths =
											SettingType.DecodeFilePaths(setting.Value, true).AsEnumerable().ToList();
										foreach (var link in linksValue.Links)
										{
											filePaths.Add(String.Format("{0}", link));
										}

										setting.Value =
											SettingType.EncodeFilePaths(filePaths.Distinct());
									}
								}

								preConfiguredSettings[settingName] = setting;
								//If setting already exist in the current settings add  us well
								var settingInCollection = pluginSettingCollection.GetSetting(settingName);
								// A setting of the same name already in the collection receives
								// the merged value instead of being replaced.
								if (settingInCollection != null)
								{
									settingInCollection.Value = setting.Value;
								}
								else
								{
									this.AddSetting(pluginSettingCollection, setting);
								}
							}
								break;
							case AttributeDataType.CombinedValue:
							case AttributeDataType.Calculated:
							case AttributeDataType.Color:
							case AttributeDataType.SearchQuery:
							// These data types have no setting mapping; the exception leaves
							// ValidateSettings and reaches the caller of StartExport or
							// StartImport.
							default:
								throw new NotSupportedException();
						}
					}
				}
			}
		}

		/// <summary>
		/// Reads the items of the "SystemAccounts" facet through its default view with a privileged
		/// token and caches them. While the facet is missing the cache stays empty and every call
		/// retries.
		/// </summary>
		private IEnumerable<IItem> GetGlobalSettingItems()
		{
			// The context registered with the context service takes precedence, which is how calls
			// from the import threads see the selection context.
			var context = ServiceLocator.Current.GetService<IContextService>()?.Current ?? this.Context;
			if (this._globalSettingsItems == null && context.Facets.ContainsKey("SystemAccounts"))
			{
				var systemAccountsFacet = context.Facets["SystemAccounts"];
				var contextToken = new ContextToken(
					context,
					ServiceLocator.Current.GetService<IContextService>()?.CurrentRole ?? Role.Unknown,
					context.Storage.CurrentUserEntity,
					systemAccountsFacet,
					systemAccountsFacet.Type.DefaultView,
					CancellationToken.None);
				contextToken = ContextToken.CreatePrivilegedContextToken(contextToken);

				this._globalSettingsItems = systemAccountsFacet.Type.DefaultView.DataSource
					.GetProxies(contextToken, null)
					.Select(p => p.PrimaryEntity)
					.OfType<IItem>()
					.ToList();
			}

			return this._globalSettingsItems ?? Enumerable.Empty<IItem>();
		}

		/// <summary>
		/// Resolves the plugin for a settings proxy. The entity's type must fit the setting-entity
		/// pattern, its ConfigName must name a plugin configuration, and the created instance must
		/// be a TPlugin. Every out value is reset first, so callers get null or default on failure,
		/// though entityType may already be set.
		/// </summary>
		private bool ValidatePlugin<TPlugin>(
			ProxyBase settingsProxy,
			out TPlugin plugin,
			out PluginConfiguration config,
			out IEntityType entityType) where TPlugin : IPlugin
		{
			plugin = default(TPlugin);
			config = null;
			entityType = null;

			if (settingsProxy == null)
			{
				return false;
			}

			if (settingsProxy.PrimaryEntity == null)
			{
				return false;
			}

			entityType = settingsProxy.Context.Method.FindEntityType(settingsProxy.PrimaryEntity);
			if (entityType == null)
			{
				return false;
			}

			var type = settingsProxy.PrimaryEntity.Type;
			var settingEntityTypeMatch = this._settingEntityTypeExpression.Match(type);
			if (!settingEntityTypeMatch.Success)
			{
				return false;
			}

			var configName = settingEntityTypeMatch.Groups["ConfigName"].Value;

			if (!settingsProxy.Context.PluginConfigurations.Configurations.TryGetValue(configName, out config))
			{
				return false;
			}

			// Called once per validation attempt; a plugin that does not implement TPlugin fails
			// here, which is how the stateless and begin/end attempts are told apart.
			if (this._pm.TryCreatePluginInstance(config.PluginName) is TPlugin pluginInstance)
			{
				plugin = pluginInstance;
				return true;
			}

			return false;
		}

		/// <summary>
		/// Validates a run and prepares everything it needs: the plugin, its configuration, the
		/// selection, the final settings XML and a new task. On success the task exists with the
		/// in-progress attribute set. On missing required settings the task is deleted, taskProxy
		/// is null and an error lists the setting names.
		/// </summary>
		private OperationDataResult<IEnumerable<FacetViewSelection>> ValidateSettings<TPlugin>(
			ContextToken contextToken,
			ContextToken settingsToken,
			ProxyBase settingsProxy,
			IEnumerable<ProxyBase> selection,
			string taskType,
			out TPlugin plugin,
			out PluginConfiguration config,
			out string settings,
			out IEnumerable<IEntity> newSelection,
			out IContext selectionContext,
			out ProxyBase taskProxy) where TPlugin : IPlugin
		{
			settings = null;
			newSelection = null;
			taskProxy = null;
			selectionContext = null;

			if (!this.ValidatePlugin(settingsProxy, out plugin, out config, out var entityType))
			{
				return new OperationDataResult<IEnumerable<FacetViewSelection>>(null, OperationResultType.Error,
					"The plugin was not valid!");
			}

			// When the settings entity type has the selection relation attribute, the entities
			// stored through SetSelection form the initial selection.
			if (entityType.AttributeTypes.ContainsKey(this._selectionAttributeType))
			{
				var context =
					new RelatedEntitiesContext() {RelationAttribute = this._selectionAttributeType};
				newSelection = context.Get(settingsToken, settingsProxy).Select(p => p.PrimaryEntity).ToList();
				// When the first selected entity belongs to a valid storage context of a
				// collection context, the selection becomes every entity of that storage and that
				// context is recorded as the selection context.
				if (contextToken.Context is IStorageCollectionContext sc)
				{
					var entity = newSelection.FirstOrDefault();
					var sbcontext = sc.GetStorageContext(entity);
					if (sbcontext != null && sbcontext.IsValid)
					{
						newSelection = sbcontext.Storage.GetAllEntities();
						selectionContext = sbcontext;
					}
				}
			}

			// Explicitly passed proxies are appended, skipping null proxies, null entities and
			// entities already selected.
			if (selection != null && selection.IsNotEmpty())
			{
				newSelection = newSelection ?? new List<IEntity>();
				foreach (var proxyBase in selection.Where(p => p != null))
				{
					var selectionEntity = proxyBase.PrimaryEntity;
					if (selectionEntity != null && !newSelection.Contains(selectionEntity))
					{
						(newSelection as List<IEntity>)?.Add(selectionEntity);
					}
				}
			}

			// The plugin's default XML settings are the base that configuration and attribute
			// values are written into.
			var pluginDefaultSettings = plugin.GetDefaultSettings();

			var builder = new SettingsBuilder();
			builder.FromXml(pluginDefaultSettings);
			var pluginSettingCollection = builder.ToSettingCollection();

			var preConfiguredSettings = new Dictionary<string, Setting>();
			// The first selected entity's type picks the type-specific configuration block.
			string firstType = newSelection?.FirstOrDefault()?.Type;
			this.DeterminePreConfiguredSettings(settingsProxy, config, firstType, pluginSettingCollection,
				preConfiguredSettings);
			// Runs after the configuration step, so attribute values replace configured values for
			// the same setting.
			this.DetermineProcessedDataRelatedSettings(settingsProxy, pluginSettingCollection, preConfiguredSettings);

			var attributes =
				new Dictionary<string, object>
				{
					["application/x-attribute.plugin-operation-in-progress"] = true
				};

			// The task hangs on the first explicitly selected entity, or on the settings entity
			// when none is given, and is owned by the current user.
			taskProxy = this.Context.Behaviours.TaskBehaviour.CreateTask(
				selection?.FirstOrDefault()?.PrimaryEntity ?? settingsProxy.PrimaryEntity,
				taskType, settingsProxy.Context.Storage.CurrentUserEntity, null, attributes);

			var requiredSettingCollection = new SettingCollection();
			foreach (var setting in pluginSettingCollection)
			{
				// Settings already filled above are never reported as missing.
				if (!preConfiguredSettings.ContainsKey(setting.Name))
				{
					var settingType = setting.GetSettingType();
					var settingTypeWebHandling = settingType.GetWebHandlingType(contextToken.Context.EventLog);
					var selectionContextService = selectionContext ?? settingsProxy.Context;
					// These three setting names are filled from the selection context when one
					// exists, else from the settings context.
					if (selectionContextService != null && setting.Name == "EvvitorWebBaseUrl")
					{
						setting.Value = selectionContextService.EvvitorWebAppUrl;
					}
					else if (selectionContextService != null && setting.Name == "EvvitorWebViewMode")
					{
						setting.Value = selectionContextService.EvvitorWebViewMode;
					}
					else if (selectionContextService != null && setting.Name == "EvvitorWebFileProtocolDownloadUrl")
					{
						setting.Value = selectionContextService.EvvitorWebFileProtocolDownloadUrl(contextToken);
					}
					else if (settingTypeWebHandling == SettingType.WebHandlingType.Download &&
					         this._exportTaskEntityType.AttributeTypes.ContainsKey(this._downloadAttributeType))
					{
						//Create download link
						var url =
							$"{taskProxy.Context.FileProtocols.Settings.FirstOrDefault().Key}://{taskProxy.PrimaryEntity.OriginKey}/{this._downloadAttributeType}";

						if (taskProxy.GetAttributeValue(this._downloadAttributeType) == null)
						{
							taskProxy.SetAttributeValue(this._downloadAttributeType, new LinksValue());
						}

						setting.Value = url;
					}
					else if (settingTypeWebHandling == SettingType.WebHandlingType.Upload &&
					         entityType.AttributeTypes.ContainsKey(this._uploadAttributeType))
					{
						var url =
							$"{settingsProxy.Context.FileProtocols.Settings.FirstOrDefault().Key}://{settingsProxy.PrimaryEntity.OriginKey}/{this._uploadAttributeType}";

						if (settingsProxy.GetAttributeValue(this._uploadAttributeType) == null)
						{
							settingsProxy.SetAttributeValue(this._uploadAttributeType, new LinksValue());
						}

						setting.Value = url;
					}
					else if (settingType != null && !StringComparer.InvariantCultureIgnoreCase
						         .Equals(settingType.BaseType, "folder-path") &&
					         setting.IsRequired)
					{
						requiredSettingCollection.AddSetting(setting);
					}
				}
			}

			// One missing required setting is enough to delete the new task and fail the attempt.
			if (requiredSettingCollection.Any(s => s.IsRequired))
			{
				this.Context.Storage.Delete(taskProxy.PrimaryEntity.PrimaryKey);
				taskProxy = null;
				return new OperationDataResult<IEnumerable<FacetViewSelection>>(null, OperationResultType.Error,
					"The settings was not valid. The following settings are required: {0}.",
					string.Join(", ", requiredSettingCollection.Select(s => s.Name)));
			}

			// The merged collection is written back through the same builder and returned as XML
			// with root element "Settings".
			builder.FromSettingCollection(pluginSettingCollection);
			settings = builder.ToXml("Settings");

			return new OperationDataResult<IEnumerable<FacetViewSelection>>(null, OperationResultType.Success);
		}

		/// <summary>
		/// Exposes one plugin option setting as a selectable value: key and name are the setting's
		/// name, display text comes from the setting, and two values are equal when their names
		/// match exactly.
		/// </summary>
		private class SelectionOption : ISelectableValue
		{
			private readonly Setting _option;

			public SelectionOption(Setting option) => this._option = option;

			public string Key => this.Name;
			public string Name => this._option.Name;
			public string RequiredLicense => null;
			public int SortOrder => 0;
			public IAttributeSymbol Symbol => null;
			public string TextKey => null;

			public bool Equals(ISelectableValue other) => this.Name.Equals(other.Name);
			public string GetDescription(CultureInfo culture) => this._option.Description;
			public string GetDisplayName(CultureInfo culture) => this._option.DisplayName;
			public string GetToolTip(CultureInfo culture) => this._option.Description;
		}
	}
}
