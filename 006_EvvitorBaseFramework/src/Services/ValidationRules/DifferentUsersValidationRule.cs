namespace Evvitor.Base.Framework.Services.ValidationRules
{
    using Evvitor.Base.Framework.BusinessObjects;
    using Evvitor.Base.Framework.FrameworkServices.Utilities;

    /// <summary>
    /// Different Users Validation Rule.
    /// </summary>
    public class DifferentUsersValidationRule : ValidationRuleBase
    {
        /// <inheritdoc/>
        public override string ConfigurationEntityType => "OTX_VALIDATION_RULE_DIFFERENT_USERS";
    }
}
