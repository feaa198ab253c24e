/*
 * Puts a display-format value provider on one attribute of a shape type and refreshes the shape
 * types based on it. Configure needs the concrete Method and three non-empty settings: the shape
 * type, the attribute and the format string. It builds a provider definition with a FormatString
 * setting and assigns it to that attribute reference. It then calls AfterSerialization on every
 * shape type whose BaseType equals the selected type. GetOrdered puts entities targeting "_BASE"
 * shape types ahead of the rest.
 */
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Method;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Method;
using Evvitor.Base.Framework.Services.ContextService;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Evvitor.Base.Framework.Services.Customizations
{
    public class SetShapeDisplayFormatCustomization : ConfigCustomizationBase
    {
        private const string TYPE = "OTX_CUSTOMIZATION_SET_SHAPE_DISPLAY_FORMAT";

        public override string ConfigurationEntityType => TYPE;

        public override bool Configure(IContext context, IEntity entity)
        {
            try
            {
                if (context == null ||
                    entity == null || !StringComparer.OrdinalIgnoreCase.Equals(TYPE, entity.Type) ||
                    !(context.Method is FrameworkServices.Configuration.Method.Method method))
                {
                    return false;
                }

                string selectedShapeType = entity.GetAttributeValue<string>("ATX_VALID_FOR_SHAPE_TYPES", CultureInfo.InvariantCulture);
                string shapeAttribute = entity.GetAttributeValue<string>("ATX_VALID_FOR_SHAPE_ATTRIBUTE", CultureInfo.InvariantCulture);
                string displayEntryExpression = entity.GetAttributeValue<string>("ATX_NAME_FORMAT", CultureInfo.InvariantCulture);
                // IsNullOrEmpty is used, so whitespace-only values pass this check.
                if (string.IsNullOrEmpty(selectedShapeType) || string.IsNullOrEmpty(shapeAttribute) || string.IsNullOrEmpty(displayEntryExpression))
                {
                    return false;
                }

                Method.AttributeValueProviderDefinition attributeValueProviderDefinition = new Method.AttributeValueProviderDefinition
                {
                    Implementation = "ShapeDisplayFormatValueProvider"
                };
                // The format string travels as a named setting of the provider definition.
                attributeValueProviderDefinition.Settings.Add(new Configuration.KeyValueSetting { Name = "FormatString", Value = displayEntryExpression });

                IShapeType shapeType = MethodHelper.GetShapeType(context.Method, selectedShapeType);
                // A null shape type makes this line throw, and the catch returns false.
                shapeType.AttributeTypeRefs[shapeAttribute].ValueProviderDefinition = attributeValueProviderDefinition;

                // The match uses exact, case-sensitive equality on BaseType, so the selected shape
                // type itself is refreshed only if its BaseType equals its own name.
                foreach (ShapeType shape in from st in context.Method.ShapeTypes.Select(st => st.Value as ShapeType)
                                            where st.BaseType == selectedShapeType
                                            select st)
                {
                    shape.AfterSerialization(method);
                }

                return true;
            }
            catch (Exception xc)
            {
                LoggingUtility.LogException(xc);
                return false;
            }
        }

        public override IEnumerable<IEntity> GetOrdered(IContext context, IEnumerable<IEntity> entities)
        {
            // OrderBy sorts false before true. Example: an entity with "TASK_BASE" gives false and
            // comes first; "TASK" or a missing value gives true and comes after. OrderBy is
            // stable, so ties keep their input order.
            return entities.OrderBy(e => e.GetAttributeValue<string>("ATX_VALID_FOR_SHAPE_TYPES", CultureInfo.InvariantCulture)?.EndsWith("_BASE") != true);
        }
    }
}
