/*
 * Gives plugins a base holding their settings and options, a way to read culture entries out of
 * those settings, and logging helpers that write to the options' event log at four severity
 * levels. Subclasses supply the default settings text and fill the protected properties; nothing
 * here sets them.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Evvitor.Base.Framework.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;

namespace Evvitor.Base.Framework.FrameworkServices.Plugins
{
	public abstract class SimplePlugin : IPlugin
	{
		/// <summary>
		/// Each plugin gets its own regex instance, and a setting counts as a culture entry only if
		/// its name matches it.
		/// </summary>
		private readonly Regex _lcidExtractor = new Evvitor.Base.RegularExpressions.LcidRegex();
		public abstract string GetDefaultSettings();

		public SettingCollection SettingCollection { get; protected set; }
		protected ContextToken ContextToken { get; set; }
		protected PluginOptions PluginOptions { get; set; }
		protected string Settings { get; set; }

		/// <summary>
		/// The query is deferred, so a matching name whose text after the first five characters is
		/// not an integer, or is an unknown LCID, throws only when the result is enumerated;
		/// SettingCollection must already be set when this is called.
		/// </summary>
		protected IEnumerable<CultureInfo> GetCultureSettings()
		{
			return SettingCollection.Where(s => _lcidExtractor.IsMatch(s.Name)).Select(s => CultureInfo.GetCultureInfo(int.Parse(s.Name.Substring(5))));
		}
		/// <summary>
		/// All four log helpers pass the concrete plugin type as the source, and they drop the
		/// message without error when PluginOptions or its EventLog is null.
		/// </summary>
		protected void LogError(string messageTemplate, params object[] propertyValues)
		{
			PluginOptions?.EventLog?.LogEvent(GetType(), TraceEventType.Error, 0, messageTemplate, propertyValues);
		}
		protected void LogInformation(string messageTemplate, params object[] propertyValues)
		{
			PluginOptions?.EventLog?.LogEvent(GetType(), TraceEventType.Information, 0, messageTemplate, propertyValues);
		}
		protected void LogVerbose(string messageTemplate, params object[] propertyValues)
		{
			PluginOptions?.EventLog?.LogEvent(GetType(), TraceEventType.Verbose, 0, messageTemplate, propertyValues);
		}
		protected void LogWarning(string messageTemplate, params object[] propertyValues)
		{
			PluginOptions?.EventLog?.LogEvent(GetType(), TraceEventType.Warning, 0, messageTemplate, propertyValues);
		}
	}
}
