using Refit;

namespace Evvitor.Api.Clients.Deepl
{
    public static class DeeplTranslationApiService
    {
        /// <summary>
        /// Each call builds a new client from the host URL; repeated calls do not share a
        /// connection pool.
        /// </summary>
        public static ITranslatorContainerDeepL Create(string hostUrl)
        {
            return RestService.For<ITranslatorContainerDeepL>(hostUrl);
        }
    }
}
