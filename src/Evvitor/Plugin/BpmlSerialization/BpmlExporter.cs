/*
 * Exports the selected diagrams, or diagrams reached from selected items, as one BPMN XML file per
 * diagram into a configured folder. DoExport reads the stored settings through TryGetSettings and
 * resolves each selected entity to a diagram with GetDiagram. It then builds a BpmlDefinitions
 * graph with the shared ObjectFactory and serializes it with a cached XmlSerializer. When an XSLT
 * path is set, the XML goes through ApplyTransformation before it is written. GetDefaultSettings
 * defines the setting keys that TryGetSettings reads back, so both must use the same names. A
 * failure on one diagram is logged and counted, and the remaining diagrams are still exported.
 */
using Evvitor.Plugin.BpmlSerialization.Properties;
using Evvitor.Base.Framework;
using Evvitor.Base.Framework.Configuration;
using Evvitor.Base.Framework.FrameworkServices;
using Evvitor.Base.Framework.FrameworkServices.IO;
using Evvitor.Base.Framework.FrameworkServices.Plugins;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Services;
using Evvitor.Base.Framework.Services.ContextService;
using Evvitor.Base.Framework.Utilities;
using Evvitor.Base.OfficeUtilities;
using Evvitor.Base.Serialization.Bpml.Bpml;
using Evvitor.Base.WebUtilities;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Configuration;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml;
using System.Xml.Serialization;
using System.Xml.Xsl;

namespace Evvitor.Plugin.BpmlSerialization
{
    [DiscoverablePlugin("BpmlExporter")]
    [LocalizedDisplayName("en", "Export to Bpml-file...")]
    [LocalizedDisplayName("de", "Bpml-Datei exportieren...")]
    [LicenseProvider(typeof(BpmlLicenseProvider))]
    public class BpmlExporter : SimpleExporter
    {
        /// <summary>
        /// Fallback file name pattern, the same text used as the default value in
        /// GetDefaultSettings and in TryGetSettings; GetExportFilename fills {name}, {date}, {time}
        /// and also {guid}.
        /// </summary>
        internal const string DEFAULT_EXPORT_TARGET_FILENAME_FORMAT = "{name}_{date}_{time}.bpmn";

        /// <summary>
        /// The role whose versions are exported when the export runs without a context token, the
        /// same fallback the storage queries use.
        /// </summary>
        internal const Evvitor.Base.Framework.FrameworkServices.Configuration.Rules.Role DefaultRole = Evvitor.Base.Framework.FrameworkServices.Configuration.Rules.Role.Editor;

        /// <summary>
        /// Layout name passed unchanged into every BpmlDefinitions built by DoExport.
        /// </summary>
        public string BpmnDiagramLayout { get; set; } = "HorizontalBpmn";

        /// <summary>
        /// Builds a component resource path inside this plugin's own assembly, so the icon resolves
        /// whatever the assembly is named.
        /// </summary>
        public override string IconResourceString
        {
            get
            {
                return string.Format("/{0};component/Resources/{1}", Assembly.GetExecutingAssembly().GetName().Name, "EvvitorBpmlExport.png");
            }
        }

        /// <summary>
        /// Reports that one export run covers a single storage only.
        /// </summary>
        public override bool IsMultiStorageExportSupported
        {
            get
            {
                return false;
            }
        }

        /// <summary>
        /// Render mode handed to BpmlDefinitions alongside BpmnDiagramLayout for each exported
        /// diagram.
        /// </summary>
        public string SvgRenderMode { get; set; } = "HorizontalSwimlane";

        /// <summary>
        /// The factory is created from the base PluginOptions, which must already be set up when
        /// the base constructor returns.
        /// </summary>
        public BpmlExporter() : base()
        {
            this.ObjectFactory = new BpmlElementFactory(base.PluginOptions);
        }

        /// <summary>
        /// One factory serves two roles: it builds the BPML element objects and supplies the types
        /// and overrides for the serializer, so both must agree on the type set.
        /// </summary>
        protected BpmlElementFactory ObjectFactory { get; set; }

        /// <summary>
        /// Single-slot cache shared by all instances, holding the factory type, the type list and
        /// the serializer built from them.
        /// </summary>
        private static Tuple<Type, Type[], XmlSerializer> cachedSerializer;

        /// <summary>
        /// Reuses the serializer built for the same factory type and type list, across exports.
        /// </summary>
        private XmlSerializer GetBpmlSerializer()
        {
            // XmlSerializer constructors that take overrides or extra types generate a new
            // serialization assembly each time, so reusing one avoids repeated generation. The
            // cache hits only when the factory type matches and the type list is equal in the same
            // order; any other combination builds a new serializer and replaces the single cached
            // entry.
            BpmlElementFactory factory = this.ObjectFactory;
            Type[] types = factory.GetAllTypes().ToArray<Type>();
            Tuple<Type, Type[], XmlSerializer> cached = cachedSerializer;
            if (cached != null && cached.Item1 == factory.GetType() && cached.Item2.SequenceEqual(types))
            {
                return cached.Item3;
            }
            XmlSerializer serializer = new XmlSerializer(typeof(BpmlDefinitions), factory.GetXmlAttributeOverrides(), types, factory.GetXmlRootAttribute(), factory.GetDefaultNamesspace());
            cachedSerializer = Tuple.Create(factory.GetType(), types, serializer);
            return serializer;
        }

        /// <summary>
        /// Fixed configuration passed to LegacyProperties. DoExport builds a new collection for
        /// every diagram. LaneRelevantItemTypes holds ';'-separated entries, each a model type
        /// before ':' followed by comma-separated pairs of connection type and object type. Several
        /// values are space-separated lists of type names.
        /// </summary>
        private static KeyValueConfigurationCollection CreateKeyValueConfig()
        {
            return new KeyValueConfigurationCollection
            {
                {
                    "LaneRelevantItemTypes",
                    "MTX_MAIN_PROCESS:CT_IS_TECH_RESP_1 OT_ORG_UNIT;MTX_SUB_PROCESS:CT_EXEC_2 OT_PERS_TYPE,CT_EXEC_2 OTX_PERS_TYPE_CONTAINER;MTX_CUSTOMER_JOURNEY_MAP_DIAGRAM:CTX_HAS_PERSONA OTX_PERSONA,CTX_HAS_PERSONA OTX_PERSONA_CONTAINER"
                },
                {
                    "DiagramAttributeDisplay",
                    ""
                },
                {
                    "CharacterPerLineInDiagram",
                    "0"
                },
                {
                    "RemoveLineBreaks",
                    bool.FalseString
                },
                {
                    "OpenExtLinkIfExistByOnClick",
                    bool.FalseString
                },
                {
                    "MultiAssignmentPopupDisplayModelType",
                    bool.TrueString
                },
                {
                    "InactiveColor",
                    "#D9D9D9"
                },
                {
                    "InactiveFontColor",
                    "#555555"
                },
                {
                    "TailoringEnabled",
                    bool.TrueString
                },
                {
                    "TailoringAttributeName",
                    "AT_STATE_1"
                },
                {
                    "TailoringAttributeValue",
                    "AVT_IN_PROC AVTX_EXPIRED AVTX_HIDE AVTX_READY_FOR_RELEASE"
                },
                {
                    "TailoringEmptyModelWhitelist",
                    "MT_ORG_CHRT MTX_MAIN_PROCESS"
                },
                {
                    "InactiveBorderColor",
                    "transparent"
                }
            };
        }

        /// <summary>
        /// Sanitizes the name with one of two escaping routines and then forces the .bpmn
        /// extension. Only the last extension is replaced: "Order.xml" becomes "Order.bpmn", and a
        /// name "v1.2" with no extension in the pattern becomes "v1.bpmn".
        /// </summary>
        private static string EscapeFilename(string fileName, bool usesStrongerFileNameEscaping)
        {
            if (usesStrongerFileNameEscaping)
            {
                fileName = PathUtility.CleanFileNameUsingStrongerEscaping(fileName);
            }
            else
            {
                fileName = PathEx.SanitizeFileName(fileName);
            }
            return Path.GetFileNameWithoutExtension(fileName) + ".bpmn";
        }

        /// <summary>
        /// Hook for subclasses that need to widen the set of exported entities; by default the
        /// selection is returned as it is.
        /// </summary>
        public virtual IEnumerable<IEntity> ExpandSelection()
        {
            return base.Selection;
        }

        /// <summary>
        /// Describes the settings form as XML under "BpmlExporterSettings". The folder path and
        /// file name pattern are required, while the advanced option and the XSLT file are
        /// optional.
        /// </summary>
        public override string GetDefaultSettings()
        {
            SettingsBuilder settingsBuilder = new SettingsBuilder();
            Setting exportFolderSetting = settingsBuilder.AddNewSetting("ExportTargetFolderPath");
            exportFolderSetting.SetSettingType(SettingType.CreateFolderPathType(SettingType.WebHandlingType.Download));
            exportFolderSetting.IsRequired = true;
            exportFolderSetting.CategoryPath = @Evvitor.Plugin.BpmlSerialization.Properties.Resources.Settings_GeneralCategoryPath;
            exportFolderSetting.DisplayName = @Evvitor.Plugin.BpmlSerialization.Properties.Resources.Settings_ExportTargetFolderPathDisplayName;
            exportFolderSetting.Description = @Evvitor.Plugin.BpmlSerialization.Properties.Resources.Settings_ExportTargetFolderPathDescription;
            Setting fileNameFormatSetting = settingsBuilder.AddNewSetting("ExportTargetFileNameFormat");
            fileNameFormatSetting.SetSettingType(SettingType.CreateTextType(false, null));
            fileNameFormatSetting.IsRequired = true;
            fileNameFormatSetting.CategoryPath = @Evvitor.Plugin.BpmlSerialization.Properties.Resources.Settings_GeneralCategoryPath;
            fileNameFormatSetting.DisplayName = @Evvitor.Plugin.BpmlSerialization.Properties.Resources.Settings_ExportTargetFileNameFormatDisplayName;
            fileNameFormatSetting.Value = "{name}_{date}_{time}.bpmn";
            Setting advancedSettings = settingsBuilder.AddNewSetting("AdvancedSettings");
            advancedSettings.SetSettingType(SettingType.CreateSelectionType(true));
            advancedSettings.CategoryPath = @Evvitor.Plugin.BpmlSerialization.Properties.Resources.Settings_GeneralCategoryPath;
            advancedSettings.DisplayName = @Evvitor.Plugin.BpmlSerialization.Properties.Resources.AdvancedSettingsCaption;
            advancedSettings.IsRequired = false;
            // ExportEvvitorAttributes is an option under the AdvancedSettings selection, tied by
            // that key.
            SettingType settingType = SettingType.CreateOptionType("AdvancedSettings");
            Setting exportEvvitorAttributesSetting = settingsBuilder.AddNewSetting("ExportEvvitorAttributes");
            exportEvvitorAttributesSetting.SetSettingType(settingType);
            exportEvvitorAttributesSetting.CategoryPath = @Evvitor.Plugin.BpmlSerialization.Properties.Resources.Settings_GeneralCategoryPath;
            exportEvvitorAttributesSetting.DisplayName = @Evvitor.Plugin.BpmlSerialization.Properties.Resources.ExportEvvitorAttributesCaption;
            exportEvvitorAttributesSetting.IsRequired = false;
            Setting transformationFileSetting = settingsBuilder.AddNewSetting("TransformationFilePath");
            // Accepts only .xsl and .xslt files, uploaded in the web client; TryGetSettings checks
            // that the stored path exists.
            transformationFileSetting.SetSettingType(SettingType.CreateFilePathType(false, null, "Xslt|*.xsl;*.xslt", SettingType.WebHandlingType.Upload));
            transformationFileSetting.CategoryPath = @Evvitor.Plugin.BpmlSerialization.Properties.Resources.Settings_GeneralCategoryPath;
            transformationFileSetting.DisplayName = @Evvitor.Base.Resources.Settings_TransformationFileName;
            transformationFileSetting.IsRequired = false;
            return settingsBuilder.ToXml("BpmlExporterSettings");
        }

        /// <summary>
        /// Replaces placeholders in order: {name} with the entity's AT_NAME text (empty when
        /// missing), {date} as year-month-day and {time} as hour-minute-second, each joined with
        /// hyphens, and {guid} with the entity's origin key. Pattern "{name}_{date}_{time}.bpmn"
        /// with name "Order" gives "Order_" plus the date, "_", the time and ".bpmn", and the
        /// result is then escaped.
        /// </summary>
        internal static string GetExportFilename(IEntity entity, CultureInfo culture, string targetFileNameFormat, bool usesStrongerFileNameEscaping)
        {
            string namedFileName = targetFileNameFormat.Replace("{name}", Utilities.GetAttributeValueString(entity, "AT_NAME", culture));
            DateTime now = DateTime.Now;
            string datedFileName = namedFileName.Replace("{date}", string.Format("{0:yyyy}-{0:MM}-{0:dd}", now));
            now = DateTime.Now;
            return BpmlExporter.EscapeFilename(datedFileName.Replace("{time}", string.Format("{0:HH}-{0:mm}-{0:ss}", now)).Replace("{guid}", entity.OriginKey), usesStrongerFileNameEscaping);
        }

        /// <summary>
        /// Returns false without writing anything when there is no context or the settings are
        /// invalid, and also when any diagram fails; it returns true only when every resolved
        /// diagram was written.
        /// </summary>
        protected override bool DoExport()
        {
            IContext context = base.ContextToken?.Context;
            if (context == null)
            {
                return false;
            }
            base.LogInformation(@Evvitor.Plugin.BpmlSerialization.Properties.Resources.Info_StartingExport, Array.Empty<object>());
            IFileSystemBehaviour fileSystemBehaviour = context.Behaviours.FileSystemBehaviour;
            string exportFolderPath;
            string targetFileNameFormat;
            bool exportEvvitorAttributes;
            CultureInfo exportCulture;
            string transformationFilePath;
            // transformationFilePath is null when no XSLT is set.
            if (!TryGetSettings(fileSystemBehaviour, out exportFolderPath, out targetFileNameFormat, out exportEvvitorAttributes, out exportCulture, out transformationFilePath))
            {
                return false;
            }
            int failedCount = 0;
            // Several selected items can resolve to the same diagram; the key set makes each
            // diagram export once. The key is added before the export is attempted, so a diagram
            // that fails is not tried again in this run.
            HashSet<IPrimaryKey> exportedDiagramKeys = new HashSet<IPrimaryKey>();
            IEnumerable<IEntity> entities = ExpandSelection();
            foreach (IEntity entity in entities)
            {
                // Entities that resolve to no diagram are skipped without a log entry and are not
                // counted as failures.
                IDiagram diagram = GetDiagram(context, entity);
                if (diagram != null && !exportedDiagramKeys.Contains(diagram.PrimaryKey))
                {
                    this.LogInformation(@Evvitor.Plugin.BpmlSerialization.Properties.Resources.Info_Exporting, new object[]
                    {
                        Utilities.GetAttributeValueString(entity, "AT_NAME", exportCulture)
                    });
                    exportedDiagramKeys.Add(diagram.PrimaryKey);
                    try
                    {
                        KeyValueConfigurationCollection config = CreateKeyValueConfig();
                        // The lambdas capture this diagram's config, context and culture, which
                        // LegacyProperties reads when it needs them.
                        LegacyProperties legacyProperties = new LegacyProperties(() => context, () => config, () => exportCulture);
                        IFileSystemBehaviour exportFileSystem = context.Behaviours.FileSystemBehaviour;
                        string exportFilename = GetExportFilename(entity, exportCulture, targetFileNameFormat, false);
                        BpmlDefinitions bpmlDefinitions = new BpmlDefinitions(this.ContextToken, base.PluginOptions, legacyProperties, this.ObjectFactory, diagram, exportCulture, exportEvvitorAttributes, this.SvgRenderMode, this.BpmnDiagramLayout);
                        XmlSerializer xmlSerializer = this.GetBpmlSerializer();
                        using (MemoryStream memoryStream = new MemoryStream())
                        {
                            using (new StreamWriter(memoryStream))
                            {
                                xmlSerializer.Serialize(memoryStream, bpmlDefinitions);
                                // Without an XSLT the serialized bytes are written directly; with
                                // one, the stream is rewound to 0 so the transform reads the XML
                                // from its start.
                                if (transformationFilePath == null)
                                {
                                    memoryStream.Close();
                                    exportFileSystem.AddFileToFolder(exportFolderPath, StreamUtility.ToByteArray(memoryStream), exportFilename);
                                }
                                else
                                {
                                    memoryStream.Position = 0L;
                                    MemoryStream transformedStream = this.ApplyTransformation(memoryStream, fileSystemBehaviour, transformationFilePath);
                                    memoryStream.Close();
                                    transformedStream.Close();
                                    exportFileSystem.AddFileToFolder(exportFolderPath, StreamUtility.ToByteArray(transformedStream), exportFilename);
                                }
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        failedCount++;
                        this.LogError(@Evvitor.Plugin.BpmlSerialization.Properties.Resources.Error_ExportError, new object[]
                        {
                            Utilities.GetAttributeValueString(entity, "AT_NAME", exportCulture)
                        });
                        e.LogException(0, null, TraceEventType.Error, false);
                    }
                }
            }
            if (failedCount == 0)
            {
                this.LogInformation(@Evvitor.Plugin.BpmlSerialization.Properties.Resources.Info_ExportSuccess, Array.Empty<object>());
                return true;
            }
            this.LogWarning(@Evvitor.Plugin.BpmlSerialization.Properties.Resources.Warning_ExportErrors, new object[]
            {
                failedCount
            });
            return false;
        }

        /// <summary>
        /// Copies the XSLT to a local temporary file and loads it with XsltSettings(false, false),
        /// which disables the document() function and embedded script. The result stream is rewound
        /// to 0 before it is returned, ready to be read by the caller.
        /// </summary>
        private MemoryStream ApplyTransformation(MemoryStream stream, IFileSystemBehaviour fileSystem, string transformationFilePath)
        {
            string path = fileSystem.CreateLocalTempCopy(transformationFilePath);
            XslCompiledTransform xslCompiledTransform = new XslCompiledTransform();
            xslCompiledTransform.Load(new Uri(path).ToString(), new XsltSettings(false, false), new XmlUrlResolver());
            MemoryStream memoryStream = new MemoryStream();
            xslCompiledTransform.Transform(XmlReader.Create(stream), XmlWriter.Create(memoryStream));
            memoryStream.Position = 0L;
            return memoryStream;
        }

        /// <summary>
        /// A diagram entity is used directly. For an item, the version entity for the token's role
        /// and user is looked up, or for DefaultRole when there is no token. If that version is not
        /// a diagram, the first linked diagram that is neither an association diagram nor a
        /// release-cycle diagram is used. Any other entity, or an item with no such diagram, yields
        /// null.
        /// </summary>
        private IDiagram GetDiagram(IContext context, IEntity entity)
        {
            if (entity is IDiagram)
            {
                return entity as IDiagram;
            }
            if (entity is IItem)
            {
                IEntity versionEntity = context.Behaviours.ReleaseBehaviour.GetVersionEntity(entity, (ContextToken != null) ? ContextToken.Role : DefaultRole, ContextToken?.User);
                IDiagram diagram = versionEntity as IDiagram;
                if (diagram == null)
                {
                    IItem item = entity as IItem;
                    if (!(entity is IItem))
                    {
                        return null;
                    }
                    diagram = item.GetLinkedDiagrams().ExcludeAssociationDiagrams().ExcludeReleaseCycleDiagrams().FirstOrDefault<IDiagram>();
                }
                return diagram;
            }
            return null;
        }

        /// <summary>
        /// Sets every out value to a default first, so the outputs are defined even on an early
        /// false return. The culture always comes from the data culture service.
        /// </summary>
        private bool TryGetSettings(IFileSystemBehaviour fileSystem, out string exportFolderPath, out string exportTargetFileNameFormat, out bool exportEvvitorAttributes, out CultureInfo exportCulture, out string transformationFilePath)
        {
            exportFolderPath = string.Empty;
            exportTargetFileNameFormat = string.Empty;
            exportEvvitorAttributes = false;
            exportCulture = ExternalServices.GetDataCulture();
            transformationFilePath = null;
            SettingsBuilder settingsBuilder = new SettingsBuilder();
            settingsBuilder.FromXml(base.Settings);
            SettingCollection settingCollection = settingsBuilder.ToSettingCollection();
            Setting setting = settingCollection.GetSetting("ExportTargetFolderPath");
            if (setting != null)
            {
                // Only a null value counts as missing; an empty string passes and is decoded as
                // the folder path.
                if (setting.IsRequired && setting.Value == null)
                {
                    this.LogError(@Evvitor.Plugin.BpmlSerialization.Properties.Resources.Error_MissingRequiredSetting, new object[]
                    {
                        "ExportTargetFolderPath"
                    });
                    return false;
                }
                exportFolderPath = SettingType.DecodeFirstFilePath(setting.Value, false);
            }
            setting = settingCollection.GetSetting("ExportTargetFileNameFormat");
            if (setting != null)
            {
                if (setting.IsRequired && setting.Value == null)
                {
                    this.LogError(@Evvitor.Plugin.BpmlSerialization.Properties.Resources.Error_MissingRequiredSetting, new object[]
                    {
                        "ExportTargetFileNameFormat"
                    });
                    return false;
                }
                // When the setting is not required and has no value, the default pattern is used.
                exportTargetFileNameFormat = (setting.Value ?? "{name}_{date}_{time}.bpmn");
            }
            setting = settingCollection.GetSetting("ExportEvvitorAttributes");
            // bool.TryParse sets the flag to false on bad or null text; that is an error only when
            // the setting is required, otherwise the attributes are simply not exported.
            if (setting != null && !bool.TryParse(setting.Value, out exportEvvitorAttributes) && setting.IsRequired)
            {
                this.LogError(@Evvitor.Plugin.BpmlSerialization.Properties.Resources.Error_MissingRequiredSetting, new object[]
                {
                    "ExportEvvitorAttributes"
                });
                return false;
            }
            Setting transformationFileSetting = settingCollection.GetSetting("TransformationFilePath");
            // An empty value means no transformation, leaving the path null, which DoExport treats
            // as the untransformed branch.
            if (transformationFileSetting != null && !string.IsNullOrEmpty(transformationFileSetting.Value))
            {
                transformationFilePath = SettingType.DecodeFirstFilePath(transformationFileSetting.Value, false);
                if (string.IsNullOrEmpty(transformationFilePath) || !fileSystem.Exists(transformationFilePath))
                {
                    this.LogError(@Evvitor.Base.Resources.TransformationFileNotFound, new object[]
                    {
                        transformationFilePath
                    });
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Names of the setting keys written by GetDefaultSettings and read back by TryGetSettings.
        /// </summary>
        private static class SettingNames
        {
            internal const string AdvancedSettings = "AdvancedSettings";

            internal const string ExportEvvitorAttributes = "ExportEvvitorAttributes";

            internal const string ExportTargetFileNameFormat = "ExportTargetFileNameFormat";

            internal const string ExportTargetFolderPath = "ExportTargetFolderPath";

            internal const string TransformationFilePath = "TransformationFilePath";
        }
    }
}
