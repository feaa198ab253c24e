/*
 * Marks an entity as not deletable and read-only, or lifts that marking, as a release-cycle
 * workflow step. The marking also covers its association diagram and, for diagrams, the items
 * behind selected shapes. The required 'Mode' setting picks set or remove at construction. Each
 * target gets the same three attributes. When removing, a variant stays partly read-only unless it
 * is localized: element localization governs the read-only context, and flow localization governs
 * the collection context.
 */
using Evvitor.Base.Framework.BusinessObjects;
using Evvitor.Base.Framework.Configuration;
using Evvitor.Base.Framework.Exceptions;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using Evvitor.Base.Framework.FrameworkServices;

namespace Evvitor.Base.Framework.BehaviourProviders.ReleaseCycle.Actions
{
	/// <summary>
	/// Sets state to readonly for synchronization mechanism &amp; VK protection. Method specific implementation&amp;exceptions to the general workflow.
	/// </summary>
	public class ReadOnlyStateAction : WorkflowActionBase
	{
		/// <summary>
		/// True for 'set' and false for 'remove'; the value is fixed for the lifetime of the
		/// action.
		/// </summary>
		private readonly bool _setState;
		public ReadOnlyStateAction(WorkflowActionSettings settings)
		{
			if (settings == null) { throw new ParameterException(nameof(settings), ".ctor"); }

			if (!settings.TryGetValue("Mode", out var sValue))
			{
				throw new WorkflowActionException($"The setting 'Mode' of workflow action '{GetType().Name} is missing.");
			}

			switch (sValue.Value.ToLowerInvariant())
			{
				case("set"):
					_setState = true;
					break;
				case ("remove"):
					_setState = false;
					break;
				default:
					throw new WorkflowActionException($"Invalid value for setting 'Mode' of workflow action '{GetType().Name}.");
			}
		}

		public override bool Execute(Services.ContextService.IContext context, IEntity entity, IEntity parentEntity, IUser user, ReleaseCycleTransition transition)
		{
			if (context == null) { throw new ParameterException(nameof(context), nameof(Execute)); }
			if (entity == null) { throw new ParameterException(nameof(entity), nameof(Execute)); }
			if (user == null) { throw new ParameterException(nameof(user), nameof(Execute)); }

			var rcb = context.Behaviours.ReleaseBehaviour;
			// The localization flags are only queried for variants; for other entities they stay
			// false and are never consulted, because the isVariant test comes first.
			var isElementLocalized = false;
			var isFlowLocalized = false;
			var isVariant = rcb.IsVariant(entity);
			if (isVariant)
			{
				isElementLocalized = rcb.IsElementLocalized(entity);
				isFlowLocalized = rcb.IsFlowLocalized(entity);
			}
			entity.SetAttributeValue("application/x-attribute.is-not-deletable", _setState);
			// Trace: 'set' gives 3 and 1 whatever the entity. 'remove' on a non-variant gives 0
			// and 0. 'remove' on a variant that is element-localized but not flow-localized gives
			// 0 and 1.
			entity.SetAttributeValue("application/x-attribute.readonly-context", (ReadOnlyContext)(_setState ? 3 : isVariant && !isElementLocalized ? 3 : 0));
			entity.SetAttributeValue("application/x-attribute.readonly-collection-context", (ReadOnlyCollectionContext)(_setState || (isVariant && !isFlowLocalized) ? 1 : 0));

			if (entity.TryGetAssociationDiagram(out var associationDiagram))
			{
				associationDiagram.SetAttributeValue("application/x-attribute.is-not-deletable", _setState);
				associationDiagram.SetAttributeValue("application/x-attribute.readonly-context", (ReadOnlyContext)(_setState ? 3 : isVariant && !isElementLocalized ? 3 : 0));
				associationDiagram.SetAttributeValue("application/x-attribute.readonly-collection-context", (ReadOnlyCollectionContext)(_setState || (isVariant && !isFlowLocalized) ? 1 : 0));
			}

			// Entities that are not diagrams have no shapes to propagate to, so the step ends
			// here.
			var diagram = entity as IDiagram;
			if (diagram == null)
			{
				return true;
			}

			// Set the child shapes to readonly
			foreach (var item in diagram.GetShapes().Where(s => (ShapeUtility.IsStructureBuilding(s, null, false) && context.Method.GetDiagramShapeReference(s)?.Type != Method.ShapeRefType.Interface) || s.Item.Kind == ItemKind.CXN))
			{
				// Shapes chosen are structure-building ones not referencing an interface, plus
				// connections. Connections whose item type is unknown to the method or has no
				// attribute types are skipped.
				if (item.Item.Kind == ItemKind.CXN && (!context.Method.ItemTypes.TryGetValue(item.Item.Type, out var itemType) || itemType.AttributeTypes.IsEmpty()))
				{
					continue;
				}
				// The shape's child diagram is the target when one exists; otherwise the shape's
				// own item is used.
				var en = (IEntity)ShapeUtility.GetChildDiagram(item, null, context, user) ?? item.Item;

				var etype = rcb.GetReleaseCycleElementType(entity);
				#pragma warning disable CS0618
				en.SetAttributeValue("application/x-attribute.is-not-deletable", _setState);
				// For each child, localization is checked on the child itself, while isVariant
				// still comes from the parent entity.
				en.SetAttributeValue("application/x-attribute.readonly-context", (ReadOnlyContext)(_setState ? 3 : isVariant && !rcb.IsElementLocalized(en) ? 3 : 0));
				en.SetAttributeValue("application/x-attribute.readonly-collection-context", (ReadOnlyCollectionContext)(_setState || (isVariant && !rcb.IsFlowLocalized(en)) ? 1 : 0));
				#pragma warning restore CS0618
			}
			return true;
		}

		public override bool ExecuteActionAfterCopyOfParts() {
			return true;
		}
	}
}
