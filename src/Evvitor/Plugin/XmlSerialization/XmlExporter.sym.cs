/*
 * Exports the current selection, or the entities of a chosen facet view, as serialized XML to a
 * configured file or folder, optionally passing it through a user XSLT first. DoExport drives the
 * run. VerifySettings copies the stored settings into the private fields. ExportFile builds the
 * data through EvaluateSelection and writes it to a temporary file. ApplyTransformation turns that
 * file into the final output and deletes the temporaries. The later steps read the fields that
 * VerifySettings fills, so it must run first, and each step runs only if the previous one
 * succeeded.
 */
using System;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using System.Xml;
using System.Xml.Xsl;
using Evvitor.Base.Framework.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Plugins;
using Evvitor.Base.Framework.FrameworkServices.Storage.ApplicationLayer;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Serialization.BasicXml;
using Evvitor.Base.Model.Entities;
using File = System.IO.File;
using static Evvitor.Base.Resources;
using Evvitor.Base.Framework.BusinessObjects;

namespace Evvitor.Plugin.XmlSerialization
{
    /// <summary>
    /// One storage is exported per run because IsMultiStorageExportSupported is false, which is why
    /// DoExport takes its file system from the first selected item.
    /// </summary>
    [DiscoverablePlugin("XmlExporter")]
    public class XmlExporter : SimpleExporter
    {
        #region Constructors

        #endregion Constructors

        #region Override Methods

        /// <summary>
        /// Declares six settings: a required .xml output file, an optional .xsl/.xslt
        /// transformation, a required facet view selection and three boolean options.
        /// ExpandSelection defaults to "True" and the other two options to "False"; VerifySettings
        /// later parses these strings with bool.TryParse.
        /// </summary>
        public override string GetDefaultSettings()
        {
            SettingsBuilder settingsBuilder = new SettingsBuilder();
            var outputFileSetting = settingsBuilder.AddNewSetting(SettingNames.OUTPUTFILE);
            outputFileSetting.SetSettingType(SettingType.CreateFilePathType(false, null, "Xml|*.xml", SettingType.WebHandlingType.ExportFile));
            outputFileSetting.DisplayName = OutputFileName;
            outputFileSetting.CategoryPath = General;
            outputFileSetting.IsRequired = true;
            var transformationFileSetting = settingsBuilder.AddNewSetting(SettingNames.TRANSFORMATIONFILE);
            transformationFileSetting.SetSettingType(SettingType.CreateFilePathType(false, null, "Xslt|*.xsl;*.xslt", SettingType.WebHandlingType.ImportFile));
            transformationFileSetting.DisplayName = Settings_TransformationFileName;
            transformationFileSetting.CategoryPath = General;
            transformationFileSetting.IsRequired = false;
            var selectedFacetViewSetting = settingsBuilder.AddNewSetting(SettingNames.SELECTEDFACETVIEW);
            selectedFacetViewSetting.SetSettingType(SettingType.CreateSelectionType(false));
            selectedFacetViewSetting.DisplayName = Settings_SelectedFacetView;
            selectedFacetViewSetting.CategoryPath = General;
            selectedFacetViewSetting.IsRequired = true;
            var expandSelectionSetting = settingsBuilder.AddNewSetting(SettingNames.EXPANDSELECTION);
            expandSelectionSetting.SetSettingType(SettingType.CreateOptionType(null));
            expandSelectionSetting.DisplayName = Settings_ExpandSelectionName;
            expandSelectionSetting.Value = bool.TrueString;
            expandSelectionSetting.CategoryPath = General;
            expandSelectionSetting.IsRequired = false;
            var useSelectedFacetViewPropertiesSetting = settingsBuilder.AddNewSetting(SettingNames.USESELECTEDFACETVIEWPROPERTIES);
            useSelectedFacetViewPropertiesSetting.SetSettingType(SettingType.CreateOptionType(null));
            useSelectedFacetViewPropertiesSetting.DisplayName = Settings_UseSelectedFacetViewPropertiesName;
            useSelectedFacetViewPropertiesSetting.Value = bool.FalseString;
            useSelectedFacetViewPropertiesSetting.CategoryPath = General;
            useSelectedFacetViewPropertiesSetting.IsRequired = false;
            var ignoreIsExportDisabledSetting = settingsBuilder.AddNewSetting(SettingNames.IGNOREISEXPORTDISABLED);
            ignoreIsExportDisabledSetting.SetSettingType(SettingType.CreateOptionType(null));
            ignoreIsExportDisabledSetting.DisplayName = Settings_IgnoreIsExportDisabled;
            ignoreIsExportDisabledSetting.Value = bool.FalseString;
            ignoreIsExportDisabledSetting.CategoryPath = General;
            ignoreIsExportDisabledSetting.IsRequired = false;

            return settingsBuilder.ToXml(nameof(XmlImporter));
        }

        /// <summary>
        /// Returns true only if the settings check, serialization and transformation all succeed.
        /// Any exception is logged and makes the result false, and the outcome is logged as ended
        /// or aborted.
        /// </summary>
        protected override bool DoExport()
        {
            var success = true;
            string temporaryFilePath = null;
            // The privileged token replaces ContextToken for the rest of the run, so
            // VerifySettings and EvaluateSelection read through it.
            ContextToken = ContextToken.CreatePrivilegedContextToken(ContextToken);
            try
            {
                // exportFS is null when the first item's storage is not an ApplicationLayerStorage
                // or has no context. An empty selection makes FirstOrDefault return null, and the
                // member access then throws into the catch below.
                var exportFS = Selection.FirstOrDefault().Storage.TryCast<ApplicationLayerStorage>()?.Context?.Behaviours?.FileSystemBehaviour;

                success = VerifySettings(exportFS);
                var filePathTarget = exportFS?.FolderExists(_exportFilePath) == true ?
                    $"storage://{Guid.NewGuid()}" : _exportFilePath;

                if (success)
                {
                    temporaryFilePath = ExportFile();
                    success = temporaryFilePath != null;
                }
                if (success)
                {
                    success = ApplyTransformation(temporaryFilePath, filePathTarget, exportFS);
                }
            }
            catch (Exception ex)
            {
                LoggingUtility.LogException(ex);
                LogError(ex.Message);
                success = false;
            }

            if (success)
            {
                LogInformation(Info_ExportEnded);
            }
            else
            {
                LogWarning(Info_ExportAborted);
            }
            return success;
        }

        #endregion Override Methods

        #region Private Methods

        /// <summary>
        /// Leaves the final bytes in tempTransformationPathForParsedScripts. They are the
        /// transformed data when a local copy of the stylesheet exists, and a plain copy of the
        /// serialized data otherwise. The bytes are saved to filePath, which is created first if
        /// missing, and in folder mode they are also added as export.xml. Exceptions are logged and
        /// return false. The finally deletes the three temporaries in every case and only logs any
        /// failure to delete them.
        /// </summary>
        private bool ApplyTransformation(string temporaryFilePath, string filePath, Evvitor.Base.Framework.Services.IFileSystemBehaviour fileSystem)
        {
            var isWriteToFolder = fileSystem.FolderExists(_exportFilePath);
            var tempTransformationFileName = fileSystem.CreateLocalTempCopy(_transformationFilePath);
            var tempTransformationPath = Path.GetTempFileName();
            // GetTempFileName creates each file empty at once, so both files exist even on the
            // untransformed branch and are removed in the finally.
            var tempTransformationPathForParsedScripts = Path.GetTempFileName();
            try
            {
                if (File.Exists(tempTransformationFileName))
                {
                    // xslt preparation for usage of scripts
                    var xslTransform = new XslCompiledTransform();
                    // First pass: the built-in preparation stylesheet rewrites the user's
                    // stylesheet into tempTransformationPath, and PrepareScripts then edits that
                    // file in place.
                    var resource = new StringReader(EvvitorXsltPreparation);
                    xslTransform.Load(XmlReader.Create(resource));
                    xslTransform.Transform(tempTransformationFileName, tempTransformationPath);
                    PrepareScripts(tempTransformationPath);

                    var xslTransformer = new XslCompiledTransform();
                    using (var stylesheetReader = XmlReader.Create(tempTransformationPath))
                        xslTransformer.Load(stylesheetReader, new XsltSettings(false, true), null);
                    xslTransformer.Transform(temporaryFilePath, tempTransformationPathForParsedScripts);
                }
                else
                {
                    // Without a transformation the data is copied byte for byte, so the save steps
                    // below read from one path in both cases.
                    File.WriteAllBytes(tempTransformationPathForParsedScripts, File.ReadAllBytes(temporaryFilePath));
                }
                if (!fileSystem.Exists(filePath))
                {
                    // Creates an empty XML entry when the target is missing, so Save writes to an
                    // existing entry; the returned handle is disposed straight away.
                    using (fileSystem.Create(filePath, "text/xml", "export.xml"))
                    {
                    }
                }
                fileSystem.Save(File.ReadAllBytes(tempTransformationPathForParsedScripts), filePath);
                if (isWriteToFolder)
                {
                    fileSystem.AddFileToFolder(_exportFilePath, File.ReadAllBytes(tempTransformationPathForParsedScripts), "export.xml");
                }
                return true;
            }
            catch (Exception ex)
            {
                LoggingUtility.LogException(ex);
                return false;
            }
            finally
            {
                try
                {
                    if (File.Exists(temporaryFilePath))
                    {
                        File.Delete(temporaryFilePath);
                    }
                    if (File.Exists(tempTransformationPath))
                    {
                        File.Delete(tempTransformationPath);
                    }
                    if (File.Exists(tempTransformationPathForParsedScripts))
                    {
                        File.Delete(tempTransformationPathForParsedScripts);
                    }
                }
                catch (Exception ex)
                {
                    LoggingUtility.LogException(ex);
                }
            }
        }

        /// <summary>
        /// Builds the Data to serialize. Cultures come from the culture settings, or from all data
        /// cultures of the context when none are set. Without a facet view, Selection is used with
        /// no property filter and no root type. With a facet view, the entities come from the
        /// view's data source under a token scoped to that facet and view.
        /// </summary>
        private Data EvaluateSelection()
        {
            //Get Selection
            var cultures = GetCultureSettings();
            if (cultures == null || cultures.IsEmpty())
            {
                cultures = ContextToken.Context.DataCultures;
            }
            if (_selectedFacetView != null)
            {
                // The scoped token's type list starts with the facet type name. It continues with
                // the names of the ordered element types, then the inheritance hierarchy entries
                // of each element type's primary mapped entity type.
                var facetTypes = new List<string>() { _selectedFacetView.FacetType.Name };
                facetTypes.AddRange(_selectedFacetView.FacetType.OrderedElementTypes.Select(e => e.Name));
                facetTypes.AddRange(_selectedFacetView.FacetType.OrderedElementTypes.SelectMany(e => e.GetPrimaryMappedEntityType(ContextToken.Context).InheritanceHierarchy));
                var selectionContextToken = new ContextToken(ContextToken.Context, ContextToken.Role, ContextToken.User, ContextToken.Context.Facets[_selectedFacetView.FacetType.Name], _selectedFacetView, facetTypes);
                var rootEntityType = _selectedFacetView.FacetType.IsHierarchical ? _selectedFacetView.FacetType.Name : null;
                var viewEntities = _selectedFacetView.DataSource.GetProxies(selectionContextToken, null).Select(p => p.PrimaryEntity);
                // A property filter is built only when UseSelectedFacetViewProperties is set.
                // Export-disabled properties are dropped unless IgnoreIsExportDisabled is set, and
                // the rest map to attribute type keys with nulls removed; otherwise null is
                // passed.
                var properties = _useSelectedFacetViewProperties ? _selectedFacetView.DataSource.GetProperties(selectionContextToken).Where(p => _ignoreIsExportDisabled || !p.GroupItem.IsExportDisabled).Select(p => p.GetAttributeType(selectionContextToken.Context)?.Key).ExcludeNullValues() : null;
                return DataUtility.CreateInstance(viewEntities, cultures, properties, _expandSelection, rootEntityType);
            }
            return DataUtility.CreateInstance(Selection, cultures, null, _expandSelection);
        }

        /// <summary>
        /// Returns the temporary file's path, or null if creating or writing it throws.
        /// EvaluateSelection runs outside the try, so its exceptions reach DoExport's catch
        /// instead.
        /// </summary>
        private string ExportFile()
        {
            var data = EvaluateSelection();
            try
            {
                var tempFileName = Path.GetTempFileName();
                // GetTempFileName has already created the file empty, so OpenOrCreate opens it at
                // length zero and no stale bytes remain.
                using (var writeStream = new FileStream(tempFileName, FileMode.OpenOrCreate))
                {
                    data.Serialize(writeStream);
                }
                return tempFileName;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Rewrites the prepared stylesheet in place. It removes all msxsl script elements
        /// (namespace urn:schemas-microsoft-com:xslt) and inserts the script elements from the
        /// built-in EvvitorXsltScripts resource at the top of the root element. The user's own
        /// script blocks are therefore not compiled.
        /// </summary>
        private void PrepareScripts(string parsedTransformationFilePath)
        {
            if (string.IsNullOrEmpty(parsedTransformationFilePath) || !File.Exists(parsedTransformationFilePath))
                throw new ArgumentException("Transformation file does not exist.", nameof(parsedTransformationFilePath));

            var xmlDoc = new XmlDocument();
            xmlDoc.Load(parsedTransformationFilePath);
            // ToList snapshots the matches before any removal, so detaching nodes does not disturb
            // the enumeration.
            foreach (XmlNode userScript in xmlDoc.SelectNodes("//*[local-name()='script' and namespace-uri()='urn:schemas-microsoft-com:xslt']").Cast<XmlNode>().ToList())
            {
                userScript.ParentNode.RemoveChild(userScript);
            }
            var evvitorScriptsDoc = new XmlDocument();

            // The ##CULTURES placeholder becomes one lcid element per data culture; for example,
            // LCIDs 1031 and 1033 give <lcid>1031</lcid><lcid>1033</lcid>.
            evvitorScriptsDoc.LoadXml(EvvitorXsltScripts.Replace("##CULTURES", string.Join("", ContextToken.Context.DataCultures.Select(c => string.Format("<lcid>{0}</lcid>", c.LCID)))));
            foreach (XmlNode node in evvitorScriptsDoc.SelectNodes("//*[local-name()='script']"))
            {
                XmlNode origNode = xmlDoc.ImportNode(node, true);
                // Each node goes before the current first child, so the inserted scripts end up in
                // reverse resource order, all ahead of the stylesheet's own content.
                xmlDoc.DocumentElement.InsertBefore(origNode, xmlDoc.DocumentElement.FirstChild);
            }
            xmlDoc.Save(parsedTransformationFilePath);
        }

        /// <summary>
        /// Copies the stored settings into the fields that the later steps read. It logs an error
        /// and fails when the output path is missing or decodes to empty. It also fails when a
        /// transformation path is set but decodes to empty or is not in the file system. A facet
        /// view name unknown to the current facet type leaves _selectedFacetView null, and
        /// EvaluateSelection then falls back to Selection.
        /// </summary>
        private bool VerifySettings(Evvitor.Base.Framework.Services.IFileSystemBehaviour fileSystem)
        {
            SettingsBuilder builder = new SettingsBuilder();
            builder.FromXml(Settings);
            SettingCollection settingCollection = builder.ToSettingCollection();

            Setting outputFileSetting = settingCollection.GetSetting(SettingNames.OUTPUTFILE);
            if (outputFileSetting == null || string.IsNullOrEmpty(outputFileSetting.Value))
            {
                LogError(MissingExportFileSetting);
                return false;
            }
            else
            {
                _exportFilePath = SettingType.DecodeFirstFilePath(outputFileSetting.Value);
                if (string.IsNullOrEmpty(_exportFilePath))
                {
                    LogError(MissingExportFileSetting);
                    return false;
                }
            }
            Setting transformationFileSetting = settingCollection.GetSetting(SettingNames.TRANSFORMATIONFILE);
            if (transformationFileSetting != null && !string.IsNullOrEmpty(transformationFileSetting.Value))
            {
                _transformationFilePath = SettingType.DecodeFirstFilePath(transformationFileSetting.Value);
                if (string.IsNullOrEmpty(_transformationFilePath) || !fileSystem.Exists(_transformationFilePath))
                {
                    LogError(TransformationFileNotFound, _transformationFilePath);
                    return false;
                }
            }

            Setting selectedFacetViewSetting = settingCollection.GetSetting(SettingNames.SELECTEDFACETVIEW);
            _selectedFacetView = this.ContextToken.Facet.Type.FacetViews.ContainsKey(selectedFacetViewSetting.Value) ? this.ContextToken.Facet.Type.FacetViews[selectedFacetViewSetting.Value] : null;

            // A value that does not parse leaves the field unchanged: false unless set earlier on
            // this instance.
            if (bool.TryParse(settingCollection.GetSetting(SettingNames.EXPANDSELECTION).Value, out bool expandSelection))
            {
                _expandSelection = expandSelection;
            }

            if (bool.TryParse(settingCollection.GetSetting(SettingNames.USESELECTEDFACETVIEWPROPERTIES).Value, out bool useSelectedFacetViewProperties))
            {
                _useSelectedFacetViewProperties = useSelectedFacetViewProperties;
            }

            if (bool.TryParse(settingCollection.GetSetting(SettingNames.IGNOREISEXPORTDISABLED).Value, out bool ignoreIsExportDisabled))
            {
                _ignoreIsExportDisabled = ignoreIsExportDisabled;
            }
            return true;
        }
        #endregion Private Methods

        #region Fields
        private static class SettingNames
        {
            public const string OUTPUTFILE = "OutputFilePath";
            public const string TRANSFORMATIONFILE = "TransformationFilePath";
            public const string SELECTEDFACETVIEW = "SelectedFacetView";
            public const string EXPANDSELECTION = "ExpandSelection";
            public const string USESELECTEDFACETVIEWPROPERTIES = "UseSelectedFacetViewProperties";
            public const string IGNOREISEXPORTDISABLED = "IgnoreIsExportDisabled";
        }
        private bool _expandSelection = false;
        /// <summary>
        /// May name a file or an existing folder; DoExport and ApplyTransformation tell the two
        /// apart with FolderExists.
        /// </summary>
        private string _exportFilePath;
        private bool _ignoreIsExportDisabled = false;
        private FacetView _selectedFacetView = null;
        private string _transformationFilePath;
        private bool _useSelectedFacetViewProperties = false;
        #endregion Fields

        #region Properties

        public override bool IsMultiStorageExportSupported
        {
            get
            {
                return false;
            }
        }
        #endregion Properties
    }
}
