using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Automation;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Serialization.Distribution;
using Newtonsoft.Json;

namespace Evvitor.Plugin.LorsaLin
{
    /// <summary>
    /// The requests of a distribution to the other storage of a connection and the status replies of its run there.
    /// </summary>
    internal static class DistributionUtils
    {
        /// <summary>
        /// A client for the other storage's API at <paramref name="uri"/> (the connection's AT_ID), asking for JSON;
        /// redirects are not followed, since a finished run names its result in the Location of its status.
        /// </summary>
        public static HttpClient CreateClient(Uri uri)
        {
            var handler = new HttpClientHandler()
            {
                AllowAutoRedirect = false
            };

            var client = new HttpClient(handler)
            {
                Timeout = new TimeSpan(72, 0, 0),
                BaseAddress = new Uri(uri.AbsoluteUri),
            };
            client.DefaultRequestHeaders.Accept.Clear();
            client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
            return client;
        }

        /// <summary>
        /// Posts to <paramref name="path"/> the form of a distribution, named as the token: the token part (the
        /// connection's target token, by which the other storage admits the request) and the <paramref name="tasks"/> it
        /// is to run in a file part (UTF-16). Gives the status location (resolved against the request) and the retry
        /// interval of the accepted run; false when it is refused.
        /// </summary>
        public static bool Distribute(HttpClient client, string path, string token, Tasks tasks, out Uri location, out int retryInterval)
        {
            location = null;
            retryInterval = 0;

            using (var form = new MultipartFormDataContent())
            using (var value = new StringContent(token))
            {
                // The whole form named as the token (DistributionSecondaryV1Controller asks for it), the token in its part.
                form.Headers.ContentDisposition = new ContentDispositionHeaderValue("form-data") { Name = "evvitor-distribution-token" };
                form.Add(value, "evvitor-distribution-token");

                var bytecontent = new ByteArrayContent(Encoding.BigEndianUnicode.GetBytes(tasks.ToXml()));
                form.Add(bytecontent, "file", "tasks.xml");

                var response = client.PostAsync(path, form).Result;
                if (response.StatusCode == HttpStatusCode.BadRequest || response.Headers.Location == null || response.Headers.RetryAfter == null)
                {
                    return false;
                }

                location = new Uri(response.RequestMessage.RequestUri, response.Headers.Location);
                retryInterval = (int)response.Headers.RetryAfter.Delta.Value.TotalMilliseconds;
                return true;
            }
        }

        /// <summary>
        /// Gets <paramref name="uri"/> (the status or the result of a run) with the token in its header.
        /// </summary>
        public static HttpResponseMessage Get(HttpClient client, Uri uri, string token)
        {
            var requestMessage = new HttpRequestMessage(HttpMethod.Get, uri);
            requestMessage.Headers.Add("evvitor-distribution-token", token);
            return client.SendAsync(requestMessage).Result;
        }

        /// <summary>
        /// Passes each log line of a <see cref="DistributionStatus"/> reply to <paramref name="log"/> once:
        /// every poll returns the whole log so far, so lines seen before (kept in <paramref name="loggedLines"/>) are skipped.
        /// Returns the status read (null for an empty reply).
        /// </summary>
        public static DistributionStatus HandleStatusResult(HashSet<string> loggedLines, string result, Action<string> log)
        {
            if (string.IsNullOrWhiteSpace(result))
            {
                return null;
            }

            var status = JsonConvert.DeserializeObject<DistributionStatus>(result);
            if (string.IsNullOrEmpty(status?.Logs))
            {
                return status;
            }

            foreach (var line in status.Logs.Split(new[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries))
            {
                if (loggedLines.Add(line))
                {
                    log(line);
                }
            }

            return status;
        }
    }
}
