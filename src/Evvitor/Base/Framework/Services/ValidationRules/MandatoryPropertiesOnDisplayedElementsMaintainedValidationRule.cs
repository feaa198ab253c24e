/*
 * Checks every structure-building, non-interface shape in the proxy's mapped diagram for missing
 * mandatory attributes and missing mandatory context partners. It adds one unvalidated result per
 * finding, with no de-duplication. Each message names the shape's entity type and display name,
 * then the attribute and its missing cultures, or else the missing partner type.
 */
namespace Evvitor.Base.Framework.Services.ValidationRules
{
    using Evvitor.Base.Framework.BusinessObjects;
    using Evvitor.Base.Framework.FrameworkServices.Configuration;
    using Evvitor.Base.Framework.FrameworkServices.Utilities;
    using Evvitor.Base.Framework.Method;
    using Evvitor.Base.Framework.Services.ContextService;
    using System;
    using System.Collections.Generic;
    using System.Linq;

    /// <summary>
    /// Objects in diagrams with missing attributes are prevented from being released.
    /// </summary>
    public class MandatoryPropertiesOnDisplayedElementsMaintainedValidationRule : ValidationRuleBase
    {
        public override string ConfigurationEntityType
        {
            get { return "OTX_VALIDATION_RULE_MANDATORY_ON_DISPLAYED_ITEMS"; }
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

            // Interface shapes and shapes that are not structure-building are left out before any
            // check runs.
            var shapes = diagram.GetShapes().Where(s => s.IsStructureBuilding() && !s.IsInterfaceShape()).ToList();

            if (shapes.IsEmpty())
            {
                // With no qualifying shapes, the method returns an empty sequence rather than a
                // Success result.
                return Enumerable.Empty<OperationDataResult<IValidationRule>>();
            }

            var unvalidatedResults = new List<OperationDataResult<IValidationRule>>();

            foreach (var shape in shapes)
            {
                var entityType = context.Method.FindEntityType(shape.Item);

                // The boolean results of both calls are ignored, and only the out collections are
                // used. Cultures always come from context.MandatoryCultures here, not from an
                // overridable method.
                context.Method.ValidateAttributesOfKindType(shape.Item, KindType.Mandatory, out var missingElements, context.MandatoryCultures);

                context.Method.ValidateContextsOfKindType(shape.Item, KindType.Mandatory, context, out var missingPartners);

                // Missing cultures are joined with ", ". If the list is empty, string.Join yields
                // "", so the message ends with "()".
                foreach (var (attributeType, missingCultures) in missingElements)
                {
                    unvalidatedResults.Add(
                        this.GetUnvalidatedResult(
                            configurationItem,
                            $"{this.GetLocalizedDisplayName(context.Storage)}"
                                + $"{entityType.GetLocalizedDisplayName(context.Storage)} \""
                                + $"{shape.Item?.GetAttributeValueForDisplay(entityType.GetNamingAttributeTypeName() ?? "AT_NAME")}\" "
                                + $"{attributeType.GetLocalizedDisplayName(context.Storage)} "
                                + $"({string.Join(", ", missingCultures.Select(c => c.GetLocalizedDisplayName(context)))})"));
                }

                foreach (var missingPartner in missingPartners)
                {
                    unvalidatedResults.Add(
                        this.GetUnvalidatedResult(
                            configurationItem,
                            $"{this.GetLocalizedDisplayName(context.Storage)}"
                                + $"{entityType.GetLocalizedDisplayName(context.Storage)} \""
                                + $"{shape.Item?.GetAttributeValueForDisplay(entityType.GetNamingAttributeTypeName() ?? "AT_NAME")}\" "
                                + $"{missingPartner.GetLocalizedDisplayName(context.Storage)}"));
                }
            }

            // When shapes exist but nothing is missing, this is an empty list. No Success result
            // is added.
            return unvalidatedResults;
        }
    }
}
