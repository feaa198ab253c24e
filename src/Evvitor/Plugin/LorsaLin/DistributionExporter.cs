/*
 * Sends one distribution to a secondary storage and waits for its outcome. DoExport takes the
 * connection item, reads its AT_ID as the secondary's absolute address and its two tokens, and
 * builds a task list with a single DistributionImporter entry. It posts that list, then polls the
 * returned status location at the returned interval and logs each new log line. Polling goes on
 * until the status reports finished or a reply other than 200 arrives. The exporter's only own
 * setting is an optional automation keys text, which is read back when the task list is built.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using Evvitor.Base;
using Evvitor.Base.Framework;
using Evvitor.Base.Framework.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Automation;
using Evvitor.Base.Framework.FrameworkServices.Plugins;
using Evvitor.Base.Framework.FrameworkServices.Utilities;

namespace Evvitor.Plugin.LorsaLin
{
    /// <summary>
    /// Pushes this storage to a secondary: for the selected connection to the secondary (OTX_SLAVE_STORAGE) it asks the
    /// secondary to run the <see cref="DistributionImporter"/> against this primary, follows that run until it ends and
    /// logs what the secondary reports.
    /// </summary>
    [DiscoverablePlugin("DistributionExporter", true)]
    public class DistributionExporter : SimpleExporter
    {
        private static class SettingNames
        {
            public const string MASTER_TOKEN_SETTING = "master-token";
            public const string SETTING_AUTOMATION_KEYS = "automation-keys";
        }

        /// <summary>
        /// Declares the one optional text setting for automation keys and returns the settings as
        /// XML named after this exporter.
        /// </summary>
        public override string GetDefaultSettings()
        {
            var builder = new SettingsBuilder();

            var automationKeysSetting = builder.AddNewSetting(SettingNames.SETTING_AUTOMATION_KEYS);
            automationKeysSetting.CategoryPath = "";
            automationKeysSetting.DisplayName = "";
            automationKeysSetting.SetSettingType(SettingType.CreateTextType(false));
            automationKeysSetting.IsRequired = false;

            return builder.ToXml(nameof(DistributionExporter));
        }

        protected override bool DoExport()
        {
            // Only the first matching item counts. With none, slaveConnection is null and the
            // TryCreate below fails, so a missing connection and an unusable AT_ID end the same
            // way.
            var slaveConnection = Selection.OfType<IItem>().FirstOrDefault(i => i.Type == "OTX_SLAVE_STORAGE");
            if (!Uri.TryCreate(slaveConnection?.GetAttributeValue<string>("AT_ID"), UriKind.Absolute, out var uri))
            {
                LogError(Resources.Log_DistributionMissingConnection);
                return false;
            }

            // The secondary admits the request by the target token both sides hold; its importer finds its connection to
            // this primary by the source token.
            var token = slaveConnection.GetAttributeValue<string>("application/x-attribute.connection-target-token");
            var tasks = CreateImportTask(slaveConnection.GetAttributeValue<string>("application/x-attribute.connection-source-token"));

            LogInformation(Resources.Log_DistributionStartImport);
            using (var client = DistributionUtils.CreateClient(uri))
            {
                // A refused post, or one without a Location or Retry-After header, leaves nothing
                // to poll, so the export fails here.
                if (!DistributionUtils.Distribute(client, "_api/v1/distribution/primary/distribute", token, tasks, out var location, out var retryInterval))
                {
                    LogError(Resources.Log_DistributionImportNotSuccessful);
                    return false;
                }

                // The status is found while the run goes on, finished when it succeeded, and not found once it failed.
                var logHashSet = new HashSet<string>();
                // The loop ends only on a reply other than 200 or on a finished status; an empty
                // reply or an unfinished status just polls again.
                while (true)
                {
                    // The wait comes before each request, so even the first status check follows
                    // one full retry interval, given in milliseconds.
                    Task.Delay(retryInterval).Wait();
                    var response = DistributionUtils.Get(client, location, token);
                    // Any other code, including a 202 or a redirect (which the client does not
                    // follow), ends the export as failed.
                    if (response.StatusCode != HttpStatusCode.OK)
                    {
                        LogError(Resources.Log_DistributionImportNotSuccessful);
                        return false;
                    }

                    // The set is declared outside the loop, so lines already logged on an earlier
                    // poll are not logged again.
                    var status = DistributionUtils.HandleStatusResult(logHashSet, response.Content.ReadAsStringAsync().Result, (x) => LogInformation(x));
                    if (status?.Finished == true)
                    {
                        LogInformation(Resources.Log_DistributionImportFinished);
                        return true;
                    }
                }
            }
        }

        /// <summary>
        /// Gives null when the collection has no such setting, and that null then goes into the
        /// importer's settings as it is.
        /// </summary>
        private string GetAutomationKeysFromSetting()
        {
            return SettingCollection.GetSetting(SettingNames.SETTING_AUTOMATION_KEYS)?.Value;
        }

        /// <summary>
        /// The parameter receives the connection's source token, which goes into the importer's
        /// master-token setting beside this exporter's automation keys.
        /// </summary>
        private Tasks CreateImportTask(string masterToken)
        {
            var tasks = new Tasks();
            tasks.Plugins.Add(new Importer
            {
                Name = nameof(DistributionImporter),
                Settings = new[]
                {
                    new KeyValuePluginSetting
                    {
                        Name = SettingNames.MASTER_TOKEN_SETTING,
                        Value = masterToken,
                    },
                    new KeyValuePluginSetting
                    {
                        Name = SettingNames.SETTING_AUTOMATION_KEYS,
                        Value = GetAutomationKeysFromSetting(),
                    },
                },
                FacetName = "Processes",
                FacetViewName = "TreeList",
            });

            return tasks;
        }
    }
}
