/*
 * Manages task items that belong to other entities through a related-entity attribute. It creates
 * them from task-type settings objects, finds them, reassigns them and moves them between states.
 * The constructor takes the release behaviour from the context. It then copies attribute names,
 * state values and task type names from the settings, using a fixed default for each missing key;
 * most members read these properties, so they hold values only after construction with non-null
 * settings. State changes look up the entity's release-cycle element type to learn which attribute
 * holds the state, then write it inside a transaction. CreateTask and AssignedTo both resolve a
 * settings object from a task type through Types and storage: the first to fill in title,
 * description and type text, the second to drive an email.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;

using Evvitor.Base.Framework.BusinessObjects;
using Evvitor.Base.Framework.Configuration;
using Evvitor.Base.Framework.Exceptions;
using Evvitor.Base.Framework.FrameworkServices;
using Evvitor.Base.Framework.FrameworkServices.BusinessObjects;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Localization;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Services;
using Evvitor.Base.Framework.FrameworkServices.Storage.ApplicationLayer;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.FrameworkServices.Web;
using Evvitor.Base.Framework.Services.ContextService;
using Evvitor.Base.Framework.Storage;

using JetBrains.Annotations;

using IContext = Evvitor.Base.Framework.Services.ContextService.IContext;

namespace Evvitor.Base.Framework.Services
{
	[PublicAPI]
	public class TaskBehaviourBase : BehaviourBase
	{
		#region Fields

		/// <summary>
		/// Item type names from the method's item types that start with the prefix OTX_SYSTASK,
		/// filled by InitializeSettings; GetTasks searches these when the caller passes no type
		/// names.
		/// </summary>
		[NotNull]
		private readonly HashSet<string> _defaultTaskTypeNames =
			new HashSet<string>();
		/// <summary>
		/// Taken from the context in the constructor; it gives each entity's release-cycle element
		/// type, whose StateAttribute names the attribute that holds a task's state.
		/// </summary>
		[NotNull]
		private readonly ReleaseCycleBehaviourBase _releaseBehaviour;

		/// <summary>
		/// Stays null when the constructor receives null settings; Types reads through it.
		/// </summary>
		[CanBeNull]
		private TaskBehaviourSetting _settings;

		/// <summary>
		/// Maps a source state to the transitions added for it by AddTransition; several targets
		/// per source keep their insertion order, and duplicates are not filtered.
		/// </summary>
		[NotNull]
		private readonly IDictionary<string, List<TaskTransition>>
			_transitions = new Dictionary<string, List<TaskTransition>>();

		#endregion

		#region Constructors

		public TaskBehaviourBase([NotNull] IContext context,
			TaskBehaviourSetting settings)
			: base(context)
		{
			_releaseBehaviour = context.Behaviours.ReleaseBehaviour;

			InitializeSettings(settings);
		}

		#endregion

		#region Properties

		public string AttributeAssignedTo { get; protected set; }
		public string AttributeDescription { get; protected set; }
		/// <summary>
		/// Name of the attribute on a task that holds the origin key of the entity the task belongs
		/// to; AutoClose, DeleteTasks and GetTasks search by it, and CreateTask writes it.
		/// </summary>
		public string AttributeRelatedEntity { get; set; }
		public string AttributeResponsiblePerson { get; private set; }
		public string AttributeType { get; protected set; }
		/// <summary>
		/// IsUnderTaskManagement tests whether this string contains the entity's type name, and
		/// Create types new items with it; with the empty default, no non-empty type name matches.
		/// </summary>
		public string ItemType { get; protected set; }
		public string NoteItemType { get; private set; }
		/// <summary>
		/// Task type names searched by AutoClose and DeleteTasks, split from the ReleaseTaskTypes
		/// setting or else two fixed names.
		/// </summary>
		public HashSet<string> ReleaseTaskTypes { get; private set; }
		public string StateApproved { get; private set; }
		public string StateAutoClosed { get; private set; }
		public string StateDone { get; private set; }
		public string StateFinished { get; private set; }
		public string StateInProgress { get; private set; }
		public string StateRejected { get; private set; }
		public string StateToDo { get; private set; }
		/// <summary>
		/// Split from the TaskRecipients setting; an empty set when that key is missing.
		/// </summary>
		public HashSet<string> TaskRecipients { get; private set; }

		/// <summary>
		/// Forwards to the settings object given to the constructor, so it needs non-null settings
		/// there.
		/// </summary>
		public
			ReadOnlyDictionary
			<string, TaskType> Types
			=> _settings.Types;

		protected string AttributeCreatedBy { get; set; }
		protected string AttributeCreatedOn { get; set; }
		protected string AttributeFirstName { get; set; }
		protected string AttributeLastName { get; set; }
		protected string AttributeTaskDescriptionSetting { get; set; }
		protected string AttributeTaskTitleSetting { get; set; }
		/// <summary>
		/// Localization keys used by TextKeyReplacer in CreateTask; derived classes can override
		/// them.
		/// </summary>
		protected virtual string DescriptionTextKey => "TaskBehaviour.TaskDesc";
		protected virtual string TitleTextKey => "TaskBehaviour.TaskTitle";

		#endregion

		#region Other Methods

		/// <summary>
		/// Searches items of the release task types whose related-entity attribute matches the
		/// entity's origin key. It keeps those in state StateToDo whose task-type attribute is in
		/// types, or all of them when types is null or empty. Each one is marked as a passive
		/// action, gets the close mode stored on it and is then moved to StateAutoClosed.
		/// </summary>
		public void AutoClose([NotNull] IUser user, [NotNull] IEntity entity,
			IEnumerable<string> types = null,
			CloseOpenTasksMode closeOpenTasksMode = CloseOpenTasksMode.Approval)
		{
			if (user == null)
			{
				throw new ParameterException(nameof(user), nameof(AutoClose));
			}

			if (entity == null)
			{
				throw new ParameterException(nameof(entity), nameof(AutoClose));
			}

			var storage = entity.Storage;
			// FindEntities takes lists, so the single attribute name and the invariant culture are
			// wrapped into one-element lists with YieldThis; the owner's origin key is passed as
			// the value to search for.
			var releaseTaskTypeNames = ReleaseTaskTypes.ToList();
			var releaseTaskTypeAttribute = AttributeRelatedEntity.YieldThis().ToList();
			var culture = CultureInfo.InvariantCulture.YieldThis().ToList();
			var ownerOriginKey = entity.OriginKey;

			var openTasks = storage
				.FindEntities<IItem>(null,
					releaseTaskTypeNames,
					releaseTaskTypeAttribute, culture, ownerOriginKey)
				.Where(e =>
				{
					// The state attribute name can differ per element type, so it is looked up for
					// each item.
					var releaseCycleElementType =
						_releaseBehaviour.GetReleaseCycleElementType(e);

					return e
						.GetAttributeValue<string>(releaseCycleElementType.StateAttribute) ==
							StateToDo &&
							(types == null || types.IsEmpty() || CommonUtility.In(
								e.GetAttributeValue<string>("application/x-attribute.release-cycle.task-type", CultureInfo.InvariantCulture),
								types));
				});

			if (openTasks.IsEmpty())
			{
				return;
			}

			// openTasks is a lazy query, so IsEmpty above and this loop each run the search and
			// filter, and the state is checked again before changing it.
			foreach (var item in openTasks)
			{
				if (GetCurrentState(item) == StateToDo)
				{
					item.SetAttributeValue("application/x-attribute.release-cycle.is-passive-action", true);
					item.SetAttributeValue("application/x-attribute.release-cycle.close-open-tasks-mode", closeOpenTasksMode);
					// Each item is committed in its own transaction inside SetStateAutoClosed.
					SetStateAutoClosed(item);
				}
			}
		}

		/// <summary>
		/// True for administrators, or when the current user's origin key equals the origin key
		/// stored in AttributeAssignedTo on the entity.
		/// </summary>
		public virtual bool CanEdit([NotNull] IEntity entity)
		{
			if (entity == null)
			{
				throw new ParameterException(nameof(entity), nameof(CanEdit));
			}

			var user = GetCurrentUser();
			var originKey = entity.GetOriginKey(AttributeAssignedTo);

			return user.IsAdmin() || user.OriginKey.Equals(originKey);
		}

		/// <summary>
		/// Builds a new task of the given type for entity, assigned to assignedUser, inside one
		/// transaction, and returns a proxy for it. It returns null before creating anything when
		/// taskType is blank, storage is missing, entity has no proxy, the type has no settings
		/// object, or that object names no item type. The settings object supplies the item type
		/// plus the title, description and type texts. Auto transitions of the release behaviour
		/// run on the task after commit.
		/// </summary>
		public ProxyBase CreateTask([NotNull] IEntity entity,
			[NotNull] string taskType, [NotNull] IUser assignedUser,
			IEntity originTask = null,
			Dictionary<string, object> storageAttributesToSet = null)
		{
			if (entity == null)
			{
				throw new ParameterException(nameof(entity), nameof(CreateTask));
			}

			if (assignedUser == null)
			{
				throw new ParameterException(nameof(assignedUser), nameof(CreateTask));
			}

			if (string.IsNullOrWhiteSpace(taskType))
			{
				return null;
			}

			var storage = Context.Storage;
			if (storage == null)
			{
				return null;
			}

			var proxy = ProxyBase.Get(Context, entity);
			if (proxy == null)
			{
				return null;
			}

			using (var transaction = new TransactionScope(storage))
			{
				// The description attribute may be culture-invariant; storageAttributeCulture is
				// the culture used later to read and test it.
				var dataCulture = ExternalServices.GetDataCulture();
				var descriptionText = string.Empty;
				var userService = ServiceLocator.Current.GetService<IUserService>();
				// The assigner is the user service's current user when there is one; otherwise the
				// assigned user is written as creator below.
				var assignerUser = userService?.CurrentUserEntity;
				var descriptionAttributeType =
					Context.Method.GetAttributeType(AttributeDescription);
				var storageAttributeCulture =
					descriptionAttributeType?.IsInvariantCulture == true ?
						CultureInfo.InvariantCulture :
						dataCulture;
				var settingsObject = GetTaskSettingsObject(taskType);
				if (settingsObject == null)
				{
					return null;
				}

				var taskItemType = GetTaskItemType(settingsObject);
				if (string.IsNullOrWhiteSpace(taskItemType))
				{
					return null;
				}

				// Item types unknown to the method fall back to ItemKind.OBJ.
				var itemKind =
					Context.Method.ItemTypes.TryGetValue(taskItemType, out var itemTypeObject) ?
						itemTypeObject.DefaultKind :
						ItemKind.OBJ;
				var newTask = storage.CreateTransientItem(itemKind);
				newTask.Type = taskItemType;

				// Only item types that have a release-cycle element type get an initial state.
				if (Context.Behaviours.ReleaseBehaviour.TryGetReleaseCycleElementType(taskItemType,
					out var releaseCycleElementType))
				{
					newTask.SetAttributeValue(releaseCycleElementType.StateAttribute,
						releaseCycleElementType.InitialState);
				}

				// Storing the task type lets GetTaskSettingsObject(IItem) find the settings object
				// again later, as AssignedTo does.
				newTask.SetAttributeValue("application/x-attribute.release-cycle.task-type", CultureInfo.InvariantCulture, taskType);

				// Caller values are written after the state and task type but before the creation
				// fields below, so they can replace the first two but not the creator, assignee or
				// related entity.
				if (storageAttributesToSet != null)
				{
					foreach (var keyValuePair in storageAttributesToSet)
					{
						newTask.SetAttributeValue(keyValuePair.Key,
							CultureInfo.InvariantCulture, keyValuePair.Value);
					}
				}

				newTask.SetAttributeValue(AttributeCreatedOn, DateTime.UtcNow);
				newTask.SetOriginKeys(AttributeCreatedBy,
					(assignerUser ?? assignedUser).OriginKey);
				newTask.SetOriginKeys(AttributeAssignedTo, assignedUser.OriginKey);
				newTask.SetOriginKeys(AttributeRelatedEntity, entity.OriginKey);
				// Each name is read in invariant culture when its attribute type is
				// culture-invariant, else in the data culture; without an assigner both stay
				// empty.
				var assignerUserFirstNameAttributeType = assignerUser != null ?
						Context.Method.GetAttributeType(AttributeFirstName) : null;
				var assignerUserLastNameAttributeType = assignerUser != null ?
						Context.Method.GetAttributeType(AttributeLastName) : null;
				var assignerFirstName = assignerUser != null ?
						assignerUser.GetAttributeValue<string>( AttributeFirstName, assignerUserFirstNameAttributeType != null && assignerUserFirstNameAttributeType.IsInvariantCulture ?
									CultureInfo.InvariantCulture : ExternalServices.GetDataCulture()) :
						string.Empty;
				var assignerLastName = assignerUser != null ?
						assignerUser.GetAttributeValue<string>(AttributeLastName, assignerUserLastNameAttributeType != null && assignerUserLastNameAttributeType.IsInvariantCulture ?
							CultureInfo.InvariantCulture : ExternalServices.GetDataCulture()) :
						string.Empty;

				// Example: first name A and last name B give "A B" for [FROM]; if either is blank,
				// the user service's current user name is used instead.
				var currentUserName = !string.IsNullOrWhiteSpace(assignerFirstName) && !string.IsNullOrWhiteSpace(assignerLastName) ?
					$"{assignerFirstName} {assignerLastName}" :
					userService?.CurrentUserName;

				// When continuing from an earlier task, a related item of type NoteItemType within
				// two relation levels supplies the description, which then stops the generated
				// description below from being set.
				if (originTask != null)
				{
					var noteItem = originTask.GetRelatedEntities(RelationTypes.Successor | RelationTypes.Predecessor, 2, false).FirstOrDefault(e => e.Type.Equals(NoteItemType));
					if (noteItem != null)
					{
						newTask.SetAttributeValue(AttributeDescription, storageAttributeCulture,
						noteItem.GetAttributeValue<string>(AttributeDescription, null, storageAttributeCulture));
					}
				}

				//Create replacer for the implemented base method
				string TextKeyReplacer(string key, CultureInfo c) =>
					Context.GetStrings(c).TryGet(s =>
						s.Localize(key, "[TYPE] '[TITLE]'"), "");

				// When the entity's proxy is a feedback, relatedProxy is the proxy of the element
				// it refers to and fills [RELATEDTITLE] and [RELATEDTYPE]; otherwise those
				// placeholders are replaced with null, which String.Replace treats as removal.
				ProxyBase relatedProxy = null;
				//Due to "Protected Element" related entity may be a feedback in such case we should try to get the real design element id  
				if (proxy.Context.Behaviours.FeedbackBehaviour?.IsFeedback(proxy.PrimaryEntity) == true)
				{
					var entityId = proxy.Context.Behaviours.FeedbackBehaviour.GetRelatedOriginEntityFromFeedback(proxy.PrimaryEntity);

					if (entityId != null)
					{
						relatedProxy = ProxyBase.Get(proxy.Context, entityId);
					}
				}

				// Fills in the placeholders for culture c. For example, "[TYPE] '[TITLE]'" for a
				// proxy named X whose type displays as Y becomes "Y 'X'", and the result then goes
				// through entity.Format. If text returns null, result is null.
				string TextReplacer(Func<CultureInfo, string> text, CultureInfo c)
				{
					var target = entity;
					var result = text(c)?.Replace("[TYPE]", proxy.ElementType?.GetLocalizedDisplayName(storage, c, CultureVariant.Standard, null))
						.Replace("[TITLE]", proxy.Name)
						.Replace("[MESSAGE]", descriptionText)
						.Replace("[RELATEDTITLE]", relatedProxy?.Name)
						.Replace("[RELATEDTYPE]", relatedProxy?.ElementType?.GetLocalizedDisplayName(storage, c, CultureVariant.Standard, null))
						.Replace("[FROM]", currentUserName);

					return target.Format(result, Context, c);
				}

				// The raw title and description per culture come either from localized texts under
				// TitleTextKey and DescriptionTextKey or from the settings object's title and
				// description setting attributes.
				Func<CultureInfo, string> taskTitleReplacer = null,
					taskDescriptionReplacer = null;
				if (settingsObject == null)
				{
					taskTitleReplacer = c => TextKeyReplacer(TitleTextKey, c);
					taskDescriptionReplacer = c => TextKeyReplacer(DescriptionTextKey, c);
				}
				else
				{
					taskTitleReplacer = c => string.Format(c, "{0}",
						settingsObject.GetAttributeValue(AttributeTaskTitleSetting, c));
					taskDescriptionReplacer = c => string.Format(c, "{0}",
						settingsObject.GetAttributeValue(AttributeTaskDescriptionSetting, c));
					// The type text is copied for each data culture, skipping cultures where the
					// settings object has none.
					foreach (var cultureInfo in Context.DataCultures)
					{
						var typeValue = settingsObject.GetAttributeValue<string>(AttributeType, cultureInfo);

						if (!string.IsNullOrWhiteSpace(typeValue))
						{
							newTask.SetAttributeValue(AttributeType, cultureInfo, typeValue);
						}
					}
				}

				// The title is built per culture by the delegate rather than once.
				newTask.SetInitialNamingAttributeValue(c =>
						TextReplacer(taskTitleReplacer, c));

				// The description is filled only when it is still blank in
				// storageAttributeCulture, so a value taken from a note item is kept.
				if (string.IsNullOrWhiteSpace(newTask.GetAttributeValue<string>(AttributeDescription, storageAttributeCulture)))
				{
					newTask.SetAttributeValue(AttributeDescription, c =>
						TextReplacer(taskDescriptionReplacer, c));
				}

				newTask.SetAttributeValue("ATX_REASON_FOR_REVISION", CultureInfo.InvariantCulture, entity.GetAttributeValue("ATX_REASON_FOR_REVISION", CultureInfo.InvariantCulture));
				newTask.SetAttributeValue("ATX_REASONS_FOR_REVISION", CultureInfo.InvariantCulture, entity.GetAttributeValue("ATX_REASONS_FOR_REVISION", CultureInfo.InvariantCulture));

				// New tasks are marked not deletable; SetStateDone and SetStateFinished clear this
				// flag again.
				newTask.SetAttributeValue("application/x-attribute.is-not-deletable", true);

				transaction.Commit();

				_releaseBehaviour.ExecuteAutoTransitions(newTask);

				return ProxyBase.GetOrCreate(Context, newTask);
			}
		}

		/// <summary>
		/// Deletes every item of the release task types whose related-entity attribute matches the
		/// entity's origin key, whatever its state, using the same search as AutoClose.
		/// </summary>
		public void DeleteTasks([NotNull] IEntity entity)
		{
			if (entity == null)
			{
				throw new ParameterException(nameof(entity), nameof(DeleteTasks));
			}

			var storage = entity.Storage;
			var releaseTaskTypeNames = ReleaseTaskTypes.ToList();
			var releaseTaskTypeAttribute = AttributeRelatedEntity.YieldThis().ToList();
			var culture = CultureInfo.InvariantCulture.YieldThis().ToList();
			var ownerOriginKey = entity.OriginKey;

			var relatedTasks = storage
				.FindEntities<IItem>(null,
					releaseTaskTypeNames,
					releaseTaskTypeAttribute, culture, ownerOriginKey);

			storage.Delete(relatedTasks);
		}

		/// <summary>
		/// Finds items of typeNames, or of the default OTX_SYSTASK types when typeNames is null,
		/// with a Contains filter for the entity's origin key on the related-entity attribute, then
		/// narrows them by assignee and state. An empty typeNames is passed through as it is and
		/// does not select the defaults. The result is a lazy sequence.
		/// </summary>
		[NotNull]
		public IEnumerable<IItem> GetTasks([NotNull] IEntity relatedEntity,
			IUser user = null, string state = null,
			IEnumerable<string> typeNames = null)
		{
			var tasks = Context.Storage
				.FindEntities(null, -1, new[] { typeof(IItem) },
					typeNames ?? _defaultTaskTypeNames,
					new ViewAttributeFilter(AttributeRelatedEntity,
						relatedEntity.OriginKey,
						ViewAttributeFilter.ViewAttributeFilterOperator.Contains),
					null, null, null, null,
					LastVersionStrategy.DetectFromRole, PermissionType.None)
				.OfType<IItem>();

			if (user != null)
			{
				tasks = tasks.Where(t => t.GetOriginKey("ATX_ASSIGNED_TO") ==
					user.OriginKey);
			}

			if (!string.IsNullOrWhiteSpace(state))
			{
				tasks = tasks.Where(t =>
					t.GetAttributeValue<string>("ATX_TASK_STATUS") == state);
			}

			return tasks;
		}

		/// <summary>
		/// Maps a close mode to the configured state value; any other mode gives null.
		/// </summary>
		public string GetTaskStateByCloseOpenTasksMode(CloseOpenTasksMode mode)
		{
			switch (mode)
			{
				case CloseOpenTasksMode.Approval:
					{
						return StateApproved;
					}

				case CloseOpenTasksMode.Rejection:
					{
						return StateRejected;
					}

				case CloseOpenTasksMode.AutoClose:
					{
						return StateAutoClosed;
					}

				default:
					{
						return null;
					}
			}
		}

		/// <summary>
		/// Unknown task type names give TaskType.Default rather than failing; only null throws.
		/// </summary>
		public TaskType GetTaskType([NotNull] string taskTypeString)
		{
			if (taskTypeString == null)
			{
				throw new ParameterException(nameof(taskTypeString), nameof(GetTaskType));
			}

			if (!Types.TryGetValue(taskTypeString, out var taskType))
			{
				taskType = TaskType.Default;
			}

			return taskType;
		}

		/// <summary>
		/// An entity counts as under task management when ItemType contains its type name, or else
		/// when its release-cycle element type has a transition, known to the release behaviour,
		/// whose source state is StateToDo. An entity without a type gives false, and so does a
		/// non-matching entity without a release-cycle element type.
		/// </summary>
		public bool IsUnderTaskManagement([NotNull] IEntity entity)
		{
			if (entity == null)
			{
				throw new ParameterException(nameof(entity), nameof(IsUnderTaskManagement));
			}

			// The method model is taken from the entity's own storage, not from this behaviour's
			// Context.
			var method = entity.Storage.GetFromApplicationLayerStorage(als => als.Context.Method);
			var type = method.FindEntityType(entity);

			if (type == null)
			{
				return false;
			}

			var isTask = !string.IsNullOrEmpty(type.Name) && ItemType.Contains(type.Name);

			if (!isTask && _releaseBehaviour != null)
			{
				var releaseCycleElementType = _releaseBehaviour.GetReleaseCycleElementType(entity);

				if (releaseCycleElementType == null)
				{
					return false;
				}

				// OrderedTransitions keys are looked up in the release behaviour's transitions;
				// keys with no entry there do not count.
				isTask = releaseCycleElementType.OrderedTransitions.Any(x =>
				{
					if (!_releaseBehaviour.Transitions.TryGetValue(x.Key, out var transition))
					{
						return false;
					}

					if (transition.SourceState != StateToDo)
					{
						return false;
					}

					return true;
				});
			}

			return isTask;
		}

		/// <summary>
		/// Writes StateApproved and a read-only context for all in one transaction; a null entity,
		/// or one without a release-cycle element type, is ignored. First, each mandatory culture
		/// with no AT_NAME gets the value from the current UI culture.
		/// </summary>
		public void SetStateApproved(IEntity entity)
		{
			if (entity == null)
			{
				return;
			}

			var releaseCycleElementType = _releaseBehaviour.GetReleaseCycleElementType(entity);

			if (releaseCycleElementType == null)
			{
				return;
			}

			using (var transaction = new TransactionScope(entity.Storage))
			{
				foreach (var cultureInfo in Context.MandatoryCultures)
				{
					if (entity.GetAttributeValue("AT_NAME", cultureInfo) == null)
					{
						entity.SetAttributeValue("AT_NAME", cultureInfo,
							entity.GetAttributeValue("AT_NAME", CultureInfo.CurrentUICulture));
					}
				}

				entity.SetAttributeValue(releaseCycleElementType.StateAttribute, StateApproved);
				entity.SetAttributeValue("application/x-attribute.readonly-context",
					ReadOnlyContext.All);

				transaction.Commit();
			}
		}

		/// <summary>
		/// Same steps as SetStateApproved but with StateAutoClosed; AutoClose calls it for each
		/// open task.
		/// </summary>
		public void SetStateAutoClosed(IEntity entity)
		{
			if (entity == null)
			{
				return;
			}

			var releaseCycleElementType = _releaseBehaviour.GetReleaseCycleElementType(entity);

			if (releaseCycleElementType == null)
			{
				return;
			}

			using (var transaction = new TransactionScope(entity.Storage))
			{
				foreach (var cultureInfo in Context.MandatoryCultures)
				{
					if (entity.GetAttributeValue("AT_NAME", cultureInfo) == null)
					{
						entity.SetAttributeValue("AT_NAME", cultureInfo,
							entity.GetAttributeValue("AT_NAME", CultureInfo.CurrentUICulture));
					}
				}

				entity.SetAttributeValue(releaseCycleElementType.StateAttribute,
					StateAutoClosed);
				entity.SetAttributeValue("application/x-attribute.readonly-context", ReadOnlyContext.All);

				transaction.Commit();
			}
		}

		/// <summary>
		/// Unlike the approved and auto-closed paths, done and finished clear the not-deletable
		/// flag set by CreateTask and do not fill in missing names.
		/// </summary>
		public void SetStateDone(IEntity entity)
		{
			if (entity == null)
			{
				return;
			}

			var releaseCycleElementType = _releaseBehaviour.GetReleaseCycleElementType(entity);

			if (releaseCycleElementType == null)
			{
				return;
			}

			using (var transaction = new TransactionScope(entity.Storage))
			{
				entity.SetAttributeValue(releaseCycleElementType.StateAttribute,
					StateDone);
				entity.SetAttributeValue("application/x-attribute.is-not-deletable", false);
				entity.SetAttributeValue("application/x-attribute.readonly-context", ReadOnlyContext.All);

				transaction.Commit();
			}
		}

		/// <summary>
		/// Same steps as SetStateDone, writing StateFinished.
		/// </summary>
		public void SetStateFinished(IEntity entity)
		{
			if (entity == null)
			{
				return;
			}

			var releaseCycleElementType = _releaseBehaviour.GetReleaseCycleElementType(entity);

			if (releaseCycleElementType == null)
			{
				return;
			}

			using (var transaction = new TransactionScope(entity.Storage))
			{
				entity.SetAttributeValue(releaseCycleElementType.StateAttribute,
					StateFinished);
				entity.SetAttributeValue("application/x-attribute.is-not-deletable", false);
				entity.SetAttributeValue("application/x-attribute.readonly-context", ReadOnlyContext.All);

				transaction.Commit();
			}
		}

		/// <summary>
		/// Writes StateRejected and a read-only context for all in one transaction; a null entity
		/// is ignored.
		/// </summary>
		public void SetStateRejected(IEntity entity)
		{
			if (entity == null)
			{
				return;
			}

			var releaseCycleElementType = _releaseBehaviour.GetReleaseCycleElementType(entity);

			using (var transaction = new TransactionScope(entity.Storage))
			{
				entity.SetAttributeValue(releaseCycleElementType.StateAttribute,
					StateRejected);
				entity.SetAttributeValue("application/x-attribute.readonly-context", ReadOnlyContext.All);

				transaction.Commit();
			}
		}

		/// <summary>
		/// Reassigns a task to user, which only the currently assigned user or an administrator may
		/// do; anyone else gets an ApplicationException. The first reassignment stores the previous
		/// assignee's origin key in the original-assigned-to attribute, and later ones keep that
		/// value. When email is enabled and both a settings object and a proxy of the related
		/// entity exist, an email is prepared for the new assignee. No transaction is opened here.
		/// </summary>
		internal void AssignedTo([NotNull] IEntity entity, [NotNull] IUser user)
		{
			if (entity == null)
			{
				throw new ParameterException(nameof(entity), nameof(AssignedTo));
			}

			if (user == null)
			{
				throw new ParameterException(nameof(user), nameof(AssignedTo));
			}

			var currentUser = UserService.CurrentUserEntity;
			var assignedUserOriginKey =
				entity.GetOriginKey(AttributeAssignedTo);

			if (currentUser.OriginKey != assignedUserOriginKey &&
				!currentUser.IsAdmin())
			{
				throw new ApplicationException(
					"Only the current assigned user can change the attribute.");
			}

			var originalAssignedTo = entity.GetAttributeValue<string>("application/x-attribute.original-assigned-to",
				CultureInfo.InvariantCulture);
			if (string.IsNullOrWhiteSpace(originalAssignedTo))
			{
				entity.SetAttributeValue("application/x-attribute.original-assigned-to",
					CultureInfo.InvariantCulture,
					assignedUserOriginKey);
			}

			entity.SetOriginKeys(AttributeAssignedTo, user.OriginKey);

			var originRelatedEntityKey =
				entity.GetOriginKey(AttributeRelatedEntity);
			var storage = entity.Storage;
			var relatedEntity =
				storage.LoadByOriginKey<IEntity>(originRelatedEntityKey);
			var proxy = ProxyBase.Get(Context, relatedEntity);
			var additionalTextReplacements =
				new SortedDictionary<string, Func<CultureInfo, string>>();

			// The link replacements are delegates that ignore the culture, so a permalink is made
			// only when one is called.
			if (storage != null && proxy != null)
			{
				additionalTextReplacements["[Link:Process]"] = _ =>
					GetPermaLink(Context, proxy, "Facet", "Index", proxy.FacetType.Name);
				additionalTextReplacements["[Link:ReleaseTask]"] = _ =>
					GetPermaLink(Context, proxy, "Facet", "Index", "SystemTasks");
			}

			// A non-item entity becomes null here, which GetTaskSettingsObject rejects with a
			// ParameterException.
			var settingsObject = GetTaskSettingsObject(entity as IItem);

			if (Context.Behaviours.EmailBehaviour != null &&
				Context.Behaviours.EmailBehaviour.IsEnabled &&
				settingsObject != null &&
				proxy != null)
			{
				Context.Behaviours.EmailBehaviour.PrepareAndSendEmail(proxy,
					settingsObject, additionalTextReplacements, user.OriginKey);
			}
		}

		/// <summary>
		/// Registers a transition from sourceState to targetState and creates the list for a new
		/// source on first use; blank states throw.
		/// </summary>
		protected void AddTransition([NotNull] string sourceState,
			[NotNull] string targetState)
		{
			if (string.IsNullOrWhiteSpace(sourceState))
			{
				throw new ParameterException(nameof(sourceState), nameof(AddTransition));
			}

			if (string.IsNullOrWhiteSpace(targetState))
			{
				throw new ParameterException(nameof(targetState), nameof(AddTransition));
			}

			if (!_transitions.ContainsKey(sourceState))
			{
				_transitions.Add(sourceState, new List<TaskTransition>());
			}

			_transitions[sourceState].Add(new TaskTransition(sourceState, targetState));
		}

		/// <summary>
		/// The base version creates a transient OBJ item typed ItemType and sets both out values to
		/// null.
		/// </summary>
		protected virtual IItem Create([NotNull] ProxyBase proxy, ProxyBase inputProxy,
			[NotNull] IDictionary<string, Func<CultureInfo, string>> additionalTextReplacements,
			[NotNull] CultureInfo dataCulture, [NotNull] IContext context,
			string assignedToAttribute, IUser assignedUser,
			out string recipientOriginKey,
			[CanBeNull] out ProxyBase relatedElementProxy)
		{
			var storage = proxy.GetStorage();
			var item = storage.CreateTransientItem(ItemKind.OBJ);
			item.Type = ItemType;

			recipientOriginKey = null;
			relatedElementProxy = null;

			return item;
		}

		/// <summary>
		/// Reads the entity's state from the attribute named by its release-cycle element type.
		/// </summary>
		[CanBeNull]
		protected string GetCurrentState([NotNull] IEntity entity)
		{
			if (entity == null)
			{
				throw new ParameterException(nameof(entity), nameof(GetCurrentState));
			}

			var releaseCycleElementType = _releaseBehaviour.GetReleaseCycleElementType(entity);

			return entity.GetAttributeValue<string>(releaseCycleElementType.StateAttribute);
		}

		protected IUser GetCurrentUser() => UserService.CurrentUserEntity;

		/// <summary>
		/// The settings object's task-type attribute, read in invariant culture, names the item
		/// type of tasks created from it.
		/// </summary>
		[CanBeNull]
		protected string GetTaskItemType([NotNull] IEntity settingsObject)
		{
			if (settingsObject == null)
			{
				throw new ParameterException(nameof(settingsObject), nameof(GetTaskItemType));
			}

			return settingsObject.GetAttributeValue<string>("application/x-attribute.release-cycle.task-type", CultureInfo.InvariantCulture);
		}

		/// <summary>
		/// Finds the settings object from the task type stored on an item; an item without a task
		/// type makes the string overload throw a ParameterException.
		/// </summary>
		protected IItem GetTaskSettingsObject([NotNull] IItem item)
		{
			if (item == null)
			{
				throw new ParameterException(nameof(item), nameof(GetTaskSettingsObject));
			}

			var context = Context;

			if (context == null)
			{
				return null;
			}

			var taskTypeString = item.GetAttributeValue<string>("application/x-attribute.release-cycle.task-type");
			var settingsObject = GetTaskSettingsObject(taskTypeString);

			return settingsObject;
		}

		/// <summary>
		/// Looks up the task type (Default when unknown) and loads its settings object by
		/// SettingKey, first from this context's storage, then from the base context's storage;
		/// returns null if neither has it.
		/// </summary>
		[CanBeNull]
		protected IItem GetTaskSettingsObject([NotNull] string taskTypeString)
		{
			if (string.IsNullOrWhiteSpace(taskTypeString))
			{
				throw new ParameterException(nameof(taskTypeString), nameof(GetTaskSettingsObject));
			}

			var context = Context;

			if (context == null)
			{
				return null;
			}

			var taskType = GetTaskType(taskTypeString);
			var settingsObject = context.Storage.LoadByOriginKey<IItem>(taskType.SettingKey);

			if (settingsObject == null && context.BaseContext != null)
			{
				settingsObject = context.BaseContext.Storage.LoadByOriginKey<IItem>(taskType.SettingKey);
			}

			return settingsObject;
		}

		/// <summary>
		/// Builds a permalink to the proxy's primary entity for the given controller, action and
		/// facet in the context's web view mode, gets or creates the stored permalink and returns
		/// its URL.
		/// </summary>
		[NotNull]
		private string GetPermaLink([NotNull] IContext context,
			[NotNull] ProxyBase proxy, string controllerId,
			string action, string facetTypeName)
		{
			var sampleLink = new PermaLinkProperties
			{
				ActionId = action,
				AreaId = "BasePlugin",
				ContextKey = proxy.PrimaryEntity.OriginKey,
				ControllerId = controllerId,
				FacetTypeName = facetTypeName,
				LinkToLatestVersion = false,
				RoleId = context.EvvitorWebViewMode
			};

			var link = PermaLinkUtility.GetOrCreatePermaLink(Context, sampleLink);

			return link.GetPermaLinkUrlString(context);
		}

		/// <summary>
		/// Null settings leave every property null and Types unusable. Otherwise each property is
		/// read from the settings key named in its call, or falls back to the default shown; list
		/// values are split into hash sets.
		/// </summary>
		private void InitializeSettings([CanBeNull] TaskBehaviourSetting settings)
		{
			if (settings == null)
			{
				return;
			}

			_settings = settings;

			// Clearing before the union keeps a repeated call from holding on to earlier names.
			_defaultTaskTypeNames.Clear();
			_defaultTaskTypeNames.UnionWith(Context.Method.ItemTypes.Keys.Where(key => key.StartsWith("OTX_SYSTASK")));

			ReleaseTaskTypes = settings.TryGetValue("ReleaseTaskTypes", out var releaseTaskTypesValue)
				? releaseTaskTypesValue.SplitValueToHashSet()
				: (new HashSet<string>(new[] { "OTX_SYSTASK_RELEASE", "OTX_SYSTASK_IFRELEASE" }));
			AttributeDescription = settings.TryGetValue("DescriptionAttribute", out var descriptionAttribute)
				? descriptionAttribute.Value
				: "ATX_TASK_DESCRIPTION";
			AttributeType = settings.TryGetValue("TypeAttribute", out var taskTypeAttribute)
				? taskTypeAttribute.Value
				: "ATX_TASK_TYPE";
			AttributeCreatedOn = settings.TryGetValue("CreatedOnAttribute", out var createdOnAttribute)
				? createdOnAttribute.Value
				: "ATX_CRT_ON";
			AttributeCreatedBy = settings.TryGetValue("CreatedByAttribute", out var createdByAttribute)
				? createdByAttribute.Value
				: "AT_CRT_BY";
			AttributeAssignedTo = settings.TryGetValue("AssignedToAttribute", out var assignedToAttribute)
				? assignedToAttribute.Value
				: "ATX_ASSIGNED_TO";
			AttributeResponsiblePerson = settings.TryGetValue("ResponsiblePersonAttribute",
				out var responsiblePersonAttribute)
				? responsiblePersonAttribute.Value
				: "AT_PERS_RESP";
			AttributeRelatedEntity = settings.TryGetValue("RelatedEntityAttribute",
				out var relatedEntityAttribute)
				? relatedEntityAttribute.Value
				: "ATX_RELATED_ENTITY";
			AttributeFirstName = settings.TryGetValue("FirstNameAttribute",
				out var firstNameAttribute)
				? firstNameAttribute.Value
				: "ATX_FIRST_NAME";
			AttributeLastName = settings.TryGetValue("LastNameAttribute",
				out var lastNameAttribute)
				? lastNameAttribute.Value
				: "ATX_LAST_NAME";
			NoteItemType = settings.TryGetValue("NoteItemType",
			out var noteItemType)
			   ? noteItemType.Value
			   : "OTX_STATE_CHANGE_NOTE";
			AttributeTaskTitleSetting = settings.TryGetValue("TaskTitleSettingAttribute", out var taskTitleSetting)
				? taskTitleSetting.Value
				: "ATX_TASK_NOTIFICATION_TITLE";
			AttributeTaskDescriptionSetting = settings.TryGetValue("TaskDescriptionSettingAttribute", out var taskDescriptionSetting)
				? taskDescriptionSetting.Value
				: "ATX_TASK_NOTIFICATION_DESCRIPTION";
			ItemType = settings.TryGetValue("ItemType",
				out var itemTypeAttribute)
				? itemTypeAttribute.Value
				: string.Empty;
			TaskRecipients = settings.TryGetValue("TaskRecipients",
				out var taskRecipients)
				? taskRecipients.SplitValueToHashSet()
				: new HashSet<string>();
			StateApproved = settings.TryGetValue("StateApproved",
				out var stateApprovedAttribute)
				? stateApprovedAttribute.Value
				: "AVTX_TASK_STATUS_RELEASE_APPROVED";
			StateRejected = settings.TryGetValue("StateRejected",
				out var stateRejectedAttribute)
				? stateRejectedAttribute.Value
				: "AVTX_TASK_STATUS_RELEASE_REJECTED";
			StateInProgress = settings.TryGetValue("StateInProgress",
				out var stateInProgressAttribute)
				? stateInProgressAttribute.Value
				: "AVTX_TASK_STATUS_INPROGRESS";
			StateFinished = settings.TryGetValue("StateFinished",
				out var stateFinishedAttribute)
				? stateFinishedAttribute.Value
				: "AVTX_TASK_STATUS_FINISHED";
			StateDone = settings.TryGetValue("StateDone",
				out var stateDoneAttribute)
				? stateDoneAttribute.Value
				: "AVTX_TASK_STATUS_DONE";
			StateToDo = settings.TryGetValue("StateToDo",
				out var stateToDoAttribute)
				? stateToDoAttribute.Value
				: "AVTX_TASK_STATUS_TODO";
			StateAutoClosed = settings.TryGetValue("StateAutoClosed",
				out var stateAutoClosedAttribute)
				? stateAutoClosedAttribute.Value
				: "AVTX_TASK_STATUS_AUTO_CLOSED";
		}

		#endregion
	}
}
