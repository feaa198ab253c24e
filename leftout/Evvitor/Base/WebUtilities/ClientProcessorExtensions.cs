/*
 * Caches one ClientProcessor per application instance, keyed by the instance id as a string, and
 * processes the application when the entry is first built. ReprocessClientProcessor runs Process
 * again on the cached processor to rebuild its files.
 */
using System.Web;

namespace Evvitor.Base.WebUtilities
{
    using Evvitor.Base.Framework.Utilities;
    using Evvitor.Web.PluginMangement;

    public static class ClientProcessorExtensions
    {

        private static readonly ThreadsafeDictionary<string, ClientProcessor> _processors = new ThreadsafeDictionary<string, ClientProcessor>();

        public static ClientProcessor GetClientProcessor(this WebApplication app)
        {
            var tenant = app.InstanceId.ToString();
            return _processors.GetOrAdd(tenant, t =>
            {
                var processor = new ClientProcessor();
                processor.Process(app);
                return processor;
            }, true, true);
        }

        public static void ReprocessClientProcessor(this WebApplication app)
        {
            // If nothing was cached yet, GetClientProcessor has already processed the application,
            // so Process runs twice on that first call.
            app.GetClientProcessor().Process(app);
        }
    }
}
