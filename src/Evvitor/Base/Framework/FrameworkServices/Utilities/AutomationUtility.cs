/*
 * Runs automations described by an entity whose ATX_LINK attribute points to an XML file held by a
 * file protocol. RunAutomation opens that file, reads only its root element name, and dispatches
 * to the plugin path for "Tasks" or the converter path for "Converter". Each path deserializes the
 * file itself and hands a closure to CreateAndExecuteAutomationTask. That helper can create an
 * info task, sets up a report log, and runs the closure inline or on an AsyncOperation.
 * CanRunAutomation checks the entity-side preconditions without running anything, and
 * TryGetAutomationEntity resolves an id first as an origin key and then as an AT_ID value.
 */
using Evvitor.Base.Framework.BusinessObjects;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Automation;
using Evvitor.Base.Framework.FrameworkServices.Logging;
using Evvitor.Base.Framework.FrameworkServices.Configuration.StorageConverter;
using Evvitor.Base.Framework.FrameworkServices.Plugins;
using Evvitor.Base.Framework.Method;
using Evvitor.Base.Framework.Services;
using Evvitor.Base.Framework.Services.ContextService;
using Evvitor.Base.Framework.Utilities;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml;
using System.Xml.Serialization;

namespace Evvitor.Base.Framework.FrameworkServices.Utilities
{
	public static class AutomationUtility
	{
		#region private constants

		/// <summary>
		/// Attribute holding the automation's file links; CanRunAutomation only requires at least
		/// one link, while RunAutomation uses just the first.
		/// </summary>
		private const string LINK_ATTRIBUTE_TYPE_NAME = "ATX_LINK";

		#endregion private constants

		#region public methods

		public static bool CanRunAutomation(this IContext context, string automationOriginKey)
		{
			IEntity automationEntity = context.Storage.LoadByOriginKey<IEntity>(automationOriginKey);
			return context.CanRunAutomation(automationEntity);
		}

		/// <summary>
		/// True means the context, facet, entity type and link checks all passed; the linked file's
		/// existence and root element are not checked, so RunAutomation can still return an error
		/// afterwards.
		/// </summary>
		public static bool CanRunAutomation(this IContext context, IEntity automationEntity)
		{
			if (context == null || !context.IsValid)
			{
				return false;
			}

			if (!context.Rules.Facets.TryGetValue("Automation", out var automationElementTypeFacet))
			{
				return false;
			}

			// The entity is null when the string overload is given an unknown origin key.
			if (automationEntity == null || !automationElementTypeFacet.Type.ElementTypesByTypeString.TryGetValue(automationEntity.Type, out var _))
			{
				return false;
			}

			var atxLink = automationEntity.GetAttributeValue<LinksValue>(LINK_ATTRIBUTE_TYPE_NAME);
			if (atxLink == null || atxLink.Links.IsEmpty())
			{
				return false;
			}

			return true;
		}

		public static OperationDataResult<AutomationRunResult> RunAutomation(this IContext context, string automationOriginKey, AutomationRunOptions options, IEnumerable<IEntity> selectedEntities = null)
		{
			IEntity automationEntity = context.Storage.LoadByOriginKey<IEntity>(automationOriginKey);
			return context.RunAutomation(automationEntity, options, selectedEntities);
		}

		/// <summary>
		/// Each failed precondition returns an Error result instead of throwing; unlike
		/// CanRunAutomation, the Automation facet and entity type are not checked here.
		/// </summary>
		public static OperationDataResult<AutomationRunResult> RunAutomation(this IContext context, IEntity automationEntity, AutomationRunOptions options, IEnumerable<IEntity> selectedEntities = null, string inputFileName = null, byte[] inputFileData = null, string inputFileContentType = null)
		{
			if (context == null || !context.IsValid || automationEntity == null)
			{
				return new OperationDataResult<AutomationRunResult>(null, OperationResultType.Error);
			}

			var atxLink = automationEntity.GetAttributeValue<LinksValue>(LINK_ATTRIBUTE_TYPE_NAME);
			var link = atxLink?.Links.FirstOrDefault();
			if (link == null)
			{
				return new OperationDataResult<AutomationRunResult>(null, OperationResultType.Error, Resources.OpResult_InvalidOperation);
			}

			// The file system behaviour is only required here; the plugin path later uses it to
			// create its upload and download folders.
			var fileSystemBehaviour = context.Behaviours.FileSystemBehaviour;
			if (fileSystemBehaviour == null)
			{
				return new OperationDataResult<AutomationRunResult>(null, OperationResultType.Error, Resources.OpResult_InvalidOperation);
			}

			// The link's FileProtocolKey selects the protocol setting, and its Locator identifies
			// the file within that protocol.
			if (!context.FileProtocols.Settings.TryGetValue(link.Value.FileProtocolKey, out var fileProtocolSetting))
			{
				return new OperationDataResult<AutomationRunResult>(null, OperationResultType.Error, Resources.OpResult_InvalidOperation);
			}

			var fileProtocol = fileProtocolSetting.GetInstance();
			var fileProtocolFile = fileProtocol.GetFile(link.Value.Locator);
			if (fileProtocolFile == null)
			{
				return new OperationDataResult<AutomationRunResult>(null, OperationResultType.Error).AppendFormat(Resources.The_file_with_key_0_could_not_be_found_in_the_file_service, link.Value.Locator);
			}

			using Stream converterStream = fileProtocol.GetAsStream(fileProtocolFile.Key);
			// This stream is read only to find the root element; each executor opens its own
			// stream by key. If MoveToContent does not land on an element, the name stays empty
			// and falls to the default case.
			var rootElementName = string.Empty;
			using (var xReader = XmlReader.Create(converterStream))
			{
				if (xReader.MoveToContent() == XmlNodeType.Element)
				{
					rootElementName = xReader.Name;
				}
			}

			// The string switch is ordinal and case-sensitive, so a root named "tasks" is rejected
			// as an invalid automation file.
			switch (rootElementName)
			{
				case "Tasks":
					{
						// Only the plugin path receives the input file arguments; the string
						// overload of RunAutomation never supplies them.
						return ExecutePluginTask(context, fileProtocol, fileProtocolFile.Key, options, selectedEntities, inputFileName, inputFileData, inputFileContentType);
					}

				case "Converter":
					{
						return ExecuteConverterTask(context, fileProtocol, fileProtocolFile.Key, options, selectedEntities);
					}

				default:
					{
						return new OperationDataResult<AutomationRunResult>(null, OperationResultType.Error, Resources.OpResult_AutomationFileInvalid);
					}
			}
		}

		/// <summary>
		/// The cache key embeds the id, so each id is cached separately. The fallback search uses
		/// PermissionType.None and is limited to the OTX_AUTOMATION type.
		/// </summary>
		public static bool TryGetAutomationEntity(this IContext context, string automationId, out IEntity automationEntity)
		{
			return context.TryGetCachedEntity($"AutomationUtility.TryGetAutomationEntity({automationId})", () =>
			{
				// Is the automationId an origin key?
				IItem result = context.Storage.LoadByOriginKey<IItem>(automationId);

				// If not, maybe ID?
				if (result == null)
				{
					result = context.Storage.FindEntity<IItem>("AT_ID", automationId, PermissionType.None, "OTX_AUTOMATION");
				}

				return result;
			}, out automationEntity);
		}

		#endregion public methods

		#region private methods

		/// <summary>
		/// The result is created and given its data before the closure runs, so the closure can
		/// read r.Data.TaskProxy and r.Data.ReportLog. The caller's member name only labels the
		/// background thread.
		/// </summary>
		private static OperationDataResult<AutomationRunResult> CreateAndExecuteAutomationTask(IContext context, Action<ProxyBase, OperationDataResult<AutomationRunResult>, IEventLog, IReportLog> execution, AutomationRunOptions options, [System.Runtime.CompilerServices.CallerMemberName] string callerMemberName = "")
		{
			if (execution == null)
			{
				throw new ArgumentNullException(nameof(execution));
			}

			var result = new OperationDataResult<AutomationRunResult>();

			var currentUserEntity = context.Storage.CurrentUserEntity;
			// The entity type is used only to give a created info task its initial name.
			var infoTaskEntityType = context?.Method?.FindEntityType("OTX_SYSTASK_INFO_AUTOMATION");

			// The in-progress flag is set when the task is created and cleared to null after the
			// closure finishes, whether it succeeded or threw.
			var finalAttributesAndValues = new Dictionary<string, object>
			{
				["application/x-attribute.plugin-operation-in-progress"] = true
			};

			// Without CreateInfoTask, taskProxy is null; the closures may dereference it only when
			// CreateInfoTask is set, as the plugin path does when building folder paths.
			var taskProxy = options.CreateInfoTask ? context.Behaviours.TaskBehaviour.CreateTask(currentUserEntity, "AutomationInfoTask", currentUserEntity, storageAttributesToSet: finalAttributesAndValues) : null;

			var reportLog = new ReportLog();

			// The data is set up front, so an async caller already has the report log and task
			// proxy before the work finishes.
			result.SetData(new AutomationRunResult(null, reportLog, taskProxy));

			if (taskProxy?.PrimaryEntity is not null)
			{
				taskProxy.PrimaryEntity.SetInitialNamingAttributeValue(infoTaskEntityType.GetLocalizedDisplayName(context.Storage));
			}

			var infoLogic = new Action(() =>
			{
				var eventLog = new TaskEventLog(taskProxy);

				// Exceptions are caught, logged and turned into an Error result. In async mode
				// this changes the same result object the caller already holds, so a Success can
				// later become an Error.
				try
				{
					execution(taskProxy, result, eventLog, reportLog);
				}
				catch (Exception ex)
				{
					eventLog.LogException(ex, 0, Resources.UnexpectedError);

					result
						.SetType(OperationResultType.Error)
						.SetMessage(ex.Message);
				}

				// Because the catch swallows exceptions, the flag is cleared and auto transitions
				// run even after a failure.
				taskProxy?.SetAttributeValue("application/x-attribute.plugin-operation-in-progress", CultureInfo.InvariantCulture, (object)null);

				if (taskProxy is not null)
				{
					context.Behaviours.ReleaseBehaviour.ExecuteAutoTransitions(taskProxy.PrimaryEntity);
				}
			});

			// The Success "started" status is set before Start, so a fast-finishing closure's own
			// status cannot be overwritten by it afterwards.
			if (options.Async)
			{
				AsyncOperation asynOp = new(
					asyncCallback: null,
					context,
					new ThreadStart(infoLogic),
					name: "EVVITOR: AUTOMATION TASK: " + callerMemberName);

				result
					.SetType(OperationResultType.Success)
					.SetMessage(Resources.OpResult_AutomationStarted);

				asynOp.Start();
			}
			else
			{
				// In sync mode the returned result already reflects the closure's final outcome.
				infoLogic();
			}

			return result;
		}

		// Converter
		private static OperationDataResult<AutomationRunResult> ExecuteConverterTask(IContext context, IFileProtocol fileProtocol, string fileProtocolFileKey, AutomationRunOptions options, IEnumerable<IEntity> selectedEntities = null)
		{
			// The Storage assignment must happen before Run, since the deserialized converter does
			// not know the storage otherwise.
			using var converterStream = fileProtocol.GetAsStream(fileProtocolFileKey);
			var serializer = new XmlSerializer(typeof(Converter));
			var converter = (Converter)serializer.Deserialize(converterStream);

			converter.Storage = context.Storage;

			var result = CreateAndExecuteAutomationTask(context, (taskProxy, r, eventLog, reportLog) =>
			{
				var started = DateTime.UtcNow;

				var converterOptions = new ConverterOptions(eventLog, reportLog, options.AutomationParameters);

				eventLog.LogInformation(0, Resources.OpResult_AutomationStarted);

				// A null selection runs the converter over the whole storage; any non-null
				// selection, even an empty one, uses the entity overload.
				bool changed = selectedEntities == null ? converter.Run(context.Storage, converterOptions) :
														 converter.Run(selectedEntities, converterOptions);

				var ended = DateTime.UtcNow;

				var resultMessage = changed ? Resources.ConverterFinished : Resources.ConverterFinishedWithoutChanges;
				r
					.SetType(OperationResultType.Success)
					.SetMessage(resultMessage);

				// TimeSpan "G" gives the long general form, so 65.123 seconds is logged as
				// 0:00:01:05.1230000.
				eventLog.LogInformation(0, resultMessage + " ({Duration})", (ended - started).ToString("G"));
			}, options);

			return result;
		}

		// Plugin
		private static OperationDataResult<AutomationRunResult> ExecutePluginTask(IContext context, IFileProtocol fileProtocol, string fileProtocolFileKey, AutomationRunOptions options, IEnumerable<IEntity> selectedEntities, string inputFileName, byte[] inputFileData, string inputFileContentType)
		{
			using var atxStream = fileProtocol.GetAsStream(fileProtocolFileKey);
			var serializer = new XmlSerializer(typeof(Tasks));
			var tasks = (Tasks)serializer.Deserialize(atxStream);

			// The temporary protocol is chosen before any task is created, so a missing or
			// read-only protocol fails without leaving an info task behind. Storage is used with
			// an info task, Cache otherwise.
			IFileProtocol tempFileProtocol = null;
			if (options.CreateInfoTask)
			{
				if (context.FileProtocols.TryGetProtocol("Storage", out var storageFileProtocol) && storageFileProtocol.CanAdd)
				{
					tempFileProtocol = storageFileProtocol;
				}
				else
				{
					return new OperationDataResult<AutomationRunResult>(null, OperationResultType.Error, Resources.OpResult_InvalidOperation);
				}
			}
			else
			{
				if (context.FileProtocols.TryGetProtocol("Cache", out var cacheFileProtocol) && cacheFileProtocol.CanAdd)
				{
					tempFileProtocol = cacheFileProtocol;
				}
				else
				{
					return new OperationDataResult<AutomationRunResult>(null, OperationResultType.Error, Resources.OpResult_InvalidOperation);
				}
			}

			var result = CreateAndExecuteAutomationTask(context, (taskProxy, r, eventLog, reportLog) =>
			{
				// With an info task, both folders live under the task entity's origin key. Without
				// one, each folder gets its own fresh short GUID, so download and upload end up in
				// different cache folders.
				string downloadFolder = options.CreateInfoTask ? "Storage://" + taskProxy.PrimaryEntity.OriginKey + "/ATX_DOWNLOAD" :
																 "Cache://" + GuidUtility.ToShortGuidString(Guid.NewGuid());

				context.Behaviours.FileSystemBehaviour.CreateFolder(downloadFolder);

				string uploadFolder = options.CreateInfoTask ? "Storage://" + taskProxy.PrimaryEntity.OriginKey + "/ATX_UPLOAD" :
															   "Cache://" + GuidUtility.ToShortGuidString(Guid.NewGuid());

				context.Behaviours.FileSystemBehaviour.CreateFolder(uploadFolder);

				string attachmentFileName = null;

				// Null or zero-length data adds no file and leaves attachmentFileName null;
				// otherwise the added file's Uri is both linked into the upload folder and passed
				// to the tasks.
				if (inputFileData != null && inputFileData.Length > 0)
				{
					var addedFile = tempFileProtocol.Add(inputFileName, inputFileContentType, inputFileData);
					attachmentFileName = addedFile.Uri;

					context.Behaviours.FileSystemBehaviour.AddFileToFolder(uploadFolder, attachmentFileName);
				}

				// downloadFolder is passed by ref, so tasks.Run may replace it, and the possibly
				// changed value is what the success branch stores.
				var success = tasks.Run(context, ref downloadFolder, (eventLog, reportLog), options, selectedEntities, attachmentFileName, r.Data.TaskProxy);
				if (success)
				{
					// The data is rebuilt to add the download folder while keeping the same report
					// log and proxy; on failure the data keeps a null folder.
					r.SetData(new AutomationRunResult(downloadFolder, r.Data.ReportLog, r.Data.TaskProxy));

					r
						.SetType(OperationResultType.Success)
						.SetMessage(Resources.OperationSuccessful);
				}
				else
				{
					r
						.SetType(OperationResultType.Error)
						.SetMessage(Resources.OperationFailed);
				}
			}, options);

			return result;
		}

		#endregion private methods
	}
}
