/*
 * Produces the RSS feed view by putting the requested name in place of each [NAME] in the
 * RssFeedView resource template. IsValid accepts any settings, so Compile returns the filled
 * template on every call.
 */
using Newtonsoft.Json.Linq;
using Evvitor.Base.Framework;
using Evvitor.Base.Framework.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Services;
using System;
using System.Collections.Generic;

namespace Evvitor.Web.Plugin.Base.Services
{
    public class RssFeedViewService : ICustomViewService
    {
        public string Key
        {
            get { return "RssFeedViewService"; }
        }

        public int Sequence
        {
            get { return 100; }
        }

        public string ServiceName
        {
            get { return "RSS Feed View Service (Web)"; }
        }

        public object Compile(string name, IEnumerable<KeyValueSetting> settings, IEventLog log)
        {
            if (IsValid(settings))
            {
                return Evvitor.Base.Resources.RssFeedView.Replace("[NAME]", name);
            }

            return null;
        }

        /// <summary>
        /// The settings are not inspected, and nothing is written to the log.
        /// </summary>
        public bool IsValid(IEnumerable<KeyValueSetting> settings)
        {
            return true;
        }
    }
}
