/*
 * Error page model that keeps the message and return-link resource keys, the return URL and the
 * exception text, and localizes texts each time they are read.
 */
using System.Web;
using Evvitor.Web.Interfaces;

namespace Evvitor.Web.Models
{
    public class ErrorModel : IPageTitle
    {
        public ErrorModel(string resourceKey, string returnUrl, string returnUrlResourceKey, string exceptionText)
        {
            this.ResourceKey = resourceKey;
            this.ReturnUrl = returnUrl;
            this._returnUrlResourceKey = returnUrlResourceKey;
            this.ExceptionText = exceptionText;
        }

        public string ExceptionText { get; }

        /// <summary>
        /// Whitespace-only text counts as absent.
        /// </summary>
        public bool HasExceptionText => !string.IsNullOrWhiteSpace(ExceptionText);

        public bool HasReturnUrl => !string.IsNullOrWhiteSpace(ReturnUrl);

        public bool HidePageTitle => false;

        public bool IsAlreadyLocalized => false;
        
        public string PageTitle => "UnexpectedError";

        public string ResourceKey { get; }

        public string ReturnUrl { get; }

        private string _returnUrlResourceKey;

        public string ReturnUrlResourceKey => _returnUrlResourceKey;

        /// <summary>
        /// Only a null key falls back to "Home"; likewise, "UnexpectedError" stands in for a null
        /// ResourceKey.
        /// </summary>
        public string ReturnUrlText => LocalizationHelpers.Localize(ReturnUrlResourceKey ?? "Home");

        public string Text => LocalizationHelpers.Localize(ResourceKey ?? "UnexpectedError");
    }
}
