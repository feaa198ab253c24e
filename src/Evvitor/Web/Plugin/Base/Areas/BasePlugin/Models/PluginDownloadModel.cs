/*
 * Holds what a plugin download view needs: the plugin's configuration key, a folder GUID and a
 * list of string pairs.
 */
using System.Collections.Generic;

namespace Evvitor.Web.Plugin.Base.Areas.BasePlugin.Models
{
    public class PluginDownloadModel
    {
        public PluginDownloadModel(string pluginName, string folderGuid, List<System.Tuple<string, string>> downloadItems)
        {
            // The name is stored as a configuration key, so "Foo" becomes
            // "PluginConfiguration.Foo".
            this.PluginName = "PluginConfiguration." + pluginName;
            this.FolderGuid = folderGuid;
            // The list is stored as given, so changes the caller makes to it later show through
            // this model.
            this.DownloadItems = downloadItems;
        }

        public List<System.Tuple<string, string>> DownloadItems { get; private set; }

        public string FolderGuid { get; private set; }

        public string OutputFolder { get; private set; }

        public string PluginName { get; private set; }
    }
}
