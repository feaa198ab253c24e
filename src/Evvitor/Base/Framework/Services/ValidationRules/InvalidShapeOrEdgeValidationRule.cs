/*
 * Reports every diagram shape whose type is one of three fixed invalid-type codes. It first checks
 * the configuration item with ValidateConfigurationItem and then takes the mapped diagram from the
 * proxy that check returns. Each matching shape produces one unvalidated result. Its message joins
 * the rule's localized name, the localized entity type name and the element's display name in
 * quotes. If the configuration check fails or there is no diagram, the method returns an empty
 * sequence. If there is a diagram but no shape matches, it returns a single Success result
 * instead.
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
    /// Invalid objects are prevented from being released.
    /// </summary>
    public class InvalidShapeOrEdgeValidationRule : ValidationRuleBase
    {
        public override string ConfigurationEntityType
        {
            get { return "OTX_VALIDATION_RULE_INVALID_SHAPE_OR_EDGE"; }
        }

        public override IEnumerable<OperationDataResult<IValidationRule>> Validate(IContext context, IUser user, ProxyBase proxy, IItem configurationItem)
        {
            if (!ValidateConfigurationItem(proxy, configurationItem, out ProxyBase validatedProxy))
            {
                // An empty sequence carries no result at all, which differs from the Success
                // result returned at the end.
                return Enumerable.Empty<OperationDataResult<IValidationRule>>();
            }

            var diagram = validatedProxy?.GetMappedDiagram();

            if (diagram == null)
            {
                return Enumerable.Empty<OperationDataResult<IValidationRule>>();
            }

            // Only shapes whose Type equals one of these codes exactly are reported; any other
            // type passes.
            var typesOfInvalidElements = new HashSet<string> { "CTX_INVALID", "ETX_INVALID", "STX_INVALID" };
            var invalidElements = new List<OperationDataResult<IValidationRule>>();

            foreach (var shape in diagram.GetShapes())
            {
                if (typesOfInvalidElements.Contains(shape.Type))
                {
                    var element = shape.GetPrimaryMappedEntity();

                    // If the shape has no primary mapped entity, the entity type is looked up from
                    // the shape itself through the IEntity cast.
                    var entityType = context.Method.FindEntityType(element ?? (IEntity)shape);

                    // When element is null, the null-conditional yields null and interpolation
                    // prints nothing, so the message ends in an empty pair of quotes. If the
                    // entity type has no naming attribute type name, "AT_NAME" is used to read the
                    // display value.
                    invalidElements.Add(
                        this.GetUnvalidatedResult(
                            configurationItem,
                            $"{this.GetLocalizedDisplayName(context.Storage)}"
                                + $"{entityType.GetLocalizedDisplayName(context.Storage)} \""
                                + $"{element?.GetAttributeValueForDisplay(entityType.GetNamingAttributeTypeName() ?? "AT_NAME")}\""));
                }
            }

            // Several invalid shapes give one result each, with no de-duplication.
            return invalidElements.IsNotEmpty() ? invalidElements : new OperationDataResult<IValidationRule>(this, OperationResultType.Success).YieldThis();
        }
    }
}
