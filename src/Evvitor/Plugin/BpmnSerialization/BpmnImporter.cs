using System;
using System.IO;
using System.Linq;
using Evvitor.Base.Framework;
using Evvitor.Base.Framework.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Plugins;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Serialization.Bpml.Reader;
using Evvitor.Base.Serialization.Bpml.Reader.Converter.Settings;
using static Evvitor.Base.Resources;

namespace Evvitor.Plugin.BpmnSerialization
{
    /// <summary>
    /// Imports one BPMN 2.0 file into the storage through the BpmnConverter: its processes become
    /// diagrams named after the file, with their tasks, events, gateways, flows, lanes and data.
    /// </summary>
    [DiscoverablePlugin("BpmnImporter")]
    [LocalizedDisplayName("en", "Import Bpmn-file...")]
    [LocalizedDisplayName("de", "Bpmn-Datei importieren...")]
    public class BpmnImporter : SimpleImporter
    {
        internal const string INPUTFILE = "InputFilePath";

        public override string GetDefaultSettings()
        {
            SettingsBuilder settingsBuilder = new SettingsBuilder();
            var inputFileSetting = settingsBuilder.AddNewSetting(INPUTFILE);
            inputFileSetting.SetSettingType(SettingType.CreateFilePathType(false, null, "Bpmn|*.bpmn;*.xml", SettingType.WebHandlingType.ImportFile));
            inputFileSetting.DisplayName = InputFileName;
            inputFileSetting.CategoryPath = General;
            inputFileSetting.IsRequired = true;
            return settingsBuilder.ToXml(nameof(BpmnImporter));
        }

        /// <summary>
        /// The whole file is converted in one transaction of the storage, committed only when the
        /// converter accepts the file; a refused file is rolled back and the converter's error is
        /// logged. What a rollback takes back is the storage's: a database storage's takes back all
        /// that the file wrote, a file storage's (MemoryStorage) only deletions, so there what the
        /// converter stored before it refused the file stays.
        /// </summary>
        protected override bool DoImport()
        {
            var fileSystem = ContextToken?.Context?.Behaviours?.FileSystemBehaviour;
            if (fileSystem == null)
            {
                return false;
            }

            string importFilePath = SettingType.DecodeFirstFilePath(SettingCollection.GetSetting(INPUTFILE)?.Value);
            if (string.IsNullOrEmpty(importFilePath))
            {
                LogError(MissingImportFileSetting);
                return false;
            }
            if (!fileSystem.Exists(importFilePath))
            {
                LogError(ImportFileNotFound, importFilePath);
                return false;
            }

            string tempImportFilePath = null;
            try
            {
                tempImportFilePath = fileSystem.CreateLocalTempCopy(importFilePath);
                var settings = new BpmnConverterSettings { FileName = Path.GetFileNameWithoutExtension(importFilePath) };
                using (var transaction = new TransactionScope(Storage))
                using (var reader = new StreamReader(tempImportFilePath))
                {
                    var converter = new BpmnConverter(ContextToken, settings, PluginOptions?.EventLog);
                    var proxies = converter.ConvertBPMN(reader);
                    AddImportedEntities(proxies.Select(p => p.PrimaryEntity));
                    transaction.Commit();
                }
            }
            catch (Exception ex)
            {
                LoggingUtility.LogException(ex);
                LogError(ex.Message);
                LogWarning(ImportAborted);
                return false;
            }
            finally
            {
                try
                {
                    if (!string.IsNullOrEmpty(tempImportFilePath) && File.Exists(tempImportFilePath))
                    {
                        File.Delete(tempImportFilePath);
                    }
                }
                catch { }
            }

            LogInformation(ImportSucceeded);
            return true;
        }
    }
}
