namespace Evvitor.Base.Framework.Services.ValidationRules
{
    using Evvitor.Base.Framework.Services.ContextService;
    using System.Collections.Generic;

    /// <summary>
    /// Objects with missing attributes in secondary cultures are prevented from being released.
    /// </summary>
    public class MandatoryPropertiesInOptionalCulturesMaintainedValidationRule : MandatoryPropertiesMaintainedValidationRule
    {
        /// <summary>
        /// Separate configuration key, so this rule can be enabled apart from the check against
        /// mandatory cultures.
        /// </summary>
        public override string ConfigurationEntityType
        {
            get { return "OTX_VALIDATION_RULE_MANDATORY_ATTRIBUTES_OPTIONAL_CULTURES"; }
        }

        /// <summary>
        /// Reuses the whole mandatory check, running the attribute part against the optional
        /// cultures; the relation check is unaffected.
        /// </summary>
        protected override IEnumerable<System.Globalization.CultureInfo> GetCultures(IContext context)
        {
            return context.OptionalCultures;
        }
    }
}
