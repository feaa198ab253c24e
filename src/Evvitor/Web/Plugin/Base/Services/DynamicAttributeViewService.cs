/*
 * Builds a web view for a dynamic attribute by filling one of two resource templates with the
 * attribute name in place of each [NAME]. Compile calls IsValid first, and IsValid stores the
 * settings in a field that Compile then reads, so the two calls share instance state.
 */
using Evvitor.Base.Framework;
using Evvitor.Base.Framework.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Services;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;

namespace Evvitor.Web.Plugin.Base.Services
{
    public class DynamicAttributeViewService : ICustomViewService
    {
        /// <summary>
        /// Settings keyed by name and rebuilt on every IsValid call; ToDictionary throws if two
        /// settings share a name.
        /// </summary>
        private IDictionary<string, KeyValueSetting> _settings;
        public string Key
        {
            get { return "DynamicAttributes"; }
        }

        public int Sequence
        {
            get { return 100; }
        }

        public string ServiceName
        {
            get { return "Dynamic attribute view service (Web)"; }
        }

        public object Compile(string name, IEnumerable<KeyValueSetting> settings, IEventLog log)
        {
            if (IsValid(settings))
            {
                // A "ko" setting equal to true in any letter case picks the KO template; a missing
                // key or any other value picks the plain one.
                if (_settings.ContainsKey("ko") && _settings["ko"].Value.Equals("true", StringComparison.InvariantCultureIgnoreCase))
                {
                    return Evvitor.Base.Resources.KODynamicAttributeView.Replace("[NAME]", name);
                }
                else
                {
                    return Evvitor.Base.Resources.DynamicAttributeView.Replace("[NAME]", name);
                }
            }

            return null;
        }

        public bool IsValid(IEnumerable<KeyValueSetting> settings)
        {
            _settings = settings.CheckNull().ToDictionary(s => s.Name, s => s);

            return true;
        }
    }
}
