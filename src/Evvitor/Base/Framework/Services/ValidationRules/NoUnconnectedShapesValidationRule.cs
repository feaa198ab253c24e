/*
 * Reports structure-building shapes in the proxy's mapped diagram that have no connected shape
 * which is also structure-building. Each such shape yields one unvalidated result naming its
 * entity type and display name in quotes. If there is a diagram and every such shape is connected,
 * the method returns one Success result. If the configuration check fails or there is no diagram,
 * it returns an empty sequence.
 */
namespace Evvitor.Base.Framework.Services.ValidationRules
{
    using Evvitor.Base.Framework.BusinessObjects;
    using Evvitor.Base.Framework.FrameworkServices.Configuration;
    using Evvitor.Base.Framework.FrameworkServices.Utilities;
    using Evvitor.Base.Framework.Method;
    using Evvitor.Base.Framework.Services.ContextService;
    using System.Collections.Generic;
    using System.Linq;

    /// <summary>
    /// Objects that are not connected are prevented from being released.
    /// </summary>
    public class NoUnconnectedShapesValidationRule : ValidationRuleBase
    {
        public override string ConfigurationEntityType
        {
            get
            {
                return "OTX_VALIDATION_RULE_NO_UNCONNECTED_SHAPES";
            }
        }

        public override IEnumerable<OperationDataResult<IValidationRule>> Validate(IContext context, IUser user, ProxyBase proxy, IItem configurationItem)
        {
            if (!ValidateConfigurationItem(proxy, configurationItem, out ProxyBase validatedProxy))
            {
                return Enumerable.Empty<OperationDataResult<IValidationRule>>();
            }

            var diagram = validatedProxy?.GetMappedDiagram();

            if (diagram == null)
            {
                return Enumerable.Empty<OperationDataResult<IValidationRule>>();
            }

            var missingConnections = new List<OperationDataResult<IValidationRule>>();

            // Shapes that are not structure-building are neither checked nor counted as partners.
            var buildings = diagram.GetShapes().Where(s => s.IsStructureBuilding());

            foreach (var shape in buildings)
            {
                // The predicate limits which neighbours count. A shape linked only to shapes that
                // are not structure-building is still reported as unconnected.
                if (shape.GetConnectedShapes(s => s.IsStructureBuilding()).IsNotEmpty())
                {
                    continue;
                }

                var element = shape.GetPrimaryMappedEntity();

                // If the shape has no mapped entity, its type is resolved from the shape itself.
                // The quoted name then prints empty, because element is null.
                var entityType = context.Method.FindEntityType(element ?? (IEntity) shape);

                missingConnections.Add(
                    this.GetUnvalidatedResult(
                        configurationItem,
                        $"{this.GetLocalizedDisplayName(context.Storage)}"
                            + $"{entityType.GetLocalizedDisplayName(context.Storage)} \""
                            + $"{element?.GetAttributeValueForDisplay(entityType.GetNamingAttributeTypeName() ?? "AT_NAME")}\""));
            }

            return missingConnections.IsNotEmpty() ? missingConnections : new OperationDataResult<IValidationRule>(this, OperationResultType.Success).YieldThis();
        }
    }
}
