using System.Collections.Generic;
using System.Linq;
using Evvitor.Base.Framework.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.Services;

namespace Evvitor.Base.Framework.FrameworkServices.Utilities
{
    /// <summary>
    /// Defines options for running automations.
    /// </summary>
    public class AutomationRunOptions
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="AutomationRunOptions"/> class.
        /// </summary>
        /// <param name="asynchronous">
        /// Whether the automations should be run asynchronously.
        /// </param>
        /// <param name="createInfoTask">
        /// Whether a task should be created showing the progress of the automation overall.
        /// </param>
        /// <param name="overridePluginSettings">
        /// An optional collection of plugin setting overrides.
        /// </param>
        /// <param name="overrideContextToken">
        /// An optional overriding <see cref="ContextToken"/>.
        /// </param>
        /// <param name="automationParameters">
        /// An optional collection of automation parameter additions and overrides.
        /// </param>
        public AutomationRunOptions(
            bool asynchronous = true,
            bool createInfoTask = true,
            IEnumerable<KeyValuePluginSetting> overridePluginSettings = null,
            ContextToken overrideContextToken = null,
            Dictionary<string, string> automationParameters = null)
        {
            this.Async = asynchronous;
            this.CreateInfoTask = createInfoTask;
            // A null argument becomes an empty sequence, so readers can enumerate this without a
            // null check; AutomationParameters gets no such default and stays null when omitted.
            this.OverridePluginSettings = overridePluginSettings ?? Enumerable.Empty<KeyValuePluginSetting>();
            // Null here means no override, so the default context token applies.
            this.OverrideContextToken = overrideContextToken;
            // The dictionary is stored as given rather than copied, so later changes by the caller
            // are visible through this property.
            this.AutomationParameters = automationParameters;
        }
        /// <summary>
        /// Gets or sets a value indicating whether the automations should be run asynchronously.
        /// </summary>
        public bool Async { get; set; }

        /// <summary>
        /// Gets an optional collection of automation parameter additions and overrides.
        /// </summary>
        public Dictionary<string, string> AutomationParameters { get; }

        /// <summary>
        /// Gets or sets a value indicating whether a task should be created showing the progress
        /// of the automation.
        /// </summary>
        public bool CreateInfoTask { get; set; }

        /// <summary>
        /// Gets or sets a <see cref="ContextToken"/> to override the default. This is useful when
        /// executions are not initiated from a client session.
        /// </summary>
        public ContextToken OverrideContextToken { get; set; }

        /// <summary>
        /// Gets or sets an optional collection of plugin setting overrides.
        /// </summary>
        public IEnumerable<KeyValuePluginSetting> OverridePluginSettings { get; set; }
    }
}
