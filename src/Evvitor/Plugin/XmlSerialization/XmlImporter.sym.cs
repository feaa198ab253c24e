/*
 * Imports entities from an XML file into the current storage, optionally rewriting the file first
 * with a user XSLT. The constructor validates a license. DoImport runs VerifySettings,
 * ApplyTransformation and ImportFile in that order, each only after the previous one succeeded. It
 * then deletes the files named by TempImportFilePath and TempTransformationFilePath. ImportFile
 * deserializes the data and creates entities inside one transaction, logs each notification and
 * calls the overridable ProcessData and ProcessEntities hooks. XmlLicense is a License that holds
 * a key string.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Xsl;
using System.Diagnostics;
using System.Collections.Generic;
using System.ComponentModel;
using Evvitor.Base.Framework;
using Evvitor.Base.Model.Entities;
using File = System.IO.File;
using static Evvitor.Base.Resources;
using Evvitor.Base.Framework.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Plugins;
using Evvitor.Base.Framework.FrameworkServices.BusinessObjects;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Storage.ApplicationLayer;
using Evvitor.Base.Framework.FrameworkServices.Services;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Serialization.BasicXml;

namespace Evvitor.Plugin.XmlSerialization
{
    /// <summary>
    /// LicenseManager.Validate in the constructor consults the provider that the LicenseProvider
    /// attribute names.
    /// </summary>
    [DiscoverablePlugin("XmlImporter")]
    [LocalizedDisplayName("en", "Import xml-file...")]
    [LocalizedDisplayName("de", "Xml-Datei importieren...")]
    [LicenseProvider(typeof(XmlLicenseProvider))]
    public class XmlImporter : SimpleImporter
    {
        #region Constructors
        /// <summary>
        /// Validation runs during construction, so an instance exists only after the license check
        /// has passed.
        /// </summary>
        public XmlImporter()
        {
            // Throws a LicenseException when XmlLicenseProvider finds no valid key for the "xml" feature.
            _license = LicenseManager.Validate(typeof(XmlImporter), this);
        }
        #endregion Constructors

        #region Override Methods

        /// <summary>
        /// Declares two settings: a required .xml input file and an optional .xsl/.xslt
        /// transformation, both handled as imported files.
        /// </summary>
        public override string GetDefaultSettings()
        {
            SettingsBuilder settingsBuilder = new SettingsBuilder();
            var inputFileSetting = settingsBuilder.AddNewSetting(SettingNames.INPUTFILE);
            inputFileSetting.SetSettingType(SettingType.CreateFilePathType(false, null, "Xml|*.xml", SettingType.WebHandlingType.ImportFile));
            inputFileSetting.DisplayName = InputFileName;
            inputFileSetting.CategoryPath = General;
            inputFileSetting.IsRequired = true;
            var transformationFileSetting = settingsBuilder.AddNewSetting(SettingNames.TRANSFORMATIONFILE);
            transformationFileSetting.SetSettingType(SettingType.CreateFilePathType(false, null, "Xslt|*.xsl;*.xslt", SettingType.WebHandlingType.ImportFile));
            transformationFileSetting.DisplayName = Settings_TransformationFileName;
            transformationFileSetting.CategoryPath = General;
            transformationFileSetting.IsRequired = false;

            return settingsBuilder.ToXml(nameof(XmlImporter));
        }

        /// <summary>
        /// Removes the msxsl script blocks from the prepared stylesheet at the given path. It then
        /// inserts the EvvitorXsltScripts script elements at the top of the root element, with
        /// ##CULTURES replaced by one lcid element per data culture, and saves over the same file.
        /// It throws ArgumentException when the path is empty or the file does not exist.
        /// </summary>
        internal void PrepareScripts(string parsedTransformationFilePath)
        {
            if (string.IsNullOrEmpty(parsedTransformationFilePath) || !File.Exists(parsedTransformationFilePath))
                throw new ArgumentException("Transformation file does not exist.", nameof(parsedTransformationFilePath));

            var xmlDoc = new XmlDocument();
            xmlDoc.Load(parsedTransformationFilePath);
            foreach (XmlNode userScript in xmlDoc.SelectNodes("//*[local-name()='script' and namespace-uri()='urn:schemas-microsoft-com:xslt']").Cast<XmlNode>().ToList())
                userScript.ParentNode.RemoveChild(userScript);
            var evvitorScriptsDoc = new XmlDocument();
            evvitorScriptsDoc.LoadXml(EvvitorXsltScripts.Replace("##CULTURES", string.Join("", ContextToken.Context.DataCultures.Select(c => string.Format("<lcid>{0}</lcid>", c.LCID)))));
            foreach (XmlNode node in evvitorScriptsDoc.SelectNodes("//*[local-name()='script']"))
            {
                XmlNode origNode = xmlDoc.ImportNode(node, true);
                xmlDoc.DocumentElement.InsertBefore(origNode, xmlDoc.DocumentElement.FirstChild);
            }
            xmlDoc.Save(parsedTransformationFilePath);
        }

        /// <summary>
        /// Returns true only when every step succeeds. Exceptions are logged, reported through
        /// LogError and make the result false.
        /// </summary>
        protected override bool DoImport()
        {
            var success = true;
            // The privileged token stays in ContextToken for the whole run, including entity
            // creation in ImportFile.
            ContextToken = ContextToken.CreatePrivilegedContextToken(ContextToken);
            try
            {
                var importFS = Storage.TryCast<ApplicationLayerStorage>()?.Context?.Behaviours?.FileSystemBehaviour;

                success = VerifySettings(importFS);

                if (success)
                {
                    success = ApplyTransformation(importFS);
                }
                if (success)
                {
                    success = ImportFile();
                }
            }
            catch (Exception ex)
            {
                LoggingUtility.LogException(ex);
                LogError(ex.Message);
                success = false;
            }
            finally
            {
                // Cleanup runs whether or not the import succeeded. After a successful
                // transformation these paths name the transformed output and prepared stylesheet;
                // otherwise they name the local copies. Deletion errors are ignored.
                try
                {
                    if (!string.IsNullOrEmpty(TempImportFilePath) && File.Exists(TempImportFilePath))
                    {
                        File.Delete(TempImportFilePath);
                    }
                    if (!string.IsNullOrEmpty(TempTransformationFilePath) && File.Exists(TempTransformationFilePath))
                    {
                        File.Delete(TempTransformationFilePath);
                    }
                }
                catch { }
            }
            if (success)
            {
                LogInformation(ImportSucceeded);
            }
            else
            {
                LogWarning(ImportAborted);
            }
            return success;
        }


        /// <summary>
        /// Called inside the import transaction after deserialization and before entities are
        /// created, so overrides can inspect or change the data first. Does nothing by default.
        /// </summary>
        protected virtual void ProcessData(Data data)
        {
        }

        /// <summary>
        /// Called inside the transaction after entities are created and notifications logged, and
        /// before the entities are added to the import result and committed. Does nothing by
        /// default.
        /// </summary>
        protected virtual void ProcessEntities(Dictionary<string, IEntity> importedEntities)
        {
        }
        #endregion Override Methods

        #region Private Methods
        /// <summary>
        /// Always copies the import file locally; with no transformation, that copy is what
        /// ImportFile reads. Otherwise the stylesheet copy goes through the preparation stylesheet
        /// and PrepareScripts. It is compiled with scripts enabled and document() disabled, and it
        /// transforms the import copy into tempOutputFileName. On failure, false is returned and
        /// the properties still name the original copies.
        /// </summary>
        private bool ApplyTransformation(Evvitor.Base.Framework.Services.IFileSystemBehaviour fileSystem)
        {
            TempImportFilePath = fileSystem.CreateLocalTempCopy(ImportFilePath);
            if (string.IsNullOrEmpty(TransformationFilePath))
                return true;
            var tempOutputFileName = Path.GetTempFileName();
            TempTransformationFilePath = fileSystem.CreateLocalTempCopy(TransformationFilePath);
            var tempTransformationPath = Path.GetTempFileName();
            try
            {
                // xslt preparation for usage of scripts
                var xslTransform = new XslCompiledTransform();
                var resource = new StringReader(EvvitorXsltPreparation); 
                xslTransform.Load(XmlReader.Create(resource));
                xslTransform.Transform(TempTransformationFilePath, tempTransformationPath);
                PrepareScripts(tempTransformationPath);

                var xslTransformer = new XslCompiledTransform();
                using (var stylesheetReader = XmlReader.Create(tempTransformationPath))
                    xslTransformer.Load(stylesheetReader, new XsltSettings(false, true), null);
                xslTransformer.Transform(TempImportFilePath, tempOutputFileName);
            }
            catch (Exception ex)
            {
                LoggingUtility.LogException(ex);
                LogError(ex.Message);
                return false;
            }
            // The properties switch to the transformed output and prepared stylesheet so that
            // DoImport's cleanup deletes those. The replaced copies are deleted here, and any
            // failure is ignored.
            var oldImportFileName = TempImportFilePath;
            TempImportFilePath = tempOutputFileName;
            var oldTransformFileName = TempTransformationFilePath;
            TempTransformationFilePath = tempTransformationPath;
            try
            {
                File.Delete(oldImportFileName);
                File.Delete(oldTransformFileName);
            }
            catch { }
            return true;
        }

        /// <summary>
        /// Returns false without committing when neither the token nor the service locator yields a
        /// context; otherwise it returns true after the commit.
        /// </summary>
        private bool ImportFile()
        {
            Data data = null;
            using (var readStream = new FileStream(TempImportFilePath, FileMode.Open, FileAccess.Read))
            {
                data = Data.Deserialize(readStream);
                readStream.Close();
            }

            using (var transaction = new TransactionScope(Storage))
            {
                ProcessData(data);
                var notifications = new List<DataUtility.Notification>();
                // Uses the token's context, or else the current context of the registered
                // IContextService. It serves only to pick the event log context below.
                var contextService = ContextToken?.Context ?? ServiceLocator.Current.GetService<Evvitor.Base.Framework.Services.ContextService.IContextService>()?.Current;
                if (contextService == null)
                    return false;
                var importedEntities = DataUtility.CreateEntities(data, ContextToken, notifications, true);
                // Maps each notification to a message and parameters; a type not matched below is
                // logged with a null message and null parameters.
                foreach (var notificationItem in notifications)
                {
                    string translationString = null;
                    string[] translationStringParams = null;

                    if (notificationItem is DataUtility.MethodValidationExceptionNotification methodValidationExceptionNotification)
                    {
                        translationString = methodValidationExceptionNotification.Exception?.Message;
                    }
                    else if (notificationItem is DataUtility.MissingUserGroupNameNotification missingUserGroupNameNotification)
                    {
                        translationString = MissingUserGroupName;
                        translationStringParams = new[] { missingUserGroupNameNotification.EntityKey };
                    }
                    else if (notificationItem is DataUtility.MissingUserNameNotification missingUserNameNotification)
                    {
                        translationString = MissingUserName;
                        translationStringParams = new[] { missingUserNameNotification.EntityKey };
                    }
                    else if (notificationItem is DataUtility.UnknownEntityTypeNotification unknownEntityTypeNotification)
                    {
                        translationString = unknownEntityTypeNotification.Message;
                        translationStringParams = unknownEntityTypeNotification.MessageParams;
                    }
                    else if (notificationItem is DataUtility.EntityKeyAlreadyInUseEntitySkippedNotification entityKeyAlreadyInUseEntitySkippedNotification)
                    {
                        translationString = Log_EntityKeyAlreadyInUseEntitySkipped;
                        translationStringParams = new[] { entityKeyAlreadyInUseEntitySkippedNotification.EntityKey, entityKeyAlreadyInUseEntitySkippedNotification.EntityType };
                    }
                    else if (notificationItem is DataUtility.MissingReferencedEntityNotification missingReferencedEntity)
                    {
                        // No resource string exists for this case, so the notification's own text
                        // is the message, with an empty parameter array.
                        translationString = missingReferencedEntity.ToString();
                        translationStringParams = new string[0];
                    }

                    // Nothing is logged when PluginOptions, its EventLog or the context-specific
                    // log is null.
                    PluginOptions?.EventLog?.ForContext(contextService)?.LogEvent(GetType(), notificationItem.EventType, 0, translationString, translationStringParams);
                }
                ProcessEntities(importedEntities);
                AddImportedEntities(importedEntities.Values);
                transaction.Commit();
            }
            return true;
        }

        /// <summary>
        /// Sets ImportFilePath and, when given, TransformationFilePath. It logs an error and fails
        /// when the input path is missing, decodes to empty or is not in the file system. It fails
        /// the same way for a transformation path that is set but not found. An empty
        /// transformation setting is accepted.
        /// </summary>
        private bool VerifySettings(Evvitor.Base.Framework.Services.IFileSystemBehaviour fileSystem)
        {
            SettingsBuilder settingsBuilder = new SettingsBuilder();
            settingsBuilder.FromXml(Settings);
            SettingCollection settingCollection = settingsBuilder.ToSettingCollection();

            Setting inputFileSetting = settingCollection.GetSetting(SettingNames.INPUTFILE);
            if (inputFileSetting == null || string.IsNullOrEmpty(inputFileSetting.Value))
            {
                LogError(MissingImportFileSetting);
                return false;
            }
            else
            {
                ImportFilePath = SettingType.DecodeFirstFilePath(inputFileSetting.Value);
                if (string.IsNullOrEmpty(ImportFilePath) || !fileSystem.Exists(ImportFilePath))
                {
                    LogError(ImportFileNotFound, ImportFilePath);
                    return false;
                }
            }
            Setting transformationFileSetting = settingCollection.GetSetting(SettingNames.TRANSFORMATIONFILE);
            if (transformationFileSetting != null && !string.IsNullOrEmpty(transformationFileSetting.Value))
            {
                TransformationFilePath = SettingType.DecodeFirstFilePath(transformationFileSetting.Value);
                if (string.IsNullOrEmpty(TransformationFilePath) || !fileSystem.Exists(TransformationFilePath))
                {
                    LogError(TransformationFileNotFound, TransformationFilePath);
                    return false;
                }
            }
            return true;
        }

        private class SettingNames
        {
            public static string INPUTFILE = "InputFilePath";
            public static string TRANSFORMATIONFILE = "TransformationFilePath";
        }

        #endregion Private Methods

        #region Fields
        private License _license;
        #endregion Fields

        #region Properties
        public override bool IsUpdateImportSupported => true;
        protected string ImportFilePath { get; private set; }
        /// <summary>
        /// The local file that ImportFile reads: the copy of the import file, or the transformation
        /// output after ApplyTransformation succeeds.
        /// </summary>
        protected string TempImportFilePath { get; private set; }
        protected string TempTransformationFilePath { get; private set; }
        /// <summary>
        /// Set only when the transformation setting has a value; null or empty makes
        /// ApplyTransformation skip the transformation.
        /// </summary>
        protected string TransformationFilePath { get; private set; }
        #endregion Properties  
    }

    /// <summary>
    /// Exposes the key string passed to its constructor as LicenseKey.
    /// </summary>
    internal class XmlLicense : License
    {
        #region Fields
        private string _licenseKey;
        #endregion Fields

        #region Constructors
        public XmlLicense(string licenseKey)
        {
            _licenseKey = licenseKey;
        }
        #endregion Constructors

        #region Properties
        public override string LicenseKey => _licenseKey;
        #endregion Properties

        #region Other Methods
        /// <summary>
        /// Holds no resources, so there is nothing to release.
        /// </summary>
        public override void Dispose()
        {
        }

        #endregion Other Methods
    }
}
