/*
 * Imports Word documents into storage under a license check. DoImport raises the context token to
 * a privileged one, reads the settings, and stops with a warning when the config file or all
 * inputs are missing. It then builds an ImporterConverter from the config file, adds the .docx and
 * .doc files found under the root folder, and turns .doc and .rtf copies into .docx through a Word
 * facade. Each document is parsed into the shared converter. Entities are created once after the
 * loop and committed in one transaction. A failure on one file is counted and logged and the loop
 * goes on, while a failure outside the loop makes DoImport return false.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using Evvitor.Base.Framework;
using Evvitor.Base.Framework.Configuration;
using Evvitor.Base.Framework.Exceptions;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Plugins;
using Evvitor.Base.Framework.FrameworkServices.Storage;
using Evvitor.Base.Framework.FrameworkServices.Storage.ApplicationLayer;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Method;
using Evvitor.Base.Framework.Security;
using Evvitor.Base.Framework.Services;
using Evvitor.Base.OfficeUtilities.WdFacade;
using Evvitor.Plugin.Document.Scapi.Generated;
using Path = System.IO.Path;

namespace Evvitor.Plugin.Document.Importer
{
    /// <summary>
    /// The license attribute makes the parameterless constructor validate through
    /// EvvitorDocumentImporterLicenseProvider before any import runs.
    /// </summary>
    [LocalizedDisplayName("de", "Dokumente importieren...")]
    [LocalizedDisplayName("en", "Import documents...")]
    [DiscoverablePlugin("EvvitorDocumentImporter")]
    [LicenseProvider(typeof(EvvitorDocumentImporterLicenseProvider))]
    public class EvvitorDocumentImporter : SimpleImporter
    {
        #region constructors *************************************************************

        /// <summary>
        /// LicenseManager.Validate calls the provider named in the class attribute and throws
        /// LicenseException when no license is granted, so this object is never built unlicensed.
        /// </summary>
        public EvvitorDocumentImporter()
        {
            _license = LicenseManager.Validate(typeof(EvvitorDocumentImporter), this);
        }

        /// <summary>
        /// Skips validation; the caller supplies the license object.
        /// </summary>
        public EvvitorDocumentImporter(EvvitorDocumentImporterLicense license)
        {
            _license = license;
        }

        #endregion


        #region properties ***************************************************

        /// <summary>
        /// Builds a component resource path inside this assembly, such as
        /// "/AssemblyName;component/Resources/EvvitorDocumentImporterIcon.png".
        /// </summary>
        public override string IconResourceString => string.Format("/{0};component/Resources/{1}",
                                                                    Assembly.GetExecutingAssembly().GetName().Name,
                                                                    "EvvitorDocumentImporterIcon.png"
                                                                   );


        public override bool IsUpdateImportSupported => true;

        #endregion


        #region methods ***************************************************

        /// <summary>
        /// Declares three settings: the document file paths and the config file, both required, and
        /// an optional root folder. ReadSettings reads them back by the same setting names.
        /// </summary>
        public override string GetDefaultSettings()
        {
            var builder = new SettingsBuilder();

            var importFilePathsSetting = builder.AddNewSetting(SettingHelper.IMPORT_SETTINGNAME_FILEPATHS);
            importFilePathsSetting.SetSettingType(SettingType.CreateFilePathType(true,
                                                                                 null,
                                                                                 SettingHelper.IMPORT_VALUE_FILEEXTENSION,
                                                                                 SettingType.WebHandlingType.Upload
                                                                                ));
            importFilePathsSetting.IsRequired = true;
            importFilePathsSetting.CategoryPath = SettingHelper.IMPORT_CATEGORY_GENERAL;
            importFilePathsSetting.DisplayName = SettingHelper.IMPORT_NAME_FILEPATHS;

            var importRootDirSetting = builder.AddNewSetting(SettingHelper.IMPORT_SETTINGNAME_ROOTDIR);
            importRootDirSetting.SetSettingType(SettingType.CreateFolderPathType());
            importRootDirSetting.IsRequired = false;
            importRootDirSetting.CategoryPath = SettingHelper.IMPORT_CATEGORY_GENERAL;
            importRootDirSetting.DisplayName = SettingHelper.IMPORT_NAME_ROOTDIR;

            var importConfigFileSetting = builder.AddNewSetting(SettingHelper.IMPORT_SETTINGNAME_CONFIGFILE);
            importConfigFileSetting.SetSettingType(SettingType.CreateFilePathType(false,
                                                                                  null,
                                                                                  SettingHelper.
                                                                                      IMPORT_VALUE_CONFIGFILEEXTENSION
                                                                                 ));
            importConfigFileSetting.IsRequired = true;
            importConfigFileSetting.CategoryPath = SettingHelper.IMPORT_CATEGORY_GENERAL;
            importConfigFileSetting.DisplayName = SettingHelper.IMPORT_NAME_CONFIGFILE;

            return builder.ToXml(SettingHelper.IMPORT_SECTIONNAME);
        }


        #endregion

        #region classes ***************************************************

        private class ProcessStep
        {
            #region properties ***************************************************************

            public List<string> Description { get; set; }
            public string Name { get; set; }

            #endregion
        }
        #endregion

        #region fields *********************************************************************
        private string _configFile;
        /// <summary>
        /// Stays at the fallback until ReadSettings replaces it.
        /// </summary>
        private CultureInfo _importCulture = FrameworkServicesLocalizationUtility.FALLBACK_CULTURE;

        private string _inputDir;

        /// <summary>
        /// Filled first from the file-paths setting, then by ExpandDirectory. Duplicates are
        /// skipped only for files found in folders.
        /// </summary>
        private List<string> _inputFiles = new List<string>();
        private License _license;
        private IMethod _method;
        #endregion

        /// <summary>
        /// The setting names are both the keys written to the default settings XML and the cases
        /// matched in ReadSettings.
        /// </summary>
        private class SettingHelper
        {
            #region constants ******************************************************************

            public const string IMPORT_SECTIONNAME = "EvvitorDocumentImporterDefaultSettings";

            public const string IMPORT_SETTINGNAME_CONFIGFILE = "IMPORTCONFIGFILE";

            public const string IMPORT_SETTINGNAME_FILEPATHS = "IMPORTFILEPATHS";

            public const string IMPORT_SETTINGNAME_ROOTDIR = "IMPORTROOTDIR";

            public static readonly string IMPORT_CATEGORY_GENERAL = Properties.Resources.Settings_GeneralCategoryPath;

            public static readonly string IMPORT_NAME_CONFIGFILE = Properties.Resources.ImportConfigFileDisplayName;

            public static readonly string IMPORT_NAME_FILEPATHS = Properties.Resources.DialogTextRessource_IMPORT_FILE;
            public static readonly string IMPORT_NAME_LANGUAGE = Properties.Resources.ImportLanguageSelection;

            public static readonly string IMPORT_NAME_ROOTDIR = Properties.Resources.ImportRootFolderPathDisplayName;

            public static readonly string IMPORT_VALUE_CONFIGFILEEXTENSION =
                Properties.Resources.Setting_ConfigurationFileTypeFilter;

            public static readonly string IMPORT_VALUE_FILEEXTENSION =
                Properties.Resources.Setting_DocumentFilePathsFileTypeFilter;
            #endregion
        }

        protected override bool DoImport()
        {
            LogInformation(Properties.Resources.Message_ImporterStarted);
            // The privileged token replaces ContextToken for the rest of the import, including
            // CreateEntities.
            ContextToken = ContextToken.CreatePrivilegedContextToken(ContextToken);
            var fileSystemBehaviour = ContextToken.Context?.Behaviours?.FileSystemBehaviour;
            _method = StorageUtility.GetFromApplicationLayerStorage(Storage, (ApplicationLayerStorage als) => als.
                                                                                Context.Method);
            // Must run before the checks below, which read _configFile, _inputDir and _inputFiles.
            ReadSettings();

            // A missing config file ends the import with a warning but still returns true.
            if (string.IsNullOrEmpty(_configFile) || !fileSystemBehaviour.Exists(_configFile))
            {
                LogWarning(Properties.Resources.Message_ImporterConfigFileMissing);
                return true;
            }


            // With neither a root folder nor any file, the import ends with a warning and returns
            // true.
            if (string.IsNullOrEmpty(_inputDir) && _inputFiles.Count == 0)
            {
                LogWarning(Properties.Resources.Message_ImporterImportFileMissing);
                return true;
            }


            try
            {
                // Read config
                var converter = new ImporterConverter(_configFile,
                                                      Storage,
                                                      LogWarning,
                                                      LogError,
                                                      LogInformation,
                                                      LogVerbose);

                // The folder is scanned after the converter reads the config, so a bad config
                // fails before any file is collected.
                ExpandInputFolder();

                // Counts the files whose copy, conversion or parsing threw.
                int cntErroresInFiles = 0;
                // One Word facade instance converts all the .doc and .rtf files.
                var app = WdApplication.CreateWdApplication();


                // Commit is reached only after every file has been handled and the entities
                // created. An exception before that point skips the commit.
                using (var transactionScope = new TransactionScope(Storage))
                {
                    foreach (var file in _inputFiles)
                    {
                        try
                        {
                            // The local temp copy is renamed to carry the source extension, so the
                            // checks below see the right type. For example, "report.doc" copied to
                            // temp path T becomes "T.doc", and after conversion "T.docx".
                            var sourceFile = fileSystemBehaviour.CreateLocalTempCopy(file);
                            var extension = fileSystemBehaviour.GetExtension(file);
                            var newFile = sourceFile + "." + extension;
                            File.Move(sourceFile, newFile);
                            string file2Process = newFile;
                            // Only .doc and .rtf are converted; a .docx copy is parsed as it is.
                            if (newFile.EndsWith(".doc", StringComparison.InvariantCultureIgnoreCase) ||
                                newFile.EndsWith(".rtf", StringComparison.InvariantCultureIgnoreCase)
                               )
                            {
                                var targetFile = sourceFile + ".docx";
                                app.ConvertFormat(newFile, targetFile);
                                file2Process = targetFile;
                                bool isAccessableResult = true;
                                FileStream stream = null;
                                int attempts = 0;
                                // Polls every 200 ms until the converted file can be opened, at
                                // most 150 times (30 s); a file still unreadable then fails to open
                                // below and is counted and logged as an error of this file.
                                do
                                {
                                    try
                                    {
                                        Thread.Sleep(200);
                                        stream = File.OpenRead(file2Process);
                                        isAccessableResult = true;
                                    }
                                    catch
                                    {
                                        isAccessableResult = false;
                                    }
                                    finally
                                    {
                                        stream?.Close();
                                    }
                                }
                                while (!isAccessableResult && ++attempts < 150);
                            }

                            LogInformation(Properties.Resources.Message_ImportStartFile, cntErroresInFiles + 1);

                            try
                            {
                                // The document is opened read-only. The original path, not the
                                // temp name, is passed on to the converter.
                                using (var inputStream = fileSystemBehaviour.Open(file2Process))
                                {
                                    using (var wordprocessingDocument =
                                           DocumentFormat.OpenXml.Packaging.WordprocessingDocument.Open(inputStream,
                                               false))
                                    {
                            
                                      converter.ParseDocument(wordprocessingDocument, file);
                                    }
                                }
                            }
                            catch (Exception ex1)
                            {
                                // A parse failure is logged with its exception, and the loop moves
                                // on to the next file.
                                cntErroresInFiles++;
                                LogError(Properties.Resources.Error_ImporterUnhandledError,
                                         ex1.Message);
                                LoggingUtility.LogException(ex1);
                            }


                            // file2Process always names a temp file, never the input path. When no
                            // conversion took place it equals newFile, and File.Delete does not
                            // throw for the already deleted file on the next line.
                            if (file2Process != file)
                            {
                                File.Delete(file2Process);
                            }

                            File.Delete(newFile);
                        }
                        catch (Exception ex)
                        {

                            // Catches failures in copying, renaming, converting or deleting. The
                            // file is counted, and its stack trace is logged only at verbose
                            // level.
                            cntErroresInFiles++;
                            LogError(Properties.Resources.Error_ImporterUnhandledError,
                                     ex.Message);
                            LogVerbose(ex.StackTrace);
                        }
                    }
                    // The converter has collected all parsed documents, so every entity is created
                    // in this one step with the import culture.
                    AddImportedEntities(converter.CreateEntities(Storage, ContextToken, _importCulture));

                    transactionScope.Commit();
                }
            }
            catch (Exception ex)
            {

                // Reached when reading the config, scanning the folder, starting Word, creating
                // entities or committing fails. The import then reports false.
                LogError(Properties.Resources.Error_ImporterUnhandledError,
                         ex.Message
                        );
                LogVerbose(ex.StackTrace);
                return false;
            }
            finally
            {
                // Logged for every run that gets past the two early returns, whether it succeeds
                // or fails.
                LogInformation(Properties.Resources.Message_ImporterEnded);
            }

            return true;
        }

        /// <summary>
        /// Walks the folder tree recursively and adds .docx and .doc files, matching the extension
        /// in any letter case. For example, root/a.DOCX and root/sub/b.doc are both added.
        /// Exceptions from file system access reach DoImport's outer catch.
        /// </summary>
        private void ExpandDirectory(DirectoryInfo di)
        {
            foreach (var fi in di.GetFileSystemInfos())
            {
                if (Directory.Exists(fi.FullName))
                {
                    ExpandDirectory(new DirectoryInfo(fi.FullName));
                }
                else if (File.Exists(fi.FullName))
                {
                    if (fi.Extension.ToUpper() == ".DOCX" || fi.Extension.ToUpper() == ".DOC")
                        if (!_inputFiles.Contains(fi.FullName))
                        {
                            _inputFiles.Add(fi.FullName);
                        }
                }
            }
        }

        /// <summary>
        /// Without a root folder, the file list from the settings is used as it is.
        /// </summary>
        private void ExpandInputFolder()
        {
            if (string.IsNullOrEmpty(_inputDir))
            {
                return;
            }

            var di = new DirectoryInfo(_inputDir);
            ExpandDirectory(di);
        }

        /// <summary>
        /// For the config file and the root folder, the last decoded path wins. Every decoded file
        /// path is appended to _inputFiles.
        /// </summary>
        private void ReadSettings()
        {
            foreach (var setting in SettingCollection)

            {
                var name = setting.Name;

                switch (name)
                {
                    case SettingHelper.IMPORT_SETTINGNAME_CONFIGFILE:

                        foreach (var item in SettingType.DecodeFilePaths(setting.Value))

                        {
                            _configFile = item.ToString();
                        }

                        break;

                    case SettingHelper.IMPORT_SETTINGNAME_FILEPATHS:


                        foreach (var item in SettingType.DecodeFilePaths(setting.Value, true))

                        {
                            _inputFiles.Add(item.ToString());
                        }

                        break;
                    case SettingHelper.IMPORT_SETTINGNAME_ROOTDIR:
                        foreach (var item in SettingType.DecodeFolderPaths(setting.Value))

                        {
                            _inputDir = item.ToString();
                        }

                        break;
                }

                // Recomputed for each setting with the same result: the first configured culture,
                // else the current UI culture.
                _importCulture = GetCultureSettings().FirstOrDefault() ?? CultureInfo.CurrentUICulture;
            }
        }
    }



    /// <summary>
    /// Holds the license key accepted by the provider; Dispose releases nothing.
    /// </summary>
    public sealed class EvvitorDocumentImporterLicense : License
    {
        #region constructors *************************************************************

        public EvvitorDocumentImporterLicense(string licenseKey)
        {
            _licenseKey = licenseKey;
        }

        #endregion

        #region properties ***************************************************************

        public override string LicenseKey => _licenseKey;

        #endregion

        #region methods ***************************************************

        public override void Dispose()
        {
        }

        #endregion

        #region fields *********************************************************************

        private readonly string _licenseKey;

        #endregion
    }

    public sealed class EvvitorDocumentImporterLicenseProvider : LicenseProvider
    {
        #region methods ***************************************************

        /// <summary>
        /// Grants a license only for EvvitorDocumentImporter, and only when the saved key includes
        /// the "di" feature.
        /// </summary>
        public override License GetLicense(LicenseContext context,
                                           Type type,
                                           object instance,
                                           bool allowExceptions
                                          )
        {
            EvvitorDocumentImporterLicense license = null;
            Exception exception = null;

            try
            {
                // A null context or type, or an instance of another type, leaves license null.
                if (context != null && type != null && type.IsInstanceOfType(instance))
                {
                    // Only the key saved for this type is checked.
                    var licenseKey = context.GetSavedLicenseKey(type, null);

                    if (type == typeof(EvvitorDocumentImporter))
                    {
                        if (LicenseService.VerifyLicenseKeyFeature(licenseKey,
                                                                   "di"
                                                                  )
                           )
                        {
                            license = new EvvitorDocumentImporterLicense(licenseKey);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                exception = ex;
            }

            // When exceptions are not allowed, a missing license is returned as null instead of
            // being thrown. A caught error becomes the inner exception of the thrown
            // LicenseException.
            if (allowExceptions && license == null)
            {
                if (exception != null)
                {
                    throw new LicenseException(type, instance, exception.Message, exception);
                }

                throw new LicenseException(type, instance);
            }

            return license;
        }

        #endregion
    }
}
