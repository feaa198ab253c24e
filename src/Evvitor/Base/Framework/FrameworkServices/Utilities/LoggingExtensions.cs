/*
 * Serilog enricher that stamps log events with the framework assembly's version and its file's
 * last write time, plus a configuration extension that adds the enricher. Each enricher instance
 * builds the property once and reuses it for later events.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Runtime.CompilerServices;
using Serilog;
using Serilog.Configuration;
using Serilog.Core;
using Serilog.Events;
using Evvitor.Base.Framework.Services.ContextService;
using Evvitor.Base.Framework.Utilities;

namespace Evvitor.Base.Framework.FrameworkServices.Utilities
{
    /// <summary>
    /// Adds the product version and the assembly file's last write time to every log event under
    /// EvvitorVersion.
    /// </summary>
    public class EvvitorVersionEnricher : ILogEventEnricher
    {
        public const string PropertyName = "EvvitorVersion";
        
        /// <summary>
        /// Built on the first Enrich call; there is no lock, so concurrent first calls may each
        /// build it.
        /// </summary>
        private LogEventProperty _cachedProperty;

        // Since we don't have a SemVer there is no reason to calculate this more than once.
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static LogEventProperty CreateProperty(ILogEventPropertyFactory propertyFactory)
        {
            var assembly = typeof(ContextUtility).Assembly;
            var assemblyFileVersionInfo = FileVersionInfo.GetVersionInfo(assembly.Location);
            // ProductVersion is preferred; FileVersion is used only when ProductVersion is blank.
            var version = !string.IsNullOrWhiteSpace(assemblyFileVersionInfo.ProductVersion) ? assemblyFileVersionInfo.ProductVersion : assemblyFileVersionInfo.FileVersion;
            
            // Two-digit year, month and day, then 24-hour time; the invariant culture makes each
            // slash a literal slash.
            var buildDate = File.GetLastWriteTime(assembly.Location).ToString("yy/MM/dd HH:mm:ss", CultureInfo.InvariantCulture);
            var versionWithDate = $"{version} (Updated on: {buildDate})";

            return propertyFactory.CreateProperty(PropertyName, versionWithDate, false);
        }

        public void Enrich(LogEvent logEvent, ILogEventPropertyFactory propertyFactory)
        {
            // An EvvitorVersion property already on the event is left untouched.
            logEvent.AddPropertyIfAbsent(GetLogEventProperty(propertyFactory));
        }

        LogEventProperty GetLogEventProperty(ILogEventPropertyFactory propertyFactory)
        {
            if (_cachedProperty == null)
            {
                _cachedProperty = CreateProperty(propertyFactory);
            }

            return _cachedProperty;
        }
    }

    public static class LoggingExtensions
    {
        /// <summary>
        /// Configuration hook, used as Enrich.WithEvvitorVersion().
        /// </summary>
        public static LoggerConfiguration WithEvvitorVersion(this LoggerEnrichmentConfiguration enrich)
        {
            if (enrich == null) throw new ArgumentNullException(nameof(enrich));
            // With<T> creates the enricher through its parameterless constructor, so each
            // configured logger gets its own cache.
            return enrich.With<EvvitorVersionEnricher>();
        }
    }
}
