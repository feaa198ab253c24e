/*
 * Describes one task shape of a release-cycle diagram. Most properties read attributes of the
 * shape's item each time they are accessed. The source and target states are found by asking the
 * diagram for the state shapes before and after the task. The token's context supplies storage,
 * attribute types and localized strings for the display-name properties, which build on raw key
 * properties such as AssignedTo, ChangerRole and the two state shapes. A task counts as completed
 * once the diagram has a successor state for it.
 */
using System;
using System.Globalization;
using Evvitor.Base.Framework;
using Evvitor.Base.Framework.BusinessObjects;
using Evvitor.Base.Framework.ComponentModel;
using Evvitor.Base.Framework.FrameworkServices;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Utilities;

namespace Evvitor.Base.Framework.Services
{
	public class ReleaseCycleTaskInfo
	{
		private readonly CultureInfo _culture;
		private readonly ContextToken _token;

		internal ReleaseCycleTaskInfo(ContextToken token, IShape taskShape, CultureInfo culture)
		{
			_token = token;
			Shape = taskShape;
			_culture = culture;
		}

		[EvvitorDocumentProperty(12)]
		public string ApprovedTaskType { get { return Shape.Item.GetAttributeValue<string>("application/x-attribute.release-cycle.on-approved-task-type"); } }

		[EvvitorDocumentProperty(10, TextKey = "AttributeType.ATX_ASSIGNED_TO")]
		public string AssignedTo { get { return RelatedEntitiesContext.GetOriginKey(Shape.Item, "ATX_ASSIGNED_TO", null); } }

		[EvvitorDocumentProperty(16)]
		public string AssignedToDisplayName { get { return ProxyBase.Get(_token.Context, _token.Context.Storage.LoadByOriginKey<IUser>(AssignedTo), null)?.Name; } }

		[EvvitorDocumentProperty(11)]
		public string ChangerRole { get { return Shape.Item.GetAttributeValue<string>("application/x-attribute.task-behaviour.user-attribute"); } }

		[EvvitorDocumentProperty(17)]
		public string ChangerRoleDisplayName { get { return _token.Context.Method.GetAttributeType(ChangerRole).GetLocalizedDisplayName(_token.Context.Storage, DataCulture); } }

		[EvvitorDocumentProperty(8, TextKey = "AttributeType.AT_CRT_BY")]
		public string CreatedBy { get { return RelatedEntitiesContext.GetOriginKey(Shape.Item, "AT_CRT_BY", null); } }

		[EvvitorDocumentProperty(7, TextKey = "AttributeType.ATX_CRT_ON")]
		public DateTime CreatedOn { get { return Shape.Item.GetAttributeValue<DateTime>("ATX_CRT_ON"); } }

		[EvvitorDocumentProperty(18, TextKey = "AttributeType.ATX_CRT_ON")]
		public string CreatedOnDisplay { get { return Shape.Item.GetAttributeValueForDisplay("ATX_CRT_ON", _culture); } }

		public CultureInfo DataCulture { get { return _culture ?? ExternalServices.GetDataCulture(); } }

		[EvvitorDocumentProperty(6, TextKey = "AttributeType.ATX_EXECUTION_MODE")]
		public string ExecutionMode { get { return Shape.Item.GetAttributeValue<string>("ATX_EXECUTION_MODE"); } }

		[EvvitorDocumentProperty(9, TextKey = "AttributeType.ATX_FINISHED_ON")]
		public DateTime FinishedOn { get { return Shape.Item.GetAttributeValue<DateTime>("ATX_FINISHED_ON"); } }

		[EvvitorDocumentProperty(19, TextKey = "AttributeType.ATX_FINISHED_ON")]
		public string FinishedOnDisplay { get { return Shape.Item.GetAttributeValueForDisplay("ATX_FINISHED_ON", _culture); } }

		/// <summary>
		/// True exactly when the diagram yields a successor state shape for this task; a null Shape
		/// makes it false.
		/// </summary>
		public bool IsCompleted { get { return TargetState != null; } }

		[EvvitorDocumentProperty(3, TextKey = "AttributeType.ATX_KEY")]
		public string Key { get { return Shape.Item.GetAttributeValue<string>("ATX_KEY"); } }

		[EvvitorDocumentProperty(1, TextKey = "AttributeType.AT_NAME")]
		public string Name { get { return Shape.Item.GetAttributeValue<string>("AT_NAME", DataCulture); } }

		[EvvitorDocumentProperty(13)]
		public string RejectedTaskType { get { return Shape.Item.GetAttributeValue<string>("application/x-attribute.release-cycle.on-rejected-task-type"); } }

		[EvvitorDocumentProperty(0)]
		public IShape Shape { get; }

		[EvvitorDocumentProperty(4)]
		public IShape SourceState
		{
			get
			{
				// Without a shape there is no diagram to ask, so null is returned.
				if (Shape == null)
				{
					return null;
				}
				return Shape.Diagram.GetPredecessorStateEventShapeFromTaskShape(Shape);
			}
		}

		[EvvitorDocumentProperty(14)]
		public string SourceStateDisplayName { get { return GetDisplayName(SourceState); } }

		[EvvitorDocumentProperty(2, TextKey = "AttributeType.ATX_TASK_STATUS")]
		public string State { get { return Shape.Item.GetAttributeValue<string>("ATX_TASK_STATUS"); } }

		[EvvitorDocumentProperty(5)]
		public IShape TargetState
		{
			get
			{
				if (Shape == null)
				{
					return null;
				}
				return Shape.Diagram.GetSuccessorStateEventShapeFromTaskShape(Shape);
			}
		}

		[EvvitorDocumentProperty(15)]
		public string TargetStateDisplayName { get { return GetDisplayName(TargetState); } }

		private string GetDisplayName(IShape shape)
		{
			// A null shape, a null item or a blank AT_ID all lead to an empty string rather than
			// null. Otherwise the id is localized under ValueType plus the id, so Draft is looked
			// up as ValueType.Draft.
			var name = shape?.Item?.GetAttributeValue<string>("AT_ID");

			if (string.IsNullOrWhiteSpace(name))
			{
				return string.Empty;
			}

			return _token.Context.GetStrings(DataCulture).Localize("ValueType." + name);
		}
	}
}
