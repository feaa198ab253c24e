/*
 * Keeps one ClientProcessor per application instance id in a static thread-safe dictionary and
 * builds it on first request. Reprocessing reuses the cached processor and rebuilds its output in
 * place.
 */
using Evvitor.Base.Framework.Utilities;
using Evvitor.Web.PluginManagement;

namespace Evvitor.Base.WebUtilities
{
    public static class ClientProcessorExtensions
    {
        static readonly ThreadsafeDictionary<string, ClientProcessor> _processors = new ThreadsafeDictionary<string, ClientProcessor>();

        public static ClientProcessor GetClientProcessor(this WebApplication app)
        {
            var tenant = app.InstanceId.ToString();

            return _processors.GetOrAdd(tenant, (key) =>
                {
                    var processor = new ClientProcessor();
                    processor.Process(app);
                    return processor;
                }, true, true);
        }

        public static void ReprocessClientProcessor(this WebApplication app)
        {
            // If nothing is cached yet, GetClientProcessor builds and processes one first, so this
            // call then processes it a second time.
            app.GetClientProcessor().Process(app);
        }
    }
}
