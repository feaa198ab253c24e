/*
 * Imports an ARIS AML file into temporary bulk storage and optionally runs a conversion set by a
 * file named in the settings. It then copies the result into the plugin's real storage, unless the
 * Simulation setting is true. DoImport switches to a privileged context token and hands off to
 * DoConversionImport. That method drives an AmlImporter with this importer's licence, calls
 * RunConversion, and passes the entities returned by CopyDataFromTempStorage to
 * AddImportedEntities. The temporary storage is disposed in a finally block, and failures are
 * logged and reported as false rather than thrown.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using DorlaNia.Common.AmlSerialization;
using Evvitor.Base.Framework;
using Evvitor.Base.Framework.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Logging;
using Evvitor.Base.Framework.FrameworkServices.Plugins;
using Evvitor.Base.Framework.FrameworkServices.Services;
using Evvitor.Base.Framework.FrameworkServices.Storage;
using Evvitor.Base.Framework.FrameworkServices.Storage.ApplicationLayer;
using Evvitor.Base.Framework.FrameworkServices.Storage.BulkOperations;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Services;
using Evvitor.Base.Framework.Services.ContextService;
using Evvitor.Plugin.AmlSerialization.Properties;
using System.IO.Compression;
using Evvitor.Base.Framework.FrameworkServices.Permissions;

namespace Evvitor.Plugin.AmlSerialization
{
    /// <summary>
    /// XML Importer that converts AML to AML.
    /// </summary>
    [DiscoverablePlugin("AmlConvertingImporter")]
    [LocalizedDisplayName("de", "ARIS XML importieren und konvertieren...")]
    [LocalizedDisplayName("en", "Converting import for ARIS XML...")]
    [LocalizedDisplayName("es", "Importación y conversión ARIS XML...")]
    [LicenseProvider(typeof(DorlaNia.Common.AmlSerialization.AmlLicenseProvider))]
    public sealed partial class AmlConvertingImporter : SimpleImporter
    {
        #region Fields

        /// <summary>
        /// Passed on to the inner AmlImporter, so both importers use the same licence object.
        /// </summary>
        private readonly License _license;

        #endregion

        #region Constructors

        /// <summary>
        /// Initializes a new instance of the <see cref="AmlConvertingImporter"/> class.
        /// </summary>
        public AmlConvertingImporter()
        {
            // LicenseManager.Validate asks the AmlLicenseProvider named in the class attribute and
            // throws a LicenseException when no licence is granted. Construction therefore fails
            // without a valid key.
            _license = LicenseManager.Validate(typeof(AmlConvertingImporter), this);
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="AmlConvertingImporter"/> class.
        /// </summary>
        /// <param name="license"></param>
        public AmlConvertingImporter(License license)
        {
            // Takes the licence as given, without validation, for callers that already hold one.
            _license = license;
        }
        #endregion

        #region SimpleImporter Members

        /// <see cref="SimpleImporter.IconResourceString"/>
        public override string IconResourceString
        {
            // Builds a component resource path inside this assembly. For an assembly named X it
            // gives "/X;component/Resources/EvvitorArisImporter.png".
            get { return "/" + Assembly.GetExecutingAssembly().GetName().Name + ";component/Resources/EvvitorArisImporter.png"; }
        }

        /// <see cref="SimpleImporter.IsUpdateImportSupported"/>
        public override bool IsUpdateImportSupported { get { return false; } }

        /// <see cref="SimpleImporter.GetDefaultSettings"/>
        public override string GetDefaultSettings() => AmlUtility.GetConvertingImporterDefaultSettings();

        /// <see cref="SimpleImporter.DoImport"/>.
        protected override bool DoImport()
        {
            // Replaced first, so DoConversionImport and the inner AmlImporter it receives run with
            // the privileged token.
            ContextToken = ContextToken.CreatePrivilegedContextToken(ContextToken);

            bool success = DoConversionImport();
            if (success) LogInformation(Resources.ImportSuccessInformation);
            else LogWarning(Resources.ImportFailureInformation);

            return success;
        }
        #endregion

        #region private methods
        private IEnumerable<IEntity> CopyDataFromTempStorage(IStorage tempStorage)
        {
            // The bulk-import check below needs the BulkData underneath, not the application layer
            // wrapper.
            if (tempStorage is ApplicationLayerStorage apl) tempStorage = apl.BackingStorage;
            // Bulk import runs only when the target storage supports it and the source is
            // BulkData. Otherwise the generic copy below runs.
            if (Storage is IStorageBulkImport importStorage && tempStorage is BulkData data && importStorage.CanRunBulkImport)
            {
                var importResult = importStorage.RunBulkImport(data, PluginOptions.EventLog);
                // A failed bulk import throws, so the import is reported as failed.
                if (importResult.Type != OperationResultType.Success) throw new InvalidOperationException($"Bulk Import failed: {importResult.Message}.");
                return importResult.Data;
            }

            StorageCopyUtility.CopyTo(tempStorage, Storage);
            // Returns every entity in the target storage, including ones that existed before this
            // import, not just the copied ones.
            return StorageFindEntitiesUtility.GetAllEntities(Storage);
        }

        private BulkData CreateTempStorage()
        {
            // Constructed with the real Storage; this same object later goes to that storage's
            // RunBulkImport.
            return new BulkData(Storage)
            {
                KeepDataOnError = true,
                RemoveOriginKeysFromRelationAttributesDisabled = true
            };
        }
        #endregion

        #region private helpers
        private bool DoConversionImport()
        {
            ApplicationLayerStorage applicationLayerStorage = null;
            try
            {
                var amlImport = new AmlImporter(_license);
                var importContext = ServiceLocator.Current.GetService<IContextService>()?.Current;
                // Either value may be null. A null file system behaviour skips the conversion step
                // below.
                var fileSystemBehaviour = importContext?.Behaviours?.FileSystemBehaviour;

                using (new PerformanceScope(description: "Temp Storage creation while ConversionImport"))
                {
                    //the configurationoptions are always the same, so no need to take these from the config file
                    applicationLayerStorage = CreateTempStorage().
                        EnableApplicationLayerStorage(ContextToken.Context, new ApplicationLayerStorageSettings { HooksDisabled = true }).
                        DisableForceValidation();
                }

                string filePath = null;

                var settingsBuilder = new SettingsBuilder();
                settingsBuilder.FromXml(base.Settings);
                var settingCollection = settingsBuilder.ToSettingCollection();

                var configSetting = settingCollection.GetSetting("ConverterConfigFilePath");
                // A missing setting is decoded from an empty string. The conversion below runs
                // only if the decoded path is non-empty.
                filePath = SettingType.DecodeFirstFilePath(configSetting?.Value ?? string.Empty);

                var simulationSetting = settingCollection.GetSetting("Simulation");
                // Simulation is true only for a present value that bool.TryParse reads as true,
                // such as "true" or "True". A missing value, or one like "yes", means a real
                // import.
                bool simulation = (simulationSetting?.Value != null && bool.TryParse(simulationSetting.Value, out bool simulateImport)) && simulateImport;

                // Permission recalculation is suspended for both the plugin context and the temp
                // storage context until the conversion ends. The copy to real storage happens
                // after these scopes close.
                using (new PermissionRecalculationIgnoringScope(base.ContextToken.Context))
                using (new PermissionRecalculationIgnoringScope(applicationLayerStorage.Context))
                {
                    //import xml file to storage
                    using (new PerformanceScope(description: "AmlImport while ConversionImport"))
                    {
                        // The AML data goes into the BulkData behind the application layer, not
                        // through it. A false EndImport returns at once, with no conversion and no
                        // copy.
                        var operation = amlImport.BeginImport(base.ContextToken, base.Settings, applicationLayerStorage.BackingStorage, base.PluginOptions, null, importContext);
                        if (!amlImport.EndImport(operation)) return false;
                    }

                    //do conversion
                    LogInformation(Resources.StartingConversionInformation);
                    var startTime = DateTime.UtcNow;

                    // The file must be named and also reported as existing by the file system
                    // behaviour. Otherwise only a log entry is written, and the unconverted data
                    // is still saved.
                    if (!string.IsNullOrEmpty(filePath) && fileSystemBehaviour?.Exists(filePath) == true)
                        RunConversion(importContext, fileSystemBehaviour, applicationLayerStorage, filePath);
                    else LogInformation(Resources.NoConfigurationFileFound);

                    var span = DateTime.UtcNow - startTime;
                    LogInformation(Resources.FinishedConversionInformation, span.ToString());
                }

                //save process in real import, but not while simulating
                if (simulation)
                {
                    // Returns before the copy, so nothing reaches the real storage; the finally
                    // block still disposes the temp storage.
                    LogInformation(Resources.SimulationFinished);
                    return true;
                }
                else
                {
                    //copy data to real storage and filter relations
                    LogInformation(Resources.StartingSavingInformation);
                    using (new PerformanceScope(description: "CopyToRealStorage while ConversionImport"))
                    {
                        AddImportedEntities(CopyDataFromTempStorage(applicationLayerStorage));
                    }
                }
            }
            catch (Exception e)
            {
                // Any exception from import, conversion or copy ends here and turns into a false
                // result.
                LogError(e.Message);
                LoggingUtility.LogException(e);
                return false;
            }
            finally
            {
                applicationLayerStorage?.Dispose();
            }

            return true;
        }
        #endregion
    }
}
