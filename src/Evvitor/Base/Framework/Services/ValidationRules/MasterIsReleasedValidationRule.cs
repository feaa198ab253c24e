/*
 * Passes release only when the proxy's master version is in a released state category. If the
 * proxy's primary entity is itself of the master variant, it succeeds at once. Otherwise the
 * release behaviour fetches the master for this user with Role.Editor and checks it. The method
 * returns exactly one Success or Error result, or an empty sequence if the configuration check
 * fails.
 */
namespace Evvitor.Base.Framework.Services.ValidationRules
{
    using Evvitor.Base.Framework.BusinessObjects;
    using Evvitor.Base.Framework.FrameworkServices.Configuration;
    using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
    using Evvitor.Base.Framework.FrameworkServices.Utilities;
    using Evvitor.Base.Framework.Services.ContextService;
    using System.Collections.Generic;
    using System.Linq;

    /// <summary>
    /// When based on a master version: the master must be released.
    /// </summary>
    public class MasterIsReleasedValidationRule : ValidationRuleBase
    {
        public override string ConfigurationEntityType
        {
            get { return "OTX_VALIDATION_RULE_MASTER_IS_RELEASED"; }
        }

        public override IEnumerable<OperationDataResult<IValidationRule>> Validate(IContext context, IUser user, ProxyBase proxy, IItem configurationItem)
        {
            if (!ValidateConfigurationItem(proxy, configurationItem, out ProxyBase validatedProxy))
            {
                return Enumerable.Empty<OperationDataResult<IValidationRule>>();
            }

			var releaseCycle = context.Behaviours.ReleaseBehaviour;

			// A master has no master of its own to check, so the lookup below is skipped.
			if (releaseCycle.IsOfMasterVariant(validatedProxy.PrimaryEntity))
            {
                return new OperationDataResult<IValidationRule>(this, OperationResultType.Success).YieldThis();
            }

            var master = releaseCycle.GetMaster(context, Role.Editor, user, validatedProxy);
            // Any state outside the released category gives a single Error result, which carries
            // no message text.
            if (!releaseCycle.IsInStateCategoryReleased(master.PrimaryEntity))
            {
                return new OperationDataResult<IValidationRule>(this, OperationResultType.Error).YieldThis();
            }

            return new OperationDataResult<IValidationRule>(this, OperationResultType.Success).YieldThis();
        }
    }
}
