/*
 * Flags diagram shapes that lead into a split. It looks at each structure-building shape of the
 * configured checked type that has at least one structure-building source and more than one
 * structure-building target. Each structure-building source of such a shape that is not of the
 * configured predecessor type produces one message. An empty sequence means the rule does not
 * apply: the item was rejected by ValidateConfigurationItem, no diagram is mapped, or a type
 * attribute is missing. Message severity follows the item's result type via GetUnvalidatedResult.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Evvitor.Base.Framework.BusinessObjects;
using Evvitor.Base.Framework.FrameworkServices;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Method;
using Evvitor.Base.Framework.Services.ContextService;
using Evvitor.Base.Framework.Storage;

namespace Evvitor.Base.Framework.Services.ValidationRules
{
	/// <summary>
	/// Validation rule for checking if the current selected shapes ShapeRefType is a preceding ShapeRefType of a splitting path.
	/// </summary>
	public class PredecessorOfSplittingPathValidationRule : ValidationRuleBase
	{
		#region Properties

		/// <summary>
		/// The configuration entity type the overriding rule handles.
		/// </summary>
		public override string ConfigurationEntityType => "OTX_VALIDATION_RULE_PRED_OF_SPLITTING_PATH";

		#endregion Properties

		#region Methods

		/// <inheritdoc />
		public override IEnumerable<OperationDataResult<IValidationRule>> Validate(IContext context, IUser user, ProxyBase proxy, IItem configurationItem)
		{
			if (!ValidateConfigurationItem(proxy, configurationItem, out var validatedProxy)) return Enumerable.Empty<OperationDataResult<IValidationRule>>();

			var diagram = validatedProxy?.GetMappedDiagram();
			if (diagram == null) return Enumerable.Empty<OperationDataResult<IValidationRule>>();

			// Both shape types must be set, and if either is missing the rule is skipped rather
			// than failed.
			var shapeRefTypeToCheck = configurationItem.GetAttributeValue<ShapeRefType?>("ATX_VALID_FOR_SHAPE_REF_TYPE", CultureInfo.InvariantCulture);
			if (!shapeRefTypeToCheck.HasValue) return Enumerable.Empty<OperationDataResult<IValidationRule>>();

			var predecessorShapeRefType = configurationItem.GetAttributeValue<ShapeRefType?>("ATX_PRED_SHAPE_REF_TYPE", CultureInfo.InvariantCulture);
			if (!predecessorShapeRefType.HasValue) return Enumerable.Empty<OperationDataResult<IValidationRule>>();

			var result = new List<OperationDataResult<IValidationRule>>();

			foreach (var selectedShape in diagram.GetShapes().Where(s => s.HasShapeRefType(shapeRefTypeToCheck.Value) && s.IsStructureBuilding()))
			{
				// Only structure-building neighbours count, on both sides; the list is
				// materialized because it is both tested for emptiness and iterated.
				var predecessors = selectedShape.GetConnectedSourceShapes().Where(s => s.IsStructureBuilding()).ToList();
				if (!predecessors.IsEmpty())
				{
					// Example: checked shape S has targets A and B (count 2) and sources P1 of the
					// predecessor type and P2 of another type, which gives one message, for P2. If
					// S had only target A, nothing would be reported.
					var successorCount = selectedShape.GetConnectedTargetShapes().Count(s => s.IsStructureBuilding());
					if (successorCount > 1)
					{
						foreach (var shape in predecessors.Where(s => !s.HasShapeRefType(predecessorShapeRefType.Value)))
						{
							var entity = shape.GetPrimaryMappedEntity();
							// Without a mapped entity the shape itself decides the type, and the
							// quoted name comes out empty because a null string concatenates as
							// nothing.
							var entityType = context.Method.FindEntityType(entity ?? shape);
							result.Add(GetUnvalidatedResult(configurationItem,
								this.GetLocalizedDisplayName(context.Storage) +
								entityType.GetLocalizedDisplayName(context.Storage) +
								" \"" + entity?.GetAttributeValueForDisplay(entityType.GetNamingAttributeTypeName() ?? "AT_NAME") + "\""));
						}
					}
				}
			}

			if (!result.IsEmpty()) return result;

			return new OperationDataResult<IValidationRule>(this).YieldThis();
		}

		#endregion Methods
	}
}
