/*
 * Reports each structure-building shape of the mapped diagram that has no structure-building
 * source, and so starts a path, but matches none of the types configured in
 * ATX_VALID_FOR_SHAPE_REF_TYPES. The allowed types come from GetShapeRefTypes, which accepts a
 * single value or an array, given either as enum values or as names. An empty sequence means the
 * rule does not apply, one message per offending start shape means failure, and a single
 * message-less result means success.
 */
using System.Collections.Generic;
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
    /// Validation rule for checking if each starting shape of a diagram has one of the configured ShapeRefTypes.
    /// </summary>
    public class StartsWithShapeValidationRule : ValidationRuleBase
    {
        #region Properties

        /// <summary>
        /// The configuration entity type the overriding rule handles.
        /// </summary>
        public override string ConfigurationEntityType => "OTX_VALIDATION_RULE_STARTS_WITH";

        #endregion Properties

        #region Methods

        /// <inheritdoc />
        public override IEnumerable<OperationDataResult<IValidationRule>> Validate(IContext context, IUser user, ProxyBase proxy, IItem configurationItem)
        {
            if (!ValidateConfigurationItem(proxy, configurationItem, out var validatedProxy)) return Enumerable.Empty<OperationDataResult<IValidationRule>>();

            var diagram = validatedProxy?.GetMappedDiagram();
            if (diagram == null) return Enumerable.Empty<OperationDataResult<IValidationRule>>();

            var shapeRefTypes = GetShapeRefTypes(configurationItem);
            // With no allowed types configured the rule is skipped instead of failing every start
            // shape.
            if (shapeRefTypes == null || shapeRefTypes.Length == 0) return Enumerable.Empty<OperationDataResult<IValidationRule>>();

            var result = new List<OperationDataResult<IValidationRule>>();
            foreach (var shape in diagram.GetShapes().Where(s => s.IsStructureBuilding()))
            {
                // Example: allowed types X and Y, with shapes A→B and A of type Z. A has no
                // structure-building source and matches neither type, so it is reported. B has
                // source A and is not checked against the list.
                if (!shape.GetConnectedSourceShapes().Any(s => s.IsStructureBuilding()) && !shapeRefTypes.Any(r => shape.HasShapeRefType(r)))
                {
                    var entity = shape.GetPrimaryMappedEntity();
                    var entityType = context.Method.FindEntityType(entity ?? shape);
                    result.Add(GetUnvalidatedResult(configurationItem, 
                        this.GetLocalizedDisplayName(context.Storage) + entityType.GetLocalizedDisplayName(context.Storage) + " \"" +
                        entity?.GetAttributeValueForDisplay(entityType.GetNamingAttributeTypeName() ?? "AT_NAME") + "\""));
                }
            }

            if (!result.IsEmpty()) return result;

            return new OperationDataResult<IValidationRule>(this).YieldThis();
        }

        #endregion Methods
    }
}
