/*
 * Applies a kind type, chosen by each subclass, to attributes of element types named by a
 * configuration entity. Configure rejects entities whose type differs from the subclass's
 * ConfigurationEntityType. It then resolves the listed element type names against the rule set, or
 * takes every element type when the list is empty, and passes them to
 * CustomizationUtility.ChangeAttributeKindType. Any exception is logged and reported as false.
 */
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Method;
using Evvitor.Base.Framework.Services.ContextService;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Evvitor.Base.Framework.Services.Customizations
{
    public abstract class ChangeKindTypeAttributeCustomizationBase : ConfigCustomizationBase
    {
        /// <summary>
        /// The value that Configure applies to the attributes; each subclass returns a fixed kind.
        /// </summary>
        public abstract KindType KindType { get; }

        public override bool Configure(IContext context, IEntity entity)
        {
            try
            {
                // The type check ignores case, so "otx_customization_mandatory_attribute" still
                // matches.
                if (entity == null || !StringComparer.OrdinalIgnoreCase.Equals(ConfigurationEntityType, entity.Type))
                {
                    return false;
                }

                // A missing attribute gives an empty array, which counts as "no restriction"
                // below.
                string[] elementTypeNames = entity.GetAttributeValue<string[]>("ATX_VALID_FOR_ELEMENT_TYPES", new string[0], CultureInfo.InvariantCulture);

                IEnumerable<ElementType> elementTypes = context.RuleSet.ElementTypes.Values.AsEnumerable();
                if (!elementTypeNames.IsEmpty())
                {
                    // Names absent from the rule set are dropped, so a list with only unknown
                    // names yields no element types rather than all of them.
                    elementTypes = from t in elementTypeNames
                                  select
                                      context.RuleSet.ElementTypes.TryGetValue(t, out ElementType rt)
                                      ? rt
                                      : null into el
                                  where el != null
                                  select el;
                }

                return CustomizationUtility.ChangeAttributeKindType(context, entity, KindType, elementTypes);
            }
            catch (Exception xc)
            {
                LoggingUtility.LogException(xc);
                return false;
            }
        }

        /// <summary>
        /// A fixed set of the create-attribute customization type names.
        /// </summary>
        public override HashSet<string> DependsOn { get; } = new HashSet<string>
        {
            "OTX_CUSTOMIZATION_CREATE_ATTRIBUTE_BOOLEAN",
            "OTX_CUSTOMIZATION_CREATE_ATTRIBUTE_DATE",
            "OTX_CUSTOMIZATION_CREATE_ATTRIBUTE_FLOAT",
            "OTX_CUSTOMIZATION_CREATE_ATTRIBUTE_HTML",
            "OTX_CUSTOMIZATION_CREATE_ATTRIBUTE_INTEGER",
            "OTX_CUSTOMIZATION_CREATE_ATTRIBUTE_LINKSVALUE",
            "OTX_CUSTOMIZATION_CREATE_ATTRIBUTE_MULTILINETEXT",
            "OTX_CUSTOMIZATION_CREATE_ATTRIBUTE_MULTISELECTIONVALUE",
            "OTX_CUSTOMIZATION_CREATE_ATTRIBUTE_SELECTIONVALUE",
            "OTX_CUSTOMIZATION_CREATE_ATTRIBUTE_SINGLELINETEXT",
            "OTX_CUSTOMIZATION_CREATE_ATTRIBUTE_MASKEDTEXT"
        };
    }
}
