/*
 * Schedules and cancels a remote job on a web job service over HTTP. Queueing posts a job
 * description that makes the service call this entity's autotransitions endpoint from a start
 * date, then stores the returned job id as an entity attribute; dequeueing reads that attribute
 * and deletes the job. Both return null when the storage context has no usable service settings,
 * true on a success status, and false otherwise. Each makes up to three blocking attempts, logging
 * exceptions as warnings and the last one as an error.
 */
using Evvitor.Base.Framework.Services;
using Evvitor.Base.Framework.Services.ContextService;

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;

namespace Evvitor.Base.Framework.FrameworkServices.Utilities
{
    internal static class ExternalServiceUtility
    {
        /// <summary>
        /// Sent to the job service as request parameters; they do not control the local retry loop.
        /// </summary>
        private const int MAX_RETRY_ATTEMPTS = 12;
        private const int RETRY_DELAY = 300;
        /// <summary>
        /// Attribute type that links the entity to its queued job; QueueAutoTransitions writes it
        /// and DequeueAutoTransitions reads it.
        /// </summary>
        private const string AUTO_TRANSITION_JOB_ID = "application/x-attribute.release-cycle.auto-transition-job-id";

        public static bool? DequeueAutoTransitions(IEntity entity, IStorageContext storageContext)
        {
            // An empty or whitespace id means nothing was queued, so false is returned before any
            // service settings are checked.
            string jobId = StorageUtility.GetAttributeValue<string>(entity, AUTO_TRANSITION_JOB_ID);
            if (string.IsNullOrWhiteSpace(jobId))
            {
                return false;
            }
            var webJobsServiceSettings = storageContext?.StorageMetaData.WebJobsServiceSettings;
            if (webJobsServiceSettings == null)
                return null;
            if (!webJobsServiceSettings.IsValid)
                return null;

            if ("https://null".Equals(webJobsServiceSettings.Url, StringComparison.OrdinalIgnoreCase))
                return null;

            using (HttpClient client = new HttpClient())
            {
                // The request paths start with "/", so they resolve against the host root and
                // replace any path in this base URL.
                client.BaseAddress = new Uri(webJobsServiceSettings.Url);
                client.DefaultRequestHeaders.Authorization =
                    new AuthenticationHeaderValue("Bearer", webJobsServiceSettings.AuthToken);
                HttpResponseMessage response = null;

                // Three attempts. A non-success status moves on to the next attempt without
                // logging, and only exceptions are logged. After the third failure the method
                // returns false.
                for (var i = 0; i < 3; i++)
                {
                    try
                    {
                        response = client.DeleteAsync($"/api/jobs/{jobId}").Result;
                        if (!response.IsSuccessStatusCode)
                        {
                            continue;
                        }
                        return true;
                    }
                    catch (Exception e)
                    {
                        // Attempts 0 and 1 log a warning; attempt 2 is the last and logs an error.
                        if (i < 2)
                        {
                            ExternalServices.SystemEventLog.LogWarning(0, "{Method}: Error communicating with web job service \"{url}\". Retry operation.", nameof(DequeueAutoTransitions), webJobsServiceSettings.Url);
                        }
                        else
                        {
                            ExternalServices.SystemEventLog.LogError(0, "{Method}: Error communicating with web job service \"{url}\". No retries left. Auto transitions for entity with id {originKey} will not be canceled.", nameof(DequeueAutoTransitions), webJobsServiceSettings.Url, entity.OriginKey);
                        }
                        LoggingUtility.LogException(e, 0, null, TraceEventType.Error, false);
                    }
                }
                return false;
            }

        }

        public static bool? QueueAutoTransitions(IEntity entity, System.DateTime date, IStorageContext storageContext)
        {
            var webJobsServiceSettings = storageContext?.StorageMetaData.WebJobsServiceSettings;
            if (webJobsServiceSettings == null)
                return null;
            if (!webJobsServiceSettings.IsValid)
                return null;

            if ("https://null".Equals(webJobsServiceSettings.Url, StringComparison.OrdinalIgnoreCase))
                return null;

            using (HttpClient client = new HttpClient())
            {
                client.BaseAddress = new Uri(webJobsServiceSettings.Url);
                client.DefaultRequestHeaders.Authorization =
                    new AuthenticationHeaderValue("Bearer", webJobsServiceSettings.AuthToken);
                Dictionary<string, string> @params = new Dictionary<string, string>();
                @params.Add("url", $"{storageContext.EvvitorWebApiBaseUrl}rest/release/{entity.OriginKey}/autotransitions");
                @params.Add("httpmethod", "post");
                // The "o" round-trip format writes ISO 8601 text that keeps fractional seconds and
                // the date's kind or offset.
                @params.Add("startdate", date.ToString("o"));
                @params.Add("maxRetryAttempts", $"{MAX_RETRY_ATTEMPTS}");
                @params.Add("retryDelay", $"{RETRY_DELAY}");
                StringContent content = new StringContent(Newtonsoft.Json.JsonConvert.SerializeObject(@params), Encoding.UTF8, "application/json");
                HttpResponseMessage response = null;

                for (var i = 0; i < 3; i++)
                {
                    try
                    {
                        response = client.PostAsync($"/api/jobs", content).Result;
                        if (!response.IsSuccessStatusCode)
                        {
                            continue;
                        }
                        // The whole response body is stored as the job id, and
                        // DequeueAutoTransitions later uses it in "/api/jobs/{jobId}".
                        string jobId = response.Content.ReadAsStringAsync().Result;
                        StorageUtility.SetAttributeValue(entity, AUTO_TRANSITION_JOB_ID, jobId);
                        return true;
                    }
                    catch (Exception e)
                    {
                        if (i < 2)
                        {
                            ExternalServices.SystemEventLog.LogWarning(0, "{Method}: Error communicating with web job service \"{url}\". Retry operation.", nameof(QueueAutoTransitions), webJobsServiceSettings.Url);
                        }
                        else
                        {
                            ExternalServices.SystemEventLog.LogError(0, "{Method}: Error communicating with web job service \"{url}\". No retries left. Entity with id {originKey} will not be set to valid automatically", nameof(QueueAutoTransitions), webJobsServiceSettings.Url, entity.OriginKey);
                        }
                        LoggingUtility.LogException(e, 0, null, TraceEventType.Error, false);
                    }
                }
                return false;
            }

        }
    }
}
