/*
 * Reports each structure-building shape in the element's diagram that has no structure-building
 * successor and is not one of the configured end shape types. The result is one failure per such
 * shape, or a single success result. No diagram, or no configured end types, gives an empty
 * sequence, which is neither success nor failure.
 */
namespace Evvitor.Base.Framework.Services.ValidationRules
{
    using System.Collections.Generic;
    using System.Linq;
    using Evvitor.Base.Framework.BusinessObjects;
    using Evvitor.Base.Framework.FrameworkServices.Configuration;
    using Evvitor.Base.Framework.FrameworkServices.Utilities;
    using Evvitor.Base.Framework.Services.ContextService;

    /// <summary>
    /// Ends With Shape Validation Rule.
    /// </summary>
    public class EndsWithShapeValidationRule : ValidationRuleBase
    {
        /// <inheritdoc/>
        public override string ConfigurationEntityType => "OTX_VALIDATION_RULE_ENDS_WITH";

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

            var endsWithTypes = GetShapeRefTypes(configurationItem);
            // With no end types configured, every dead end would fail, so the rule produces
            // nothing at all.
            if (endsWithTypes == null || endsWithTypes.Length == 0)
            {
                return Enumerable.Empty<OperationDataResult<IValidationRule>>();
            }

            var results = new List<OperationDataResult<IValidationRule>>();

            // Example: in start → task → end, the start and the task continue to structure shapes,
            // and the end is skipped if its type is configured; a task linked only to a note is
            // reported.
            foreach (var shape in diagram.GetShapes().Where(s => s.IsStructureBuilding()))
            {
                // Skip shapes that continue to another structure-building shape or are of one of the specified end types
                if (shape.GetConnectedTargetShapes().Any(s => s.IsStructureBuilding()) ||
                    endsWithTypes.Any(r => shape.HasShapeRefType(r)))
                {
                    continue;
                }

                var entity = shape.GetPrimaryMappedEntity();
                // Shapes without a mapped entity are looked up by the shape itself, and the quoted
                // name is then empty.
                var elementType = context.Method.FindEntityType(entity ?? (IEntity)shape);

                // Append validation result for shape that does not have the proper end connection to the results
                results.Add(this.GetUnvalidatedResult(configurationItem, $"{this.GetLocalizedDisplayName(context.Storage)}{elementType.GetLocalizedDisplayName(context.Storage)} \"{entity?.GetAttributeValueForDisplay(elementType.GetNamingAttributeTypeName() ?? "AT_NAME")}\""));
            }

            // Success is reported only when no shape failed.
            return results.IsEmpty() ? StorageUtility.YieldThis(new OperationDataResult<IValidationRule>(this, OperationResultType.Success)) : results;
        }
    }
}
