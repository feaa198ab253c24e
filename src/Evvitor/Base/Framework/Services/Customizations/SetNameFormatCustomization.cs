/*
 * Assigns a name format string to the primary mapped entity types of listed element types.
 * Configure requires a non-blank format. It resolves the listed names against the rule set and
 * drops unknown ones. For each remaining element type whose primary mapped type is an EntityType,
 * it sets NameFormat. A blank format or no resolvable element types returns false, and exceptions
 * are logged and return false.
 */
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Method;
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
    public class SetNameFormatCustomization : ConfigCustomizationBase
    {
        private const string CONFIG_ENTITY_TYPE = "OTX_CUSTOMIZATION_SET_NAME_FORMAT";

        public override string ConfigurationEntityType => CONFIG_ENTITY_TYPE;

        public override bool Configure(IContext context, IEntity entity)
        {
            try
            {
                if (entity == null || !StringComparer.OrdinalIgnoreCase.Equals(CONFIG_ENTITY_TYPE, entity.Type))
                {
                    return false;
                }

                string nameFormat = entity.GetAttributeValue<string>("ATX_NAME_FORMAT", CultureInfo.InvariantCulture);
                if (string.IsNullOrWhiteSpace(nameFormat))
                {
                    return false;
                }

                string[] elementtypeNames = entity.GetAttributeValue<string[]>("ATX_VALID_FOR_ELEMENT_TYPES", new string[0], CultureInfo.InvariantCulture);
                // Unlike the kind-type customizations, an empty name list means no types, not all
                // types, so it ends in the false branch below.
                IEnumerable<ElementType> types = from t in elementtypeNames
                                                 select
                                                    context.RuleSet.ElementTypes.TryGetValue(t, out ElementType ty)
                                                    ? ty
                                                    : null into elt
                                                 where elt != null
                                                 select elt;
                if (types.IsEmpty())
                {
                    return false;
                }

                foreach (ElementType etype in types)
                {
                    // A primary mapped type that is null or not an EntityType is skipped, and the
                    // method still returns true.
                    if (etype.GetPrimaryMappedEntityType(context) is EntityType et)
                    {
                        et.NameFormat = nameFormat;
                    }
                }

                return true;
            }
            catch (Exception xc)
            {
                LoggingUtility.LogException(xc);
                return false;
            }
        }
    }
}
