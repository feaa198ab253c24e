using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Runtime.Serialization;

namespace Evvitor.Web.Services
{
    /// <summary>
    /// Manages all transactions for the Microsoft Azure Translation service
    /// </summary>
    public class TranslatorContainerAzure
    {
        private const string GetLanguagesForTranslateApiEndpoint = "https://api.microsofttranslator.com/v2/http.svc/GetLanguagesForTranslate";

        private const string IssueTokenApiEndpoint = "https://api.cognitive.microsoft.com/sts/v1.0/issueToken";

        private const string TranslateApiEndpoint = "https://api.microsofttranslator.com/v2/http.svc/Translate";

        private readonly string _authorizationKey;

        private readonly DataContractSerializer _stringDataContractSerializer;

        /// <summary>
        /// Bearer token sent with each translator request. Every call to RefreshToken replaces it.
        /// </summary>
        private string _authorizationToken;

        private DateTime _timestampWhenTokenExpires;

        /// <summary>
        /// Initializes a new instance of the Translator class.
        /// </summary>
        /// <param name="azureSubscriptionKey">Subscription key for the Azure Translator service.</param>
        public TranslatorContainerAzure(string azureSubscriptionKey)
        {
            // The key is stored as given. A null or empty key only fails at first use, when
            // RefreshToken throws InvalidOperationException.
            _authorizationKey = azureSubscriptionKey;
            // Translate reuses this one string serializer. The language list needs a List<string>
            // serializer, which is created per call.
            _stringDataContractSerializer = new DataContractSerializer(typeof(string));
        }

        /// <summary>
        /// Gets the list of languages supported by translation.
        /// </summary>
        public string[] GetLanguagesForTranslation()
        {
            // Use the access token to add an "Authorization" header of the translator API request.
            this.RefreshToken();
            string uri = "https://api.microsofttranslator.com/v2/http.svc/GetLanguagesForTranslate";
            HttpWebRequest webRequest = WebRequest.CreateHttp(uri);
            webRequest.Headers.Add("Authorization", "Bearer " + this._authorizationToken);
            webRequest.Accept = "application/xml";

            string[] languages;

            // GetResponse throws WebException on an error status, so a failed call reaches the
            // caller instead of returning an empty array.
            using (WebResponse webResponse = webRequest.GetResponse())
            using (Stream stream = webResponse.GetResponseStream())
            {
                // The body is an XML data-contract list of strings, which is why the request asks
                // for application/xml.
                var languageList = (List<string>)new DataContractSerializer(typeof(List<string>)).ReadObject(stream);
                languages = languageList.ToArray();
            }

            return languages;
        }

        /// <summary>
        /// Calls the Azure translation service
        /// </summary>
        /// <param name="text">String to be translated</param>
        /// <param name="from">Initial language</param>
        /// <param name="to">Target language</param>
        /// <returns>Translated string</returns>
        public string Translate(string text, string from, string to)
        {
            // A new token is fetched before every translation, so each call makes two HTTP round
            // trips.
            this.RefreshToken();
            // Only the text is escaped. The from and to codes are inserted as given, so they must
            // hold no reserved URI characters.
            string uri = string.Format(
                "https://api.microsofttranslator.com/v2/http.svc/Translate?text={0}&from={1}&to={2}",
                Uri.EscapeDataString(text), @from, to);
            HttpWebRequest webRequest = WebRequest.CreateHttp(uri);
            webRequest.Headers.Add("Authorization", "Bearer " + this._authorizationToken);
            webRequest.Accept = "application/xml";

            string translation;
            var webResponse = webRequest.GetResponse();

            using (webResponse)
            using (Stream stream = webResponse.GetResponseStream())
            {
                // The body is a single XML-serialized string.
                translation = (string)this._stringDataContractSerializer.ReadObject(stream);
            }

            return translation;
        }

        /// <summary>
        /// Reads the HTTP response string.
        /// </summary>
        /// <param name="response">HTTP response.</param>
        /// <returns>Response as a string.</returns>
        private string GetResponseString(HttpWebResponse response)
        {
            var serverIn = new StreamReader(response.GetResponseStream());
            return serverIn.ReadToEnd();
        }

        /// <summary>
        /// Retrieves a new authorization token
        /// </summary>
        private void RefreshToken()
        {
            // Precondition: a subscription key must be set before any token request.
            if (string.IsNullOrEmpty(this._authorizationKey))
            {
                throw new InvalidOperationException("Authorization key not set.");
            }

            // Request to retrieve an access token.
            WebRequest webRequest = WebRequest.CreateHttp(IssueTokenApiEndpoint);
            webRequest.Method = "POST";
            webRequest.Headers.Add("Ocp-Apim-Subscription-Key", this._authorizationKey);
            // The token endpoint takes no body, so the POST sets ContentLength to zero explicitly.
            webRequest.ContentLength = 0;

            using (var webResponse = (HttpWebResponse)webRequest.GetResponse())
            {
                // The response body is the raw token text.
                this._authorizationToken = this.GetResponseString(webResponse);
                // Records an expiry eight minutes after issue, in UTC.
                this._timestampWhenTokenExpires = DateTime.UtcNow.AddMinutes(8);
            }
        }
    }
}
