/*
 * Checks that the proxy's primary entity has its mandatory attributes and mandatory context
 * partners filled. Attribute checks use the cultures chosen by the virtual GetCultures.
 * ValidateAttributes and ValidateContexts add their findings to one dictionary keyed by the
 * display text, so an identical text is reported only once. If the configuration check fails, the
 * method returns an empty sequence. If nothing is missing, it returns a single Success result.
 */
namespace Evvitor.Base.Framework.Services.ValidationRules
{
    using Evvitor.Base.Framework.BusinessObjects;
    using Evvitor.Base.Framework.FrameworkServices.Configuration;
    using Evvitor.Base.Framework.FrameworkServices.Utilities;
    using Evvitor.Base.Framework.Method;
    using Evvitor.Base.Framework.Services.ContextService;
    using System;
    using System.Collections.Generic;
    using System.Linq;

    /// <summary>
    /// Objects with missing attributes are prevented from being released.
    /// </summary>
    public class MandatoryPropertiesMaintainedValidationRule : ValidationRuleBase
    {
        public override string ConfigurationEntityType
        {
            get { return "OTX_VALIDATION_RULE_MANDATORY_ATTRIBUTES"; }
        }

        public override IEnumerable<OperationDataResult<IValidationRule>> Validate(IContext context, IUser user, ProxyBase proxy, IItem configurationItem)
        {
            if (!ValidateConfigurationItem(proxy, configurationItem, out ProxyBase validatedProxy))
            {
                return Enumerable.Empty<OperationDataResult<IValidationRule>>();
            }

            // The key is the text shown after the prefix, so an entry found by both the attribute
            // and the context checks appears once. The entry added first is kept.
            var unvalidatedResults = new Dictionary<string, OperationDataResult<IValidationRule>>();

            var prefix = this.GetLocalizedDisplayName(context.Storage);

            // Attributes run before contexts, so on a key clash the attribute's result is the one
            // that stays.
            this.ValidateAttributes(context, configurationItem, validatedProxy, unvalidatedResults, prefix);

            this.ValidateContexts(context, configurationItem, validatedProxy, unvalidatedResults, prefix);

            // The dictionary's Values are returned directly, one result per distinct message text.
            return unvalidatedResults.IsNotEmpty() ? unvalidatedResults.Values : new OperationDataResult<IValidationRule>(this, OperationResultType.Success).YieldThis();
        }

        /// <summary>
        /// The optional-cultures rule overrides this to check context.OptionalCultures instead,
        /// while keeping all the other logic.
        /// </summary>
        protected virtual IEnumerable<System.Globalization.CultureInfo> GetCultures(IContext context)
        {
            return context.MandatoryCultures;
        }

        #region Util

        private void ValidateAttributes(
            IContext context,
            IItem configurationItem,
            ProxyBase validatedProxy,
            Dictionary<string, OperationDataResult<IValidationRule>> results,
            string prefix)
        {
            // A true return means nothing is missing, and missingElements is not read. Only on
            // false are the reported attribute types and cultures walked.
            if (context.Method.ValidateAttributesOfKindType(validatedProxy.PrimaryEntity, KindType.Mandatory, out var missingElements, this.GetCultures(context))) 
            {
                return;
            }

            foreach (var (attributeType, missingCultures) in missingElements)
            {
                var attributeTypeName = attributeType.GetLocalizedDisplayName(context.Storage);

                // An empty culture list adds an entry under the bare attribute name. This happens
                // only when that name is not already a key.
                if (missingCultures.IsEmpty() && !results.ContainsKey(attributeTypeName))
                {
                    results.Add(attributeTypeName, this.GetUnvalidatedResult(configurationItem, $"{prefix}{attributeTypeName}"));
                }

                foreach (var culture in missingCultures)
                {
                    // Each missing culture gives its own key. For example, one attribute missing
                    // in two cultures yields two results, "Name (A)" and "Name (B)", each with the
                    // prefix.
                    var missingAttribute = attributeTypeName + " (" + culture.GetLocalizedDisplayName(context) + ")";
                    
                    if (!results.ContainsKey(missingAttribute))
                    {
                        results.Add(missingAttribute, this.GetUnvalidatedResult(configurationItem, $"{prefix}{missingAttribute}"));
                    }
                }
            }
        }

        private void ValidateContexts(
            IContext context,
            IItem configurationItem,
            ProxyBase validatedProxy,
            Dictionary<string, OperationDataResult<IValidationRule>> results,
            string prefix)
        {
            // A true return means every mandatory context is present. Otherwise missingPartners
            // lists the partner types to report.
            if (context.Method.ValidateContextsOfKindType(validatedProxy.PrimaryEntity, KindType.Mandatory, context, out var missingPartners))
            {
                return;
            }

            foreach (var missingPartner in missingPartners)
            {
                var missingPartnerTypeName = missingPartner.GetLocalizedDisplayName(context.Storage);

                if (!results.ContainsKey(missingPartnerTypeName))
                {
                    results.Add(missingPartnerTypeName, this.GetUnvalidatedResult(configurationItem, $"{prefix}{missingPartnerTypeName}"));
                }
            }
        }

        #endregion
    }
}
