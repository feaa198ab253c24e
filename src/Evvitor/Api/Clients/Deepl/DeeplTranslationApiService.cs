using Refit;

namespace Evvitor.Api.Clients.Deepl
{
    public static class DeeplTranslationApiService
    {
        /// <summary>
        /// Each call builds a new client from the host URL; repeated calls do not share a
        /// connection pool. The DeepL models are mapped with Json.NET attributes and fields, so
        /// the client reads them with Json.NET.
        /// </summary>
        public static ITranslatorContainerDeepL Create(string hostUrl)
        {
            return RestService.For<ITranslatorContainerDeepL>(hostUrl, new RefitSettings(new NewtonsoftJsonContentSerializer()));
        }
    }
}
