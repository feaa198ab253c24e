/*
 * Builds a read-only HTML block of sample code for calling an automation, in one of five languages
 * that is fixed once from the provider settings. The constructor picks the language. GetValue
 * reads the web app URL from the context and the token and parent automation key from the entity,
 * then passes them to the matching InsertValues helper, which fills the placeholders in a resource
 * template. Writing is not supported: CanWrite reports false and SetValue throws.
 */
using Evvitor.Base.Framework.Configuration;
using Evvitor.Base.Framework.Exceptions;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Services.ContextService;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Evvitor.Base.Framework.Method.ValueProviders
{
    internal class AutomationTokenCodeSnippetValueProvder : IAttributeValueProvider
    {
        /// <summary>
        /// These are lower-case keys, and the setting is lowered before it is compared with them,
        /// so a configured value such as "C#" or "PowerShell" still matches.
        /// </summary>
        private const string CSHARP = "c#";
        private const string JAVASCRIPT_ANGULAR = "angular";
        private const string JAVASCRIPT_JQUERY = "jquery";

        private const string POWERAUTOMATE = "powerautomate";
        private const string POWERSHELL = "powershell";

        /// <summary>
        /// Only the first entry's position matters: it is the default language when no setting is
        /// given. The whole array also forms the constructor's error text.
        /// </summary>
        private static readonly string[] VALID_LANGUAGES = new string[] { POWERSHELL, CSHARP, JAVASCRIPT_JQUERY, JAVASCRIPT_ANGULAR, POWERAUTOMATE };

        private readonly string _language;

        public AutomationTokenCodeSnippetValueProvder(ProviderSetting<IAttributeValueProvider> settings)
        {
            // A missing ProgrammingLanguage setting falls back to powershell. A present one is
            // lower-cased, so both the check below and the switch in GetValue ignore case. Any
            // value outside the list makes construction fail with ParameterException.
            _language = settings.TryGetValue("ProgrammingLanguage", out var programmingLanguage) ? programmingLanguage.Value?.ToLower() : VALID_LANGUAGES[0];
            if (!_language.In(VALID_LANGUAGES)) throw new ParameterException("ProgrammingLanguage", "The Programming language must be one of the following: " + string.Join(", ", VALID_LANGUAGES));
        }

        public bool CanWrite(IContext context, IEntity entity, System.Globalization.CultureInfo culture, string type)
        {
            return false;
        }

        public object GetValue(IContext context, IEntity entity, System.Globalization.CultureInfo culture, string type)
        {
            var evvitorWebAppUrl = context?.EvvitorWebAppUrl;
            var accessTokenCode = entity.GetAttributeValue<string>("AT_ID", System.Globalization.CultureInfo.InvariantCulture);
            var automationOriginKey = entity.GetAttributeValue<string>("application/x-automation-parent-id", (System.Globalization.CultureInfo)null);

            // Without a parent automation key the snippet has nothing to point at, so no markup is
            // produced at all. A missing URL or token still yields a snippet.
            if (string.IsNullOrEmpty(automationOriginKey))
                return null;

            var format = _language switch
            {
                POWERAUTOMATE => InsertValuesPowerAutomate(evvitorWebAppUrl, automationOriginKey, accessTokenCode),
                POWERSHELL => InsertValuesPowershell(evvitorWebAppUrl, automationOriginKey, accessTokenCode),
                CSHARP => InsertValuesCSharp(evvitorWebAppUrl, automationOriginKey, accessTokenCode),
                JAVASCRIPT_ANGULAR => InsertValuesAngular(evvitorWebAppUrl, automationOriginKey, accessTokenCode),
                JAVASCRIPT_JQUERY => InsertValuesJQuery(evvitorWebAppUrl, automationOriginKey, accessTokenCode),
                _ => null
            };

            // The filled template is wrapped in a pre element so its line breaks and indentation
            // survive when shown as HTML.
            return $"<pre>{format}</pre>";
        }

        public bool IsEmpty(IContext context, IEntity entity, System.Globalization.CultureInfo culture, string type)
        {
            return false;
        }

        public IEnumerable<IStorable> SetValue(IContext context, IEntity entity, System.Globalization.CultureInfo culture, string type, object value)
        {
            throw new NotSupportedException();
        }

        private static string InsertValuesPowershell(string appUrl, string originKey, string bearerCode)
        {
            // string.Replace removes a placeholder when the replacement is null, so a null URL or
            // token leaves that spot blank in the snippet.
            return Resources.Automation_CodeSnippet_Powershell
                .Replace("[APP_URL]", appUrl)
                .Replace("[AUTOMATION_ORIGIN_KEY]", originKey)
                .Replace("[TOKEN]", bearerCode);
        }

        private static string InsertValuesCSharp(string appUrl, string originKey, string bearerCode)
        {
            return Resources.Automation_CodeSnippet_CSharp
                .Replace("[APP_URL]", appUrl)
                .Replace("[AUTOMATION_ORIGIN_KEY]", originKey)
                .Replace("[TOKEN]", bearerCode);
        }

        private static string InsertValuesPowerAutomate(string appUrl, string originKey, string bearerCode)
        {
            string text = Resources.Automation_CodeSnippet_PowerAutomate;
            if (!string.IsNullOrWhiteSpace(appUrl))
            {
                // This splits the URL into non-empty segments. For five segments A/B/C/D/E, where
                // A is the scheme with its colon, the tenant is E, the storage collection is D and
                // the host is B/C. Skip(1) drops the first segment, and Take keeps every segment
                // except the last two.
                var splitAppUrl = appUrl.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
                var tenant = splitAppUrl[splitAppUrl.Length-1];
                var storageCollection = splitAppUrl[splitAppUrl.Length-2];
                var host = string.Join("/", splitAppUrl.Skip(1).Take(splitAppUrl.Length-3));
                text = text
                    .Replace("[TENANT]", tenant)
                    .Replace("[STORAGECOLLECTION]", storageCollection)
                    .Replace("[HOST]", host);
            }
            // The shared placeholders are filled after the URL parts. When the URL is blank, the
            // TENANT, STORAGECOLLECTION and HOST placeholders stay in the text unchanged.
            return text
                .Replace("[APP_URL]", appUrl)
                .Replace("[AUTOMATION_ORIGIN_KEY]", originKey)
                .Replace("[TOKEN]", bearerCode);
        }

        private static string InsertValuesAngular(string appUrl, string originKey, string accessToken)
        {
            return Resources.Automation_CodeSnippet_Angular
                .Replace("[APP_URL]", appUrl)
                .Replace("[AUTOMATION_ORIGIN_KEY]", originKey)
                .Replace("[TOKEN]", accessToken);
        }

        private static string InsertValuesJQuery(string appUrl, string originKey, string accessToken)
        {
            return Resources.Automation_CodeSnippet_JQuery
                .Replace("[APP_URL]", appUrl)
                .Replace("[AUTOMATION_ORIGIN_KEY]", originKey)
                .Replace("[TOKEN]", accessToken);
        }
    }
}
