/*
 * Flags each rule shape in the element's diagram that has at most one structure-building
 * predecessor and at most one structure-building successor, so it neither splits nor joins the
 * flow. The result is one failure per such shape, or a single success result. A missing diagram
 * gives an empty sequence.
 */
namespace Evvitor.Base.Framework.Services.ValidationRules
{
    using System.Collections.Generic;
    using System.Linq;
    using Evvitor.Base.Framework.BusinessObjects;
    using Evvitor.Base.Framework.FrameworkServices.Configuration;
    using Evvitor.Base.Framework.FrameworkServices.Utilities;
    using Evvitor.Base.Framework.Method;
    using Evvitor.Base.Framework.Services.ContextService;

    /// <summary>
    /// Gateway Modelling Convention Validation Rule.
    /// </summary>
    public class GatewayModellingConventionValidationRule : ValidationRuleBase
    {
        /// <inheritdoc/>
        public override string ConfigurationEntityType => "OTX_VALIDATION_RULE_GATEWAY_MODELLING_CONVENTION";

        /// <inheritdoc/>
        public override IEnumerable<OperationDataResult<IValidationRule>> Validate(IContext context, IUser user, ProxyBase proxy, IItem configurationItem)
        {
            if (!ValidateConfigurationItem(proxy, configurationItem, out var validatedProxy))
            {
                return Enumerable.Empty<OperationDataResult<IValidationRule>>();
            }

            var diagram = validatedProxy?.GetMappedDiagram();
            if (diagram == null)
            {
                return Enumerable.Empty<OperationDataResult<IValidationRule>>();
            }

            var results = new List<OperationDataResult<IValidationRule>>();

            foreach (var shape in diagram.GetShapes().Where(s => s.HasShapeRefType(ShapeRefType.Rule) && s.IsStructureBuilding()))
            {
                // Example: a gateway with one incoming and two outgoing connections passes. One
                // incoming and one outgoing, or none at all, is reported. Neighbours are tested
                // with the method-aware IsStructureBuilding overload.
                if (shape.GetConnectedSourceShapes().Where(s => s.IsStructureBuilding(context.Method)).ToList().Count <= 1 &&
                    shape.GetConnectedTargetShapes().Where(s => s.IsStructureBuilding(context.Method)).ToList().Count <= 1)
                {
                    var entity = shape.GetPrimaryMappedEntity();
                    // Shapes without a mapped entity are looked up by the shape itself, and the
                    // quoted name is then empty.
                    var elementType = context.Method.FindEntityType(entity ?? (IEntity)shape);

                    // Append validation result for shape that doesn't fit the convention
                    results.Add(this.GetUnvalidatedResult(configurationItem, $"{this.GetLocalizedDisplayName(context.Storage)}{elementType.GetLocalizedDisplayName(context.Storage)} \"{entity?.GetAttributeValueForDisplay(elementType.GetNamingAttributeTypeName() ?? "AT_NAME")}\""));
                }
            }

            // Success is reported only when no rule shape broke the convention.
            return results.IsEmpty() ? StorageUtility.YieldThis(new OperationDataResult<IValidationRule>(this, OperationResultType.Success)) : results;
        }
    }
}
