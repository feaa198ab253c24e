/*
 * Imports workbooks written by the matching exporter and applies their edits to the storage behind
 * the plugin's context. DoImport reads the settings and copies each file locally. It then opens
 * the file as a spreadsheet and passes it to ImportContent. PrepareContentImportPrerequisites
 * finds the marked worksheet and reads the facet type and view from the title row. It rebuilds the
 * embedded XML data into two scratch contexts, one kept as originally exported and one to be
 * changed, and derives source and target context tokens and per-column metadata. ImportSheetRows
 * then writes each data row into the scratch storage, StorageCopyUtility copies that storage into
 * the real one, and queued related-context and attribute-deletion work runs afterwards.
 * ImportConfiguration and ExcelFileImportConfiguration carry this state between the steps, and
 * every import ends in an optional protocol file.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Linq;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using Evvitor.Base.Framework;
using Evvitor.Base.Framework.BusinessObjects;
using Evvitor.Base.Framework.Configuration;
using Evvitor.Base.Framework.FrameworkServices;
using Evvitor.Base.Framework.FrameworkServices.BusinessObjects;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Plugins;
using Evvitor.Base.Framework.FrameworkServices.Services;
using Evvitor.Base.Framework.FrameworkServices.Storage.ApplicationLayer;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Serialization.BasicXml;
using Evvitor.Base.Framework.Services;
using Evvitor.Base.Framework.Services.ContextService;
using Evvitor.Base.Framework.Utilities;
using Evvitor.Base.Model.Entities;
using Evvitor.Base.OfficeUtilities;
using Evvitor.Plugin.XlsSerialization.Properties;
using Evvitor.Plugin.XlsSerialization.XlsImport;
using BaseResources = Evvitor.Base.Resources;

namespace Evvitor.Plugin.XlsSerialization
{
    /// <summary>The XLS importer plugin class.</summary>
    /// <remarks>
    /// Overridden plugin method <see cref="GetDefaultSettings"/> defines the configurable settings including their
    /// optional multilanguage display names and setting descriptions.
    ///
    /// Overridden plugin method <see cref="DoImport"/> performs the actual import using settings provided through the
    /// read only <see cref="SimpleImporter.ContextToken"/> property. <br/>
    ///
    /// Using the <tt>ContextToken</tt> the plugin can tell with which facet and facet view the import is called. <br/>
    /// Using the <tt>ContextToken</tt> the plugin creates proper (i.e. optionally filtered) IDataSource instances. <br/>
    /// The <tt>ContextToken</tt> keeps all available settings including source/target context.
    /// Using the <tt>ContextToken</tt> the plugin can detect whether the call comes together with an existing session. <br/>
    ///
    /// To write to the host process' log file use the plugin's <tt>Log</tt> method overloads.
    /// To be able to display and export import protocol data in default statistics report method the import calls
    /// <see cref="SimpleImporter.AddImportedEntities"/>. <br/>
    ///
    /// To be aware of import source settings the plugin must override <see cref="IsUpdateImportSupported"/>. <br/>
    /// Within the plugin's file dialog the mentioned import source settings should be evaluated and used for the actual
    /// import.
    /// </remarks>
    [DiscoverablePlugin("XlsImporter")]
    [LocalizedDisplayName("de", "Evvitor® XLS-Importer")]
    [LocalizedDisplayName("en", "Evvitor® XLS-Importer")]
    public class XlsImporter : SimpleImporter
    {
        /// <summary>Gets whether import source settings are used for the actual import.</summary>
        /// <value>Always returns <tt>true</tt> overwriting the base class implementation.</value>
        public override bool IsUpdateImportSupported => true;

        /// <summary>Gets the string value if possible from a shared string table for the given index.</summary>
        /// <param name="sharedStringTable">The shared string table.</param>
        /// <param name="indexText">The text term to convert into integer index.</param>
        public static string GetSharedString(SharedStringTable sharedStringTable, string indexText)
        {
            // A missing shared string table is not an error: string cells then simply resolve to
            // null.
            if (sharedStringTable == null)
            {
                return null;
            }
            // The index text comes from a cell value; anything that does not parse as an integer,
            // including null, gives null rather than an exception.
            if (!int.TryParse(indexText, out var index))
            {
                return null;
            }
            // Walks the items in order and keeps the one whose position equals the index, so "3"
            // returns the fourth item's InnerText; a negative or too large index matches nothing
            // and FirstOrDefault plus the null-conditional yield null.
            return sharedStringTable.Elements<SharedStringItem>().Where((SharedStringItem _, int i) => i == index)
                .FirstOrDefault()?.InnerText;
        }

        /// <summary>
        /// Returns the first extension in collection order whose namespace declared under the
        /// "Evvitor" prefix ends with the filter; a null collection or no match gives null.
        /// </summary>
        private static Extension ExtractExtension(IEnumerable<Extension> extensionCollection, string filter)
        {
            if (extensionCollection == null)
            {
                return null;
            }
            filter = filter.ToLower();
            foreach (Extension item in extensionCollection)
            {
                // Extensions without namespace declarations cannot carry the prefix and are
                // skipped instead of dereferenced.
                if (item.NamespaceDeclarations == null)
                {
                    continue;
                }
                foreach (KeyValuePair<string, string> namespaceDeclaration in item.NamespaceDeclarations)
                {
                    // Only the namespace declared with prefix "Evvitor" counts, and its value must
                    // end with the lower-cased filter, so a mixed-case filter only matches a
                    // lower-case namespace suffix.
                    if (namespaceDeclaration.Key == "Evvitor" && namespaceDeclaration.Value != null &&
                        namespaceDeclaration.Value.EndsWith(filter, StringComparison.Ordinal))
                    {
                        return item;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// The exporter stores the looked-up value in the extension's Uri, so for filter
        /// "FacetType" this returns the facet type name and for "LCID" the culture number as text.
        /// </summary>
        private static string ExtractExtensionUri(IEnumerable<Extension> extensionCollection, string filter)
        {
            if (ExtractExtension(extensionCollection, filter) is Extension extension)
            {
                return extension.Uri;
            }
            return null;
        }

        /// <summary>
        /// Decides whether a worksheet was written by the exporter: the first cell of the row with
        /// RowIndex 1 must carry a marker extension, and any missing part, sheet data, row, cell or
        /// extension list, answers false.
        /// </summary>
        private static bool HasMarkerCell(WorksheetPart worksheetPart, string marker)
        {
            if (worksheetPart == null)
            {
                return false;
            }
            if (worksheetPart.Worksheet.GetFirstChild<SheetData>() is not SheetData sheetData)
            {
                return false;
            }
            if (sheetData.ChildElements.FirstOrDefault((OpenXmlElement r) =>
                    r is Row && ((Row)r).RowIndex.Value == 1U)?.ChildElements
                .OfType<Cell>().FirstOrDefault() is not Cell cell)
            {
                return false;
            }
            if (cell.ExtensionList is not { ChildElements: { } })
            {
                return false;
            }
            // Both tests must hold for marker "XlsExporter": the namespace must end with the
            // lower-cased "xlsexporter", and the Uri must equal "XlsExporter" exactly, case
            // included.
            return ExtractExtensionUri(cell.ExtensionList.ChildElements.OfType<Extension>(), marker) == marker;
        }

        /// <summary>Gets the XML serialized configurable settings for the plugin.</summary>
        /// <returns>The XML.</returns>
        /// <remarks>
        /// The reflection used to find plugin classes and the related settings string are cached in the current
        /// AppDomain until the host application is exited.
        /// </remarks>
        public override string GetDefaultSettings()
        {
            // Declares five settings: the import files, the import-source selection with its two
            // options, and the protocol folder; TryReadSettings reads them back by these same
            // keys.
            SettingsBuilder builder = new SettingsBuilder();
            Setting importFiles = builder.AddNewSetting("IMPORTFILEPATHS");
            // The file filter offers .xls, .xlst, .xlsm and .xlsx, and the setting is required, so
            // an import cannot start without at least one path.
            importFiles.SetSettingType(
                SettingType.CreateFilePathType(true, "*", "*.xls;*.xlst;*.xlsm;*.xlsx"));
            importFiles.CategoryPath = Resources.SETTINGS_CATEGORY_GENERAL;
            importFiles.DisplayName = Resources.SETTINGS_DISPLAYNAME_IMPORTFILEPATH;
            importFiles.IsRequired = true;
            // A selection setting whose options are the two settings below; both option types are
            // bound to the key "IMPORTSOURCE", which groups them under it.
            Setting importSource = builder.AddNewSetting("IMPORTSOURCE");
            importSource.SetSettingType(SettingType.CreateSelectionType(false));
            importSource.CategoryPath = Resources.SETTINGS_CATEGORY_GENERAL;
            importSource.DisplayName = Resources.SETTINGS_DISPLAYNAME_IMPORTSOURCE;
            importSource.IsRequired = true;
            SettingType optionType = SettingType.CreateOptionType("IMPORTSOURCE");
            Setting optionExcel = builder.AddNewSetting("ATPX_IMPORT_SOURCE_EXCEL");
            optionExcel.SetSettingType(optionType);
            optionExcel.IsRequired = false;
            optionExcel.DisplayName = Resources.SETTINGS_DISPLAYNAME_IMPORTSOURCE_EXCEL;
            // Both options default to "False"; when neither is switched to "True",
            // PreferChangesFrom keeps the value ImportConfiguration starts with.
            optionExcel.Value = bool.FalseString;
            Setting optionStorage = builder.AddNewSetting("ATPX_IMPORT_SOURCE_DB");
            optionStorage.SetSettingType(optionType);
            optionStorage.IsRequired = false;
            optionStorage.DisplayName = Resources.SETTINGS_DISPLAYNAME_IMPORTSOURCE_DB;
            optionStorage.Value = bool.FalseString;
            // Optional output folder; when it is empty, WriteResultReport returns at once and no
            // protocol file is produced.
            Setting importProtocol = builder.AddNewSetting("ImportReportOutputPath");
            importProtocol.SetSettingType(SettingType.CreateFolderPathType(SettingType.WebHandlingType.Discard));
            importProtocol.CategoryPath = Resources.SETTINGS_CATEGORY_GENERAL;
            importProtocol.DisplayName = Resources.SETTINGS_DISPLAYNAME_IMPORTREPORTOUTPUTPATH;
            importProtocol.IsRequired = false;
            // The settings are serialized under the plugin class name.
            return builder.ToXml(nameof(XlsImporter));
        }

        /// <summary>Does the import on the base of settings provided through plugin's <see cref="SimpleImporter.ContextToken" /> property.</summary>
        protected override bool DoImport()
        {
            // The token is replaced by a privileged copy before anything else runs, so every later
            // storage access and every derived token works with elevated rights.
            ContextToken = ContextToken.CreatePrivilegedContextToken(ContextToken);
            // Missing or empty file-path settings end the import with false; TryReadSettings logs
            // nothing in that case.
            if (!TryReadSettings(out ImportConfiguration configuration))
            {
                return false;
            }
            // Starts true only when there is at least one path and is ANDed with each file's
            // outcome, so one failing file makes the whole import false while the remaining files
            // are still processed.
            bool allReadable = configuration.ImportFilePaths.Any();
            foreach (string importFilePath in configuration.ImportFilePaths)
            {
                // Each file is read from a local temporary copy; an empty result or a copy that
                // does not exist on disk is logged and the file is skipped.
                string localTempFileCopy = ContextToken.Context.Behaviours.FileSystemBehaviour.CreateLocalTempCopy(importFilePath);
                if (string.IsNullOrEmpty(localTempFileCopy) || !System.IO.File.Exists(localTempFileCopy))
                {
                    LogError("ERROR: Unable to import file '{ImportFilePath}'.", importFilePath);
                    allReadable = false;
                    continue;
                }
                try
                {
                    LogInformation("Starting import of file '{ImportFilePath}'.", importFilePath);
                    // Opened read-only; the document is disposed before the finish message is
                    // logged, whether ImportContent succeeded or not.
                    using (SpreadsheetDocument importFileDocument = SpreadsheetDocument.Open(localTempFileCopy, false))
                    {
                        allReadable &= ImportContent(importFileDocument, configuration);
                    }
                    LogInformation("Import of file '{ImportFilePath}' finished.", importFilePath);
                }
                catch (Exception ex)
                {
                    // An exception while opening or importing is logged and the loop goes on; it
                    // turns the overall result false.
                    allReadable = false;
                    LogError("ERROR: Error importing file '{ImportFilePath}': {Message}", importFilePath, ex.Message);
                    LogVerbose(ex.StackTrace);
                }
            }
            // Runs after all files: the source context left in the shared configuration is
            // disposed, and both tokens are cleared so nothing outside refers to them.
            configuration.SourceContextToken?.Context?.Dispose();
            configuration.SourceContextToken = null;
            configuration.TargetContextToken = null;
            return allReadable;
        }

        /// <summary>
        /// Imports one workbook in two guarded phases: writing the rows into the scratch storage,
        /// then copying that storage into the real one and running the post-processing. Either
        /// phase's failure writes the protocol and returns false.
        /// </summary>
        private bool ImportContent(SpreadsheetDocument document, ImportConfiguration configuration)
        {
            List<IEntity> createdEntities = new List<IEntity>();
            List<IEntity> removedEntities = new List<IEntity>();
            // If the prerequisites fail, the method returns false before the try block; the
            // failure has already been logged.
            if (!PrepareContentImportPrerequisites(document, configuration, out ExcelFileImportConfiguration excelFileImportConfiguration))
            {
                return false;
            }
            try
            {
                List<string> troubleMessages = new List<string>();
                try
                {
                    Exception importSheetRowsException = null;
                    // An exception inside the delegate is stored and rethrown after RunInNewThread
                    // returns, so it reaches the catch below on this thread.
                    ThreadManager.RunInNewThread(delegate
                    {
                        // Registers the to-copy storage's system user as a fixed user service
                        // before any row is written; the cast throws if that storage is not an
                        // ApplicationLayerStorage, and the catch below then handles it.
                        IUser user = ((ApplicationLayerStorage)excelFileImportConfiguration.ToCopyDataStorage)
                            .GetSystemUser();
                        FixedUserService userService = new FixedUserService(user.Name, user);
                        ServiceLocator.Current.RegisterInstance<IUserService>(userService);

                        // The local function reads ContextToken.Role on each call, so the context
                        // service always sees the token's current role rather than a copy taken
                        // here.
                        Role currentRoleProvider()
                        {
                            return ContextToken.Role;
                        }

                        FixedContextService contextService = new FixedContextService(configuration.SourceContext, currentRoleProvider);
                        ServiceLocator.Current.RegisterInstance<IContextService>(contextService);
                        try
                        {
                            ImportSheetRows(configuration, excelFileImportConfiguration, createdEntities, troubleMessages);
                        }
                        catch (Exception arg)
                        {
                            importSheetRowsException = arg;
                            // The exception is logged here in full and later again through
                            // LogError in the outer catch.
                            LoggingUtility.LogException(arg, 0, null, TraceEventType.Error, false);
                        }
                    });
                    if (importSheetRowsException != null)
                    {
                        throw importSheetRowsException;
                    }
                }
                catch (Exception ex)
                {
                    // The protocol is still written on failure, listing whatever entities were
                    // created before the error together with the collected trouble messages.
                    string troubleMessage = "ERROR: Import data treatment failed. (Cause: " + ex.Message + ")";
                    string troubleMessageDetails = "ERROR: Stack Trace: " + ex.StackTrace;
                    LogError(troubleMessage);
                    LogVerbose(troubleMessageDetails);
                    troubleMessages.Add(troubleMessage);
                    WriteResultReport(configuration.ReportFolderPath, ExternalServices.GetDataCulture(), excelFileImportConfiguration.OriginalExportedEntities.Values, createdEntities, excelFileImportConfiguration.ChangedEntities.Values, removedEntities, troubleMessages);
                    return false;
                }
                // Collects the entity type strings of the target facet's element types; entities
                // of any other type are left out of the copy by BeforeCopyEntity.
                HashSet<string> typesToImport = LinqUtility.ToHashSet(configuration.TargetContextToken.Facet.Type.ElementTypes.Select(kvp => kvp.Value.PrimaryMapping.EntityTypeString));
                try
                {
                    StorageCopyOptions storageCopyOptions = new StorageCopyOptions();
                    // Returning null skips an entity and returning it copies it. A null entity has
                    // the type "", which is not in the set, so it is skipped.
                    storageCopyOptions.BeforeCopyEntity = delegate (IEntity sourceEntity)
                    {
                        if (!typesToImport.Contains(sourceEntity?.Type ?? string.Empty))
                        {
                            return null;
                        }
                        try
                        {
                            // The entity is copied only after the switch to a new version
                            // succeeds; if the switch throws, the entity is skipped with a warning
                            // and the copy goes on.
                            StorageCopyUtility.SwitchToNewVersionForReleasableNonInProcess(sourceEntity, ContextToken.Context, storageCopyOptions);
                            return sourceEntity;
                        }
                        catch (Exception ex3) when (sourceEntity is not null)
                        {
                            // The warning names the entity by its naming attribute, "AT_NAME" when
                            // the method defines none, using the first non-blank string value, or
                            // by its origin key when there is none.
                            string namingConcept = ((IKey<string>)MethodHelper.GetNamingAttributeType(MethodHelper.FindEntityType(ContextToken.Context.Method, sourceEntity)))?.Key ?? "AT_NAME";
                            string sourceEntityTitle = sourceEntity.GetAttributes(StorageUtility.YieldThis(namingConcept)).FirstOrDefault((IAttribute x) => !string.IsNullOrWhiteSpace(x.Value as string))?.Value as string;
                            if (sourceEntityTitle == null)
                            {
                                sourceEntityTitle = sourceEntity.OriginKey;
                            }
                            LogWarning("WARNING: Import file's entity " + sourceEntityTitle + " failed to get editable version. Continue anyway. (Cause: " + ex3.Message + ")");
                            return null;
                        }
                    };
                    // Copies an attribute only when it and its type are non-null and the type
                    // lacks the related-context mass-data prefix. "AT_NAME" is copied, a type
                    // under that prefix is not, and related contexts are applied in the
                    // post-processing below instead.
                    storageCopyOptions.BeforeCopyAttribute = delegate (IAttribute sourceAttribute)
                    {
                        bool? obj = sourceAttribute?.Type?.StartsWith("application/x-attribute.mass-data.related-context.");
                        return obj.HasValue && !obj.GetValueOrDefault();
                    };
                    // Called for each attribute that could not be copied; the failure is logged
                    // and kept for the protocol, and the copy continues.
                    storageCopyOptions.AttributeCopyFailureCallback = delegate (IEntity source, IEntity target, string attributeType, CultureInfo culture, object value)
                    {
                        string message = $"WARNING: Import file's entity {source.OriginKey} attribute {attributeType} with value '{value}' failed to copy to entity {target.OriginKey} for language {culture.LCID}. Continue anyway.";
                        LogWarning(message);
                        troubleMessages.Add(message);
                    };
                    // The copy gets the data as originally exported, which lets it compare against
                    // what was edited; the change mode below decides which side's changes win.
                    storageCopyOptions.OriginalStorage = excelFileImportConfiguration.OriginalDataStorage;
                    // Storage keeps target changes. Excel, and any other value including the
                    // default, keeps the changes made in the workbook.
                    if (configuration.PreferChangesFrom == PreferChangesFrom.Storage)
                    {
                        storageCopyOptions.OriginalStorageChangeMode = StorageCopyOptions.ChangeMode.PreferChangesInTargetStorage;
                    }
                    else if (configuration.PreferChangesFrom == PreferChangesFrom.Excel)
                    {
                        storageCopyOptions.OriginalStorageChangeMode = StorageCopyOptions.ChangeMode.PreferChangesInSourceStorage;
                    }
                    else
                    {
                        storageCopyOptions.OriginalStorageChangeMode = StorageCopyOptions.ChangeMode.PreferChangesInSourceStorage;
                    }
                    // The count logged here is the number of entities already marked as changed
                    // before the copy runs.
                    LogInformation(BaseResources.Info_NumberOfEntitiesToUpdateAttributes, excelFileImportConfiguration.ChangedEntities.Values.Count);
                    // Fills storageCopyOptions.OriginKeyMapping from source to target origin keys;
                    // both post-processing loops below rely on that mapping to find copied
                    // entities in the real storage.
                    StorageCopyUtility.CopyTo(excelFileImportConfiguration.ToCopyDataStorage, ContextToken.Context.Storage, storageCopyOptions);
                    // The to-copy storage is no longer needed once its content is in the real
                    // storage.
                    excelFileImportConfiguration.ToCopyDataStorage?.Dispose();
                    // Each entry queues related-context changes for one imported row; its proxy
                    // may still point to the scratch entity.
                    foreach (RelatedEntityPostProcessing item in configuration.RelatedEntitiesPostProcessingMap.Values)
                    {
                        ProxyBase context = item.TargetStorageProxy;
                        foreach (Tuple<Evvitor.Base.Framework.FrameworkServices.Configuration.RelatedContextBase, string, string> relatedContextMetaData in item.RelatedContextMetaData)
                        {
                            // When the row's entity was copied, the proxy is rebound to the
                            // target-storage entity found through the mapping; otherwise the
                            // existing proxy is used.
                            if (context != null && storageCopyOptions.OriginKeyMapping.ContainsKey(context.PrimaryEntity.OriginKey))
                            {
                                IEntity entity = StorageUtility.LoadByOriginKey<IEntity>(ContextToken.Context.Storage, storageCopyOptions.OriginKeyMapping[context.PrimaryEntity.OriginKey]);
                                context = ProxyBase.Get(ContextToken.Context, entity);
                            }
                            // The localized display name of the related context, used only in the
                            // warning messages below.
                            string relatedContextDisplayName = FrameworkServicesLocalizationUtility.GetLocalizedDisplayName(relatedContextMetaData.Item1, base.Storage);
                            if (context == null)
                            {
                                string w = $"WARNING: Import file's entity '{item.CurrentRowEntityDisplayName}' (Row {item.CurrentRowNumber}, ID {item.TargetStorageProxy.OriginKey}) related context '{relatedContextDisplayName}' can't be updated, " + "because the entity can't be found in target storage. Continue anyway.";
                                LogWarning(w);
                                troubleMessages.Add(w);
                            }
                            else
                            {
                                // Takes the message count before applying so that any messages the
                                // call adds can be noticed; for example 5 before and 7 after
                                // triggers the summary warning.
                                int relatedContextChangesCount = troubleMessages.Count;
                                // The last argument is true only when Excel changes are preferred.
                                // A successful update of an entity not yet marked as changed adds
                                // it to ChangedEntities, so it appears in the protocol and the
                                // imported list.
                                if (item.ApplyChangesToRelatedContext(relatedContextMetaData.Item1, relatedContextMetaData.Item2, relatedContextMetaData.Item3, configuration.TargetContextToken, context, troubleMessages, configuration.PreferChangesFrom == PreferChangesFrom.Excel) && !excelFileImportConfiguration.ChangedEntities.ContainsKey(context.OriginKey))
                                {
                                    excelFileImportConfiguration.ChangedEntities.Add(context.PrimaryEntity.OriginKey, context.PrimaryEntity);
                                }
                                if (troubleMessages.Count > relatedContextChangesCount)
                                {
                                    string w2 = $"WARNING: Import file's entity '{item.CurrentRowEntityDisplayName}' (Row {item.CurrentRowNumber}, ID {item.TargetStorageProxy.OriginKey}) related context '{relatedContextDisplayName}' can't be updated, " + "details can be found preceding this message in full protocol. Continue anyway.";
                                    LogWarning(w2);
                                    troubleMessages.Add(w2);
                                }
                            }
                        }
                    }
                    // Queued attribute deletions go through the same rebinding to the target
                    // entity; entities that cannot be found are reported, not deleted.
                    foreach (DeleteAttributePostProcessing item2 in configuration.DeleteAttributePostProcessingMap.Values)
                    {
                        ProxyBase context2 = item2.TargetProxy;
                        foreach (Tuple<string, CultureInfo> relatedattribMetaData in item2.DeleteAttributeMetaData)
                        {
                            if (storageCopyOptions.OriginKeyMapping.ContainsKey(context2.PrimaryEntity.OriginKey))
                            {
                                IEntity entity2 = StorageUtility.LoadByOriginKey<IEntity>(ContextToken.Context.Storage, storageCopyOptions.OriginKeyMapping[context2.PrimaryEntity.OriginKey]);
                                context2 = ProxyBase.Get(ContextToken.Context, entity2);
                            }
                            if (context2 == null)
                            {
                                string w3 = "WARNING: Import file's entity " + item2.TargetProxy.OriginKey + " " + $"attribute {relatedattribMetaData.Item1} can't be deleted for language {relatedattribMetaData.Item2.LCID}, " + "because the entity can't be found in target storage. Continue anyway.";
                                LogWarning(w3);
                                troubleMessages.Add(w3);
                            }
                            else
                            {
                                // Deletes the attribute value for the one culture given in the
                                // queued entry.
                                StorageUtility.DeleteAttribute(context2.PrimaryEntity, context2.PrimaryEntity.Storage, relatedattribMetaData.Item1, relatedattribMetaData.Item2);
                            }
                        }
                    }
                    // The snapshot of the originally exported data is no longer needed after the
                    // post-processing.
                    storageCopyOptions.OriginalStorage?.Dispose();
                    List<IEntity> createdAndChangedEntities = new List<IEntity>();
                    createdAndChangedEntities.AddRange(createdEntities);
                    createdAndChangedEntities.AddRange(excelFileImportConfiguration.ChangedEntities.Values);
                    // The created and changed entities are reloaded from the plugin's storage by
                    // origin key, so AddImportedEntities receives target-storage instances rather
                    // than scratch ones.
                    AddImportedEntities(createdAndChangedEntities.Select((IEntity e) => StorageUtility.LoadByOriginKey<IEntity>(Storage, e.OriginKey)));
                    // The success protocol lists new, changed and removed entities together with
                    // the warnings collected in both phases.
                    WriteResultReport(configuration.ReportFolderPath, ExternalServices.GetDataCulture(), excelFileImportConfiguration.OriginalExportedEntities.Values, createdEntities, excelFileImportConfiguration.ChangedEntities.Values, removedEntities, troubleMessages);
                    return true;
                }
                catch (Exception ex2)
                {
                    string troubleMessage2 = "ERROR: Import data storing failed. (Cause: " + ex2.Message + ")";
                    string troubleMessageDetails2 = "ERROR: Stack Trace: " + ex2.StackTrace;
                    LogError(troubleMessage2);
                    LogVerbose(troubleMessageDetails2);
                    troubleMessages.Add(troubleMessage2);
                    WriteResultReport(configuration.ReportFolderPath, ExternalServices.GetDataCulture(), excelFileImportConfiguration.OriginalExportedEntities.Values, createdEntities, excelFileImportConfiguration.ChangedEntities.Values, removedEntities, troubleMessages);
                    return false;
                }
            }
            finally
            {
                // Runs after success or failure of both phases and disposes the backing storage of
                // the original-data snapshot first and its context afterwards.
                IContext context = excelFileImportConfiguration.OriginalDataStorage?.Context;
                IStorage disposableStorage = excelFileImportConfiguration.OriginalDataStorage?.BackingStorage;
                disposableStorage?.Dispose();
                context?.Dispose();
            }
        }

        /// <summary>
        /// Sends every row except rows 1 and 2, the marker row and the title row, through one
        /// shared ExcelRowImporter in document order; that importer adds to the same created-entity
        /// and message lists.
        /// </summary>
        private void ImportSheetRows(ImportConfiguration configuration, ExcelFileImportConfiguration excelFileImportConfiguration, List<IEntity> createdEntities, List<string> troubleMessages)
        {
            ExcelRowImporter excelRowImporter = new ExcelRowImporter(excelFileImportConfiguration, configuration, Log);
            foreach (Row item in excelFileImportConfiguration.DataSheet.ChildElements.OfType<Row>())
            {
                if (item.RowIndex.Value != 1 && item.RowIndex.Value != 2)
                {
                    excelRowImporter.ImportRow(createdEntities, troubleMessages, item);
                }
            }
        }

        /// <summary>Writes the given entry to the host application's logging file if allowed by eventType.</summary>
        /// <param name="eventType">
        ///   <b>Trace event type.</b> The <tt>TraceEventType</tt> enumeration defines whether messages are to be written in
        ///   respect of severity.
        /// </param>
        /// <param name="messageTemplate"><b>Message.</b> The message format template.</param>
        /// <param name="propertyValues">
        ///   <b>Property values.</b> The application values which are added to the message as
        ///   enhancement.
        /// </param>
        private void Log(TraceEventType eventType, string messageTemplate, params object[] propertyValues)
        {
            // Maps the trace level onto the plugin's log methods; the other levels, such as
            // Critical, are dropped without output.
            switch (eventType)
            {
                case TraceEventType.Error:
                    LogError(messageTemplate, propertyValues);
                    break;
                case TraceEventType.Warning:
                    LogWarning(messageTemplate, propertyValues);
                    break;
                case TraceEventType.Information:
                    LogInformation(messageTemplate, propertyValues);
                    break;
                case TraceEventType.Verbose:
                    LogVerbose(messageTemplate, propertyValues);
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Fills ExcelFileImportConfiguration for one workbook and builds the source and target
        /// tokens; every error is logged and returns false, and an unexpected exception is caught
        /// at the end.
        /// </summary>
        private bool PrepareContentImportPrerequisites(SpreadsheetDocument document, ImportConfiguration configuration, out ExcelFileImportConfiguration excelFileImportConfiguration)
        {
            // Every field is assigned up front so the out value is defined on every return path;
            // the filter list and property sequence start empty rather than null.
            excelFileImportConfiguration = new ExcelFileImportConfiguration
            {
                DataSheet = null,
                SharedStringTable = null,
                TargetStorageFacetView = null,
                OriginalDataStorage = null,
                ToCopyDataStorage = null,
                OriginalExportedEntities = null,
                ChangedEntities = null,
                ColumnMetaDataList = null,
                PropertyFilters = new List<string>(),
                AdjustedTargetFacetViewProperties = Enumerable.Empty<FacetViewProperty>()
            };
            try
            {
                WorkbookPart workbookPart = document.WorkbookPart;
                if (workbookPart == null)
                {
                    LogError("ERROR: Import file doesn't contain a workbook.");
                    return false;
                }
                // Only the first worksheet whose marker cell names the exporter class is used; all
                // other sheets are ignored.
                if (workbookPart.GetPartsOfType<WorksheetPart>().FirstOrDefault(w => HasMarkerCell(w, nameof(XlsExporter))) is not WorksheetPart worksheetPart)
                {
                    LogError("ERROR: Import file doesn't contain a worksheet.");
                    return false;
                }
                excelFileImportConfiguration.DataSheet = worksheetPart.Worksheet.GetFirstChild<SheetData>();
                if (excelFileImportConfiguration.DataSheet == null)
                {
                    LogError("ERROR: Import file doesn't contain data within worksheet.");
                    return false;
                }
                // The shared string table is optional and may stay null.
                SharedStringTablePart sharedStringTablePart = workbookPart.GetPartsOfType<SharedStringTablePart>().FirstOrDefault();
                excelFileImportConfiguration.SharedStringTable = sharedStringTablePart?.SharedStringTable;
                // The title row is row 2, and its first cell carries the facet type and facet view
                // extensions.
                if (excelFileImportConfiguration.DataSheet.ChildElements.FirstOrDefault((OpenXmlElement r) => r is Row && ((Row)r).RowIndex.Value == 2U)?.ChildElements.OfType<Cell>().FirstOrDefault() is not Cell titleCell)
                {
                    LogError("ERROR: Import file doesn't contain cells in worksheet's title row.");
                    return false;
                }
                if (titleCell.ExtensionList is not { ChildElements: { } })
                {
                    LogError("ERROR: Import file doesn't contain any meta data in worksheet's title row's first cell.");
                    return false;
                }
                string targetStorageFacetTypeName = ExtractExtensionUri(titleCell.ExtensionList.ChildElements.OfType<Extension>(), "FacetType");
                if (string.IsNullOrEmpty(targetStorageFacetTypeName))
                {
                    LogError("ERROR: Import file doesn't contain facet type meta data in worksheet's title row's first cell.");
                    return false;
                }
                string targetStorageFacetViewKey = ExtractExtensionUri(titleCell.ExtensionList.ChildElements.OfType<Extension>(), "FacetView");
                if (string.IsNullOrEmpty(targetStorageFacetViewKey))
                {
                    LogError("ERROR: Import file doesn't contain facet view meta data in worksheet's title row's first cell.");
                    return false;
                }
                // Picks the first facet in the plugin's context whose type name equals the one
                // written by the exporter.
                Facet targetStorageFacet = ContextToken.Context.Facets.FirstOrDefault((KeyValuePair<string, Facet> f) => f.Value.Type.Name == targetStorageFacetTypeName).Value;
                if (targetStorageFacet == null)
                {
                    LogError("ERROR: Import file's facet type meta data in worksheet's title row's first cell doesn't define a valid facet type.");
                    return false;
                }
                // The view key must exist among that facet type's views; any other key is treated
                // like a missing view.
                excelFileImportConfiguration.TargetStorageFacetView = (targetStorageFacet.Type.FacetViews.ContainsKey(targetStorageFacetViewKey) ? targetStorageFacet.Type.FacetViews[targetStorageFacetViewKey] : null);
                if (excelFileImportConfiguration.TargetStorageFacetView == null)
                {
                    LogError("ERROR: Import file's facet view meta data in worksheet's title row's first cell doesn't define a valid facet view.");
                    return false;
                }
                // A workbook exported from another facet type is rejected even when that facet
                // type exists in the context.
                if (ContextToken.Facet.Type.Name != targetStorageFacet.Type.Name)
                {
                    LogError("ERROR: {Error}", BaseResources.Log_XlsImportIntoWrongFacet);
                    return false;
                }
                FixedContext toCopyDataContext = null;
                // Every custom XML part is tried. Each one that deserializes overwrites the
                // results of the previous one, so the last such part wins, and parts that fail are
                // logged and skipped.
                foreach (CustomXmlPart customXmlPart in workbookPart.CustomXmlParts.ExcludeNullValues())
                {
                    try
                    {
                        using Stream partStream = customXmlPart.GetStream();
                        Data data = Data.Deserialize(partStream);
                        // Builds two independent contexts from the same data: one remains the
                        // originally exported baseline, the other receives the row edits and is
                        // copied later.
                        FixedContext originalDataContext = PrepareDataContext(this.CreateExportStorage(), data, out Dictionary<string, IEntity> originalExportedEntities);
                        excelFileImportConfiguration.OriginalExportedEntities = originalExportedEntities;
                        excelFileImportConfiguration.OriginalDataStorage = originalDataContext.Storage;
                        toCopyDataContext = PrepareDataContext(this.CreateExportStorage(), data, out Dictionary<string, IEntity> changedEntities);
                        excelFileImportConfiguration.ChangedEntities = changedEntities;
                        excelFileImportConfiguration.ToCopyDataStorage = toCopyDataContext.Storage;
                    }
                    catch (Exception ex)
                    {
                        LogWarning("Warning: Custom part could not be deserialized: {OriginalString} (Hint: This part will be skipped, since it doesn't seem to be Evvitor data.)", customXmlPart.Uri.OriginalString);
                        LogVerbose(":" + ex.Message + ": " + ex.StackTrace);
                    }
                }
                targetStorageFacetViewKey = excelFileImportConfiguration.TargetStorageFacetView.Key;
                targetStorageFacet.Type.FacetViews.TryGetValue(targetStorageFacetViewKey, out var adjustedTargetFacetView);
                // The filter list holds the facet type name, the names of its element types and
                // each element's entity type with its InheritanceHierarchy, or the entity type
                // string alone when it cannot be found.
                excelFileImportConfiguration.PropertyFilters.Add(ContextToken.FacetView.FacetType.Name);
                excelFileImportConfiguration.PropertyFilters.AddRange(ContextToken.FacetView.FacetType.OrderedElementTypes.Select((ElementType e) => e.Name));
                excelFileImportConfiguration.PropertyFilters.AddRange(ContextToken.FacetView.FacetType.OrderedElementTypes.Select((ElementType e) => e.PrimaryMapping.EntityTypeString).SelectMany((string ets) => MethodHelper.FindEntityType(ContextToken.Context.Method, ets)?.InheritanceHierarchy ?? ets.YieldThis()));
                // A set removes the duplicates that several element types sharing an entity type
                // produce.
                HashSet<string> filters = new HashSet<string>(excelFileImportConfiguration.PropertyFilters);
                // The to-copy context is compiled under a fixed system user and context service,
                // and the privileged source token is created on that same thread for the exported
                // facet type and view.
                ThreadManager.RunInNewThread(delegate
                {
                    IUser user = toCopyDataContext.Storage.GetSystemUser();
                    FixedUserService userService = new FixedUserService(user.Name, user);
                    ServiceLocator.Current.RegisterInstance<IUserService>(userService);

                    Role currentRoleProvider()
                    {
                        return ContextToken.Role;
                    }

                    FixedContextService contextService = new FixedContextService(toCopyDataContext, currentRoleProvider);
                    ServiceLocator.Current.RegisterInstance<IContextService>(contextService);
                    toCopyDataContext.Compile();
                    configuration.SourceContextToken = ContextToken.CreatePrivilegedMasterContextToken(toCopyDataContext, targetStorageFacet.Type.Name, targetStorageFacetViewKey, ContextUtility.GetFilters(ContextToken.Context, filters));
                });
                // The source token's filters are reused for the target token, so source and target
                // property lists are built from the same view and filters before the columns are
                // matched to them.
                List<FacetViewProperty> adjustedSourceFacetViewProperties = configuration.SourceDataSource.GetProperties(configuration.SourceContextToken).ToList();
                configuration.TargetContextToken = ContextToken.CreatePrivilegedMasterContextToken(ContextToken.Context, targetStorageFacet.Type.Name, excelFileImportConfiguration.TargetStorageFacetView.Key, configuration.SourceContextToken.Filters);
                excelFileImportConfiguration.AdjustedTargetFacetViewProperties = configuration.TargetDataSource.GetProperties(configuration.TargetContextToken).ToList();
                excelFileImportConfiguration.ColumnMetaDataList = ReadColumnMetadata(titleCell.Parent as Row, adjustedSourceFacetViewProperties, excelFileImportConfiguration.AdjustedTargetFacetViewProperties);
                return true;
            }
            catch (Exception ex2)
            {
                LogError("ERROR: Import prerequisites preparation failed. (Cause: {Message})", ex2.Message);
                LogVerbose("ERROR: Stack Trace: {StackTrace}", ex2.StackTrace);
                return false;
            }
        }

        /// <summary>
        /// Copies only model objects, with no entities and no conversions, from the plugin's
        /// storage into the new storage so it has the same definitions. It then wraps it in a
        /// context, turns forced validation off and creates the deserialized entities under a token
        /// for the plugin's facet and role.
        /// </summary>
        private FixedContext PrepareDataContext(IStorage storage, Data data, out Dictionary<string, IEntity> containedEntities)
        {
            StorageCopyUtility.CopyTo(ContextToken.Context.Storage, storage, new StorageCopyOptions
            {
                IncludeEntities = false,
                IncludeObjects = true,
                ApplyConversions = false
            });
            FixedContext fixedContext = new FixedContext(storage);
            fixedContext.Storage.DisableForceValidation();
            ContextToken contextTokenWithData = ContextToken.CreateContextToken(ContextToken.Facet, fixedContext, ContextToken.Role);
            containedEntities = DataUtility.CreateEntities(data, contextTokenWithData, (List<DataUtility.Notification>)null);
            return fixedContext;
        }

        /// <summary>
        /// Returns one entry per title-row cell, keyed by its 1-based position among the Cell
        /// elements rather than by cell reference; a null row or property list gives an empty
        /// result.
        /// </summary>
        private Dictionary<int, ColumnMetaData> ReadColumnMetadata(Row titleRow, IEnumerable<FacetViewProperty> adjustedSourceFacetViewProperties, IEnumerable<FacetViewProperty> adjustedTargetFacetViewProperties)
        {
            Dictionary<int, ColumnMetaData> result = new Dictionary<int, ColumnMetaData>();
            if (titleRow == null || adjustedSourceFacetViewProperties == null || adjustedTargetFacetViewProperties == null)
            {
                return result;
            }
            int column = 0;
            // The projection reads column before the loop body advances it, so i runs 0, 1, 2 and
            // column becomes i + 1.
            foreach (var item2 in from cell in titleRow.ChildElements.OfType<Cell>()
                                  select (cell: cell, i: column))
            {
                Cell titleCell = item2.cell;
                int i = item2.i;
                column = i + 1;
                // The first three columns always hold the origin key, type and variant; they are
                // ignored for import and use LCID 127.
                if (column == 1)
                {
                    result.Add(column, new ColumnMetaData(column, "OrignKey", ignoreForImport: true, 127, "OrignKey", "OrignKey"));
                    continue;
                }
                if (column == 2)
                {
                    result.Add(column, new ColumnMetaData(column, "Type", ignoreForImport: true, 127, "Type", "Type"));
                    continue;
                }
                if (column == 3)
                {
                    result.Add(column, new ColumnMetaData(column, "Variant", ignoreForImport: true, 127, "Variant", "Variant"));
                    continue;
                }
                // 127 is the fallback when the LCID extension is missing. When its text does not
                // parse, TryParse sets lcid to 0, so "abc" gives 0.
                int lcid = 127;
                string lcidTerm = ExtractExtensionUri(titleCell.ExtensionList?.ChildElements.OfType<Extension>(), "LCID");
                if (!string.IsNullOrEmpty(lcidTerm))
                {
                    int.TryParse(lcidTerm, out lcid);
                }
                else
                {
                    // This warning is also logged for cells that have no extension list at all,
                    // because the LCID is looked up before that check.
                    LogWarning("WARNING: Import file's column {CellIndexer} meta data do not define a valid LCID. Fall back to 127. Continue anyway.", column);
                }
                if (titleCell.ExtensionList is not { ChildElements: { } })
                {
                    result.Add(column, new ColumnMetaData(column, "ColumnWithUndefinedPurpose", ignoreForImport: true, lcid, "ColumnWithUndefinedPurpose", "ColumnWithUndefinedPurpose"));
                    continue;
                }
                // Throws if the cell has extensions but none with a non-empty Evvitor namespace;
                // the exception ends preparation through the outer catch.
                Extension extension = titleCell.ExtensionList.ChildElements.OfType<Extension>().First((Extension e) => !string.IsNullOrEmpty(e.NamespaceDeclarations.FirstOrDefault((KeyValuePair<string, string> n) => n.Key == "Evvitor").Value));
                string[] namespaceValue = extension.NamespaceDeclarations.FirstOrDefault((KeyValuePair<string, string> n) => n.Key == "Evvitor").Value.Split('/');
                // Only columns whose Evvitor namespace ends in the segment "textkey" map to a
                // property; the extension's Uri then holds the property's text key.
                if (namespaceValue[namespaceValue.Length - 1] != "textkey")
                {
                    result.Add(column, new ColumnMetaData(column, "ColumnWithUndefinedPurpose", ignoreForImport: true, lcid, "ColumnWithUndefinedPurpose", "ColumnWithUndefinedPurpose"));
                    continue;
                }
                // A column is imported only when its extension Uri matches a property TextKey in
                // both the source and the target lists; otherwise it is kept but ignored.
                FacetViewProperty adjustedSourceFacetViewProperty = adjustedSourceFacetViewProperties.FirstOrDefault((FacetViewProperty p) => p.TextKey == (string)extension.Uri);
                FacetViewProperty adjustedTargetFacetViewProperty = adjustedTargetFacetViewProperties.FirstOrDefault((FacetViewProperty p) => p.TextKey == (string)extension.Uri);
                if (adjustedSourceFacetViewProperty == null || adjustedTargetFacetViewProperty == null)
                {
                    result.Add(column, new ColumnMetaData(column, "ColumnWithUndefinedPurpose", ignoreForImport: true, lcid, "ColumnWithUndefinedPurpose", "ColumnWithUndefinedPurpose"));
                }
                else
                {
                    // The column takes its name from the source property, and that property's
                    // read-only flag marks it as ignored for import.
                    result.Add(column, new ColumnMetaData(column, FrameworkServicesLocalizationUtility.GetLocalizedDisplayName(adjustedSourceFacetViewProperty, base.Storage), adjustedSourceFacetViewProperty.IsReadOnly, lcid, adjustedSourceFacetViewProperty, adjustedTargetFacetViewProperty));
                }
            }
            return result;
        }

        /// <summary>
        /// Reads the saved settings XML. A missing or empty file-path setting, or one that decodes
        /// to no paths, returns false; the report folder and the preferred change side are
        /// optional.
        /// </summary>
        private bool TryReadSettings(out ImportConfiguration importConfiguration)
        {
            importConfiguration = new ImportConfiguration
            {
                ContextToken = ContextToken
            };
            SettingsBuilder settingsBuilder = new SettingsBuilder();
            settingsBuilder.FromXml(base.Settings);
            SettingCollection settingCollection = settingsBuilder.ToSettingCollection();
            Setting importFilePathSetting = settingCollection.GetSetting("IMPORTFILEPATHS");
            Setting reportPathSetting = settingCollection.GetSetting("ImportReportOutputPath");
            if (importFilePathSetting == null || string.IsNullOrEmpty(importFilePathSetting.Value))
            {
                return false;
            }
            // Only string entries of the decoded paths are kept.
            importConfiguration.ImportFilePaths = SettingType.DecodeFilePaths(importFilePathSetting.Value).OfType<string>();
            if (importConfiguration.ImportFilePaths.IsEmpty())
            {
                return false;
            }
            if (reportPathSetting != null && !string.IsNullOrEmpty(reportPathSetting.Value))
            {
                // Only the first folder of the setting is used.
                importConfiguration.ReportFolderPath = SettingType.DecodeFirstFolderPath(reportPathSetting.Value);
            }
            // The values are compared with "True" case-sensitively, so "true" leaves the
            // preference unchanged; when both options are "True", the Excel check runs last and
            // wins.
            if (settingCollection.GetSetting("ATPX_IMPORT_SOURCE_DB")?.Value == bool.TrueString)
            {
                importConfiguration.PreferChangesFrom = PreferChangesFrom.Storage;
            }
            if (settingCollection.GetSetting("ATPX_IMPORT_SOURCE_EXCEL")?.Value == bool.TrueString)
            {
                importConfiguration.PreferChangesFrom = PreferChangesFrom.Excel;
            }
            return true;
        }

        /// <summary>
        /// Writes the protocol file into the folder, named by a year-month-day_hour-minute-second
        /// timestamp in the storage's time zone. It has sections for general data, new, updated and
        /// removed entities; the trouble messages go only to the system event log.
        /// </summary>
        [SuppressMessage("ReSharper", "PossibleMultipleEnumeration")]
        private void WriteResultReport(string folderPath, CultureInfo importCulture, IEnumerable<IEntity> originalExportedEntities, IEnumerable<IEntity> newEntities, IEnumerable<IEntity> changedEntities, IEnumerable<IEntity> removedEntities, IEnumerable<string> troubleMessages)
        {
            if (string.IsNullOrEmpty(folderPath))
            {
                return;
            }
            DateTime timeZoneNow = CommonUtility.TimeZoneNow(StorageUtility.GetStorageTimeZone(base.Storage));
            using SimpleRtfFileGenerator rtfFileGenerator = new SimpleRtfFileGenerator(folderPath, timeZoneNow.ToString("yyyy-MM-dd_HH-mm-ss") + "_Excel-Import-Protocol", ".pdf");
            rtfFileGenerator.WriteTitle(BaseResources.Info_MassDataImport, 32);
            rtfFileGenerator.WriteHeader(BaseResources.Info_GeneralInformation, 28);
            rtfFileGenerator.WriteStandard(string.Format(BaseResources.Info_Date, timeZoneNow.ToString("d")));
            rtfFileGenerator.WriteStandard(string.Format(BaseResources.Info_Time, timeZoneNow.ToShortTimeString()));
            if (base.Storage is ApplicationLayerStorage applicationLayerStorage)
            {
                // User and storage names are written only when the plugin's storage is an
                // ApplicationLayerStorage.
                rtfFileGenerator.WriteStandard(string.Format(BaseResources.Info_User, applicationLayerStorage.CurrentUserEntity?.GetDisplayName()));
                rtfFileGenerator.WriteStandard(string.Format(BaseResources.Info_Storage, applicationLayerStorage.Context?.Name));
            }
            rtfFileGenerator.WriteHeader(BaseResources.Info_NewObject, 28);
            rtfFileGenerator.WriteLines(from x in newEntities
                                        select x.GetAttributeValue<string>("AT_NAME", importCulture));
            if (newEntities.IsEmpty())
            {
                rtfFileGenerator.WriteStandard(BaseResources.Info_NoNewObjects);
            }
            rtfFileGenerator.WriteHeader(BaseResources.Info_UpdatedObjects, 28);
            // Updated entities are named by "AT_NAME" in the import culture; when that is empty,
            // the name is taken from the originally exported entity with the same origin key.
            foreach (IEntity entity in changedEntities)
            {
                string entityName = entity.GetAttributeValue<string>("AT_NAME", importCulture);
                if (string.IsNullOrEmpty(entityName))
                {
                    IEntity originalExportedEntity = originalExportedEntities.FirstOrDefault((IEntity x) => x.OriginKey.Equals(entity.OriginKey));
                    if (originalExportedEntity != null)
                    {
                        entityName = originalExportedEntity.GetAttributeValue<string>("AT_NAME", importCulture);
                    }
                }
                rtfFileGenerator.WriteLines(new[] { entityName });
            }
            if (changedEntities.IsEmpty())
            {
                rtfFileGenerator.WriteStandard(BaseResources.Info_NoUpdatadObjects);
            }
            // An entity counts as no longer in use when all of its shapes build structure, which
            // All also answers true for an entity without shapes.
            List<IEntity> notInUse = removedEntities.Where((IEntity x) => x.GetShapesOfEntity().All((IShape s) => s.IsStructureBuilding())).ToList();
            rtfFileGenerator.WriteHeader(BaseResources.Info_OldObsoleteObjectsNoLongerInUse, 28);
            rtfFileGenerator.WriteLines(from x in notInUse
                                        select x.GetAttributeValue<string>("AT_NAME", importCulture));
            if (notInUse.IsEmpty())
            {
                rtfFileGenerator.WriteStandard(BaseResources.Info_NoOldObsoleteObjectsNoLongerInUse);
            }
            rtfFileGenerator.WriteHeader(BaseResources.Info_OldObsoleteObjectsStillInUse, 28);
            // Every removed entity not in the first list goes into the still-in-use section.
            IEnumerable<IEntity> detachedOldEntities = removedEntities.Where((IEntity x) => !notInUse.Contains(x));
            rtfFileGenerator.WriteLines(from x in detachedOldEntities
                                        select x.GetAttributeValue<string>("AT_NAME", importCulture));
            if (detachedOldEntities.IsEmpty())
            {
                rtfFileGenerator.WriteStandard(BaseResources.Info_NoOldObsoleteObjectsStillInUse);
            }
            // Repeated messages are written once, each on its own tab-indented line.
            LoggingUtility.LogInformation(ExternalServices.SystemEventLog, 0, "Trouble messages during import: \n\t{troubleMessages}", string.Join("\n\t", troubleMessages.Distinct()));
        }
    }
}
