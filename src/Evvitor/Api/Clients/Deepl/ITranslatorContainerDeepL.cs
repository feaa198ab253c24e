/*
 * Refit interface for the DeepL endpoints that list source or target languages and translate text,
 * all sent as POST requests.
 */
using System.Threading.Tasks;
using Refit;

namespace Evvitor.Api.Clients.Deepl
{
    public interface ITranslatorContainerDeepL
    {
        [Post("/v2/languages?auth_key={authKey}&type=source")]
        Task<SupportedLanguage[]> GetSupportedSourceLanguagesAsync(string authKey);
        
        [Post("/v2/languages?auth_key={authKey}&type=target")]
        Task<SupportedLanguage[]> GetSupportedTargetLanguagesAsync(string authKey);
        
        /// <summary>
        /// Every argument, including the key and the text to translate, is placed in the query
        /// string rather than in a request body.
        /// </summary>
        [Post("/v2/translate?auth_key={authKey}&text={text}&source_lang={from}&target_lang={to}")]
        Task<TranslationResponse> TranslateAsync(string authKey, string text, string from, string to);
    }
}
