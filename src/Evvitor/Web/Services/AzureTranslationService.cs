/*
 * Adapts the Azure Translator container to the translation contract. Languages come back as
 * CultureInfo objects built from the codes the container lists. Translate passes it the two-letter
 * codes of both cultures and logs any exception as a warning.
 */
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Services;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;

namespace Evvitor.Web.Services
{
    /// <summary>
    /// Translation over the Microsoft Azure Translator service (<see cref="TranslatorContainerAzure"/>).
    /// </summary>
    public class AzureTranslationService : ITranslationService
    {
        #region Private Fields

        private readonly TranslatorContainerAzure _service;

        #endregion Private Fields

        #region Public Constructors

        public AzureTranslationService(string accessKey)
        {
            _service = new TranslatorContainerAzure(accessKey);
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
                return "Azure Translator Service";
            }
        }

        #endregion Public Properties

        #region Public Methods

        public IEnumerable<CultureInfo> GetLanguagesForTranslation()
        {
            // GetCultureInfo throws CultureNotFoundException for a code .NET does not know;
            // because Select is lazy, that throw happens when the caller enumerates the result,
            // not in this method.
            return _service.GetLanguagesForTranslation().Select(CultureInfo.GetCultureInfo);
        }

        /// <summary>
        /// Regional variants collapse: from de-CH and to en-US send "de" and "en". A null culture
        /// throws inside the try, so it is logged and the text is returned like any other failure.
        /// </summary>
        public string Translate(string text, CultureInfo from, CultureInfo to)
        {
            try
            {
                // The service takes two-letter language codes.
                return _service.Translate(text, from.TwoLetterISOLanguageName, to.TwoLetterISOLanguageName);
            }
            catch (Exception ex)
            {
                // After the warning the method falls through to return the input, so a failure and
                // a translation that leaves the text unchanged look the same to the caller.
                ex.LogException(0, $"Error translating '{text}' from '{from}' to '{to}'", TraceEventType.Warning);
            }

            // On any failure the original text comes back, as with the DeepL service.
            return text;
        }

        #endregion Public Methods
    }
}
