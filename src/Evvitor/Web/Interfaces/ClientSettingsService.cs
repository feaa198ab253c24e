/*
 * Exposes a fixed set of client setting keys at a constant sequence of 100. A null array is
 * replaced with an empty one at construction, so SettingKeys is never null.
 */
using System.Collections.Generic;
using Evvitor.Base.Framework.Services;
using System.Web;

namespace Evvitor.Web.Interfaces
{
    // Settings are defaults and cannot be removed later
    public class ClientSettingsService : IClientSettingsService
    {
        public ClientSettingsService(params string[] settingKeys)
        {
            SettingKeys = settingKeys ?? new string[0];
        }

        public int Sequence
        {
            get { return 100; }
        }

        public string ServiceName
        {
	        get { return "Client Settings Service"; }
        }

        public IEnumerable<string> SettingKeys { get; private set; }
    }
}
