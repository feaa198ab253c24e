/*
 * Builds output documents by applying parsed template files to model entities, as a plugin
 * exporter. DoExport runs three steps in order. First it reads the plugin's XML settings into an
 * ExportSettings object. Then it converts each template to RTF and parses it. Then, for every
 * parsed template, it expands the selection into the entities the template's context class asks
 * for and runs the interpreter once per entity, writing each result through the file system
 * behaviour. BuildSettings writes the same setting names that ExportSettings reads back, so the
 * two sides must stay in step. _expandedDiagrams is reset for each template, while one
 * ClearanceData object lives for the whole third step, so entities and target folders are cleared
 * at most once per run.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Globalization;
using System.Collections;
using Evvitor.Base.Framework;
using Evvitor.Base.Framework.BusinessObjects;
using Evvitor.Base.Framework.FrameworkServices;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Plugins;
using Evvitor.Base.Framework.FrameworkServices.Storage.ApplicationLayer;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.FrameworkServices.BusinessObjects;
using Evvitor.Base.Framework.FrameworkServices.IO;
using Evvitor.Base.Framework.Method;
using Evvitor.Base.Framework.Services;
using Evvitor.Base.Framework.Configuration;
using Evvitor.Base.Framework.Utilities;
using Evvitor.Base.OfficeUtilities.WdFacade;
using Evvitor.Base.OfficeUtilities;
using Evvitor.Base.Rendering;
using Evvitor.Plugin.Document.Scapi;
using static Evvitor.Plugin.Document.Scapi.Parser;
using static Evvitor.Plugin.Document.Scapi.Generated.ErrorHandler;
using Evvitor.Plugin.Document.Properties;

namespace Evvitor.Plugin.Document
{
	/// <summary>
	/// The exporter creates documents from templates (if the type of the parameter entity matches one of the types in the document's scapi template).
	/// </summary>
	[DiscoverablePlugin("EvvitorDocumentExporter")]
	[LocalizedDisplayName("en", "Export documents...")]
	[LocalizedDisplayName("de", "Dokumente exportieren...")]
	[LocalizedDisplayName("es", "Exportar documentos...")]
	[LicenseProvider(typeof(EvvitorDocumentLicenseProvider))]
	public sealed class EvvitorDocumentExporter : SimpleExporter
	{
		#region Constructors

		/// <summary>
		/// Initializes a new instance of the <see cref="EvvitorDocumentExporter"/> class.
		/// </summary>
		public EvvitorDocumentExporter()
		{
			// LicenseManager.Validate consults the provider named in the LicenseProvider attribute
			// and throws a LicenseException when no valid license is granted, so an unlicensed
			// plugin cannot even be instantiated.
			LicenseManager.Validate(typeof(EvvitorDocumentExporter), this);
		}

		#endregion

		#region Constants / Static Fields

		/// <summary>
		/// ApplyNaming replaces these placeholders, and it also recognises {guid}, {lcid} and
		/// {templatename}. For example, the pattern "{name}_{lcid}" for an entity named "Order" and
		/// a template culture with LCID 1031 gives "Order_1031", before any escaping or sanitising.
		/// </summary>
		private const string DefaultFileNamePattern = "{prefix}{name}_{lcname}_{date}_{time}{suffix}";
		/// <summary>
		/// Used only in the verbose log line written at the start of DoExport.
		/// </summary>
		private const string LogName = "Evvitor Document Exporter";
		/// <summary>
		/// Attribute type names on configuration proxy items. The Read* methods of ExportSettings
		/// fetch these with GetAttributeValue, not from the XML settings.
		/// </summary>
		private const string SettingAttributeType_DocumentContentFlags = "ATP_DocumentContentFlags";
		private const string SettingsAttributeType_DocumentTemplateFilePaths = "ATP_TemplateFilePaths";
		private const string SettingsAttributeType_DocumentTemplateImageLogo = "ATP_DocumentTemplateImageLogo";
		private const string SettingsAttributeType_DocumentTitle = "ATP_DocumentTitle";
		/// <summary>
		/// Keys of the XML settings. BuildSettings writes them and ExportSettings reads them with
		/// GetSetting, so renaming one side alone makes the reader fall back to its defaults or
		/// fail.
		/// </summary>
		private const string Setting_ClearTargetFolderOption = "ClearTargetFolder";
		private const string Setting_DocumentContentFlags = "DocumentContentFlags";
		private const string Setting_DocumentTemplateImageLogo = "DocumentTemplateImageLogo";
		private const string Setting_DocumentTitle = "DocumentTitle";
		private const string Setting_ExportExtendedTaskSelection = "ExportExtendedTaskSelection";
		private const string Setting_ExportHierarchicalSelectionOption = "ExportHierarchicalSelectionOption";
		private const string Setting_ExportStrongerFileNameEscapingOption = "ExportStrongerFileNameEscapingOption";
		private const string Setting_FileNamePattern = "FileNamePattern";
		private const string Setting_ImageFormat = "ImageFormat";
		private const string Setting_ImageFormatOptionEmf = "ImageFormatOptionEmf";
		private const string Setting_ImageFormatOptionForceEmf = "ImageFormatOptionForceEmf";
		private const string Setting_ImageFormatOptionPng = "ImageFormatOptionPng";
		private const string Setting_TargetFolder = "TargetFolder";
		private const string Setting_TargetFolderPath = "TargetFolderPath";
		private const string Setting_TemplateFilePaths = "TemplateFilePaths";
		private const string Setting_TemplateOriginKey = "PrimarySettingsItemOriginKey";
		private const string Setting_WebDownloadUri = "EvvitorWebFileProtocolDownloadUrl";

		/// <summary>
		/// Holds the primary keys of diagrams whose shapes have already been followed during
		/// hierarchical diagram expansion. Step 3 clears it before expanding the selection for each
		/// template, so every template walks the diagram graph afresh.
		/// </summary>
		private readonly HashSet<IPrimaryKey> _expandedDiagrams = new HashSet<IPrimaryKey>();

		/// <summary>
		/// Gets the a string that can be used as a key in the form of: "{PluginName}.{ResourceName}".
		/// </summary>
		/// <value>The a string that can be used as a key in the form of: "{PluginName}.{ResourceName}".</value>
		public override string IconResourceString => 
			"/" + Assembly.GetExecutingAssembly().GetName().Name + ";component/Resources/EvvitorDocumentExporterIcon.png";

		/// <summary>
		/// Gets a value indicating whether this instance supports the export of mutliple stored scenaries.
		/// </summary>
		/// <value><c>true</c> if this instance is multi storage export supported; otherwise, <c>false</c>.</value>
		public override bool IsMultiStorageExportSupported => false;

		#endregion

		#region Methods

		/// <summary>
		/// Composes a valid XML setting string representation from all given parameters
		/// </summary>
		/// <param name="templateFilePaths">List of paths to valid templates files.</param>
		/// <param name="targetFolderPath">Path to the existing target folder.</param>
		/// <param name="fileNamePattern">The export pattern.</param>
		/// <param name="exportStrongerFileNameEscaping">Controls the method of file name escaping</param>
		/// <param name="useEmfInsteadOfPng">Controls the image format</param>
		/// <returns>A valid serialized string that can acommodate an IPlugin settings argument.</returns>
		public static string BuildSettings(
			IList<string> templateFilePaths,
			string targetFolderPath,
			string fileNamePattern,
			bool exportStrongerFileNameEscaping = false,
			bool useEmfInsteadOfPng = true)
		{
			// Settings are added one after another. Each option-type setting is bound by name to
			// the selection setting created just before it, which groups the options under that
			// parent.
			SettingsBuilder s = new SettingsBuilder();

			Setting setting = s.AddNewSetting(Setting_TemplateFilePaths);
			setting.SetSettingType(
				type: SettingType.CreateFilePathType(
							multiFilesAllowed: true,
							baseFolderPath: null,
							fileTypeFilter: Resources.Setting_TemplateFilePathsFileTypeFilter));
			setting.CategoryPath = Resources.Settings_GeneralCategoryPath;
			setting.Description = Resources.Setting_TemplateFilePathsDescription;
			setting.DisplayName = Resources.Setting_TemplateFilePathsDisplayName;
			setting.IsRequired = true;
			// When null, no value is assigned, so the default settings carry no template paths.
			// ReadTemplateFilePaths then has to find templates through configuration proxies
			// instead.
			if (templateFilePaths != null)
			{
				setting.Value = SettingType.EncodeFilePaths(templateFilePaths);
			}

			setting = s.AddNewSetting(Setting_TargetFolderPath);
			setting.SetSettingType(type: SettingType.CreateFolderPathType(SettingType.WebHandlingType.WebSaveFile));
			setting.CategoryPath = Resources.Settings_GeneralCategoryPath;
			setting.Description = Resources.Setting_TargetFolderPathDescription;
			setting.DisplayName = Resources.Setting_TargetFolderPathDisplayName;
			setting.IsRequired = true;
			if (targetFolderPath != null)
			{
				// Only one folder is encoded. ReadTargetFolderSettings later decodes just the
				// first folder path.
				setting.Value = SettingType.EncodeFolderPaths(new[] { targetFolderPath });
			}

			setting = s.AddNewSetting(Setting_FileNamePattern);
			setting.SetSettingType(type: SettingType.CreateTextType(false, null));
			setting.CategoryPath = Resources.Settings_GeneralCategoryPath;
			setting.Description = Resources.Setting_FileNamePatternDescription;
			setting.DisplayName = Resources.Setting_FileNamePatternDisplayName;
			setting.IsRequired = true;
			// A null or empty pattern is stored as the default pattern, so the setting always has
			// a value.
			setting.Value = string.IsNullOrEmpty(fileNamePattern) ? DefaultFileNamePattern : fileNamePattern;

			setting = s.AddNewSetting(Setting_ExportExtendedTaskSelection);
			setting.SetSettingType(type: SettingType.CreateSelectionType(true));
            setting.IsRequired = false;
            setting.CategoryPath = Resources.Settings_ExtendedCategoryPath;
			setting.DisplayName = Resources.Settings_ExportExtendedTaskSelectionDisplayName;

			// One option type instance is bound to the ExportExtendedTaskSelection parent and
			// shared by both checkbox settings below.
			SettingType settingTypeCheckbox = SettingType.CreateOptionType(Setting_ExportExtendedTaskSelection);

			setting = s.AddNewSetting(Setting_ExportStrongerFileNameEscapingOption);
			setting.SetSettingType(settingTypeCheckbox);
			setting.IsRequired = false;
			setting.CategoryPath = Resources.Settings_ExtendedCategoryPath;
			setting.DisplayName = Resources.Settings_ExportStrongerFileNameEscapingOptionDisplayName;
			setting.Description = Resources.Settings_ExportStrongerFileNameEscapingOptionDescription;
			// Booleans are stored as bool.TrueString and bool.FalseString, because the readers
			// compare against bool.TrueString exactly.
			setting.Value = exportStrongerFileNameEscaping ? bool.TrueString : bool.FalseString;

			setting = s.AddNewSetting(Setting_ExportHierarchicalSelectionOption);
			setting.SetSettingType(settingTypeCheckbox);
			setting.IsRequired = false;
			setting.CategoryPath = Resources.Settings_ExtendedCategoryPath;
			setting.DisplayName = Resources.Settings_ExportHierarchicalSelectionDisplayName;
			setting.Description = Resources.Settings_ExportHierarchicalSelectionDescription;
			setting.Value = bool.FalseString;

			setting = s.AddNewSetting(Setting_ImageFormat);
			setting.SetSettingType(type: SettingType.CreateSelectionType(false));
			setting.CategoryPath = Resources.Settings_AdvancedCategoryPath;
			setting.Description = Resources.Setting_ImageFormatDescription;
			setting.DisplayName = Resources.Setting_ImageFormatDisplayName;
            setting.IsRequired = false;
            // EMF, PNG and ForceEmf are options under this ImageFormat selection.
            SettingType settingTypeImageFormatParent = SettingType.CreateOptionType(setting.Name);

			setting = s.AddNewSetting(Setting_ImageFormatOptionEmf);
			setting.SetSettingType(settingTypeImageFormatParent);
			setting.CategoryPath = Resources.Settings_AdvancedCategoryPath;
			setting.Description = Resources.Setting_ImageFormatOptionEmfDescription;
			setting.DisplayName = Resources.Setting_ImageFormatOptionEmfDisplayName;
			setting.IsRequired = true;
			// The EMF and PNG values are written as complements of each other.
			// ReadImageFormatOptions looks only at the PNG option and treats every other state as
			// EMF.
			setting.Value = useEmfInsteadOfPng ? bool.TrueString : bool.FalseString;

			setting = s.AddNewSetting(Setting_ImageFormatOptionPng);
			setting.SetSettingType(settingTypeImageFormatParent);
			setting.CategoryPath = Resources.Settings_AdvancedCategoryPath;
			setting.Description = Resources.Setting_ImageFormatOptionPngDescription;
			setting.DisplayName = Resources.Setting_ImageFormatOptionPngDisplayName;
			setting.IsRequired = true;
			setting.Value = useEmfInsteadOfPng ? bool.FalseString : bool.TrueString;

			setting = s.AddNewSetting(Setting_ImageFormatOptionForceEmf);
			setting.SetSettingType(settingTypeImageFormatParent);
			setting.CategoryPath = Resources.Settings_AdvancedCategoryPath;
			setting.Description = Resources.Setting_ImageFormatOptionForceEmfDescription;
			setting.DisplayName = Resources.Setting_ImageFormatOptionForceEmfDisplayName;
			setting.IsRequired = true;
			// ForceEmf defaults to off. It is read only when PNG is not selected.
			setting.Value = bool.FalseString;

			setting = s.AddNewSetting(Setting_WebDownloadUri);
            setting.SetSettingType(type: SettingType.CreateTextType(false, null));
			setting.CategoryPath = Resources.Settings_WebCategoryPath;
			setting.Description = Resources.Setting_WebDownloadUrlDescription;
			setting.DisplayName = Resources.Setting_WebDownloadUrlName;
			setting.IsRequired = false;
			// The web download URI is empty by default. ReadWebDownloadBaseUrl copies it into
			// DownloadBaseUri.
			setting.Value = string.Empty;
            
			setting = s.AddNewSetting(Setting_TargetFolder);
            setting.SetSettingType(type: SettingType.CreateSelectionType(false));
			setting.CategoryPath = Resources.Settings_AdvancedCategoryPath;
			setting.Description = Resources.TargetFolderSettingsDescription;
			setting.DisplayName = Resources.TargetFolderSettingsDisplayName;
			setting.IsRequired = false;
			// ClearTargetFolder is the single option under this TargetFolder selection.
			SettingType settingTypeTargetFolderParent = SettingType.CreateOptionType(setting.Name);

			setting = s.AddNewSetting(Setting_ClearTargetFolderOption);
			setting.SetSettingType(settingTypeTargetFolderParent);
			setting.CategoryPath = Resources.Settings_AdvancedCategoryPath;
			setting.Description = Resources.Setting_ClearTargetFolderDescription;
			setting.DisplayName = Resources.Setting_ClearTargetFolderDisplayName;
			setting.IsRequired = true;
			// Clearing defaults to off. When it is on, step 3 deletes each resolved target folder
			// once and also removes documents already linked to each exported entity.
			setting.Value = bool.FalseString;

			setting = s.AddNewSetting(Setting_DocumentContentFlags);
            setting.SetSettingType(type: SettingType.CreateTextType(false, null));
			setting.CategoryPath = Resources.Settings_AdvancedCategoryPath;
			setting.Description = Resources.Setting_DocumentContentFlagsDescription;
			setting.DisplayName = Resources.Setting_DocumentContentFlagsDisplayName;
			setting.IsRequired = false;
			setting.Value = string.Empty;

			setting = s.AddNewSetting(Setting_TemplateOriginKey);
            setting.SetSettingType(type: SettingType.CreateTextType(false, null));
            setting.IsRequired = false;
			// An empty origin key means the export was not started by user interaction. A
			// non-blank key makes ReadTemplateFilePaths load the item with that origin key and
			// collect its connected template items.
			setting.Value = string.Empty;

            // The root name is the class name plus "DefaultSettings", so GetDefaultSettings
            // produces "EvvitorDocumentExporterDefaultSettings".
            return s.ToXml(nameof(EvvitorDocumentExporter) + "DefaultSettings");
		}

        /// <summary>
        /// Creates an OTX_EvvitorDocument item that stands for one output document. It stores the
        /// item and tags it with the template culture's LCID. When the export was not triggered by
        /// user interaction, it attaches the item to the entity. It then connects the item to each
        /// template proxy for this template's original path whose LCIDs include the template
        /// culture, and returns only the proxies it could connect; ApplyNaming picks the
        /// {templatename} proxy from that list.
        /// </summary>
        private static List<ProxyBase> CreateLinkableDocumentEntity(
			IEntity entity,
			ParsedTemplate parsedTemplate,
			ExportSettings exportSettings,
			out IItem documentItem)
        {
            // The out parameter is set first, so every early return leaves it null. The caller
            // then resolves the target folder against the entity itself.
            documentItem = null;
			var proxies = new List<ProxyBase>();

			if (entity == null)
			{
				return proxies;
			}

            if (parsedTemplate == null)
            {
				return proxies;
            }

			// Turn the evvitor document item link off if no templates to use were found.
			if (exportSettings.TemplateFilePathsToTemplateProxy == null || exportSettings.TemplateFilePathsToTemplateProxy.IsEmpty())
			{
                return proxies;
			}

            // The item is created as transient and stored together with its dependencies before
            // any attribute is set on it or any connection is made.
            documentItem = entity.Storage.CreateTransientItem(ItemKind.OBJ);
            documentItem.Type = "OTX_EvvitorDocument";
			entity.Storage.StoreWithDependencies(documentItem);
            // The LCID is written under the invariant culture, the same way
            // GetLcidsForTemplateProxy reads ATX_LCID from culture items.
            StorageUtility.SetAttributeValue(documentItem, "ATX_LCID", CultureInfo.InvariantCulture, parsedTemplate.Culture.LCID);

			// A user-triggered export creates and names the document item but does not link it to
			// the entity. Otherwise a diagram gets it as a linked item and an item gets a direct
			// connection.
			if (!exportSettings.TriggeredByUserInteraction)
            {
                if (entity is IDiagram diagram)
				{
					diagram.AddLinkedItem(documentItem);
				}
				else if (entity is IItem item)
				{
					StorageUtility.Connect(item, documentItem);
				}
			}

			// The lookup key is the original template path, not the temporary RTF copy, which is
			// why DoParseTemplate sets OriginalFilePath after parsing.
			if (!exportSettings.TemplateFilePathsToTemplateProxy.TryGetValue(parsedTemplate.OriginalFilePath, out IEnumerable<ProxyBase> proxiesPerTemplate))
			{
				return proxies;
			}

			// filter by lcids
			proxiesPerTemplate = proxiesPerTemplate?.Where(p => ExportSettings.GetLcidsForTemplateProxy(p).Contains(parsedTemplate.Culture.LCID));

			if (proxiesPerTemplate.IsEmpty())
			{
				return proxies;
			}

			foreach (var p in proxiesPerTemplate)
			{
				// A proxy is kept only when its primary entity is an item and the connection
				// succeeds. If no proxy qualifies, the document item still exists but the returned
				// list is empty.
				if (p.PrimaryEntity is IItem item && StorageUtility.Connect(documentItem, item))
				{
					proxies.Add(p);
				}
			}

			return proxies;
        }

		/// <summary>
		/// Used for Node templates. It adds only the entity itself, as a diagram or an item, when
		/// its type passes both filters and the attribute filter. It never descends into children.
		/// </summary>
		private static void ExpandSelectionForTemplateContextClassNode(
			IEntity entity,
			List<IEntity> expandedSelection,
			string[] contextWhiteTypeFilter,
			string[] contextBlackTypeFilter,
			AttributeValueFilter attributeValueFilter)
		{
			if (entity is IDiagram diagram)
			{
				if (IsAllowedType(diagram.Type, contextWhiteTypeFilter) &&
					!IsForbiddenType(diagram.Type, contextBlackTypeFilter) &&
					HasAttributeFilterMatch(diagram, attributeValueFilter))
				{
					expandedSelection.Add(diagram);
				}
			}

			if (entity is IItem item)
			{
				if (IsAllowedType(item.Type, contextWhiteTypeFilter) &&
					!IsForbiddenType(item.Type, contextBlackTypeFilter) &&
					HasAttributeFilterMatch(item, attributeValueFilter))
				{
					expandedSelection.Add(item);
				}
			}
		}

		/// <summary>
		/// Used for Shape templates. A diagram or an item contributes its object shapes, and a
		/// shape entity is added itself. Only the type filters apply here; the attribute filter is
		/// not checked for shapes.
		/// </summary>
		private static void ExpandSelectionForTemplateContextClassShape(
			IEntity entity,
			List<IEntity> expandedSelection,
			string[] contextWhiteTypeFilter,
			string[] contextBlackTypeFilter)
		{
			if (entity is IDiagram diagram)
			{
				ExpandSelectionForTemplateContextClassShapeEntityIsDiagram(
					diagram,
					expandedSelection,
					contextWhiteTypeFilter,
					contextBlackTypeFilter);
			}

			if (entity is IItem item)
			{
				ExpandSelectionForTemplateContextClassShapeEntityIsItem(
					item,
					expandedSelection,
					contextWhiteTypeFilter,
					contextBlackTypeFilter);
			}

			if (entity is IShape shape &&
				IsAllowedType(shape.Type, contextWhiteTypeFilter) &&
				!IsForbiddenType(shape.Type, contextBlackTypeFilter))
			{
				expandedSelection.Add(shape);
			}
		}

		private static void ExpandSelectionForTemplateContextClassShapeEntityIsDiagram(
			IDiagram diagram,
			List<IEntity> expandedSelection,
			string[] contextWhiteTypeFilter,
			string[] contextBlackTypeFilter)
		{
			// Shapes without an item are skipped. A shape is kept only when its item is of kind
			// OBJ or counts as an object item, and its shape type passes both type filters.
			foreach (var shape in diagram.GetShapes())
			{
				if (shape.Item == null)
				{
					continue;
				}

				if (shape.Item.Kind == ItemKind.OBJ ||
					StorageUtility.IsObjectItem(shape.Item))
				{
					if (IsAllowedType(shape.Type, contextWhiteTypeFilter) &&
						!IsForbiddenType(shape.Type, contextBlackTypeFilter))
					{
						expandedSelection.Add(shape);
					}
				}
			}
		}

		private static void ExpandSelectionForTemplateContextClassShapeEntityIsItem(
			IItem item,
			List<IEntity> expandedSelection,
			string[] contextWhiteTypeFilter,
			string[] contextBlackTypeFilter)
		{
			// Same rule as for diagrams, applied to the shapes that show this item.
			foreach (var shape in item.GetShapes())
			{
				if (shape.Item == null)
				{
					continue;
				}

				if (shape.Item.Kind == ItemKind.OBJ ||
					StorageUtility.IsObjectItem(shape.Item))
				{
					if (IsAllowedType(shape.Type, contextWhiteTypeFilter) &&
						!IsForbiddenType(shape.Type, contextBlackTypeFilter))
					{
						expandedSelection.Add(shape);
					}
				}
			}
		}

		/// <summary>
		/// With no filter, or an empty compare attribute, every entity matches. Otherwise the
		/// entity must have the attribute in the filter's culture, and the string form of its value
		/// is compared with CompareValue; the sign of CompareOperator picks less-than, equal or
		/// greater-than.
		/// </summary>
		private static bool HasAttributeFilterMatch(IEntity entity, AttributeValueFilter attributeValueFilter)
		{
			if (attributeValueFilter == null ||
				string.IsNullOrEmpty(attributeValueFilter.CompareAttribute))
			{
				return true;
			}

			if (entity == null)
			{
				return false;
			}

			// A missing attribute falls through to false, so an entity without the attribute never
			// matches an active filter.
			var attribute = entity.GetAttribute(attributeValueFilter.CompareAttribute, attributeValueFilter.CompareCulture);
			if (attribute != null)
			{
				// string.CompareTo compares using the current culture. For example, operator -1,
				// value "B" and attribute "A" match because "A".CompareTo("B") < 0, while
				// attribute "C" does not match.
				if (attributeValueFilter.CompareOperator < 0 && attribute.Value.ToString().CompareTo(attributeValueFilter.CompareValue) < 0)
				{
					return true;
				}
				else if (attributeValueFilter.CompareOperator == 0 && attribute.Value.ToString().CompareTo(attributeValueFilter.CompareValue) == 0)
				{
					return true;
				}
				else if (attributeValueFilter.CompareOperator > 0 && attribute.Value.ToString().CompareTo(attributeValueFilter.CompareValue) > 0)
				{
					return true;
				}
			}

			return false;
		}

		/// <summary>
		/// A null or empty whitelist allows every type. Otherwise a type must equal one entry after
		/// trimming and upper-casing, so " st_task " matches "ST_TASK". A null type never matches a
		/// non-empty whitelist.
		/// </summary>
		private static bool IsAllowedType(string type, string[] contextTypeFilter)
		{
			if (contextTypeFilter == null || contextTypeFilter.Length == 0)
			{
				return true;
			}

			foreach (var t in contextTypeFilter)
			{
				if (type != null && t != null && type.Trim().ToUpper().Equals(t.Trim().ToUpper()))
				{
					return true;
				}
			}

			return false;
		}

		/// <summary>
		/// Mirror of IsAllowedType. A null or empty blacklist forbids nothing, and matching uses
		/// the same trimmed, case-insensitive comparison.
		/// </summary>
		private static bool IsForbiddenType(string type, string[] contextTypeFilter)
		{
			if (contextTypeFilter == null || contextTypeFilter.Length == 0)
			{
				return false;
			}

			foreach (var t in contextTypeFilter)
			{
				if (type != null && t != null && type.Trim().ToUpper().Equals(t.Trim().ToUpper()))
				{
					return true;
				}
			}

			return false;
		}

		/// <summary>
		/// The list records entities whose linked documents were already removed in this run, so an
		/// entity exported by several templates is cleared only once and keeps the documents
		/// created by earlier templates.
		/// </summary>
		private static void RemoveLinkableDocumentEntities(List<IEntity> clearedContextEntities, IEntity entity)
		{
			if (clearedContextEntities.Contains(entity))
			{
				return;
			}

			EntityHelper.RemoveLinkedDocuments(entity);
			clearedContextEntities.Add(entity);
		}

		/// <summary>
		/// Gets the default settings, as XML encoded string.
		/// </summary>
		/// <returns>The default settings, as XML encoded string.</returns>
		public override String GetDefaultSettings()
		{
			//we do not know the target location yet, so just pass null
			return BuildSettings(null, null, null);
		}

		/// <summary>
		/// Perform the actual work.
		/// </summary>
		protected override bool DoExport()
		{
            // Every step runs inside this try. Any exception thrown from the steps is logged with
            // its stack trace and turns into a false result instead of propagating.
            try
            {
				LogVerbose("Plugin: {0}. Thread Id: {1}", LogName, Thread.CurrentThread.ManagedThreadId);

				// The file system behaviour comes only from the first selected entity's storage,
				// and only when that storage is an ApplicationLayerStorage. Otherwise it stays
				// null: then the target folder check passes only for a path with format
				// placeholders, and every template is reported as missing.
				IFileSystemBehaviour fileSystem = Selection.FirstOrDefault()?.Storage is ApplicationLayerStorage apl
		            ? apl.Context?.Behaviours?.FileSystemBehaviour
		            : null;

				// The data culture supplies the LCID given to template paths read from the XML
				// settings.
				CultureInfo culture = ExternalServices.GetDataCulture();
				// A null result means the target folder settings were missing or invalid; the
				// reason has already been logged.
				ExportSettings exportSettings = DoExport_Step1_AnalyzeSettings(fileSystem, culture);
				if (exportSettings == null)
				{
					return false;
				}

				// A single Word application instance is created for the run and shared by template
				// conversion in step 2 and output conversion in step 3.
				WdApplication wdApp = WdApplication.CreateWdApplication();
				List<ParsedTemplate> parsedTemplates = new List<ParsedTemplate>();
				if (!DoExport_Step2_OpenAndParseTemplateFiles(fileSystem, exportSettings, wdApp, parsedTemplates))
				{
					return false;
				}

				// Zero exported files only logs an information message; the export still counts as
				// successful.
				if (DoExport_Step3_InterpretTemplateFiles(fileSystem, exportSettings, wdApp, parsedTemplates) == 0)
				{
					LogInformation(Resources.Message_NoFilesExported);
				}

				return true;
            }
            catch (Exception e)
            {
                LogError("{0}", e.Message);
                LogVerbose("{0}", e.StackTrace);
                return false;
            }
            finally
            {
                // Runs on every path, including the early false returns and the exception path, so
                // the end message is always logged.
                LogInformation(Resources.Message_ExportEnded);
            }
		}

        /// <summary>
        /// Reads the options in a fixed order. The target folder is read first and is the only
        /// option that can abort, by returning null. The template paths are read last; they need
        /// the ContextToken and may fall back to configuration proxies of the selection.
        /// </summary>
        private ExportSettings DoExport_Step1_AnalyzeSettings(
			IFileSystemBehaviour fileSystem,
			CultureInfo exportCulture)
		{
			var exportSettings = new ExportSettings(this);

			SettingsBuilder sb = new SettingsBuilder();
            // Settings holds the XML produced by BuildSettings or edited by the user; it is turned
            // into a SettingCollection for the readers.
            sb.FromXml(Settings);
            SettingCollection settings = sb.ToSettingCollection();

			// get target folder settings
			if (!exportSettings.ReadTargetFolderSettings(fileSystem, settings))
			{
				return null;
			}

            // Read the file name pattern
            exportSettings.ReadFileNamePattern(settings);

            // Read settings if stronger file name escaping should be used.
            exportSettings.ReadStrongerFileNameEscapingOption(settings);

            // Read settings if the selection should be expanded hierarchically.
            exportSettings.ReadExpandSelectionHierarchicallyOption(settings);

			// get format options
			exportSettings.ReadImageFormatOptions(settings);

			// get web download base uri
			exportSettings.ReadWebDownloadBaseUrl(settings);

            // read list of file paths
            exportSettings.ReadTemplateFilePaths(settings, exportCulture, ContextToken);

            return exportSettings;
        }

        /// <summary>
        /// Returns false when there are no template paths at all, or when none of them could be
        /// parsed. Templates that are missing or invalid are skipped with a warning, so the
        /// remaining ones are still used.
        /// </summary>
        private bool DoExport_Step2_OpenAndParseTemplateFiles(
			IFileSystemBehaviour fileSystem,
			ExportSettings exportSettings,
			WdApplication wdApp,
			List<ParsedTemplate> parsedTemplates)
        {
            // Parse the template files and store them as Template objects.
            if (exportSettings.TemplateFilePaths != null)
            {
                // TemplateFilePaths is a deferred LINQ query. ToList evaluates it once, so the
                // loop works on one fixed set of PathAndLcid objects.
                var missingOrInvalidTemplates = exportSettings.TemplateFilePaths.ToList();

                foreach (var pathLcid in missingOrInvalidTemplates)
                {
	                string currFilePath = pathLcid.Path;
					// CultureInfo.GetCultureInfo throws for an LCID it does not know. The call
					// sits outside the inner try, so that exception reaches the try in DoExport.
					CultureInfo templateCulture = CultureInfo.GetCultureInfo(pathLcid.Lcid);

					// A null file system makes this condition true as well, so every template is
					// then reported as missing.
					if (fileSystem?.Exists(currFilePath) != true)
					{
						LogWarning(Resources.Message_TemplateDoesNotExist, currFilePath);
						continue;
					}

					// A parse failure is logged as an invalid template and the loop continues with
					// the next path.
					try
					{
                        DoExport_Step2_OpenAndParseTemplateFiles_DoParseTemplate(
							fileSystem,
							exportSettings,
							wdApp,
							parsedTemplates,
							currFilePath,
							templateCulture);
                    }
					catch (Exception exception)
					{
						LogWarning(Resources.Message_InvalidTemplate, exception.Message);
						LogVerbose(exception.StackTrace);
					}
                }
            }
            else
            {
                LogWarning(Resources.Message_NoTemplates);
                return false;
            }

            // Reached when every path was missing or failed to parse.
            if (parsedTemplates.Count == 0)
            {
	            LogWarning(Resources.Message_NoValidTemplates);
                return false;
            }

            return true;
        }

		/// <summary>
		/// Produces a local RTF file to parse. A template with a non-RTF extension is converted by
		/// Word into a temporary .rtf file; an RTF file, or one without an extension, is copied to
		/// a local temporary file. After parsing, it records the original path on the result and
		/// adds it to the list. Both temporary paths are deleted in the finally block.
		/// </summary>
		private void DoExport_Step2_OpenAndParseTemplateFiles_DoParseTemplate(
			IFileSystemBehaviour fileSystem,
			ExportSettings exportSettings,
			WdApplication wdApp,
			List<ParsedTemplate> parsedTemplates,
			string templateFilePath,
			CultureInfo exportCulture)
		{
			// Convert template to RTF.
			string inputTemplateFilePath = null;
			string tempRtfFilePathMono = null;
			string extension = Path.GetExtension(templateFilePath);
			// A path without any extension is treated like RTF and goes to the copy branch.
			if (!string.IsNullOrEmpty(extension) && !extension.Equals(".rtf", StringComparison.InvariantCultureIgnoreCase))
			{
				// GetTempFileName creates an empty file, which is renamed so that its path ends in
				// .rtf; for example, "tmpX.tmp" becomes "tmpX.tmp.rtf". Word then writes the
				// converted template to the renamed path.
				tempRtfFilePathMono = Path.GetTempFileName();
				File.Move(tempRtfFilePathMono, tempRtfFilePathMono + ".rtf");
				inputTemplateFilePath = tempRtfFilePathMono + ".rtf";

				wdApp.ConvertFormat(templateFilePath, inputTemplateFilePath);
			}
			else
			{
				inputTemplateFilePath = fileSystem.CreateLocalTempCopy(templateFilePath);
			}

			// The debugging copies written on failure go into the target folder with a "__"
			// prefix, for example "__tmpX.tmp.rtf.original.rtf".
			string failsafeTargetFilePath = Path.Combine(
				exportSettings.TargetFolderPath,
				"__" + Path.GetFileName(inputTemplateFilePath));

			try
			{
				ParsedTemplate parsedTemplate;
				using (var template = fileSystem.Open(inputTemplateFilePath))
				{
                    // Parse errors that are reported in the list are only logged with their line
                    // and column. Only an exception stops this template.
                    parsedTemplate = Parser.ParseTemplate(template, inputTemplateFilePath, exportCulture, out List<Error> errorList);

					if (errorList != null)
					{
						foreach (var error in errorList)
						{
							LogWarning(Resources.Message_TemplateParseError, error.Message, error.Line, error.Column);
						}
					}
				}

				// remember which original this parsedTemplate corresponds to
				parsedTemplate.OriginalFilePath = templateFilePath;
				parsedTemplates.Add(parsedTemplate);
			}
			catch (Exception)
			{
				// On any failure, both the raw template and its pre-parsed form are written into
				// the target folder when that folder exists. The exception is then rethrown, so
				// step 2 logs it and moves on.
				if (File.Exists(inputTemplateFilePath) &&
					Directory.Exists(exportSettings.TargetFolderPath))
				{
					Parser.WriteThroughTemplateFile(
						inputTemplateFilePath,
						failsafeTargetFilePath + ".original.rtf");

					Parser.WritePreParsedTemplateFile(
						inputTemplateFilePath,
						failsafeTargetFilePath + ".pre-parsed.rtf");
				}

				throw;
			}
			finally
			{
				// The cleanup runs on success and on failure. Both temporary paths are deleted
				// whichever branch produced them.
				if (!string.IsNullOrEmpty(tempRtfFilePathMono))
				{
					File.Delete(tempRtfFilePathMono);
				}

				if (!string.IsNullOrEmpty(inputTemplateFilePath))
				{
					File.Delete(inputTemplateFilePath);
				}
			}
		}

		/// <summary>
		/// Returns the number of entity documents written for all templates together. ClearanceData
		/// is shared across templates. The list of output paths is fresh for each template, so name
		/// conflicts are only resolved within one template.
		/// </summary>
		private int DoExport_Step3_InterpretTemplateFiles(
			IFileSystemBehaviour fileSystem,
			ExportSettings exportSettings,
			WdApplication wdApp,
			List<ParsedTemplate> parsedTemplates)
		{
            // go through list of selected entities and apply the template to them
            // Go through all Templates to use and apply them.
            ClearanceData clearanceData = new ClearanceData();
            int exportCount = 0;
			int templateIndex = 0;
            foreach (var parsedTemplate in parsedTemplates)
			{
				// The thread's UI culture is switched to each template's culture in turn. It is
				// not restored afterwards.
				Thread.CurrentThread.CurrentUICulture = parsedTemplate.Culture;

				ParsedTemplate.TemplateContextClass contextClass = parsedTemplate.ContextClass;
				string[] contextWhiteTypeFilter = parsedTemplate.ContextWhiteTypeFilter;
				string[] contextBlackTypeFilter = parsedTemplate.ContextBlackTypeFilter;
				AttributeValueFilter attributeValueFilter = parsedTemplate.ContextAttributeValueFilter;

				// The template index is reported one-based, as in "1 of 3".
				LogInformation(Resources.Message_StartingExpansion, parsedTemplate.OriginalFilePath, templateIndex + 1, parsedTemplates.Count);

				List<IEntity> expandedSelection = new List<IEntity>();
				// Cleared per template, so hierarchical diagram expansion of one template does not
				// hide diagrams from the next template.
				_expandedDiagrams.Clear();
				foreach (var entity in Selection)
				{
					ExpandSelection(
						entity,
						expandedSelection,
						contextClass,
						contextWhiteTypeFilter,
						contextBlackTypeFilter,
						attributeValueFilter,
						exportSettings.ExpandHierarchically);
				}

				if (contextClass == ParsedTemplate.TemplateContextClass.Node &&
					expandedSelection.Count > 1)
				{
					if (expandedSelection.Where(e => e is IDiagram).IsNotEmpty())
					{
						expandedSelection.RemoveAll(e => !(e is IDiagram));
					}
				}

				// Despite its name, this list collects the output file paths written for the
				// current template and is used to detect name conflicts.
				var linkedDocumentTemplates = new List<string>();
				// Content flags, logo and title come from the first proxy for this template's
				// original path. The values stay on the shared ExportSettings, so a later template
				// without its own entry reuses them.
				if (exportSettings.TemplateFilePathsToTemplateProxy.TryGetValue(parsedTemplate.OriginalFilePath, out IEnumerable<ProxyBase> templateProxies))
				{
					exportSettings.ReadDocumentContentFlags(templateProxies.First());
					exportSettings.ReadDocumentImageLogo(templateProxies.First());
					exportSettings.ReadDocumentTitle(templateProxies.First(), parsedTemplate.Culture);
				}

				// Export Entities
				foreach (IEntity entity in expandedSelection)
				{
					// Only entities whose export returns true are counted; failures have already
					// been logged.
					if (DoExport_Step3_InterpretTemplateFiles_ExportEntity(
							fileSystem,
							exportSettings,
							wdApp,
							parsedTemplate,
							entity,
							clearanceData,
							linkedDocumentTemplates))
					{
						exportCount++;
					}
				}

				templateIndex++;
            }

			return exportCount;
        }

		/// <summary>
		/// Writes one document for one entity. It optionally clears the entity's old linked
		/// documents and target folder, creates the document item, resolves the target folder,
		/// builds a file name free of conflicts, and runs the interpreter. Any exception is logged
		/// and returns false, so one failing entity does not stop the others.
		/// </summary>
		private bool DoExport_Step3_InterpretTemplateFiles_ExportEntity(
			IFileSystemBehaviour fileSystem,
			ExportSettings exportSettings,
			WdApplication wdApp,
			ParsedTemplate parsedTemplate,
			IEntity entity,
			ClearanceData clearanceData,
			List<string> exportedFilesPaths)
		{
			// It stays empty unless the interpreter returns, so an exception thrown inside
			// RunInterpreter is logged without the conversion prefix.
			string traceOutputPrefix = string.Empty;

			try
			{
				// Old linked documents are removed before the new document item is created, so the
				// item made for this export is not among those removed.
				if (exportSettings.ClearTargetFolder)
				{
					RemoveLinkableDocumentEntities(clearanceData.ClearedContextEntities, entity);
				}

				List<ProxyBase> linkedDocumentTemplates = CreateLinkableDocumentEntity(entity, parsedTemplate, exportSettings, out IItem entityTemplateDocument);

				// The target folder path may contain format placeholders. They are resolved
				// against the new document item when there is one, otherwise against the entity,
				// in the template culture; entities can therefore land in different folders.
				string entityTargetFolderPath = (entityTemplateDocument ?? entity).Format(
					exportSettings.TargetFolderPath,
                    context: ContextToken.Context,
                    culture: parsedTemplate.Culture);

				// The folder is created when it is missing. If creation fails, the error is logged
				// and this entity is skipped.
				if (!fileSystem.FolderExists(entityTargetFolderPath) &&
                    !fileSystem.CreateFolder(entityTargetFolderPath))
                {
                    LogError(Resources.Message_TargetFolderDoesNotExist, entityTargetFolderPath);
                    return false;
                }
                // Each resolved folder is deleted and recreated once per run. Later entities or
                // templates that resolve to the same folder keep the files already written there.
                if (exportSettings.ClearTargetFolder &&
					!clearanceData.ClearedTargetPaths.Contains(entityTargetFolderPath))
                {
                    fileSystem.DeleteFolder(entityTargetFolderPath);
                    fileSystem.CreateFolder(entityTargetFolderPath);
                    clearanceData.ClearedTargetPaths.Add(entityTargetFolderPath);
                }

				DoExport_Step3_InterpretTemplateFiles_ExportEntity_ApplyNaming(
					exportSettings,
					parsedTemplate,
					entity,
					entityTemplateDocument,
					linkedDocumentTemplates,
					out string name,
					out string fileName);

				// Finally compose the file name for the output file.
				var naming = new FileNaming
				{
					Name = name,
					FileName = fileName,
					OutputFilePath = Path.Combine(entityTargetFolderPath, fileName),
					BaseFileName = Path.GetFileNameWithoutExtension(fileName),
					Extension = Path.GetExtension(fileName),
				};

				// Resolve conflicts (e.g. a redundant output file name because of removed placeholders)
				int count = 1;
				// The candidate name gets " (n)" appended while a file with that path exists and
				// was already written for this template. Because BaseFileName never changes,
				// "Order.docx" becomes "Order (1).docx" and then "Order (2).docx", not "Order (1)
				// (2).docx".
				while (fileSystem.Exists(naming.OutputFilePath) && exportedFilesPaths.Contains(naming.OutputFilePath))
				{
					fileName = string.Format("{0} ({1}){2}", naming.BaseFileName, count, naming.Extension);
					naming.FileName = fileName;
					naming.OutputFilePath = Path.Combine(entityTargetFolderPath, fileName);
					count++;
				}

				// The path is recorded before the interpreter runs, so the name stays reserved for
				// this template even if writing fails.
				exportedFilesPaths.Add(naming.OutputFilePath);

				// Run the interpreter to generate a new documents' byte array
				traceOutputPrefix = DoExport_Step3_InterpretTemplateFiles_ExportEntity_RunInterpreter(
					fileSystem,
					exportSettings,
					wdApp,
					parsedTemplate,
					entity,
					entityTargetFolderPath,
					naming);

				return true;
			}
			catch (Exception e)
			{
				LogError("{0}", traceOutputPrefix + e.Message);
				LogVerbose("{0}", e.StackTrace);
				return false;
			}
		}

		/// <summary>
		/// Builds the output file name from the file name pattern. Culture-independent placeholders
		/// are replaced first, then the template name, entity name and culture placeholders for the
		/// template culture. When a document item exists, it also stores a localized name for every
		/// other data culture. Stronger escaping, when enabled, and sanitising apply only to the
		/// returned file name, not to the stored document names.
		/// </summary>
		private void DoExport_Step3_InterpretTemplateFiles_ExportEntity_ApplyNaming(
			ExportSettings exportSettings,
			ParsedTemplate parsedTemplate,
			IEntity entity,
			IItem documentItem,
			List<ProxyBase> connectedSettingsProxies,
			out string name,
			out string fileName)
		{
			// Picks the first connected proxy whose LCIDs include the template culture. When there
			// is none, {templatename} is replaced by null, which String.Replace treats as removing
			// the placeholder.
			var selectedTemplateProxy = connectedSettingsProxies.FirstOrDefault(p => ExportSettings.GetLcidsForTemplateProxy(p).Contains(parsedTemplate.Culture.LCID));
			object nameObject = StorageUtility.GetAttributeValue(entity, "AT_NAME", parsedTemplate.Culture);
			// A missing AT_NAME value gives an empty name, which can leave separators behind and
			// cause the name conflicts resolved later.
			name = nameObject?.ToString() ?? string.Empty;
			// Hyphens separate the date and time parts, so the result has no colons. DateTime.Now
			// is read separately for each component.
			string date = $"{DateTime.Now:yyyy}-{DateTime.Now:MM}-{DateTime.Now:dd}";
			string time = $"{DateTime.Now:HH}-{DateTime.Now:mm}-{DateTime.Now:ss}";
			// {guid} is filled from the entity's OriginKey.
			string guid = entity.OriginKey;
			string lcid = parsedTemplate.Culture.LCID.ToString();
			var lcname = parsedTemplate.Culture.DisplayName;
			lcname = lcname.Contains(" (") ? lcname.Substring(0, lcname.IndexOf(" (")) : lcname; //removes sub definition within brackets e.g. German (Germany) => German
			fileName = exportSettings.FileNamePattern;
			fileName = fileName.Replace("{prefix}", parsedTemplate.FileNamePrefix);
			fileName = fileName.Replace("{suffix}", parsedTemplate.FileNameSuffix);
			fileName = fileName.Replace("{date}", date);
			fileName = fileName.Replace("{time}", time);
			fileName = fileName.Replace("{guid}", guid);

			// The snapshot keeps {templatename}, {name}, {lcid} and {lcname} unresolved, so each
			// other culture can substitute its own template and entity names from it.
			var fileNameFormatBackup = fileName;
            fileName = fileName.Replace("{templatename}", selectedTemplateProxy?.Name);
			fileName = fileName.Replace("{name}", name);
            fileName = fileName.Replace("{lcid}", lcid);
            fileName = fileName.Replace("{lcname}", lcname);

			// set document name
			if (documentItem != null)
			{
				// The template culture's document name is the pattern result before escaping and
				// sanitising.
				StorageUtility.SetAttributeValue(documentItem, "AT_NAME", parsedTemplate.Culture, fileName);

				// apply for other cultures

                foreach (var culture in ContextToken.Context.DataCultures)
				{
					// Other cultures use the localized proxy name, falling back to the proxy's
					// default name, and the entity name in that culture. {lcid} and {lcname} keep
					// the template culture's values.
					string fileNameInNotCurrentCulture = fileNameFormatBackup;
					if (culture != parsedTemplate.Culture)
					{
						var templateName = selectedTemplateProxy?.GetName(culture: culture);
						if (string.IsNullOrEmpty(templateName))
						{
							templateName = selectedTemplateProxy?.Name;
						}

						name = StorageUtility.GetAttributeValue(entity, "AT_NAME", string.Empty, culture);
						fileNameInNotCurrentCulture = fileNameInNotCurrentCulture.Replace("{templatename}", templateName);
						fileNameInNotCurrentCulture = fileNameInNotCurrentCulture.Replace("{name}", name);
						fileNameInNotCurrentCulture = fileNameInNotCurrentCulture.Replace("{lcid}", lcid);
						fileNameInNotCurrentCulture = fileNameInNotCurrentCulture.Replace("{lcname}", lcname);

						StorageUtility.SetAttributeValue(documentItem, "AT_NAME", culture, fileNameInNotCurrentCulture);
					}
				}
			}

			// Optionally clean the file name e.g. from inherit category names
			if (exportSettings.UseStrongerFileNameEscaping)
            {
                // Stronger escaping runs only when its setting is on. Sanitising of denied
                // characters always follows it.
                fileName = PathUtility.CleanFileNameUsingStrongerEscaping(fileName);
            }

			// Eliminate all denied characters in file names
            fileName = PathEx.SanitizeFileName(fileName);
		}

		/// <summary>
		/// Runs the interpreter.
		/// </summary>
		/// <param name="fileSystem">The file handler.</param>
		/// <param name="exportSettings">The export settings.</param>
		/// <param name="wdApp">The word application.</param>
		/// <param name="parsedTemplate">The parsed template.</param>
		/// <param name="entity">The entity.</param>
		/// <param name="entityTargetFolderPath">The entity's target folder.</param>
		/// <param name="naming">The naming.</param>
		/// <returns>Normally an empty string. May return additional trace messages.</returns>
        private string DoExport_Step3_InterpretTemplateFiles_ExportEntity_RunInterpreter(
			IFileSystemBehaviour fileSystem,
			ExportSettings exportSettings,
			WdApplication wdApp,
			ParsedTemplate parsedTemplate,
			IEntity entity,
			string entityTargetFolderPath,
			FileNaming naming)
        {
            // Appears in the error log prefix on later failures as well.
            string traceOutputPrefix = string.Empty;
			LogInformation(Resources.Message_StartingToWriteEntity, naming.Name, naming.OutputFilePath);

            // Create new document data
            MemoryStream memoryStream = new MemoryStream();
            // Disposing the StreamWriter also disposes memoryStream, so all reads of memoryStream
            // happen inside this using block.
            using (StreamWriter writer = new StreamWriter(memoryStream))
            {
                // The interpreter writes RTF text for the entity into the writer, using the export
                // settings and the plugin event log.
                Interpreter.Run(ContextToken, parsedTemplate, entity, writer, exportSettings, PluginOptions.EventLog);
                // Flush pushes the buffered text into memoryStream before it is converted or
                // turned into a byte array; without it the output could be cut short.
                writer.Flush();

                // Any extension other than .rtf triggers a conversion through Word. For ".docx"
                // the prefix becomes "RTF ==> DOCX: ".
                if (!naming.Extension.Equals(".rtf", StringComparison.InvariantCultureIgnoreCase))
                {
                    traceOutputPrefix = "RTF ==> " + naming.Extension.ToUpper().Replace(".", "") + ": ";

                    using (MemoryStream convertedContent = new MemoryStream())
                    {
                        // A false result only logs a table of contents warning; the converted
                        // output is still used.
                        if (!wdApp.ConvertFormat(memoryStream, convertedContent, ".rtf", naming.Extension, true))
                        {
                            LogWarning(Resources.Warning_TableOfContents, naming.OutputFilePath);
                        }

                        // The stream is truncated and refilled with the converted bytes, so the
                        // same stream is always the one written below.
                        memoryStream.SetLength(0);
                        convertedContent.Seek(0, SeekOrigin.Begin);
                        convertedContent.CopyTo(memoryStream);
                    }
                }

                // Insert the interpreter output document into the model and store it, so that it survives the settings configuration.
                fileSystem.AddFileToFolder(entityTargetFolderPath, memoryStream.ToByteArray(), naming.FileName);
            }

			return traceOutputPrefix;
        }

		/// <summary>
		/// Dispatches on the template context class; an Unknown class adds nothing. The
		/// hierarchical flag is passed only to the Folder, Diagram and Item expansions. Node and
		/// Shape expansion look only at the entity itself and its direct shapes.
		/// </summary>
		private void ExpandSelection(
			IEntity entity,
			List<IEntity> expandedSelection,
			ParsedTemplate.TemplateContextClass contextClass,
			string[] contextWhiteTypeFilter,
			string[] contextBlackTypeFilter,
			AttributeValueFilter attributeValueFilter,
			bool expandHierarchically = false)
		{
			if (contextClass == ParsedTemplate.TemplateContextClass.Unknown)
			{
				return;
			}

			switch (contextClass)
			{
				case ParsedTemplate.TemplateContextClass.Folder:
					ExpandSelectionForTemplateContextClassFolder(
						entity,
						expandedSelection,
						contextWhiteTypeFilter,
						contextBlackTypeFilter,
						attributeValueFilter,
						expandHierarchically);
					break;

				case ParsedTemplate.TemplateContextClass.Node:
					ExpandSelectionForTemplateContextClassNode(
						entity,
						expandedSelection,
						contextWhiteTypeFilter,
						contextBlackTypeFilter,
						attributeValueFilter);
					break;

				case ParsedTemplate.TemplateContextClass.Diagram:
					ExpandSelectionForTemplateContextClassDiagram(
						entity,
						expandedSelection,
						contextWhiteTypeFilter,
						contextBlackTypeFilter,
						attributeValueFilter,
						expandHierarchically);
					break;

				case ParsedTemplate.TemplateContextClass.Item:
					ExpandSelectionForTemplateContextClassItem(
						entity,
						expandedSelection,
						contextWhiteTypeFilter,
						contextBlackTypeFilter,
						attributeValueFilter,
						expandHierarchically);
					break;

				case ParsedTemplate.TemplateContextClass.Shape:
					ExpandSelectionForTemplateContextClassShape(
						entity,
						expandedSelection,
						contextWhiteTypeFilter,
						contextBlackTypeFilter);
					break;
			}
		}

		/// <summary>
		/// A folder contributes its diagrams through every subfolder. A diagram contributes itself
		/// and, when expanding hierarchically, the diagrams linked from its structure-building
		/// shapes.
		/// </summary>
		private void ExpandSelectionForTemplateContextClassDiagram(
			IEntity entity,
			List<IEntity> expandedSelection,
			string[] contextWhiteTypeFilter,
			string[] contextBlackTypeFilter,
			AttributeValueFilter attributeValueFilter,
			bool expandHierarchically)
		{
			if (entity is IFolder folder)
			{
				ExpandSelectionForTemplateContextClassDiagramEntityIsFolder(
					folder,
					expandedSelection,
					contextWhiteTypeFilter,
					contextBlackTypeFilter,
					attributeValueFilter,
					expandHierarchically);
			}

			if (entity is IDiagram diagram)
			{
				ExpandSelectionForTemplateContextClassDiagramEntityIsDiagram(
					diagram,
					expandedSelection,
					contextWhiteTypeFilter,
					contextBlackTypeFilter,
					attributeValueFilter,
					expandHierarchically);
			}
		}

		private void ExpandSelectionForTemplateContextClassDiagramEntityIsDiagram(
			IDiagram diagram,
			List<IEntity> expandedSelection,
			string[] contextWhiteTypeFilter,
			string[] contextBlackTypeFilter,
			AttributeValueFilter attributeValueFilter,
			bool expandHierarchically)
		{
			// The diagram is checked and added before the visited check below, so the visited set
			// only guards the traversal of its shapes.
			if (IsAllowedType(diagram.Type, contextWhiteTypeFilter) &&
				!IsForbiddenType(diagram.Type, contextBlackTypeFilter) &&
				HasAttributeFilterMatch(diagram, attributeValueFilter))
			{
				expandedSelection.Add(diagram);
			}

			if (!expandHierarchically)
			{
				return;
			}

			// HashSet.Add returns false for a key already present, which ends the walk for a
			// diagram whose shapes were already followed for this template.
			if (!_expandedDiagrams.Add(diagram.PrimaryKey))
			{
				return;
			}

			// The method definition comes from the application layer storage context; it supplies
			// the diagram shape reference used below.
			var method = StorageUtility.GetFromApplicationLayerStorage<IMethod>(diagram.Storage, als => als.Context.Method);
			foreach (var shape in diagram.GetShapes())
			{
				// Only shapes that report themselves as structure-building are considered.
				if (!shape.IsStructureBuilding(null, false))
				{
					continue;
				}

				var ds = method.GetDiagramShapeReference(shape);

				// Linked diagrams are followed only when the shape's diagram-shape reference is
				// not structure-building and the shape type is not ST_PRCS_IF.
				if (!ds.IsStructureBuilding &&
					shape.Type != "ST_PRCS_IF")
				{
					var item = shape.Item;
					if (item == null)
					{
						continue;
					}

					// Linked diagrams equal to the current diagram are skipped so a diagram
					// linking to itself does not recurse forever; longer cycles stop because each
					// diagram's shapes are followed once per template.
					foreach (var d in item.GetLinkedDiagrams()
						.Select(d => d.GetLayoutedDiagram(this.ContextToken))
						.Where(sd => !sd.Equals(diagram)))
					{
						ExpandSelection(
							d,
							expandedSelection,
							ParsedTemplate.TemplateContextClass.Diagram,
							contextWhiteTypeFilter,
							contextBlackTypeFilter,
							attributeValueFilter,
							expandHierarchically);
					}
				}
			}
		}

		/// <summary>
		/// Adds the folder's direct child diagrams that pass the filters, then recurses into each
		/// child folder as a Diagram expansion. This recursion does not depend on the hierarchical
		/// flag.
		/// </summary>
		private void ExpandSelectionForTemplateContextClassDiagramEntityIsFolder(
			IFolder folder,
			List<IEntity> expandedSelection,
			string[] contextWhiteTypeFilter,
			string[] contextBlackTypeFilter,
			AttributeValueFilter attributeValueFilter,
			bool expandHierarchically)
		{
			foreach (var diagram in folder.GetChildDiagrams())
			{
				if (IsAllowedType(diagram.Type, contextWhiteTypeFilter) &&
					!IsForbiddenType(diagram.Type, contextBlackTypeFilter) &&
					HasAttributeFilterMatch(diagram, attributeValueFilter))
				{
					expandedSelection.Add(diagram);
				}
			}

			foreach (var childFolder in folder.GetChildFolders())
			{
				// A child folder equal to its parent is skipped, so it does not recurse into
				// itself.
				if (!childFolder.Equals(folder))
				{
					ExpandSelection(
						childFolder,
						expandedSelection,
						ParsedTemplate.TemplateContextClass.Diagram,
						contextWhiteTypeFilter,
						contextBlackTypeFilter,
						attributeValueFilter,
						expandHierarchically);
				}
			}
		}

		/// <summary>
		/// A folder is added when it passes the attribute filter; the type filters are not applied
		/// to folders. Child folders are visited only when expanding hierarchically. Non-folder
		/// entities add nothing.
		/// </summary>
		private void ExpandSelectionForTemplateContextClassFolder(
			IEntity entity,
			List<IEntity> expandedSelection,
			string[] contextWhiteTypeFilter,
			string[] contextBlackTypeFilter,
			AttributeValueFilter attributeValueFilter,
			bool expandHierarchically)
		{
			if (entity is IFolder folder)
			{
				if (HasAttributeFilterMatch(folder, attributeValueFilter))
				{
					expandedSelection.Add(folder);
				}

				if (expandHierarchically)
				{
					foreach (IFolder childFolder in folder.GetChildFolders())
					{
						ExpandSelection(
							childFolder,
							expandedSelection,
							ParsedTemplate.TemplateContextClass.Folder,
							contextWhiteTypeFilter,
							contextBlackTypeFilter,
							attributeValueFilter,
							expandHierarchically);
					}
				}
			}
		}

		/// <summary>
		/// A folder contributes its matching child items and recurses into all child folders
		/// regardless of the hierarchical flag. An item entity is added when it passes the filters.
		/// </summary>
		private void ExpandSelectionForTemplateContextClassItem(
			IEntity entity,
			List<IEntity> expandedSelection,
			string[] contextWhiteTypeFilter,
			string[] contextBlackTypeFilter,
			AttributeValueFilter attributeValueFilter,
			bool expandHierarchically)
		{
			if (entity is IFolder folder)
			{
				foreach (IItem childItem in folder.GetChildItems())
				{
					if (IsAllowedType(childItem.Type, contextWhiteTypeFilter) &&
						!IsForbiddenType(childItem.Type, contextBlackTypeFilter) &&
						HasAttributeFilterMatch(childItem, attributeValueFilter))
					{
						expandedSelection.Add(childItem);
					}
				}
				foreach (IFolder childFolder in folder.GetChildFolders())
				{
					ExpandSelection(
						childFolder,
						expandedSelection,
						ParsedTemplate.TemplateContextClass.Item,
						contextWhiteTypeFilter,
						contextBlackTypeFilter,
						attributeValueFilter,
						expandHierarchically);
				}
			}

			if (entity is IItem item &&
				IsAllowedType(item.Type, contextWhiteTypeFilter) &&
				!IsForbiddenType(item.Type, contextBlackTypeFilter) &&
				HasAttributeFilterMatch(item, attributeValueFilter))
			{
				expandedSelection.Add(item);
			}
		}

		/// <summary>
		/// Holds the options step 1 reads from the XML settings and the values each template's
		/// first settings proxy supplies in step 3. It keeps a reference to the exporter so it can
		/// log and reach the selection and ContextToken.
		/// </summary>
		public class ExportSettings
		{
			private readonly EvvitorDocumentExporter _exporter;

			/// <summary>
			/// Initializes a new instance of the <see cref="ExportSettings"/> class.
			/// </summary>
			/// <param name="exporter">The exporter.</param>
			public ExportSettings(EvvitorDocumentExporter exporter)
			{
				this._exporter = exporter;

				this.TargetFolderPath = null;
				this.ClearTargetFolder = false;
				this.FileNamePattern = null;
				this.UseStrongerFileNameEscaping = false;
				this.ExpandHierarchically = false;
				this.ImageFormat = null;
				this.ForceEmf = false;
				this.DownloadBaseUri = null;
				this.TemplateFilePathsToTemplateProxy = null;
				this.TemplateFilePathsToLcids = null;
				this.TemplateFilePaths = null;
			    // Content flags start as an empty array rather than null, so consumers can always
			    // enumerate them.
			    DocumentContentFlags = new string[0];
			}

			/// <summary>
			/// Gets or sets a value indicating whether the target folder should be cleared.
			/// </summary>
			/// <value>
			/// <c>true</c> if the target folder should be cleared; otherwise, <c>false</c>.
			/// </value>
			public bool ClearTargetFolder { get; private set; }

			/// <summary>
			/// Gets the document content flags.
			/// </summary>
			/// <value>
			/// The document content flags.
			/// </value>
			public string[] DocumentContentFlags { get; internal set; }

			/// <summary>
			/// Gets or sets the logo link.
			/// </summary>
			/// <value>
			/// The logo link.
			/// </value>
            public string DocumentImageLogoLink { get; private set; }

            /// <summary>
            /// Gets the title of the document.
            /// </summary>
            /// <value>
            /// The title of the document.
            /// </value>
            public string DocumentTitle { get; private set; }

            /// <summary>
            /// Gets the a uri to reference downloadable content.
            /// </summary>
            /// <value>
            /// A uri to reference downloadable content.
            /// </value>
            public string DownloadBaseUri { get; private set; }

			/// <summary>
			/// Gets or sets a value indicating whether the entities should be expanded hierarchically.
			/// </summary>
			/// <value>
			/// <c>true</c> if the entities should be hierarchically expanded; otherwise, <c>false</c>.
			/// </value>
			public bool ExpandHierarchically { get; private set; }

			/// <summary>
			/// Gets the the file name pattern.
			/// </summary>
			public string FileNamePattern { get; private set; }

			/// <summary>
			/// Gets a value indicating whether a diagram should always (even if the image format is set to PNG) be exported as EMF.
			/// </summary>
			/// <value>
			///   <c>true</c> if it should always be exported as EMF; otherwise, <c>false</c>.
			/// </value>
			public bool ForceEmf { get; private set; }

			/// <summary>
			/// Gets the format of the image exported into the document file.
			/// </summary>
			/// <value>
			/// The format of the image.
			/// </value>
			public ImageFormat ImageFormat { get; private set; }

			/// <summary>
			/// Gets the selected target folder path.
			/// </summary>
			public string TargetFolderPath { get; private set; }

			/// <summary>
			/// Gets the paths to the templates that should be used.
			/// </summary>
			public IEnumerable<PathAndLcid> TemplateFilePaths { get; private set; }

            /// <summary>
            /// maps template paths to enumerables of lcids
            /// </summary>
            public IDictionary<string, IEnumerable<int>> TemplateFilePathsToLcids { get; private set; }

			/// <summary>
			/// Maps an original template path to the template settings proxies found for it.
			/// ReadTemplateFilePaths always assigns it, either from the origin key items or from
			/// the configuration proxies.
			/// </summary>
			public IDictionary<string, IEnumerable<ProxyBase>> TemplateFilePathsToTemplateProxy { get; private set; }

			/// <summary>
			/// Gets a value indicating whether export was triggered by user interaction.
			/// </summary>
			/// <value>
			///   <c>true</c> if the export was triggered by user interaction; otherwise, <c>false</c>.
			/// </value>
			public bool TriggeredByUserInteraction { get; private set; }

			/// <summary>
			/// Gets a value indicating whether stronger file name escaping should be used.
			/// </summary>
			/// <value>
			///   <c>true</c> if stronger file name escaping should be used; otherwise, <c>false</c>.
			/// </value>
			public bool UseStrongerFileNameEscaping { get; private set; }

			/// <summary>
			/// Gets the LCIDs for template proxy.
			/// </summary>
			/// <param name="p">The p.</param>
			/// <returns></returns>
			public static List<int> GetLcidsForTemplateProxy(ProxyBase p)
			{
				// try to get configured LCIDs
                var lcids = p.GetMappedItem()
                             .GetConnectedItems("OTX_CONFIG_CULTURE", "CTX_IS_SETTING_OF")
                             .Select(c => c.GetAttributeValue<int>("ATX_LCID", CultureInfo.InvariantCulture))
                             .ToList();

                // Returns the LCIDs of culture items connected to the proxy's item. For example,
                // connections to culture items with 1031 and 1033 give [1031, 1033]. With no
                // connected culture, every data culture of the proxy's context is returned, so the
                // template applies to all cultures.
                if (lcids.Count > 0)
                {
                    return lcids;
                }

                // fall-back: return all existing data cultures
                return p.Context.DataCultures.Select(c => c.LCID).ToList();
			}

			internal void ReadDocumentContentFlags(ProxyBase settingsProxy)
			{
				if (settingsProxy == null)
				{
					return;
				}

				// A missing value, or one that is not a string array, leaves the previous flags in
				// place.
				var flags = settingsProxy.GetAttributeValue(SettingAttributeType_DocumentContentFlags, CultureInfo.InvariantCulture) as string[];
				if (flags != null)
				{
					this.DocumentContentFlags = flags;
				}
			}

			internal void ReadDocumentImageLogo(ProxyBase settingsProxy)
			{
                // Read Document Logo
				if (settingsProxy == null)
				{
					return;
				}

                var linksValue = settingsProxy.GetAttributeValue(SettingsAttributeType_DocumentTemplateImageLogo, CultureInfo.InvariantCulture) as LinksValue;

                if (linksValue != null &&
                        linksValue.Links.IsNotEmpty())
				{
                    // Only the first link is kept, stored as its string form.
                    this.DocumentImageLogoLink = $"{linksValue.Links.First()}";
				}
			}

            internal void ReadDocumentTitle(ProxyBase settingsProxy, CultureInfo templateCulture)
            {
                // Read attribute to override resulting document title
                if (settingsProxy == null)
                {
                    return;
                }

                // The title is read in the template culture. A null value keeps any title set for
                // an earlier template.
                var documentTitle = settingsProxy.GetAttributeValue(SettingsAttributeType_DocumentTitle, templateCulture) as string;

                if (documentTitle != null)
                {
                    this.DocumentTitle = documentTitle;
                }
            }

			internal void ReadExpandSelectionHierarchicallyOption(SettingCollection settings)
			{
                var setting = settings.GetSetting(Setting_ExportHierarchicalSelectionOption);
				// Convert.ToBoolean returns false for a null string and throws FormatException for
				// text that is not a boolean.
				this.ExpandHierarchically = setting != null && Convert.ToBoolean(setting.Value);
			}

			internal void ReadFileNamePattern(SettingCollection settings)
			{
				var setting = settings.GetSetting(Setting_FileNamePattern);
				if (setting != null)
				{
					// A missing setting logs a warning and falls back to the default pattern; a
					// present setting is used as it stands.
					this.FileNamePattern = setting.Value;
				}
				else
				{
					this._exporter.LogWarning(Resources.Message_NoFileNamePattern);
					this.FileNamePattern = DefaultFileNamePattern;
				}
			}

			internal void ReadImageFormatOptions(SettingCollection settings)
			{
				var setting = settings.GetSetting(Setting_ImageFormatOptionPng);
				// The string comparison is ordinal and case-sensitive, so only "True" selects PNG;
				// "true" gives EMF. ForceEmf is read only in the EMF branch, so with PNG it stays
				// false.
				if (setting != null && setting.Value == bool.TrueString)
				{
					this.ImageFormat = ImageFormat.Png;
				}
				else
				{
					this.ImageFormat = ImageFormat.Emf;

					// read EMF details
					var forceEmfSetting = settings.GetSetting(Setting_ImageFormatOptionForceEmf);
					this.ForceEmf = forceEmfSetting != null &&
									bool.TryParse(forceEmfSetting.Value, out bool force) &&
									force;
				}
			}

			internal void ReadStrongerFileNameEscapingOption(SettingCollection settings)
			{
				var setting = settings.GetSetting(Setting_ExportStrongerFileNameEscapingOption);
				// The same exact "True" comparison is used here.
				this.UseStrongerFileNameEscaping = setting != null && setting.Value == bool.TrueString;
			}

			internal bool ReadTargetFolderSettings(IFileSystemBehaviour fileSystem, SettingCollection settings)
			{
				// target folder path
				var setting = settings.GetSetting(Setting_TargetFolderPath);
				if (setting != null)
				{
					// Only the first encoded folder path is used.
					this.TargetFolderPath = SettingType.DecodeFirstFolderPath(setting.Value);

					// check if Folder does not Exist => warning
					if (fileSystem?.FolderExists(this.TargetFolderPath) != true && !FormatUtility.HasFormat(this.TargetFolderPath))
					{
						this._exporter.LogError(Resources.Message_TargetFolderDoesNotExist, this.TargetFolderPath);

						// break here
						return false;
					}
				}
				else
				{
					this._exporter.LogError(Resources.Message_NoTargetFolder);

					// break here
					return false;
				}

				// read clear target folder option
				var clearTargetFolderSetting = settings.GetSetting(Setting_ClearTargetFolderOption);
				if (clearTargetFolderSetting != null)
				{
					// Convert.ToBoolean throws for a value that is not a boolean; that exception
					// reaches DoExport.
					this.ClearTargetFolder = Convert.ToBoolean(clearTargetFolderSetting.Value);
				}

				return true;
			}

			internal void ReadTemplateFilePaths(SettingCollection settings, CultureInfo exportCulture, ContextToken contextToken)
			{
                // read settings from setting
                var setting = settings.GetSetting(Setting_TemplateFilePaths);
                // Paths from the XML settings all get the export culture's LCID. The query is
                // deferred and is evaluated again on each enumeration.
                this.TemplateFilePaths = setting != null
                    ? SettingType.DecodeFilePaths(setting.Value, true).OfType<string>().Select(path => new PathAndLcid() {Path = path, Lcid = exportCulture.LCID})
                    : null;

			    // Starts empty, so later lookups by template path simply miss instead of failing
			    // on null.
			    this.TemplateFilePathsToTemplateProxy = new Dictionary<string, IEnumerable<ProxyBase>>();

                // overwrite settings from settings proxy
				Setting templateOriginKeySetting = settings.GetSetting(Setting_TemplateOriginKey);
				// A non-blank origin key marks the run as user-triggered;
				// CreateLinkableDocumentEntity then does not link documents to entities.
				this.TriggeredByUserInteraction = templateOriginKeySetting != null && !string.IsNullOrWhiteSpace(templateOriginKeySetting.Value);
				if (this.TemplateFilePaths != null && this.TemplateFilePaths.IsNotEmpty() && templateOriginKeySetting != null && !string.IsNullOrWhiteSpace(templateOriginKeySetting.Value))
				{
					// Loads the item with the given origin key and takes its connected
					// OTX_EvvitorDocumentExportTemplate items as the template proxies.
					var linkableDocuments = StorageUtility
						.LoadByOriginKey<IItem>(contextToken.Context.Storage, templateOriginKeySetting.Value)
						.GetConnectedItems("OTX_EvvitorDocumentExportTemplate");

					foreach (var linkableDocument in linkableDocuments)
					{
						// Every connected template is collected under the first configured path.
						var firstPath = this.TemplateFilePaths.First().Path;
						var proxy = ProxyBase.Create(contextToken.Context, linkableDocument).YieldThis();
						this.TemplateFilePathsToTemplateProxy[firstPath] =
							this.TemplateFilePathsToTemplateProxy.TryGetValue(firstPath, out IEnumerable<ProxyBase> existing)
								? existing.Concat(proxy).ToList()
								: proxy.ToList();
					}
				}

				// if settings for template files don't exist, look for setting proxies
				if (this.TemplateFilePaths == null || this.TemplateFilePaths.IsEmpty())
				{
				    IEntity firstSelectedEntity = this._exporter.Selection.FirstOrDefault();
					var selectedEntityProxy = firstSelectedEntity != null ? ProxyBase.Get(this._exporter.ContextToken.Context, firstSelectedEntity) : null;
					var settingsProxies = selectedEntityProxy != null
						? this._exporter.ContextToken.Context.Configuration.GetDocumentExportTemplateSettingsProxies(selectedEntityProxy)
						: null;

					this.TemplateFilePathsToTemplateProxy = settingsProxies?.SelectMany(
						p =>
							{
								// The template path attribute may hold links or an encoded path
								// string. Each path is paired with its proxy, and pairs are then
								// grouped by path so one template can have several proxies.
								object value = p.GetAttributeValue(SettingsAttributeType_DocumentTemplateFilePaths);
								switch (value)
								{
									case LinksValue linksValue:
										return linksValue.Links.Select(l => new KeyValuePair<string, ProxyBase>(l.ToString(), p));
									case string _value:
										return SettingType.DecodeFilePaths(_value, true).OfType<string>().Select(s => new KeyValuePair<string, ProxyBase>(s, p));
									default:
										return Enumerable.Empty<KeyValuePair<string, ProxyBase>>();
								}
							})
						.GroupBy(kvp => kvp.Key)
						.ToDictionary(group => group.Key, group => group.Select(kvp => kvp.Value));

				    // Merges the LCIDs of all proxies for a path. A path whose proxies give 1031
				    // and 1033 yields two PathAndLcid entries, so step 2 parses that template once
				    // per culture.
				    this.TemplateFilePathsToLcids = this.TemplateFilePathsToTemplateProxy.SelectMany(
				            kvp => kvp.Value.Select(p => new KeyValuePair<string, List<int>>(kvp.Key, GetLcidsForTemplateProxy(p))))
				        .GroupBy(kvp => kvp.Key)
				        .ToDictionary(group => group.Key, group => group.SelectMany(kvp => kvp.Value));

					this.TemplateFilePaths = this.TemplateFilePathsToLcids.SelectMany(kvp => kvp.Value.Select(lcid => new PathAndLcid() { Path = kvp.Key, Lcid = lcid }));
				}
			}

			internal void ReadWebDownloadBaseUrl(SettingCollection settings)
			{
                var setting = settings.GetSetting(Setting_WebDownloadUri);
                this.DownloadBaseUri = setting.TryGet(x => x.Value, string.Empty);
			}
		}

	    /// <summary>
	    /// Pairs one template path with the culture to parse it in; the same path can appear once
	    /// per LCID.
	    /// </summary>
	    public class PathAndLcid
	    {
	        #region Properties

	        public int Lcid
	        {
	            get; set;
	        }

	        public string Path
	        {
	            get; set;
	        }

            #endregion
	    }

        /// <summary>
        /// Created once per step 3 run and shared across templates, so clearing happens at most
        /// once per entity and once per resolved folder.
        /// </summary>
        private class ClearanceData
        {
            #region Properties

            /// <summary>
            /// Gets the ClearedContextEntities.
            /// </summary>
            public List<IEntity> ClearedContextEntities
            {
                get;
            } = new List<IEntity>();

            /// <summary>
            /// Gets the ClearedTargetPaths.
            /// </summary>
            public HashSet<string> ClearedTargetPaths
            {
                get;
            } = new HashSet<string>();

            #endregion
        }

	    /// <summary>
	    /// Carries the naming results of one export. BaseFileName and Extension are fixed from the
	    /// first candidate name, so conflict suffixes never stack, while FileName and
	    /// OutputFilePath change as conflicts are resolved. Name is the entity name used in the log
	    /// message.
	    /// </summary>
	    private class FileNaming
		{
			#region Properties

			public string BaseFileName
			{
				get; set;
			}

			public string Extension
			{
				get; set;
			}

			public string FileName
			{
				get; set;
			}

			public string Name
			{
				get; set;
			}

			public string OutputFilePath
			{
				get; set;
			}

			#endregion
		}

		#endregion
	}
}
