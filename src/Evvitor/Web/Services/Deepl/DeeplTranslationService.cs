/*
 * Translates text through the DeepL client and lists the languages it accepts as source, blocking
 * on each asynchronous call. The authorization key given at construction is sent with every call.
 * When a translation fails, the service logs the error and returns the input text unchanged. The
 * language list has no such fallback, so its errors reach the caller.
 */
using Evvitor.Api.Clients;
using Evvitor.Api.Clients.Deepl;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Services;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.Globalization;
using System.Linq;

namespace Evvitor.Web.Services.Deepl
{
    public class DeeplTranslationService : ITranslationService
    {
        #region Private Fields

        private readonly string _deeplAuthorizationKey;

        private readonly ITranslatorContainerDeepL _service;

        #endregion Private Fields

        #region Public Constructors

        public DeeplTranslationService(string deeplAuthorizationKey)
        {
            _deeplAuthorizationKey = deeplAuthorizationKey;

            // The client targets the API host of the appSetting TranslationServiceDeepL.BaseAddress,
            // else the public one. The key is passed with each call rather than held by the client.
            _service = DeeplTranslationApiService.Create(ConfigurationManager.AppSettings["TranslationServiceDeepL.BaseAddress"] ?? "https://api.deepl.com");
        }

        #endregion Public Constructors

        #region Public Properties

        public int Sequence
        {
            get
            {
                return 100;
            }
        }

        public string ServiceName
        {
            get
            {
                return "DeepL Translator Service";
            }
        }

        #endregion Public Properties

        #region Public Methods

        public IEnumerable<CultureInfo> GetLanguagesForTranslation()
        {
            // Result blocks the calling thread until the request ends, and a failure is thrown as
            // an AggregateException.
            var response = this._service.GetSupportedSourceLanguagesAsync(_deeplAuthorizationKey).Result;
            // Each language code becomes a CultureInfo. A code that .NET does not know makes
            // GetCultureInfo throw.
            return response.Select(l => CultureInfo.GetCultureInfo(l.Language));
        }

        public string Translate(string text, CultureInfo from, CultureInfo to)
        {
            try
            {
                // Only two-letter ISO names are sent, so en-US and en-GB both go out as en.
                var task = this._service.TranslateAsync(_deeplAuthorizationKey, text, from.TwoLetterISOLanguageName, to.TwoLetterISOLanguageName);
                var response = task.Result;
                // A missing response, translation list or first entry gives null, not the input
                // text. Only exceptions fall back to the input.
                return response?.Translations?.FirstOrDefault()?.Text;
            }
            catch (Exception ex)
            {
                this.LogEvent(TraceEventType.Warning, 0, "Error translating '{Text}' from '{From}' to '{To}': {Message}", text, from, to, ex.Message);
                // The stack trace goes to a separate verbose entry.
                this.LogEvent(TraceEventType.Verbose, 0, ex.StackTrace);
            }

            return text;
        }

        #endregion Public Methods
    }
}
