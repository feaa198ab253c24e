/*
 * Runs every registered validation rule whose configuration item is enabled and visible against
 * one proxy. Results are collected per configuration item, in the items' sort order. Rules come
 * from the service locator, keyed by the configuration type each one handles. Matching
 * configuration items are read from storage. Each item is handed to its rule, and every non-empty
 * result set is paired with the item's localized error message as its label.
 */
using Evvitor.Base.Framework.BusinessObjects;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Services;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Method;
using Evvitor.Base.Framework.Services.ContextService;
using Evvitor.Base.Framework.Storage;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Evvitor;

namespace Evvitor.Base.Framework.Services.ValidationRules
{
	///// <summary>
	///// The utility class for <see cref="IValidationRule"/> implementations.
	///// </summary>
	public static class ValidationRuleUtility
	{
		///// <summary>
		///// Validates the proxy and context using all active configurations.
		///// </summary>
		///// <param name="context">A context.</param>
		///// <param name="user">The executing user.</param>
		///// <param name="proxy">A proxy object.</param>
		///// <returns>A collection of found violations.</returns>
		public static IEnumerable<(string ConfigurationLabel, IEnumerable<OperationDataResult<IValidationRule>> Results)> Validate(this IContext context, IUser user, ProxyBase proxy)
		{
			// Rules are indexed by ConfigurationEntityType, so each configuration item's type
			// string selects the rule that evaluates it.
			var validationRules =
				ServiceLocator
					.Current
					.GetAllServices<IValidationRule>()
					.ToDictionary(r => r.ConfigurationEntityType, true);

			// Only items whose type has a registered rule, whose ATX_ENABLED is true and which the
			// user may open are fetched, sorted by ATX_SORT_ORDER as an integer.
			var configurationItems = context.Storage.FindEntities(
				new[] { new OrderByAttribute("ATX_SORT_ORDER", true, AttributeDataType.Integer, true) },
				entityTypeFilter: new[] { typeof(IItem) },
				typeStringFilter: validationRules.Keys.Distinct(),
				attributeFilter: new ViewAttributeFilter("ATX_ENABLED", true),
				lastVersionStrategy: LastVersionStrategy.DetectFromRole,
				permissionType: PermissionType.OpenElement).OfType<IItem>();

			var result = new List<(string, IEnumerable<OperationDataResult<IValidationRule>>)>();

			foreach (var configurationItem in configurationItems)
			{
				var validationRule = validationRules.GetValue(configurationItem.Type);

				// Items whose type finds no rule in the dictionary are skipped.
				if (validationRule != null)
				{
					var ruleResults = validationRule.Validate(context, user, proxy, configurationItem);

					// Any non-empty result set is kept, including one holding only a Success
					// result, as ValidityDatesCheckValidationRule returns when it finds no
					// violation. Callers therefore have to check each result's type.
					if (ruleResults.IsNotEmpty())
					{
						// The label is the error message in the current culture, then in the
						// context's default data culture, then in the fallback culture, and null
						// if none of them has a value.
						result.Add((configurationItem.GetAttributeValue<string>("ATX_ERROR_MESSAGE", CultureInfo.CurrentCulture) ?? configurationItem.GetAttributeValue<string>("ATX_ERROR_MESSAGE", context.DefaultDataCulture) ?? configurationItem.GetAttributeValue<string>("ATX_ERROR_MESSAGE", FrameworkServicesLocalizationUtility.FALLBACK_CULTURE), ruleResults));
					}
				}
			}

			return result;
		}
	}
}
