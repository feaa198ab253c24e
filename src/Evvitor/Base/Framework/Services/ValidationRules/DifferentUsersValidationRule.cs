namespace Evvitor.Base.Framework.Services.ValidationRules
{
    using System.Collections.Generic;
    using System.Linq;
    using Evvitor.Base.Framework.BusinessObjects;
    using Evvitor.Base.Framework.FrameworkServices.Configuration;
    using Evvitor.Base.Framework.FrameworkServices.Utilities;
    using Evvitor.Base.Framework.Method;
    using Evvitor.Base.Framework.Services.ContextService;

    /// <summary>
    /// Different Users Validation Rule.
    /// </summary>
    public class DifferentUsersValidationRule : ValidationRuleBase
    {
        /// <inheritdoc/>
        public override string ConfigurationEntityType => "OTX_VALIDATION_RULE_DIFFERENT_USERS";

        /// <summary>
        /// Every user-linking attribute of the element must name other users than the rest: a user
        /// who stands in two of them, directly or through a group, is reported once with the
        /// names of those attributes.
        /// </summary>
        public override IEnumerable<OperationDataResult<IValidationRule>> Validate(IContext context, IUser user, ProxyBase proxy, IItem configurationItem)
        {
            if (!ValidateConfigurationItem(proxy, configurationItem, out var validatedProxy))
            {
                return Enumerable.Empty<OperationDataResult<IValidationRule>>();
            }

            var entity = validatedProxy.PrimaryEntity;
            var prefix = this.GetLocalizedDisplayName(context.Storage);
            var userAttributeTypes = (context.Method.FindEntityType(entity)?.OrderedAttributeTypes.Select(r => context.Method.GetAttributeType(r.Key)) ?? Enumerable.Empty<IAttributeType>())
                .Where(a => a?.DataType == AttributeDataType.LinkedEntity);

            var results = userAttributeTypes
                .SelectMany(a => entity.ResolveUsers(a.Key.YieldThis()).Select(u => (User: u, AttributeType: a)))
                .GroupBy(t => t.User.OriginKey)
                .Where(g => g.Select(t => t.AttributeType.Key).Distinct().Count() > 1)
                .Select(g => this.GetUnvalidatedResult(configurationItem,
                    $"{prefix}{string.Join(", ", g.Select(t => t.AttributeType.GetLocalizedDisplayName(context.Storage)).Distinct())} \"{g.First().User.Name}\""))
                .ToList();

            return results.IsNotEmpty() ? results : new OperationDataResult<IValidationRule>(this, OperationResultType.Success).YieldThis();
        }
    }
}
