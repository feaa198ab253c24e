using Serilog;

namespace Evvitor.Web
{
    /// <summary>
    /// Serilog is configured from the serilog: keys in Web.config appSettings.
    /// </summary>
    public static class LogConfig
    {
        /// <summary>
        /// Logging initialisieren. Muss manuell aufgerufen werden.
        /// </summary>
        public static void ConfigureLogging()
        {
            // This replaces the global Log.Logger; anything logged before this call goes to the
            // silent default logger.
            Log.Logger = new LoggerConfiguration()
                .ReadFrom.AppSettings() // Web.config
                .CreateLogger();
        }
    }
}
