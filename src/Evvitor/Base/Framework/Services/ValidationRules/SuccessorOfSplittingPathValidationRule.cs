/*
 * Checks the branches of a split. For each structure-building shape of the configured checked type
 * with more than one structure-building target, every such target not of the configured successor
 * type yields one message. The checked shape's sources play no part. An empty sequence means the
 * rule does not apply: the item was rejected by ValidateConfigurationItem, no diagram is mapped,
 * or a shape type attribute is missing. Message severity comes from GetUnvalidatedResult.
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
    /// Validation rule for checking if the current selected shapes ShapeRefType is a succeeding ShapeRefType of a splitting path.
    /// </summary>
    public class SuccessorOfSplittingPathValidationRule : ValidationRuleBase
    {
        #region Properties

        /// <summary>
        /// The configuration entity type the overriding rule handles.
        /// </summary>
        public override string ConfigurationEntityType => "OTX_VALIDATION_RULE_SUCC_OF_SPLITTING_PATH";

        #endregion Properties

        #region Methods

        /// <inheritdoc />
        public override IEnumerable<OperationDataResult<IValidationRule>> Validate(IContext context, IUser user, ProxyBase proxy, IItem configurationItem)
        {
            if (!ValidateConfigurationItem(proxy, configurationItem, out var validatedProxy)) return Enumerable.Empty<OperationDataResult<IValidationRule>>();

            var diagram = validatedProxy?.GetMappedDiagram();
            if (diagram == null) return Enumerable.Empty<OperationDataResult<IValidationRule>>();

            var shapeRefTypeToCheck = configurationItem.GetAttributeValue<ShapeRefType?>("ATX_VALID_FOR_SHAPE_REF_TYPE", CultureInfo.InvariantCulture);
            if (!shapeRefTypeToCheck.HasValue) return Enumerable.Empty<OperationDataResult<IValidationRule>>();

            // Both attributes are parsed with the invariant culture, and the rule is skipped
            // rather than failed when either is unset.
            var successorShapeRefType = configurationItem.GetAttributeValue<ShapeRefType?>("ATX_SUCC_SHAPE_REF_TYPE", CultureInfo.InvariantCulture);
            if (!successorShapeRefType.HasValue) return Enumerable.Empty<OperationDataResult<IValidationRule>>();
            
            var result = new List<OperationDataResult<IValidationRule>>();

            foreach (var selectedShape in diagram.GetShapes().Where(s => s.HasShapeRefType(shapeRefTypeToCheck.Value) && s.IsStructureBuilding()))
            {
                var successors = selectedShape.GetConnectedTargetShapes().Where(s => s.IsStructureBuilding()).ToList();
                // A single target is a plain sequence rather than a split, so it is never checked.
                // Example: S with targets T1 of the successor type and T2 of another type reports
                // T2 only.
                if (successors.Count > 1)
                {
                    foreach (var shape in successors.Where(s => !s.HasShapeRefType(successorShapeRefType.Value)))
                    {
                        var entity = shape.GetPrimaryMappedEntity();
                        // With no mapped entity the shape decides the type, and the quoted name is
                        // empty since concatenating a null string yields nothing.
                        var entityType = context.Method.FindEntityType(entity ?? shape);
                        result.Add(GetUnvalidatedResult(configurationItem, 
                            this.GetLocalizedDisplayName(context.Storage) +
                            entityType.GetLocalizedDisplayName(context.Storage) +
                            " \"" + entity?.GetAttributeValueForDisplay(entityType.GetNamingAttributeTypeName() ?? "AT_NAME") + "\""));
                    }
                }
            }

            if (!result.IsEmpty()) return result;

            return new OperationDataResult<IValidationRule>(this).YieldThis();
        }

        #endregion Methods
    }
}
