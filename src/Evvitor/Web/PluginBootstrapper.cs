/*
 * Starts the web plugin layer. It sets a fallback property provider and registers this assembly's
 * resource files with the shared WebPluginManager. It then registers each plugin that the core
 * plugin manager marks as a web plugin, finalizes registration, and publishes the manager's menu
 * lookup as a static delegate. Any failure is written to a timestamped file in the application's
 * log folder, along with each loader exception of a type-load failure, and then rethrown.
 * InstallPlugins separately calls Install on the plugins held by the manager.
 */
using Evvitor.Base.Framework;
using Evvitor.Base.Framework.FrameworkServices;
using Evvitor.Base.Framework.FrameworkServices.Plugins;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.WebUtilities;
using Evvitor.Web.PluginManagement;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Web.Hosting;
using static Evvitor.Base.Framework.FrameworkServices.ExternalServices;

namespace Evvitor.Web
{
    /// <summary>
    /// initialize web plugins
    /// </summary>
    public static class PluginBootstrapper
    {
        /// <summary>
        /// Load and initialize web plugins
        /// </summary>
        public static void InitializePlugins()
        {
            try
            {
                SystemEventLog.LogEvent(WebPluginManager.Current, TraceEventType.Information, 0, "Begin of web plugin initialization");
                // The fallback provider is set before any resource file or plugin is registered,
                // so it is already in place when registration runs.
                ExternalServices.SetFallbackPropertyProvider(WebApplication.FallbackPropertyProvider);

                WebPluginManager.Current.RegisterResourceFiles(typeof(PluginBootstrapper).Assembly);
                // Plugins is a keyed collection; only the values are registered, and non-web
                // plugins are skipped.
                foreach (var plugin in PluginManager.GetInstance().Plugins.Where(p => p.Value.IsWebPlugin))
                {
                    WebPluginManager.Current.RegisterPlugin(plugin.Value);
                }

                // Finalization runs once, after the loop has registered every web plugin. The menu
                // delegate below is assigned only if it succeeds.
                WebPluginManager.Current.FinalizeRegistration(typeof(WebPluginManager).Assembly);
                // Plugin controllers (DialogsController) find the menu items through this delegate,
                // since they cannot reach the web plugin manager of the host.
                Helpers.MenuHelpers.GetMenuItems = WebPluginManager.Current.GetMenuItems;
                SystemEventLog.LogEvent(WebPluginManager.Current, TraceEventType.Information, 0, "End of web plugin initialization");
            }
            catch (Exception ex)
            {
                // MapPath("~/") gives the application root. The log folder is created on demand so
                // that the file below can be opened in it.
                if (!Directory.Exists(Path.Combine(HostingEnvironment.MapPath("~/"), "log")))
                {
                    Directory.CreateDirectory(Path.Combine(HostingEnvironment.MapPath("~/"), "log"));
                }

                // A timestamp to the second gives each failed start its own file, for example
                // Evvitor_Web_InitializePlugins_20240102030405.log; the file is opened for append,
                // so two failures in the same second share one file.
                using (var writer = new StreamWriter(Path.Combine(HostingEnvironment.MapPath("~/"), "log", string.Format("Evvitor_Web_InitializePlugins_{0:yyyyMMddHHmmss}.log", DateTime.Now)), true))
                {
                    // The exception is sent both to the logging utility and to the file, so the
                    // two records carry the same error.
                    LoggingUtility.LogException(ex, exceptionInfo: "Error on initializing plugins. Could not load specific types.");
                    writer.WriteLine("Error on initialize plugins. Could not load specific types.");
                    writer.WriteLine(ex.ToString());

                    // Loader exceptions are listed only when the caught exception is itself a
                    // ReflectionTypeLoadException. If the type-load failure arrived wrapped in
                    // another exception, it appears only through ToString.
                    if (ex is ReflectionTypeLoadException ltle)
                    {
                        writer.WriteLine("=============================================");
                        writer.WriteLine("Loader Exceptions:");
                        writer.WriteLine("=============================================");

                        writer.WriteLine("---------------------------------------------");
                        foreach (var loaderException in ltle.LoaderExceptions)
                        {
                            LoggingUtility.LogException(loaderException);
                            writer.WriteLine(loaderException.ToString());
                            writer.WriteLine("---------------------------------------------");
                        }
                    }
                }

                // A bare throw rethrows the same exception with its stack trace intact, so
                // application start still fails after logging.
                throw;
            }
        }

        /// <summary>
        /// Install web plugins
        /// </summary>
        public static void InstallPlugins()
        {
            foreach (var plugin in WebPluginManager.Current.Plugins)
            {
                try
                {
                    plugin.Value.Install();
                }
                catch (Exception ex)
                {
                    // The first failing plugin ends the loop. Plugins before it stay installed and
                    // later ones are not tried. The key names the failing plugin, and the original
                    // error is kept as the inner exception.
                    throw new ApplicationException($"Plugin {plugin.Key} cannot be installed. For more information see details of inner exception.", ex);
                }
            }
        }
    }
}
