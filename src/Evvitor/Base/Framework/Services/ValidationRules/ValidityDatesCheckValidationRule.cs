/*
 * Checks the proxy's primary entity for two date problems: a valid-from date later than the
 * valid-until date, and a valid-until date that has already passed. The attribute types are
 * resolved through the context's method so that their keys can read the values and their display
 * names can build the messages. Each problem found adds a failure result. When there are none, a
 * single Success result is returned.
 */
using Evvitor.Base.Framework.BusinessObjects;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Services.ContextService;
using Evvitor;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Evvitor.Base.Framework.Services.ValidationRules
{
	///// <summary>
	///// The validation to check validity dates.
	///// </summary>
	public class ValidityDatesCheckValidationRule : ValidationRuleBase
	{
		///// <summary>
		///// The name of the configuration item type.
		///// </summary>
		public override string ConfigurationEntityType => "OTX_VALIDATION_RULE_VALIDITY_DATES";

		///// <summary>
		///// Validates given objects.
		///// </summary>
		///// <param name="context">A context instance.</param>
		///// <param name="proxy">A proxy instance.</param>
		///// <returns>A collection of failed checks.</returns>
		public override IEnumerable<OperationDataResult<IValidationRule>> Validate(IContext context, IUser user, ProxyBase proxy, IItem configurationItem)
		{
			// If the base check rejects the configuration item, an empty sequence is returned,
			// which means neither a violation nor a success.
			if (!ValidateConfigurationItem(proxy, configurationItem, out var validatedProxy))
			{
				return Enumerable.Empty<OperationDataResult<IValidationRule>>();
			}

			var fromType = context.Method.GetAttributeType("AT_VALID_FROM");
			var toType = context.Method.GetAttributeType("AT_VALID_UNTIL");

			var from = validatedProxy.PrimaryEntity.GetAttributeValue<DateTime?>(fromType.Key, CultureInfo.InvariantCulture);
			var until = validatedProxy.PrimaryEntity.GetAttributeValue<DateTime?>(toType.Key, CultureInfo.InvariantCulture);

			var result = new List<OperationDataResult<IValidationRule>>();

			// The order check needs both dates. If either one is missing, only the expiry check
			// below can fail.
			if (from.HasValue && until.HasValue)
			{
				if (from > until)
				{
					// The message lists both attributes' localized names, joined by a comma.
					result.Add(GetUnvalidatedResult(configurationItem, string.Format(
						Resources.ValidateAttributesConstraint_Message,
						string.Join(
							", ",
							new[] { fromType.GetLocalizedDisplayName(context.Storage), toType.GetLocalizedDisplayName(context.Storage) }))));
				}
			}

			if (until.HasValue)
			{
				// Only the date part is compared with the local current date, so a until value set
				// to today passes and one set to yesterday fails. Both checks can fail at once and
				// add two results.
				if (until.Value.Date < DateTime.Today)
				{
					result.Add(GetUnvalidatedResult(configurationItem, string.Format(
						Resources.ValidateAttributesConstraint_Message,
						string.Join(
							", ",
							new[] { toType.GetLocalizedDisplayName(context.Storage) }))));
				}
			}

			if (result.IsNotEmpty())
			{
				return result;
			}

			// A success result is returned so callers can tell a passing check apart from a
			// configuration item that was skipped.
			return new[] { new OperationDataResult<IValidationRule>(this, OperationResultType.Success) };
		}
	}
}
