/*
 * Extends the active Application Insights configuration in two ways. An initializer stamps each
 * telemetry item with a cloud role name and instance taken from app settings. A processor inserted
 * into the processing chain adds machine, request, process and thread properties before passing
 * the item on. EnrichAppInsights has to run before telemetry is sent for either of these to apply.
 * The role values are read from configuration once and cached in static fields.
 */
using System;
using System.Configuration;
using System.Web;

using Microsoft.ApplicationInsights;
using Microsoft.ApplicationInsights.Channel;
using Microsoft.ApplicationInsights.Extensibility;


namespace Evvitor.Web.Helpers
{
    public static class ApplicationInsightsHelper
    {
        /// <summary>
        /// Null means not read yet; a missing setting is cached as an empty string, which the
        /// initializer then skips.
        /// </summary>
        private static string _roleInstance;
        private static string _roleName;

        private class AppInsightsEnricher : ITelemetryProcessor
        {
            private readonly ITelemetryProcessor _next;

            public AppInsightsEnricher(ITelemetryProcessor next)
            {
                _next = next;
            }

            public void Process(ITelemetry item)
            {
                if (item is Microsoft.ApplicationInsights.DataContracts.ISupportProperties props)
                {
                    props.Properties.Add("Evvitor.MachineName", Environment.MachineName);

                    var requestId = HttpContext.Current?.Request?.Headers?.Get("evvitor-request-id") ?? "<none>";

                    props.Properties.Add("Evvitor.RequestId", requestId);                    

                    props.Properties.Add("Evvitor.ProcessId", System.Diagnostics.Process.GetCurrentProcess().Id.ToString());
                    props.Properties.Add("Evvitor.ManagedThreadId", System.Threading.Thread.CurrentThread.ManagedThreadId.ToString());
                }

                // Every item is forwarded, whether or not properties were added.
                _next?.Process(item);
            }
        }

        private class AppInsightsInitializer : ITelemetryInitializer
        {
            public void Initialize(ITelemetry telemetry)
            {
                var roleInstance = RoleInstance;
                if (!string.IsNullOrWhiteSpace(roleInstance))
                {
                    telemetry.Context.Cloud.RoleInstance = roleInstance;
                }

                var roleName = RoleName;
                if (!string.IsNullOrWhiteSpace(roleName))
                {
                    telemetry.Context.Cloud.RoleName = roleName;
                }
            }
        }

        public static string InstrumentationKey => TelemetryConfiguration.Active.InstrumentationKey;

        /// <summary>
        /// Reads an application property and treats a missing value as false.
        /// </summary>
        public static bool IsActivated => Base.WebUtilities.WebApplication.Current.Properties.GetPropertyBoolean("Analytics.ApplicationInsights.IsActivated", false);

        public static string RoleInstance => _roleInstance ?? (_roleInstance = ConfigurationManager.AppSettings["serilog:enrich:with-property:Instance"] ?? string.Empty);

        public static string RoleName => _roleName ?? (_roleName = ConfigurationManager.AppSettings["serilog:enrich:with-property:Application"] ?? string.Empty);

        public static void DisableTelemetry()
        {
            TelemetryConfiguration.Active.DisableTelemetry = true;
        }

        /// <summary>
        /// Build must follow Use, or the enricher never becomes part of the chain.
        /// </summary>
        internal static void EnrichAppInsights()
        {
            TelemetryConfiguration.Active.TelemetryInitializers.Add(new AppInsightsInitializer());

            TelemetryConfiguration.Active.TelemetryProcessorChainBuilder.Use(
                next =>
                {
                    return new AppInsightsEnricher(next);
                }).Build();
        }
    }
}
