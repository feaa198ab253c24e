/*
 * Imports rows of freely laid-out Excel workbooks into the repository as items, attribute values
 * and connections, driven by a second workbook in which each worksheet is one import
 * configuration. DoImport reads the plugin settings, copies both files locally and, for every
 * active configuration sheet, parses its GLOBAL, SELECTIONFILTER, COLUMNS and ATTRIBUTEVALUEREF
 * sections. It then walks the data sheet row by row through ImportRow, which finds or creates
 * predecessor, successor and self items by identity columns and writes the other values, making
 * new versions of read-only items where needed. After each sheet, collected override-append values
 * are written and either stale connections are deleted or hierarchy parents are changed. After all
 * sheets, imported items may be released and older items of the same origin expired, the
 * transaction is committed and an optional report is written.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Evvitor.Base.Framework;
using Evvitor.Base.Framework.BusinessObjects;
using Evvitor.Base.Framework.Configuration;
using Evvitor.Base.Framework.FrameworkServices.BusinessObjects;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Permissions;
using Evvitor.Base.Framework.FrameworkServices.Plugins;
using Evvitor.Base.Framework.FrameworkServices.Services;
using Evvitor.Base.Framework.FrameworkServices.Storage.ApplicationLayer;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Method;
using Evvitor.Base.Framework.Services;
using Evvitor.Base.Framework.Services.ContextService;
using Evvitor.Base.Framework.Storage;
using Evvitor.Base.Framework.Utilities;
using Evvitor.Base.OfficeUtilities;
using Evvitor.Base.OfficeUtilities.Configuration;
using Evvitor.Base.OfficeUtilities.XlFacade;
using Evvitor.Plugin.XlsSerialization.Properties;
using Syncfusion.Licensing;
using Syncfusion.XlsIO;
using AttributeDataType = Evvitor.Base.Framework.Method.AttributeDataType;
using BaseResources = Evvitor.Base.Resources;

namespace Evvitor.Plugin.XlsSerialization
{
	/// <summary>
	/// Exchanges xl files that are not in a defined format (other than the xls import configuration)
	/// and includes:
	/// - In the import file, value filters and reference lists can be used to map improper data to storage-valid data/items
	/// - cxn items can be imported if predecessor and successor can be found
	/// </summary>
	[DiscoverablePlugin("PlainXlsImporter")]
	[LocalizedDisplayName("de", "Evvitor® Einfacher XLS-Importer")]
	[LocalizedDisplayName("en", "Evvitor® Plain XLS-Importer")]
	public partial class PlainXlsImporter : SimpleImporter
	{
		/// <summary>
		/// Flags of one report-table row: NewVersion for diagrams touched by an item that got a new
		/// version, Expired for diagrams touched by an obsolete item still in use.
		/// CollectAffectedDiagrams ORs them, so one diagram can carry both flags (value 3).
		/// </summary>
		[Flags]
		private enum ObjectStatus
		{
			None	 = 0,
			NewVersion	= 1,
			Expired		= 2
		}

		/// <summary>
		/// Mutable holder for the status, needed because the Tuple stored in the table dictionary
		/// is read-only; CollectAffectedDiagrams changes the flags through this reference when a
		/// diagram and container pair is met again.
		/// </summary>
		private class ObjectStatusWrapper
		{ 
			public ObjectStatus ObjectStatus { get; set; } 
		}

		/// <summary>
		/// Root item settings of one configuration sheet: the resolved root item (null when none is
		/// configured or found) plus its configured class, type, connection type and which row item
		/// (PREDECESSOR, SELF or SUCCESSOR) is connected to it.
		/// </summary>
		private class RootItemInfo
		{
			public RootItemInfo(IItem item, string itemClass, string itemType, string connection, string connectedChildIndicator)
			{
				Item = item;
				ItemClass = itemClass;
				ItemType = itemType;
				Connection = connection;
				ConnectedChildIndicator = connectedChildIndicator;
			}

			public IItem Item { get; set; }
			public string ItemClass { get; set; }
			public string ItemType { get; set; }
			public string Connection { get; set; }
			public string ConnectedChildIndicator { get; set; }
		}
		
		/// <summary>
		/// One connection recorded during a sheet, with its two ends. The connection type is copied
		/// when the triple is built, and IsRootConnection marks links to the root item;
		/// EnsureSelfExists, CanCreateRootConnection and HaveConnectionsChanged read these triples
		/// to enforce the multiplicity options and to find stale connections.
		/// </summary>
		private class ObjCxnObjTriple
		{
			public ObjCxnObjTriple(IItem source, IItem connection, IItem target, bool isRootConnection = false)
			{
				Source = source;
				Connection = connection;
				ConnectionType = connection.Type;
				Target = target;
				IsRootConnection = isRootConnection;
			}

			public IItem Source { get; set; }
			public IItem Target { get; set; }
			public IItem Connection { get; set; }
			public string ConnectionType { get; set; }
			public bool IsRootConnection { get; set; }
		}

		/// <summary>
		/// Settings of one COLUMNS entry, built once per configuration sheet in DoImport. The class
		/// has no equality override, so instances serve as dictionary keys by reference, both in
		/// ImportRow's value map and in the override-append collection.
		/// </summary>
		private class ImportColumnInfo
		{
			/// <summary>
			/// Position of the entry among all COLUMNS entries, including the ignored ones without
			/// ColumnName or Scheme.
			/// </summary>
			public int EntryIndex { get; set; }
			public string EntryName { get; set; }
			/// <summary>
			/// Header names joined by ';'; ImportRow looks up each one and passes their cells, in
			/// this order, as the arguments of the Scheme format string held in
			/// AttributeValueFormat.
			/// </summary>
			public string AttributeValueColumns { get; set; }
			public string AttributeValueFormat { get; set; }

			public bool IsIdentityAttribute { get; set; }
			public bool IsRequiredForImport { get; set; }

			public string ValueSource { get; set; }
			public string ValueFilter { get; set; }
			public string AttributeType { get; set; }
			public string AttributeKind { get; set; }
			/// <summary>
			/// Raw UnderlayingItem text; GetUnderlayingItem maps it to PREDECESSOR, SUCCESSOR or,
			/// for anything else including empty, SELF.
			/// </summary>
			public string CurrentItemIndicator { get; set; }
			/// <summary>
			/// Both behaviours take OVERRIDE, RETAIN or APPEND(separator); SetAttributeValue uses
			/// the first one when the row is the first in this sheet to meet an existing item, and
			/// the additional one on later rows and on newly created items.
			/// </summary>
			public string FirstAccessBehaviour { get; set; }
			public string AdditionalAccessBehaviour { get; set; }
			/// <summary>
			/// Allowed ATTRIBUTEVALUEREF entry names for a SELECTION column; empty when the column
			/// lists none, in which case no display text can be translated.
			/// </summary>
			public IEnumerable<string> SelectionValues { get; set; }
		}

		/// <summary>
		/// Relation settings of one configuration sheet: what the self, predecessor and successor
		/// items are, whether a row describes a parent-child hierarchy instead of a connection, and
		/// the three options that limit how many connections one end may have.
		/// </summary>
		private class ItemRelationInfo
		{
			public string SelfItemClass { get; set; }
			public string SelfItemKind { get; set; }
			public string SelfItemType { get; set; }
			public bool IsHierarchyRelation { get; set; }

			public string PredecessorItemKind { get; set; }
			public string PredecessorItemType { get; set; }

			public string SuccessorItemKind { get; set; }
			public string SuccessorItemType { get; set; }

			/// <summary>
			/// When SourceToMultipleTargetRelationsSupported is false, EnsureSelfExists rejects a
			/// row whose predecessor is already connected to another successor in this sheet;
			/// TargetFromMultipleSourceRelationsSupported does the same for a successor, and
			/// TargetDeleteDifferentOldSourceRelations deletes stored connections into the
			/// successor from other predecessors.
			/// </summary>
			public bool SourceToMultipleTargetRelationsSupported { get; set; }
			public bool TargetFromMultipleSourceRelationsSupported { get; set; }
			public bool TargetDeleteDifferentOldSourceRelations { get; set; }
		}

		/// <summary>
		/// Values of columns with FirstAccessBehaviour OVERRIDE and AdditionalAccessBehaviour
		/// APPEND, keyed by element container (or the item itself), column and culture, in row
		/// order. SetAttributeValue fills it and HandleOverrideAppendAttributes joins each list and
		/// writes it once after the rows of a sheet.
		/// </summary>
		private readonly Dictionary<IItem, Dictionary<ImportColumnInfo, Dictionary<CultureInfo, List<string>>>>
			_overrideAppendAttributeList =
				new Dictionary<IItem, Dictionary<ImportColumnInfo, Dictionary<CultureInfo, List<string>>>>();

		/// <summary>
		/// Import name from the GLOBAL section of the first active configuration sheet; later
		/// sheets with another name only log a warning. It becomes the OriginApp of created items,
		/// the prefix of the report file name and the filter GetDelta uses to pick items to expire.
		/// </summary>
		private string _originApp;

		/// <summary>
		/// Runs once before the type is first used, so the XlsIO license is registered before
		/// DoImport opens any ExcelEngine.
		/// </summary>
		static PlainXlsImporter()
		{
			SyncfusionLicenseProvider.RegisterLicense("YOUR_SYNCFUSION_LICENSE_KEY");
		}

		public override bool IsUpdateImportSupported
		{
			get { return true; }
		}

		/// <summary>
		/// Describes the five settings the host shows for this plugin, serialized as XML;
		/// ReadSettings reads them back by the same names.
		/// </summary>
		public override string GetDefaultSettings()
		{
			SettingsBuilder builder = new SettingsBuilder();

			Setting configFile = builder.AddNewSetting("PlainXlsImportConfigFilePath");
			configFile.SetSettingType(SettingType.CreateFilePathType(false, "*", @"*.xls;*.xlst;*.xlsm;*.xlsx"));
			configFile.CategoryPath = Resources.SETTINGS_CATEGORY_GENERAL;
			configFile.DisplayName = Resources.SETTINGS_DISPLAYNAME_IMPORTCONFIGFILEPATH;
			configFile.IsRequired = true;

			// The data file can be uploaded through the web client; the configuration file is
			// chosen by path only.
			Setting importFile = builder.AddNewSetting("ImportFilePath");
			importFile.SetSettingType(SettingType.CreateFilePathType(false, "*", @"*.xls;*.xlst;*.xlsm;*.xlsx", SettingType.WebHandlingType.Upload));
			importFile.CategoryPath = Resources.SETTINGS_CATEGORY_GENERAL;
			importFile.DisplayName = Resources.SETTINGS_DISPLAYNAME_IMPORTFILEPATH;
			importFile.IsRequired = true;

			Setting importFileReportOutputFolder = builder.AddNewSetting("ImportReportOutputPath");
			importFileReportOutputFolder.SetSettingType(SettingType.CreateFolderPathType(SettingType.WebHandlingType.AllDrives));
			importFileReportOutputFolder.CategoryPath = Resources.SETTINGS_CATEGORY_GENERAL;
			importFileReportOutputFolder.DisplayName = Resources.SETTINGS_DISPLAYNAME_IMPORTREPORTOUTPUTPATH;
			importFileReportOutputFolder.IsRequired = false;

			// Free text of item types whose older items may be expired; ReadSettings splits it on
			// spaces, commas and periods.
			Setting items = builder.AddNewSetting("ImportableItemTypes");
			items.SetSettingType(SettingType.CreateTextType(false));
			items.CategoryPath = Resources.SETTINGS_CATEGORY_GENERAL;
			items.DisplayName = Resources.SETTINGS_DISPLAYNAME_IMPORTABLEITEMTYPES;
			items.IsRequired = false;

			// Off by default, so release runs sequentially in one thread unless the user opts in.
			Setting useParallelRelease = builder.AddNewSetting("UseParallelRelease");
			useParallelRelease.SetSettingType(SettingType.CreateOptionType("UseParallelRelease"));
			useParallelRelease.IsRequired = false;
			useParallelRelease.CategoryPath = Resources.SETTINGS_CATEGORY_GENERAL;
			useParallelRelease.DisplayName = Resources.SETTINGS_DISPLAYNAME_PARALLEL_RELEASE;
			useParallelRelease.Value = bool.FalseString;

			return builder.ToXml("PlainXlsImporter");
		}

		/// <summary>
		/// Runs the whole import inside one transaction and returns false on invalid settings, an
		/// invalid configuration sheet or any exception. The lists declared below collect created
		/// items, created versions, found items and the messages of skipped rows. The order of
		/// steps matters: all sheets are imported before release, expiry compares against
		/// everything imported, and the report is written only after the commit.
		/// </summary>
		protected override bool DoImport()
		{
			string configurationFilePath;
			string importFilePath;
			bool useParallelRelease;
			string[] importableTypes;
			string reportFolderPath;

			if (!ReadSettings(out configurationFilePath, out importFilePath, out importableTypes, out reportFolderPath, out useParallelRelease))
			{
				return false;
			}

			// The paths of the user's own files, which the finally block must not delete.
			string sourceConfigurationFilePath = configurationFilePath;
			string sourceImportFilePath = importFilePath;

			// need priviliged token to get fancy items
			ContextToken = ContextToken.CreatePrivilegedContextToken(ContextToken);

			try
			{
				// newItems and newVersionItems span all sheets, so an item created by an earlier
				// sheet is not counted as a first access by a later one; items found in storage
				// are tracked per sheet and merged into updatedItems after each sheet.
				List<IItem> newItems = new List<IItem>();
				List<IItem> newVersionItems = new List<IItem>();
				List<IItem> updatedItems = new List<IItem>();
				List<string> troubleItems = new List<string>();
				// Stays empty unless expiry runs; the report then lists what ExpireOldEntities
				// returned.
				IEnumerable<IEntity> oldObjects = Enumerable.Empty<IEntity>();

				// Both come from the privileged context set above and are passed down as the
				// release behaviour and user for version lookup, release and expiry.
				ReleaseCycleBehaviourBase releaseBehaviour = ContextToken.Context.Behaviours.ReleaseBehaviour;
				IUser systemUser = ContextToken.Context.Storage.GetSystemUser();
				// Permission recalculation is suspended and all storage changes share one
				// transaction; the configuration workbook stays open for the whole loop because
				// each of its worksheets is parsed inside it.
				using (new PermissionRecalculationIgnoringScope(ContextToken.Context))
				using (TransactionScope transactionScope = new TransactionScope(Storage))
				using (XlApplication configApplication = XlApplication.CreateXlApplication(true))
				{
					// Both paths are passed by ref and come back as local temporary copies. The
					// finally block deletes them once they no longer name the user's files.
					IEnumerable<XlWorksheet> wrkSheetCfgs = PrepareImportFilesAndGetConfiguration(configApplication, ref configurationFilePath, ref importFilePath);
					if (wrkSheetCfgs == null)
					{
						LogError(Resources.MSG_UNABLE_TO_ACCESS_CONFIGURATION, configurationFilePath);
						return false;
					}

					// Each becomes true when any active sheet asks for it, since per-sheet values
					// are ORed in below; sheets older than version 5.8 always ask for both.
					bool releaseImportedElements = false;
					bool expireOldElements = false;

					// Each worksheet of the configuration workbook is one import configuration
					// with its own data sheet, columns and relation settings, processed in
					// workbook order.
					foreach (XlWorksheet configWorksheet in wrkSheetCfgs)
					{
						string itemType;
						string rootItemType;
						string rootItemClass;
						string rootItemConnection;
						string rootItemConnectedChild;
						string rootItemOriginKey;
						string itemClass;
						string itemKind;
						string predecessorItemKind;
						string predecessorItemType;
						string successorItemKind;
						string successorItemType;
						bool sourceToMultipleTargetRelationsSupported;
						bool targetFromMultipleSourceRelationsSupported;
						bool targetDeleteDifferentOldSourceRelations;
						int dataSheetIndex;
						int headerRow;
						int firstDataRowIndex;
						Configuration config;
						IEnumerable<CultureInfo> cultures;
						bool deactivated;
						bool isHierarchyRelation;
						bool curReleaseImportedElements;
						bool curExpireOldElements;

						// A false result means an invalid sheet and aborts the whole import before
						// the commit, even when earlier sheets were already imported.
						if (!GetConfiguration(configWorksheet, out itemType, out rootItemType, out rootItemClass, out rootItemConnection, out rootItemConnectedChild, out rootItemOriginKey,
											  out itemClass, out itemKind, out predecessorItemKind, out predecessorItemType, out successorItemKind, out successorItemType, out sourceToMultipleTargetRelationsSupported, out targetFromMultipleSourceRelationsSupported, out targetDeleteDifferentOldSourceRelations, out dataSheetIndex, out headerRow, out firstDataRowIndex, out config, out cultures, out deactivated, out isHierarchyRelation, out curReleaseImportedElements, out curExpireOldElements))
						{
							return false;
						}

						if (deactivated)
						{
							LogInformation("Skipped disabled configuration sheet {Name}", configWorksheet.Name);
							continue;
						}

						// Only active sheets reach this point, so a deactivated sheet never turns
						// release or expiry on.
						releaseImportedElements |= curReleaseImportedElements;
						expireOldElements |= curExpireOldElements;

						// The root item is optional: it is looked up by origin key first and by
						// type second, and when neither finds it the rows are imported without a
						// root connection.
						IItem rootItem = null;
						if (!string.IsNullOrEmpty(rootItemOriginKey))
						{
							// Should yield at most 1 item
							rootItem = StorageUtility.LoadByOriginKey<IItem>(Storage, rootItemOriginKey);
						}
						// Fallback: if no origin key was given or the item is not found with an origin key
						if (!string.IsNullOrEmpty(rootItemType) && rootItem == null)
						{
							// Takes the first visible item of the root type; with several such
							// items the choice depends on the order FindEntities returns.
							rootItem = StorageFindEntitiesUtility.FindEntities(Storage, new[] {rootItemType}, null, LastVersionStrategy.DoNotDetect, PermissionType.ShowElement).OfType<IItem>().FirstOrDefault();
							if (rootItem == null)
							{
								LogWarning(Resources.MSG_NO_ROOT_ITEM_FOUND, rootItemType);
							}
						}

						RootItemInfo rootItemInfo = new RootItemInfo(rootItem, rootItemClass, rootItemType, rootItemConnection, rootItemConnectedChild);

						ItemRelationInfo itemRelationInfo = new ItemRelationInfo
															{
																SelfItemClass = itemClass,
																SelfItemKind = itemKind,
																SelfItemType = itemType,
																IsHierarchyRelation = isHierarchyRelation,
																PredecessorItemKind = predecessorItemKind,
																PredecessorItemType = predecessorItemType,
																SuccessorItemKind = successorItemKind,
																SuccessorItemType = successorItemType,
																SourceToMultipleTargetRelationsSupported = sourceToMultipleTargetRelationsSupported,
																TargetFromMultipleSourceRelationsSupported = targetFromMultipleSourceRelationsSupported,
																TargetDeleteDifferentOldSourceRelations = targetDeleteDifferentOldSourceRelations
															};

						// Only logs a warning; the sheet is imported with the configured relation
						// setting either way.
						LogPossibleMisconfiguration(predecessorItemType, successorItemType, config, isHierarchyRelation);

						List<ImportColumnInfo> columnInfos = new List<ImportColumnInfo>();

						// Each COLUMNS entry becomes one ImportColumnInfo; entries without
						// ColumnName or Scheme are ignored, so a blank entry in the sheet has no
						// effect.
						Section section = config.GetSection(@"COLUMNS");
						for (int i = 0; i < section.EntryNames.Count; i++)
						{
							string entryName = section.EntryNames[i];
							string attributeValueColumns = section.GetEntry(entryName).GetValue(@"ColumnName").Trim();
							string attributeValueFormat = section.GetEntry(entryName).GetValue(@"Scheme").Trim();

							if (!string.IsNullOrEmpty(attributeValueColumns) && !string.IsNullOrEmpty(attributeValueFormat))
							{
								string isIdentityAttributeTmp = section.GetEntry(entryName).GetValue(@"Identity");
								string isRequiredTmp = section.GetEntry(entryName).GetValue(@"RequiredForImport");
								// Only the exact text 1, after trimming, turns these flags on;
								// TRUE, yes or 0 all mean off.
								bool isIdentityAttribute = isIdentityAttributeTmp.Trim() == @"1";
								bool isRequiredForImport = isRequiredTmp.Trim() == @"1";

								string valueSource = section.GetEntry(entryName).GetValue(@"ValueSource");
								string valueFilter = section.GetEntry(entryName).GetValue(@"ValueFilter");
								string attributeType = section.GetEntry(entryName).GetValue(@"AttributeType").Trim();
								string attributeKind = section.GetEntry(entryName).GetValue(@"AttributeKind").Trim();
								// An unset kind is treated as TEXT, so ImportRow converts the
								// value with the data type of the attribute type rather than
								// through the reference list.
								if (string.IsNullOrEmpty(attributeKind))
								{
									// default to text...hmmm
									attributeKind = @"TEXT";
								}

								IEnumerable<string> allowedSelectionValues = Enumerable.Empty<string>();
								// AttributeValueRef lists the allowed reference entries separated
								// by ';', e.g. A;B;C gives three names; it is read only for
								// SELECTION columns.
								if (attributeKind.Equals("SELECTION") && !string.IsNullOrEmpty(section.GetEntry(entryName).GetValue(@"AttributeValueRef")))
								{
									allowedSelectionValues = section.GetEntry(entryName).GetValue(@"AttributeValueRef").Split(';');
								}

								string currentItemIndicator = section.GetEntry(entryName).GetValue("UnderlayingItem");
								string firstAccessBehaviour = section.GetEntry(entryName).GetValue("FirstAccessBehaviour").Trim();
								string additionalAccessBehaviour = section.GetEntry(entryName).GetValue("AdditionalAccessBehaviour").Trim();

								ImportColumnInfo importColumnInfo = new ImportColumnInfo
																	{
																		EntryIndex = i,
																		EntryName = entryName,
																		AttributeValueColumns = attributeValueColumns,
																		AttributeValueFormat = attributeValueFormat,

																		IsIdentityAttribute = isIdentityAttribute,
																		IsRequiredForImport = isRequiredForImport,

																		ValueSource = valueSource,
																		ValueFilter = valueFilter,

																		AttributeType = attributeType,
																		AttributeKind = attributeKind,
																		CurrentItemIndicator = currentItemIndicator,
																		FirstAccessBehaviour = firstAccessBehaviour,
																		AdditionalAccessBehaviour = additionalAccessBehaviour,
																		SelectionValues = allowedSelectionValues
																	};

								columnInfos.Add(importColumnInfo);
							}
						}

						// TRACK the created connections for the current configuration sheet
						List<ObjCxnObjTriple> connectionTriples = new List<ObjCxnObjTriple>();

						// Each configuration sheet opens the data workbook anew and disposes the
						// engine after the sheet, so several sheets can read different data sheets
						// of the same file.
						using (ExcelEngine xlEngine = new ExcelEngine())
						{
							// importFilePath is the local copy made by
							// PrepareImportFilesAndGetConfiguration, not the user's file.
							IWorkbook excelDataWorkbook = xlEngine.Excel.Workbooks.Open(importFilePath);
							// DataSheet is 1-based in the configuration while XlsIO worksheets are
							// 0-based; DataSheet 1 selects Worksheets[0].
							IWorksheet excelDataWorksheet = excelDataWorkbook.Worksheets[dataSheetIndex - 1];

							// Ensure calculations (functions) of the .xls template are enabled
							try
							{
								// Needed by ReadCellValue, which reads CalculatedValue for cells
								// whose value starts with =; a failure here only logs a warning
								// and the import goes on.
								excelDataWorksheet.EnableSheetCalculations();
							}
							catch (Exception exception)
							{
								LogWarning("The sheet calculations could not be enabled. {0}", exception.Message);
								LoggingUtility.LogException(exception);
							}

							// Columns of the header row that hold any text; only their maximum is
							// used, to bound the emptiness test of each data row. A header row
							// without text makes Max throw, and the outer catch then fails the
							// import.
							IEnumerable<int> indexList = excelDataWorksheet.Rows[headerRow - 1].Columns
															.Where(x => !string.IsNullOrEmpty(x.Value)).Select(x => x.Column);

							int numberOfImportedRows = 0;
							int numberOfMissedRows = 0;
							// Data rows start at FirstDataRow and end after three empty rows in a
							// row; a non-empty visible row resets the count to zero.
							int rowCounter = firstDataRowIndex;
							int headerEmptyRowCounter = 0;
							// Collects the items of this sheet that ImportRow found in storage;
							// they are merged into updatedItems after the sheet and are the
							// candidates HandleOldConnections checks.
							List<IItem> nonImportRelevantContainers = new List<IItem>();

							// Compares primary keys by the element container of the loaded entity,
							// so all versions of one element count as one key. Example: child
							// versions v1 and v2 of container C hash and compare as C, so a later
							// row for v2 overwrites the parent stored for v1.
							IEqualityComparer<IPrimaryKey> versionIgnorePrimaryKeyComparer =
								new GenericEqualityComparer<IPrimaryKey>(
									(k1, k2) =>
									{
										IEntity entity1 = k1.Load() as IEntity;
										IEntity entity2 = k2.Load() as IEntity;

										IEntity entity1Container = releaseBehaviour.GetElementContainer(entity1) ?? entity1;
										IEntity entity2Container = releaseBehaviour.GetElementContainer(entity2) ?? entity2;

										return entity1Container.PrimaryKey.Equals(entity2Container.PrimaryKey);
									},
									k =>
									{
										IEntity entity = k.Load() as IEntity;
										IEntity container = releaseBehaviour.GetElementContainer(entity);
										return (container ?? entity).PrimaryKey.GetHashCode();
									});

							// Maps each child key to its parent key for hierarchy sheets; with the
							// comparer above one entry exists per child element and the last row
							// naming it wins.
							Dictionary<IPrimaryKey, IPrimaryKey> hierarchyRelationsDict =
								new Dictionary<IPrimaryKey, IPrimaryKey>(versionIgnorePrimaryKeyComparer);

							while (headerEmptyRowCounter < 3)
							{
								// A row is empty when every cell from column 1 to the last filled
								// header column is empty.
								bool isRowEmpty = excelDataWorksheet.Range[rowCounter, 1, rowCounter, indexList.Max()].Cells.All(x => string.IsNullOrEmpty(x.Value));
								if (isRowEmpty)
								{
									headerEmptyRowCounter++;
								}
								else
								{
									// Hidden rows (height 0) are passed over without importing
									// them and without touching the empty-row count.
									if (excelDataWorksheet.Range[rowCounter, 1, rowCounter, indexList.Max()].EntireRow.RowHeight > 0)
									{
										headerEmptyRowCounter = 0;
										// The result only feeds local counters; a skipped row has
										// already logged its reason and added it to troubleItems.
										if (ImportRow(excelDataWorksheet, headerRow, rowCounter, config,
													  cultures, rootItemInfo, itemRelationInfo, columnInfos,
													  newItems, newVersionItems, nonImportRelevantContainers, troubleItems,
													  connectionTriples, releaseBehaviour, hierarchyRelationsDict))
											numberOfImportedRows++;
										else
											numberOfMissedRows++;
									}
								}

								rowCounter++;
							}

							// Runs after all rows, because the OVERRIDE-then-APPEND values of an
							// item must all be collected before the joined value is written.
							HandleOverrideAppendAttributes(releaseBehaviour, newVersionItems);

							// Hierarchy sheets record no connection triples, so stale-connection
							// cleanup only applies to connection sheets; hierarchy sheets instead
							// apply the collected parent changes.
							if (!isHierarchyRelation)
							{
								HandleOldConnections(nonImportRelevantContainers, connectionTriples, itemRelationInfo, releaseBehaviour);
							}
							else
							{
								UpdateHierarchy(hierarchyRelationsDict);
							}

							// the items found in storage during this sheet count as updated items
							updatedItems.AddRange(nonImportRelevantContainers);
						}
					}

					// release imported items?
					if (releaseImportedElements)
					{
						// Releases new and found items, not the separately listed new versions;
						// ReleaseImportedEntity resolves each item to its latest version before
						// setting the state.
						ReleaseImportedEntities(useParallelRelease, newItems, updatedItems, releaseBehaviour, systemUser);
					}

					if (expireOldElements)
					{
						// Runs after release and only sees items this run neither created,
						// versioned nor found, so nothing imported here is expired.
						oldObjects = ExpireOldEntities(importableTypes, newItems, newVersionItems, updatedItems, releaseBehaviour, systemUser);
					}

					AddImportedEntities(newItems);
					AddImportedEntities(newVersionItems);
					AddImportedEntities(updatedItems);

					LogInformation("Start saving data to storage");

					// Only reached without an exception; every early return false above leaves the
					// transaction without a Commit call.
					transactionScope.Commit();
				}

				// The report is written after the commit and outside the transaction; an exception
				// while writing it is still caught below and makes the import return false.
				LogInformation("Writing report file");

				// write project letter
				WriteResultReport(reportFolderPath, newItems, newVersionItems, updatedItems, oldObjects, troubleItems, releaseBehaviour);

				return true;
			}
			catch (Exception exception)
			{
				// Any exception from a sheet, a row or the report ends here; the message goes to
				// the user log and the import reports failure.
				LoggingUtility.LogException(exception);
				LogError(exception.Message);

				// catch all exception, log it to server and display an info message to user
				return false;
			}
			finally
			{
				try
				{
					// Removes the temporary copies made during preparation; a path not yet replaced by
					// its copy is left alone. A failure here is logged and never changes the result.
					if (!string.IsNullOrEmpty(configurationFilePath) && configurationFilePath != sourceConfigurationFilePath && File.Exists(configurationFilePath)) File.Delete(configurationFilePath);
					if (!string.IsNullOrEmpty(importFilePath) && importFilePath != sourceImportFilePath && File.Exists(importFilePath)) File.Delete(importFilePath);
				}
				catch (Exception e)
				{
					LoggingUtility.LogException(e);
					// Hides exception!
				}
			}
		}
		/// <summary>
		/// Reads the serialized settings back and decodes the two file paths, which are required;
		/// importable types and report folder are optional and null when unset. Example:
		/// ImportableItemTypes 'A, B' splits on space, comma and period into A, an empty entry and
		/// B.
		/// </summary>
		private bool ReadSettings(out string configurationFilePath, out string importFilePath, out string[] importableTypes, out string reportFolderPath, out bool useParallelRelease)
		{
			configurationFilePath = string.Empty;
			importFilePath = string.Empty;
			useParallelRelease = false;

			SettingsBuilder currentSettings = new SettingsBuilder();
			currentSettings.FromXml(Settings);
			SettingCollection settingCollection = currentSettings.ToSettingCollection();

			Setting configSetting = settingCollection.GetSetting("PlainXlsImportConfigFilePath");
			Setting importSetting = settingCollection.GetSetting("ImportFilePath");
			Setting importableTypesSetting = settingCollection.GetSetting("ImportableItemTypes");
			Setting reportOutputPathSetting = settingCollection.GetSetting("ImportReportOutputPath");
			Setting useParallelReleaseSetting = settingCollection.GetSetting("UseParallelRelease");

			importableTypes = (importableTypesSetting != null && !string.IsNullOrEmpty(importableTypesSetting.Value))
					? importableTypesSetting.Value.Split(new[] { ' ', ',', '.' }) : null;
			reportFolderPath = (reportOutputPathSetting != null && !string.IsNullOrEmpty(reportOutputPathSetting.Value))
					? SettingType.DecodeFirstFolderPath(reportOutputPathSetting.Value) : null;

			// Check configuration file setting
			if (configSetting == null || string.IsNullOrEmpty(configSetting.Value))
			{
				LogError(Resources.MSG_NO_CONFIGFILE_SELECTED);
				return false;
			}

			configurationFilePath = SettingType.DecodeFirstFilePath(configSetting.Value);
			if (string.IsNullOrEmpty(configurationFilePath))
			{
				LogError(Resources.MSG_NO_CONFIGFILE_SELECTED);
				return false;
			}

			// Check import file setting
			if (importSetting == null || string.IsNullOrEmpty(importSetting.Value))
			{
				LogError(Resources.MSG_NO_IMPORTFILE_SELECTED);
				return false;
			}

			importFilePath = SettingType.DecodeFirstFilePath(importSetting.Value);
			if (string.IsNullOrEmpty(importFilePath))
			{
				LogError(Resources.MSG_NO_IMPORTFILE_SELECTED);
				return false;
			}

			// A missing or unparseable value leaves parallel release off, since TryParse writes
			// false on failure.
			bool.TryParse(useParallelReleaseSetting?.Value, out useParallelRelease);

			return true;
		}
		/// <summary>
		/// Replaces both paths with local temporary copies made by the current context's file
		/// system behaviour, so the caller can delete them later, then opens the configuration copy
		/// and returns its worksheets in order. Without a context or behaviour both paths become
		/// null.
		/// </summary>
		private static IEnumerable<XlWorksheet> PrepareImportFilesAndGetConfiguration(XlApplication configApplication, ref string configurationFilePath, ref string importFilePath)
		{
			IContext context = ServiceLocator.Current.GetService<IContextService>()?.Current;
			IFileSystemBehaviour fileSystemBehaviour = context?.Behaviours?.FileSystemBehaviour;

			configurationFilePath = fileSystemBehaviour?.CreateLocalTempCopy(configurationFilePath);
			importFilePath = fileSystemBehaviour?.CreateLocalTempCopy(importFilePath);

			XlWorkbook configWorkbook = configApplication.OpenWorkbook(configurationFilePath, true);

			List<XlWorksheet> @return = new List<XlWorksheet>();
			// Worksheet indexes of XlApplication start at 1, hence the loop from 1 to
			// WorksheetCount inclusive.
			for (int i = 1; i <= configWorkbook.WorksheetCount; i++)
			{
				@return.Add(configWorkbook.GetWorksheetByIndex(i));
			}
			return @return;
		}

		/// <summary>
		/// Adds a report-table entry for every diagram showing the element container or any of its
		/// versions. Association diagrams are replaced by the entity they belong to, and
		/// structure-building shapes on association diagrams are left out. For NewVersion a diagram
		/// under release that is not released is skipped, for Expired one already expired; calls
		/// for items that are not element containers add nothing.
		/// </summary>
		private void CollectAffectedDiagrams(IItem containerEntity, ReleaseCycleBehaviourBase releaseBehaviour, ObjectStatus objectStatus, Dictionary<string, Tuple<IEntity, IItem, ObjectStatusWrapper>> tableEntries)
		{
			if (!releaseBehaviour.IsElementContainer(containerEntity))
			{
				return;
			}

			IUser systemUser = ContextToken.Context.Storage.GetSystemUser();
			foreach (IEntity entity in releaseBehaviour.GetVersionEntities(containerEntity, Role.Editor, systemUser).Concat(containerEntity.YieldThis()))
			{
				foreach (IDiagram diag in ((entity as IItem)?.GetShapes()?.Where(s => !s.IsStructureBuilding() || !s.Diagram.IsAssociationDiagram()))?.Select(s => s.Diagram).CheckNull())
				{
					IEntity diagramEntity = diag;

					if (diag.IsAssociationDiagram() && !diag.TryGetEntityFromAssociationDiagram(out diagramEntity))
					{
						continue;
					}

					if (objectStatus == ObjectStatus.NewVersion)
					{
						if (releaseBehaviour.GetReleaseCycleElementType(diagramEntity) != null && !releaseBehaviour.IsInStateCategoryReleased(diagramEntity))
						{
							continue;
						}
					}
					else if (objectStatus == ObjectStatus.Expired)
					{
						if (releaseBehaviour.GetReleaseCycleElementType(diagramEntity) != null && releaseBehaviour.IsInStateExpired(diagramEntity))
						{
							continue;
						}
					}

					// The key is diagram plus container, e.g. D|C; the same pair met for a new
					// version and for an expired item merges into one entry whose flags are ORed.
					string key = diagramEntity.PrimaryKey.ToKeyString() + "|" + containerEntity.PrimaryKey.ToKeyString();
					if (!tableEntries.ContainsKey(key))
					{
						tableEntries.Add(key, new Tuple<IEntity, IItem, ObjectStatusWrapper>(diagramEntity, containerEntity,
										  new ObjectStatusWrapper { ObjectStatus = objectStatus }));
					}
					else
					{
						// The tuple itself is read-only, so the status changes through the wrapper
						// it holds; writing the entry back stores the same tuple again.
						Tuple<IEntity, IItem, ObjectStatusWrapper> entry = tableEntries[key];
						entry.Item3.ObjectStatus |= objectStatus;
						tableEntries[key] = entry;
					}
				}
			}
		}

		#region WriteResultReport

		/// <summary>
		/// Writes the result report into folderPath and does nothing when no folder is configured.
		/// New, new-version and changed lists are reduced to GroupByContainer keys, so entities
		/// outside the release cycle are not listed there, and each element appears in one section
		/// only: new beats new version, which beats changed. Obsolete objects are split by whether
		/// a non-structure-building shape still shows them.
		/// </summary>
		private void WriteResultReport(string folderPath, IEnumerable<IEntity> newObjects, IEnumerable<IEntity> newVersionObjects, IEnumerable<IEntity> changedObjects, IEnumerable<IEntity> oldObjects, IEnumerable<string> troubleMessages, ReleaseCycleBehaviourBase releaseBehaviour)
		{
			if (string.IsNullOrEmpty(folderPath))
			{
				return; // no report file path configured
			}

			newObjects = GroupByContainer(newObjects, releaseBehaviour).Keys;
			newVersionObjects = GroupByContainer(newVersionObjects, releaseBehaviour).Keys;
			changedObjects = GroupByContainer(changedObjects, releaseBehaviour).Keys;

			newVersionObjects = newVersionObjects.Except(newObjects);
			changedObjects = changedObjects.Except(newObjects).Except(newVersionObjects).Where(e => !releaseBehaviour.IsElementContainer(e));

			CultureInfo culture = CultureInfo.CurrentUICulture;
			DateTime dateTimeNow = CommonUtility.TimeZoneNow(StorageUtility.GetStorageTimeZone(Storage));
			IMethod method = StorageUtility.GetFromApplicationLayerStorage(Storage, als => als.Context.Method);
			// True for entities that no diagram shows except through structure-building shapes;
			// those count as no longer in use, the rest of the obsolete objects as still in use.
			bool Filter(IEntity e) => !(e is IItem i && i.GetShapes().Any(s => !s.IsStructureBuilding()));

			// The file name is the import name, an underscore and the storage-local time in the
			// pattern yyyy-MM-dd_HH-mm; without an import name only the time is used, so two runs
			// in the same minute produce the same name.
			string fileName = (string.IsNullOrEmpty(_originApp) ? string.Empty : _originApp + @"_") + dateTimeNow.ToString(@"yyyy-MM-dd_HH-mm");
			using (SimpleRtfFileGenerator rtfGen = new SimpleRtfFileGenerator(folderPath, fileName, ".pdf"))
			{
				rtfGen.WriteTitle(BaseResources.Info_RepositoryImport);
				rtfGen.WriteHeader(BaseResources.Info_GeneralInformation, 28);
				rtfGen.WriteBulletPoint(string.Format(BaseResources.Info_Date, dateTimeNow.ToString(@"d")));
				rtfGen.WriteBulletPoint(string.Format(BaseResources.Info_Time, dateTimeNow.ToShortTimeString()));
				if (Storage is ApplicationLayerStorage storageApp)
				{
					rtfGen.WriteBulletPoint(string.Format(BaseResources.Info_User, storageApp.CurrentUserEntity?.GetDisplayName()));
					rtfGen.WriteBulletPoint(string.Format(BaseResources.Info_Storage, storageApp.Context?.Name));
				}
				rtfGen.WriteHeader(BaseResources.Info_ObjectsInformation, 28);
				rtfGen.WriteHeader(BaseResources.Info_NewObject, 24);
				WriteEntities(newObjects, culture, method, rtfGen, releaseBehaviour);
				if (newObjects.IsEmpty())
				{
					rtfGen.WriteStandard(BaseResources.Info_NoNewObjects);
				}
				rtfGen.WriteHeader(BaseResources.Info_NewVersion, 24);
				WriteEntities(newVersionObjects, culture, method, rtfGen, releaseBehaviour, true);
				if (newVersionObjects.IsEmpty())
				{
					rtfGen.WriteStandard(BaseResources.Info_NoNewVersion);
				}
				rtfGen.WriteHeader(BaseResources.Info_UpdatedObjects, 24);
				WriteEntities(changedObjects, culture, method, rtfGen, releaseBehaviour);
				if (changedObjects.IsEmpty())
				{
					rtfGen.WriteStandard(BaseResources.Info_NoUpdatadObjects);
				}
				List<IEntity> filtered = oldObjects.Where(Filter).ToList();
				List<IEntity> stillInUse = oldObjects.Except(filtered).ToList();
				rtfGen.WriteHeader(BaseResources.Info_OldObsoleteObjectsStillInUse, 24);
				WriteEntities(stillInUse, culture, method, rtfGen, releaseBehaviour);
				if (stillInUse.IsEmpty())
				{
					rtfGen.WriteStandard(BaseResources.Info_NoOldObsoleteObjectsStillInUse);
				}
				rtfGen.WriteHeader(BaseResources.Info_OldObsoleteObjectsNoLongerInUse, 24);
				WriteEntities(filtered, culture, method, rtfGen, releaseBehaviour);
				if (filtered.IsEmpty())
				{
					rtfGen.WriteStandard(BaseResources.Info_NoOldObsoleteObjectsNoLongerInUse);
				}
				// Adds the table of affected diagrams after all sections; it is written only when
				// at least one diagram was collected.
				WriteTableInformation(newVersionObjects, releaseBehaviour, culture, method, rtfGen, stillInUse);
			}
		}

		/// <summary>
		/// Builds one row per diagram and container pair collected from the new versions and the
		/// still-used obsolete objects. Column right edges step by 1300 twips, seven columns ending
		/// at 9100. Responsible person and author are read as origin keys of related entities and
		/// loaded for a display name and an e-mail address; a missing link leaves that text null.
		/// </summary>
		private void WriteTableInformation(IEnumerable<IEntity> newVersionObjects, ReleaseCycleBehaviourBase releaseBehaviour, CultureInfo culture, IMethod method, SimpleRtfFileGenerator rtfGen, List<IEntity> stillInUse)
		{
			Dictionary<string, Tuple<IEntity, IItem, ObjectStatusWrapper>> tableEntries = new Dictionary<string, Tuple<IEntity, IItem, ObjectStatusWrapper>>();
			foreach (IEntity entity in newVersionObjects)
			{
				CollectAffectedDiagrams(entity as IItem, releaseBehaviour, ObjectStatus.NewVersion, tableEntries);
			}
			foreach (IEntity entity in stillInUse)
			{
				CollectAffectedDiagrams(entity as IItem, releaseBehaviour, ObjectStatus.Expired, tableEntries);
			}
			if (tableEntries.Count > 0)
			{
				rtfGen.WriteStandard("");
				SimpleRtfFileGenerator.SimpleRtfTableRow tableRow = new SimpleRtfFileGenerator.SimpleRtfTableRow(0, true, 70, -70);
				tableRow.Cells.Add(new SimpleRtfFileGenerator.SimpleRtfTableCell(columnRightInTwips: 1300, text: BaseResources.Tableheader_AuthorEMail, fontStyleType: SimpleRtfFileGenerator.FontStyleType.Bold));
				tableRow.Cells.Add(new SimpleRtfFileGenerator.SimpleRtfTableCell(columnRightInTwips: 2600, text: BaseResources.Tableheader_UsingProcess, fontStyleType: SimpleRtfFileGenerator.FontStyleType.Bold));
				tableRow.Cells.Add(new SimpleRtfFileGenerator.SimpleRtfTableCell(columnRightInTwips: 3900, text: BaseResources.Tableheader_Responsible, fontStyleType: SimpleRtfFileGenerator.FontStyleType.Bold));
				tableRow.Cells.Add(new SimpleRtfFileGenerator.SimpleRtfTableCell(columnRightInTwips: 5200, text: BaseResources.Tableheader_ObjectType, fontStyleType: SimpleRtfFileGenerator.FontStyleType.Bold));
				tableRow.Cells.Add(new SimpleRtfFileGenerator.SimpleRtfTableCell(columnRightInTwips: 6500, text: BaseResources.Tableheader_ObjectName, fontStyleType: SimpleRtfFileGenerator.FontStyleType.Bold));
				tableRow.Cells.Add(new SimpleRtfFileGenerator.SimpleRtfTableCell(columnRightInTwips: 7800, text: BaseResources.Tableheader_OldObjectName, fontStyleType: SimpleRtfFileGenerator.FontStyleType.Bold));
				tableRow.Cells.Add(new SimpleRtfFileGenerator.SimpleRtfTableCell(columnRightInTwips: 9100, text: BaseResources.Tableheader_ObjectStatus, fontStyleType: SimpleRtfFileGenerator.FontStyleType.Bold));
				rtfGen.WriteTableRow(tableRow);

				foreach (Tuple<IEntity, IItem, ObjectStatusWrapper> tableEntry in tableEntries.Values)
				{
					IEntity entity = tableEntry.Item1;

					IItem containerCurrent = tableEntry.Item2;
					// Name shows the latest version of the container and old name the one before
					// it, so a renamed element shows both names.
					IItem current = GetLatestVersion(releaseBehaviour, containerCurrent);
					IItem containerOld = GetLatestButOneVersion(containerCurrent, releaseBehaviour);
					ObjectStatus objectStatus = tableEntry.Item3.ObjectStatus;

					string objectName = StorageUtility.GetDisplayName(entity, culture);
					string responsibleName = RelatedEntitiesContext.GetOriginKey(entity, @"AT_PERS_RESP")?.ToString();
					responsibleName = StorageUtility.LoadByOriginKey<IEntity>(ContextToken.Context.Storage, responsibleName)
						?.GetDisplayName(culture);
					string entityTypeName = method.FindEntityType(current)?.GetLocalizedDisplayName(Storage);
					string name = current?.GetDisplayName(culture);
					string oldName = containerOld?.GetDisplayName(culture);
					string authorEMail = RelatedEntitiesContext.GetOriginKey(entity, @"ATX_AUTHOR")?.ToString();
					authorEMail = StorageUtility.LoadByOriginKey<IEntity>(ContextToken.Context.Storage, authorEMail)
														?.GetAttributeValue<string>(@"ATX_PROFILE_EMAIL", culture);
					string status = null;
					switch (objectStatus)
					{
						case ObjectStatus.None:
							status = $"{Resources.InfoNewVersion}, {Resources.InfoExpired}";
							break;
						case ObjectStatus.Expired:
							status = Resources.InfoExpired;
							break;
						case ObjectStatus.NewVersion:
							status = Resources.InfoNewVersion;
							break;
					}
					tableRow = new SimpleRtfFileGenerator.SimpleRtfTableRow(0, false, 70, -70);
					tableRow.Cells.Add(new SimpleRtfFileGenerator.SimpleRtfTableCell(columnRightInTwips: 1300, text: authorEMail));
					tableRow.Cells.Add(new SimpleRtfFileGenerator.SimpleRtfTableCell(columnRightInTwips: 2600, text: objectName));
					tableRow.Cells.Add(new SimpleRtfFileGenerator.SimpleRtfTableCell(columnRightInTwips: 3900, text: responsibleName));
					tableRow.Cells.Add(new SimpleRtfFileGenerator.SimpleRtfTableCell(columnRightInTwips: 5200, text: entityTypeName));
					tableRow.Cells.Add(new SimpleRtfFileGenerator.SimpleRtfTableCell(columnRightInTwips: 6500, text: name));
					tableRow.Cells.Add(new SimpleRtfFileGenerator.SimpleRtfTableCell(columnRightInTwips: 7800, text: oldName));
					tableRow.Cells.Add(new SimpleRtfFileGenerator.SimpleRtfTableCell(columnRightInTwips: 9100, text: status));
					rtfGen.WriteTableRow(tableRow);
				}
			}
		}

		/// <summary>
		/// Writes one bullet per entity, resolved to its latest version and sorted by localized
		/// type name, then by name. With includeOldVersionName the name of the latest-but-one
		/// version follows in parentheses, e.g. Process: Order (Old order).
		/// </summary>
		private void WriteEntities(IEnumerable<IEntity> entities, CultureInfo culture, IMethod method, SimpleRtfFileGenerator rtfGen, ReleaseCycleBehaviourBase releaseBehaviour, bool includeOldVersionName = false)
		{
			IUser systemUser = ContextToken.Context.Storage.GetSystemUser();
			IEnumerable<IItem> rows =
				entities.Select(e => GetLatestVersion(releaseBehaviour, e as IItem, systemUser))
					.OrderBy(x => method.FindEntityType(x).GetLocalizedDisplayName(Storage)).ThenBy(
						x => x.GetAttributeValue<string>(@"AT_NAME", culture));

			foreach (IItem row in rows)
			{
				rtfGen.WriteBulletPoint(method.FindEntityType(row)?.GetLocalizedDisplayName(Storage) + @": " +
										row.GetAttributeValue<string>(@"AT_NAME", culture) +
										(includeOldVersionName && row != null
											? @" (" +
												GetLatestButOneVersion(row, releaseBehaviour)
													.GetAttributeValue<string>(@"AT_NAME", culture) + @")"
											: string.Empty));
			}
		}

		#endregion

		#region GetConfiguration

		/// <summary>
		/// Reads GLOBAL Version; a comma decimal is turned into a point and parsed invariantly, so
		/// 5,7 and 5.7 both give 5.7. An unparseable value logs an error and returns 0, which
		/// GetConfiguration then rejects as below 5.6.
		/// </summary>
		private float GetConfigurationVersion(Configuration config)
		{
			string entryValue = config.GetValue(@"GLOBAL", @"Version", @"TheValue").Trim();
			entryValue = entryValue.Replace(",", ".");

			if (!float.TryParse(entryValue, NumberStyles.Float, CultureInfo.InvariantCulture, out float value))
			{
				LogError(Resources.MSG_UNABLE_TO_CLASSIFY_CFGVALUE, $"GLOBAL//Version='{entryValue}'");
			}
			return value;
		}

		/// <summary>
		/// The three index readers log an error on unparseable text and return 0; GetConfiguration
		/// rejects 0 for all of them, since DataSheet and HeaderRow must be at least 1 and
		/// FirstDataRow must exceed HeaderRow.
		/// </summary>
		private int GetDataSheetIndex(Configuration config)
		{
			string entryValue = config.GetValue(@"GLOBAL", @"DataSheet", @"TheValue").Trim();
			int value;
			if (!int.TryParse(entryValue, out value))
			{
				LogError(Resources.MSG_UNABLE_TO_CLASSIFY_CFGVALUE, $"GLOBAL//DataSheet='{entryValue}'");
			}
			return value;
		}

		private int GetHeaderRowIndex(Configuration config)
		{
			string entryValue = config.GetValue(@"GLOBAL", @"HeaderRow", @"TheValue").Trim();
			int value;
			if (!int.TryParse(entryValue, out value))
			{
				LogError(Resources.MSG_UNABLE_TO_CLASSIFY_CFGVALUE, $"GLOBAL//HeaderRow='{entryValue}'");
			}
			return value;
		}

		private int GetFirstDataRowIndex(Configuration config)
		{
			string entryValue = config.GetValue(@"GLOBAL", "FirstDataRow", @"TheValue").Trim();
			int value;
			if (!int.TryParse(entryValue, out value))
			{
				LogError(Resources.MSG_UNABLE_TO_CLASSIFY_CFGVALUE, $"GLOBAL//FirstDataRow='{entryValue}'");
			}
			return value;
		}

		/// <summary>
		/// Only text that bool.TryParse reads as true deactivates the sheet; empty or unrecognized
		/// text keeps it active.
		/// </summary>
		private static bool GetIsDeactivated(Configuration config)
		{
			return bool.TryParse(config.GetValue(@"GLOBAL", @"Deactivated", @"TheValue").Trim(), out bool deactivated) && deactivated;
		}
		
		/// <summary>
		/// The four root readers return null for an empty value after logging it; GetConfiguration
		/// then requires all four to be set or all four to be empty.
		/// </summary>
		private string GetRootItemClass(Configuration config)
		{
			string entryValue = config.GetValue(@"SELECTIONFILTER", @"RootItemClass", @"TheValue").Trim();
			if (string.IsNullOrEmpty(entryValue))
			{
				LogError(Resources.MSG_UNABLE_TO_CLASSIFY_CFGVALUE, $"SELECTIONFILTER//RootItemClass='{entryValue}'");
				return null;
			}
			return entryValue;
		}

		private string GetRootItemType(Configuration config)
		{
			string entryValue = config.GetValue(@"SELECTIONFILTER", @"RootItemType", @"TheValue").Trim();
			if (string.IsNullOrEmpty(entryValue))
			{
				LogError(Resources.MSG_UNABLE_TO_CLASSIFY_CFGVALUE, $"SELECTIONFILTER//RootItemType='{entryValue}'");
				return null;
			}
			return entryValue;
		}

		private string GetRootItemConnection(Configuration config)
		{
			string entryValue = config.GetValue(@"SELECTIONFILTER", @"RootItemConnection", @"TheValue").Trim();
			if (string.IsNullOrEmpty(entryValue))
			{
				LogError(Resources.MSG_UNABLE_TO_CLASSIFY_CFGVALUE, $"SELECTIONFILTER//RootItemConnection='{entryValue}'");
				return null;
			}
			return entryValue;
		}

		private string GetRootItemConnectedChild(Configuration config)
		{
			string entryValue = config.GetValue(@"SELECTIONFILTER", @"RootItemConnectedChild", @"TheValue").Trim();
			if (string.IsNullOrEmpty(entryValue))
			{
				LogError(Resources.MSG_UNABLE_TO_CLASSIFY_CFGVALUE, $"SELECTIONFILTER//RootItemConnectedChild='{entryValue}'");
				return null;
			}
			// Accepted in any case; the root connection compares the upper-case spelling.
			return entryValue.ToUpperInvariant();
		}

		/// <summary>
		/// Optional and not validated; an empty key makes DoImport fall back to the root item type.
		/// </summary>
		private static string GetRootItemOriginKey(Configuration config)
		{
			return config.GetValue(@"SELECTIONFILTER", @"RootItemOriginKey", @"TheValue").Trim();
		}

		/// <summary>
		/// Reads any optional SELECTIONFILTER value, trimmed; an empty result means unset.
		/// </summary>
		private static string GetSelectionfilterAttribute(Configuration config, string entryName)
		{
			return config.GetValue(@"SELECTIONFILTER", entryName, @"TheValue").Trim();
		}

		private string GetItemClass(Configuration config)
		{
			string entryValue = config.GetValue(@"SELECTIONFILTER", @"ItemClass", @"TheValue").Trim();
			if (string.IsNullOrEmpty(entryValue))
			{
				LogError(Resources.MSG_UNABLE_TO_CLASSIFY_CFGVALUE, $"SELECTIONFILTER//ItemClass='{entryValue}'");
				return null;
			}
			return entryValue;
		}
		
		private string GetItemKind(Configuration config)
		{
			return GetItemKind(config, "ItemKind");
		}
		
		/// <summary>
		/// Returns null with an error for an empty value or a kind other than OBJ or CXN in any
		/// letter case; an accepted value is returned as written.
		/// </summary>
		private string GetItemKind(Configuration config, string entryName)
		{
			string entryValue = config.GetValue("SELECTIONFILTER", entryName, "TheValue").Trim();
			if (string.IsNullOrEmpty(entryValue))
			{
				LogError(Resources.MSG_UNABLE_TO_CLASSIFY_CFGVALUE, "SELECTIONFILTER//" + entryName + "='" + entryValue + "'");
				return null;
			}

			if (!entryValue.Equals(@"OBJ", StringComparison.OrdinalIgnoreCase) && !entryValue.Equals(@"CXN", StringComparison.OrdinalIgnoreCase))
			{
				LogError(Resources.MSG_INVALID_CFGVALUE, "SELECTIONFILTER//" + entryName + "='" + entryValue + "'");
				return null;
			}

			return entryValue;
		}

		private string GetItemType(Configuration config)
		{
			return GetItemType(config, "ItemType");
		}
		
		/// <summary>
		/// Returns null with an error for an empty value; whether the type exists in the storage
		/// method is checked by the caller.
		/// </summary>
		private string GetItemType(Configuration config, string entryName)
		{
			string entryValue = config.GetValue("SELECTIONFILTER", entryName, "TheValue").Trim();
			if (string.IsNullOrEmpty(entryValue))
			{
				LogError(Resources.MSG_UNABLE_TO_CLASSIFY_CFGVALUE, "SELECTIONFILTER//" + entryName + "='" + entryValue + "'");
				return null;
			}
			return entryValue;
		}

		private string GetPredecessorItemKind(Configuration config)
		{
			return GetItemKind(config, "PredecessorItemKind");
		}
			
		private string GetPredecessorItemType(Configuration config)
		{
			return GetItemType(config, "PredecessorItemType");
		}

		private string GetSuccessorItemKind(Configuration config)
		{
			return GetItemKind(config, "SuccessorItemKind");
		}

		private string GetSuccessorItemType(Configuration config)
		{
			return GetItemType(config, "SuccessorItemType");
		}

		/// <summary>
		/// Parses one configuration worksheet and checks it. Returns true for a deactivated sheet
		/// or a valid one, and false after logging for any rejected value, so a single bad sheet
		/// stops the whole import. Format versions gate settings: 5.6 is the minimum, 5.7 adds
		/// IsHierarchyRelation and 5.8 adds ReleaseImportedElements and ExpireOldElements, which
		/// default to true below it.
		/// </summary>
		private bool GetConfiguration(XlWorksheet configWorksheet, out string itemType, out string rootItemType,
			out string rootItemClass, out string rootItemConnection, out string rootItemConnectedChild, out string rootItemOriginKey,
			out string itemClass, out string itemKind,
			out string predecessorItemKind, out string predecessorItemType,
			out string successorItemKind,	out string successorItemType,
			out bool sourceToMultipleTargetRelationsSupported, out bool targetFromMultipleSourceRelationsSupported, out bool targetDeleteDifferentOldSourceRelations,
			out int dataSheetIndex, out int headerRow, out int firstDataRowIndex, out Configuration config, out IEnumerable<CultureInfo> cultures, out bool deactivated,
			out bool isHierarchyRelation, out bool releaseImportedElements, out bool expireOldElements)
		{
			itemType = null;
			rootItemType = null;
			rootItemClass = null;
			rootItemConnection = null;
			rootItemConnectedChild = null;
			rootItemOriginKey = null;
			itemClass = null;
			itemKind = null;
			predecessorItemKind = null;
			predecessorItemType = null;
			successorItemKind = null;
			successorItemType = null;
			sourceToMultipleTargetRelationsSupported = false;
			targetFromMultipleSourceRelationsSupported = false;
			targetDeleteDifferentOldSourceRelations = false;
			dataSheetIndex = 0;
			headerRow = 0;
			firstDataRowIndex = 0;
			cultures = Enumerable.Empty<CultureInfo>();
			isHierarchyRelation = false;
			// True defaults mean sheets below 5.8, or without these settings, release imported
			// items and expire old ones.
			releaseImportedElements = true;
			expireOldElements = true;

			config = new Configuration();
			config.ReadConfiguration(configWorksheet);

			deactivated = GetIsDeactivated(config);
			// Returns true, not false, so DoImport does not abort and instead skips the sheet
			// through its own deactivated check; the outs keep their defaults.
			if (deactivated) return deactivated;

			// Missing cultures fail the sheet only when none of the configured ones exists;
			// otherwise only the found ones are used and the rest are named in a warning.
			if (!TryGetCultures(config, out cultures, out IEnumerable<string> missingCultures))
			{
				if (cultures.IsEmpty())
				{
					return false;
				}
				LogWarning("Not all data cultures from config could be found in storage. Missing: {MissingCultures}", string.Join(", ", missingCultures));
			}

			// The first active sheet fixes the origin app for the whole run; a different name on a
			// later sheet is ignored after the warning.
			string importName = config.GetValue(@"GLOBAL", @"ImportName", @"TheValue");
			if (string.IsNullOrEmpty(_originApp))
			{
				_originApp = importName;
			}
			else if (!_originApp.Equals(importName))
			{
				LogWarning("Only one origin app can be applied in a single importer run!");
			}

			float version = GetConfigurationVersion(config);
			if (version < 5.6f)
			{
				LogError(Resources.MSG_INVALID_CONFIGURATION_VERSION, version, "5.6");
				return false;
			}

			dataSheetIndex = GetDataSheetIndex(config);
			if (dataSheetIndex < 1)
			{
				LogError(Resources.MSG_INVALID_DATA_SHEET_INDEX, dataSheetIndex);
				return false;
			}

			headerRow = GetHeaderRowIndex(config);
			if (headerRow < 1)
			{
				LogError(Resources.MSG_INVALID_DATA_SHEET_HEADER_ROW, headerRow);
				return false;
			}

			// Data must start below the header, e.g. HeaderRow 3 needs FirstDataRow 4 or more.
			firstDataRowIndex = GetFirstDataRowIndex(config);
			if (firstDataRowIndex <= headerRow)
			{
				LogError(Resources.MSG_INVALID_DATA_SHEET_ROW_START_INDEX, firstDataRowIndex, headerRow);
				return false;
			}

			rootItemClass = GetRootItemClass(config);
			rootItemType = GetRootItemType(config);
			rootItemConnection = GetRootItemConnection(config);
			rootItemConnectedChild = GetRootItemConnectedChild(config);
			rootItemOriginKey = GetRootItemOriginKey(config);
			// Root settings are all or nothing: class, type, connection and connected child must
			// all be set, or all be empty to import without a root.
			if ((string.IsNullOrEmpty(rootItemClass)			&& (!string.IsNullOrEmpty(rootItemType) || !string.IsNullOrEmpty(rootItemConnection) || !string.IsNullOrEmpty(rootItemConnectedChild)))
				|| (string.IsNullOrEmpty(rootItemType)			&& (!string.IsNullOrEmpty(rootItemClass) || !string.IsNullOrEmpty(rootItemConnection) || !string.IsNullOrEmpty(rootItemConnectedChild)))
				|| (string.IsNullOrEmpty(rootItemConnection)	&& (!string.IsNullOrEmpty(rootItemClass) || !string.IsNullOrEmpty(rootItemType) || !string.IsNullOrEmpty(rootItemConnectedChild)))
				|| (string.IsNullOrEmpty(rootItemConnectedChild)	&& (!string.IsNullOrEmpty(rootItemClass) || !string.IsNullOrEmpty(rootItemType) || !string.IsNullOrEmpty(rootItemConnection))))
			{
				LogError(Resources.MSG_INVALID_ROOT_ITEM_CONFIGURATION, firstDataRowIndex, headerRow);
				return false;
			}

			if (!string.IsNullOrEmpty(rootItemClass) && !rootItemClass.Equals("IItem", StringComparison.OrdinalIgnoreCase))
			{
				LogError(Resources.MSG_INVALID_CFGVALUE + " Currently only 'IItem' is supported.", $"SELECTIONFILTER//RootItemClass='{rootItemClass}'");
				return false;
			}

			// The value was upper-cased by GetRootItemConnectedChild, so BuildRootConnection and
			// CanCreateRootConnection can compare it exactly.
			if (!string.IsNullOrEmpty(rootItemConnectedChild) && !rootItemConnectedChild.Equals("PREDECESSOR", StringComparison.OrdinalIgnoreCase)
					&& !rootItemConnectedChild.Equals("SELF", StringComparison.OrdinalIgnoreCase) && !rootItemConnectedChild.Equals("SUCCESSOR", StringComparison.OrdinalIgnoreCase))
			{
				LogError(Resources.MSG_INVALID_CFGVALUE + @" Currently only 'PREDECESSOR', 'SELF' and 'SUCCESSOR' are supported.", $"RootItemConnectedChild//RootItemClass='{rootItemConnectedChild}'");
				return false;
			}


			itemClass = GetItemClass(config);
			if (string.IsNullOrEmpty(itemClass)) return false;

			if (!itemClass.Equals("IItem", StringComparison.OrdinalIgnoreCase))
			{
				LogError(Resources.MSG_INVALID_CFGVALUE + " Currently only 'IItem' is supported.", $"SELECTIONFILTER//ItemClass='{itemClass}'");
				return false;
			}

			itemKind = GetItemKind(config);
			if (string.IsNullOrEmpty(itemKind)) return false;

			if (itemKind != "OBJ" && itemKind != "CXN")
			{
				LogError(Resources.MSG_INVALID_CFGVALUE + " Currently only 'OBJ' and 'CXN' are supported.", $"SELECTIONFILTER//ItemType='{itemKind}'");
				return false;
			}

			itemType = GetItemType(config);
			if (string.IsNullOrEmpty(itemType))
			{
				LogError(Resources.MSG_INVALID_CFGVALUE, $"SELECTIONFILTER//ItemType='{itemType}'. Type cannot be unset.");
				return false;
			}
			// The storage method is the catalogue of item and attribute types; configured item
			// types and sort attributes must exist in it.
			IMethod method = StorageUtility.GetFromApplicationLayerStorage(Storage, als => als.Context.Method);
			if (!method.ItemTypes.ContainsKey(itemType))
			{
				LogError(Resources.MSG_INVALID_CFGVALUE, $"SELECTIONFILTER//ItemType='{itemType}'. Type not supported by storage method.");
				return false;
			}

			string itemSortAttribute = GetSelectionfilterAttribute(config, "ItemSortAttribute");
			if (!string.IsNullOrEmpty(itemSortAttribute) && !method.AttributeTypes.ContainsKey(itemSortAttribute))
			{
				LogError(Resources.MSG_INVALID_CFGVALUE, $"SELECTIONFILTER//ItemSortAttribute='{itemSortAttribute}'. Type not supported by storage method.");
				return false;
			}

			predecessorItemKind = GetPredecessorItemKind(config);
			predecessorItemType = GetPredecessorItemType(config);
			if (!string.IsNullOrEmpty(predecessorItemType) && !method.ItemTypes.ContainsKey(predecessorItemType))
			{
				LogError(Resources.MSG_INVALID_CFGVALUE, $"SELECTIONFILTER//ItemType='{predecessorItemType}'. Predecessor type not supported by storage method.");
				return false;
			}

			string predecessorItemSortAttribute = GetSelectionfilterAttribute(config, "PredecessorItemSortAttribute");
			if (!string.IsNullOrEmpty(predecessorItemSortAttribute) && !method.AttributeTypes.ContainsKey(predecessorItemSortAttribute))
			{
				LogError(Resources.MSG_INVALID_CFGVALUE, $"SELECTIONFILTER//PredecessorItemSortAttribute='{predecessorItemSortAttribute}'. Type not supported by storage method.");
				return false;
			}

			// Defaults to true; a value TryParse cannot read logs an error and, since TryParse
			// writes false on failure, turns the option off.
			sourceToMultipleTargetRelationsSupported = true;
			string predecessorSupportsMultipleSuccessors = GetSelectionfilterAttribute(config, @"PredecessorSupportsMultipleSuccessors");
			if (!string.IsNullOrEmpty(predecessorSupportsMultipleSuccessors) && !bool.TryParse(predecessorSupportsMultipleSuccessors, out sourceToMultipleTargetRelationsSupported))
			{
				LogError(Resources.MSG_INVALID_CFGVALUE, $"SELECTIONFILTER//PredecessorSupportsMultipleSuccessors='{predecessorSupportsMultipleSuccessors}'. Boolean value not recognized.");
			}


			successorItemKind = GetSuccessorItemKind(config);
			successorItemType = GetSuccessorItemType(config);
			if (!string.IsNullOrEmpty(successorItemType) && !method.ItemTypes.ContainsKey(successorItemType))
			{
				LogError(Resources.MSG_INVALID_CFGVALUE, $"SELECTIONFILTER//ItemType='{successorItemType}'. Successor type not supported by storage method.");
				return false;
			}

			string successorItemSortAttribute = GetSelectionfilterAttribute(config, @"SuccessorItemSortAttribute");
			if (!string.IsNullOrEmpty(successorItemSortAttribute) && !method.AttributeTypes.ContainsKey(successorItemSortAttribute))
			{
				LogError(Resources.MSG_INVALID_CFGVALUE, $"SELECTIONFILTER//SuccessorItemSortAttribute='{successorItemSortAttribute}'. Type not supported by storage method.");
				return false;
			}

			// Both successor options default to false and stay false on unreadable text, after an
			// error is logged.
			string successorSupportsMultiplePreedecessors = GetSelectionfilterAttribute(config, @"SuccessorSupportsMultiplePredecessors");
			if (!string.IsNullOrEmpty(successorSupportsMultiplePreedecessors) && !bool.TryParse(successorSupportsMultiplePreedecessors, out targetFromMultipleSourceRelationsSupported))
			{
				LogError(Resources.MSG_INVALID_CFGVALUE, $"SELECTIONFILTER//SuccessorSupportsMultiplePredecessors='{successorSupportsMultiplePreedecessors}'. Boolean value not recognized.");
			}

			string successorDeleteDifferentOldPreedecessors = GetSelectionfilterAttribute(config, @"SuccessorDeleteDifferentOldPredecessors");
			if (!string.IsNullOrEmpty(successorDeleteDifferentOldPreedecessors) && !bool.TryParse(successorDeleteDifferentOldPreedecessors, out targetDeleteDifferentOldSourceRelations))
			{
				LogError(Resources.MSG_INVALID_CFGVALUE, $"SELECTIONFILTER//SuccessorDeleteDifferentOldPredecessors='{successorDeleteDifferentOldPreedecessors}'. Boolean value not recognized.");
			}
				
			// IsHierarchyRelation is read only from version 5.7 on; older sheets always import
			// connections.
			if (version >= 5.7f)
			{
				string isHierarchyRelationTmp = GetSelectionfilterAttribute(config, @"IsHierarchyRelation");
				if (!string.IsNullOrEmpty(isHierarchyRelationTmp) && !bool.TryParse(isHierarchyRelationTmp, out isHierarchyRelation))
				{
					LogError(Resources.MSG_INVALID_CFGVALUE, $"SELECTIONFILTER//IsHierarchyRelation='{isHierarchyRelationTmp}'. Boolean value not recognized.");
				}
			}

			// Unreadable values fall back to true after the error, unlike the SELECTIONFILTER
			// options above.
			if (version >= 5.8f)
			{
				string releaseImportedElementsTmp = config.GetValue(@"GLOBAL", @"ReleaseImportedElements", @"TheValue");
				if (!string.IsNullOrEmpty(releaseImportedElementsTmp) && !bool.TryParse(releaseImportedElementsTmp, out releaseImportedElements))
				{
					LogError(Resources.MSG_INVALID_CFGVALUE, $"GLOBAL//ReleaseImportedElements='{releaseImportedElementsTmp}'. Boolean value not recognized.");
					releaseImportedElements = true;
				}

				string expireOldElementsTmp = config.GetValue(@"GLOBAL", @"ExpireOldElements", @"TheValue");
				if (!string.IsNullOrEmpty(expireOldElementsTmp) && !bool.TryParse(expireOldElementsTmp, out expireOldElements))
				{
					LogError(Resources.MSG_INVALID_CFGVALUE, $"GLOBAL//ExpireOldElements='{expireOldElementsTmp}'. Boolean value not recognized.");
					expireOldElements = true;
				}
			}

			return true;
		}
		#endregion

		#region GetDelta

		/// <summary>
		/// Lazily yields the stored elements of the importable types that this run did not create,
		/// version or find, limited to items whose OriginApp equals the import name when one is
		/// set. Every side is first reduced with GroupByContainer, so versions match through their
		/// container. Nothing is yielded when no importable types are given.
		/// </summary>
		private IEnumerable<IEntity> GetDelta(IEnumerable<IEntity> newObjects, IEnumerable<IEntity> newVersionObjects, IEnumerable<IEntity> changedObjects, string[] importableTypes, ReleaseCycleBehaviourBase releaseBehaviour)
		{
			if (importableTypes.IsEmpty())
			{
				yield break;
			}

			IEnumerable<IEntity> allObjects = StorageFindEntitiesUtility.FindEntities(Storage, importableTypes)
																		.Where(x => x.Type.In(importableTypes));

			newObjects = GroupByContainer(newObjects, releaseBehaviour).Keys;
			newVersionObjects = GroupByContainer(newVersionObjects, releaseBehaviour).Keys;
			changedObjects = GroupByContainer(changedObjects, releaseBehaviour).Keys;
			allObjects = GroupByContainer(allObjects, releaseBehaviour).Keys;

			foreach (IEntity entity in allObjects)
			{
				if (!entity.Type.In(importableTypes) || newObjects.Contains(entity) || newVersionObjects.Contains(entity) || changedObjects.Contains(entity))
				{
					continue;
				}

				if (string.IsNullOrEmpty(_originApp) || _originApp.Equals(entity.OriginApp))
				{
					yield return entity;
				}
			}
		}

		/// <summary>
		/// Maps each element container to the version entities of it seen in the input. A container
		/// adds its own key, a version entity is filed under its container (or itself without one),
		/// and entities of neither kind are dropped. Example: [C, v1 of C, v2 of C, plain item X]
		/// gives {C: [v1, v2]}.
		/// </summary>
		private static Dictionary<IEntity, List<IEntity>> GroupByContainer(IEnumerable<IEntity> entities, ReleaseCycleBehaviourBase releaseBehaviour)
		{
			Dictionary<IEntity, List<IEntity>> result = new Dictionary<IEntity, List<IEntity>>();
			foreach (IEntity entity in entities)
			{
				if (releaseBehaviour.IsElementContainer(entity) && !result.ContainsKey(entity))
				{
					result[entity] = new List<IEntity>();
				}
				else if (releaseBehaviour.IsVersionEntity(entity?.Type, false))
				{
					IEntity entityContainer = releaseBehaviour.GetElementContainer(entity) ?? entity;
					if (!result.ContainsKey(entityContainer))
					{
						result[entityContainer] = new List<IEntity>();
					}
					result[entityContainer].Add(entity);
				}
			}
			return result;
		}

		#endregion

		#region ExpireOldEntities

		/// <summary>
		/// Sets the state of the editor version (or the entity itself) of each delta entity to
		/// expired and returns the entities for the report. Entities already expired are removed
		/// from the result; entities whose state cannot be set are logged and stay in it. Without
		/// an import name nothing is expired and the delta is returned as found.
		/// </summary>
		private List<IEntity> ExpireOldEntities(string[] importableTypes, 
													IEnumerable<IItem> newItems, IEnumerable<IItem> newVersionItems, IEnumerable<IItem> updatedItems, 
													ReleaseCycleBehaviourBase releaseBehaviour, IUser systemUser)
		{
			LogInformation("Start setting old entities to expired");

			List<IEntity> delta = GetDelta(newItems, newVersionItems, updatedItems, importableTypes, releaseBehaviour).ToList();

			if (!string.IsNullOrEmpty(_originApp))
			{
				// Iterates over a copy because already expired entities are removed from delta
				// inside the loop.
				foreach (IEntity entity in delta.ToList())
				{
					try
					{
						IEntity current = releaseBehaviour.GetVersionEntity(entity, Role.Editor, systemUser) ?? entity;
						ReleaseCycleElementType releaseCycleType = releaseBehaviour.GetReleaseCycleElementType(current);
						if (releaseBehaviour.IsInStateExpired(current))
						{
							delta.Remove(entity);
						}
						else
						{
							current.SetAttributeValue(releaseCycleType.StateAttribute, CultureInfo.InvariantCulture, releaseBehaviour.StateExpired);
						}
					}
					catch (Exception ex)
					{
						LoggingUtility.LogException(ex);
						LogWarning("Can not set item {0} to {1}", entity.GetDebuggingName(true), releaseBehaviour.StateExpired);
					}
				}
			}

			return delta;
		}

		#endregion

		#region using ReleaseBehaviour

		/// <summary>
		/// Sets every new and found item to released, either with one worker per item or with all
		/// items in one new thread. Each worker first registers a fixed user service and context
		/// service for the system user and this context, so ReleaseImportedEntity runs with them on
		/// that thread.
		/// </summary>
		private void ReleaseImportedEntities(bool useParallelRelease, IEnumerable<IItem> newItems, IEnumerable<IItem> updatedItems, ReleaseCycleBehaviourBase releaseBehaviour, IUser systemUser)
		{
			LogInformation("Start setting entities to released");

			if (useParallelRelease)
			{
				ThreadManager.RunParallel(newItems.Concat(updatedItems),
					item =>
					{
						ServiceLocator.Current.RegisterInstance<IUserService>(new FixedUserService(systemUser.Name, systemUser));
						ServiceLocator.Current.RegisterInstance<IContextService>(new FixedContextService(ContextToken.Context, () => ContextToken.Role));
						ReleaseImportedEntity(releaseBehaviour, systemUser, item);
					},
					i => @"EVVITOR: release of " + i.OriginKey,
					@"ReleaseImportedEntities");
			}
			else
			{
				ThreadManager.RunInNewThread(() =>
												{
													ServiceLocator.Current.RegisterInstance<IUserService>(new FixedUserService(systemUser.Name, systemUser));
													ServiceLocator.Current.RegisterInstance<IContextService>(new FixedContextService(ContextToken.Context, () => ContextToken.Role));
													foreach (IItem item in newItems.Concat(updatedItems))
													{
														ReleaseImportedEntity(releaseBehaviour, systemUser, item);
													}
												},
					true,
					false,
					true,
					null,
					@"ReleaseImportedEntities");
			}
		}

		/// <summary>
		/// Sets the state attribute of the item's latest version to the released state; an error is
		/// logged as a warning for that item and never stops the others.
		/// </summary>
		private void ReleaseImportedEntity(ReleaseCycleBehaviourBase releaseBehaviour, IUser systemUser, IItem item)
		{
			try
			{
				IItem current = GetLatestVersion(releaseBehaviour, item, systemUser);
				ReleaseCycleElementType releaseCycleType = releaseBehaviour.GetReleaseCycleElementType(current);
				current.SetAttributeValue(releaseCycleType.StateAttribute, CultureInfo.InvariantCulture, releaseBehaviour.StateReleased);
				// Only with a debugger attached: breaks when the state reads back different from
				// released.
				if (Debugger.IsAttached)
				{
					string state = current.GetAttributeValue<string>(releaseCycleType.StateAttribute, CultureInfo.InvariantCulture);
					if (state != releaseBehaviour.StateReleased)
					{
						Debugger.Break();
					}
				}
			}
			catch (Exception ex)
			{
				LoggingUtility.LogException(ex);
				LogWarning("Can not set item {0} to {1}", item.GetDebuggingName(true), releaseBehaviour.StateReleased);
			}
		}

		#endregion

		#region ImportRow

		/// <summary>
		/// Imports one data row. The columns are read by their header names (several names joined by
		/// ';' are put into the Scheme as {0}, {1}...), cut by their ValueFilter and, for SELECTION
		/// columns, translated through the ATTRIBUTEVALUEREF list. The first column of the predecessor,
		/// successor and self (UnderlayingItem, SELF by default) finds or creates that item when it is
		/// an identity column; the other columns are written to their item. A CXN self is the
		/// connection of predecessor and successor, found or created; a hierarchy relation only
		/// records the successor as child of the predecessor. Last, the root item is connected.
		/// Returns false when the row is skipped; the reason is logged and listed as trouble.
		/// </summary>
		private bool ImportRow(IWorksheet worksheet, int headerRow, int rowCounter, Configuration config, IEnumerable<CultureInfo> cultures,
								RootItemInfo rootItemInfo, ItemRelationInfo itemRelationInfo, List<ImportColumnInfo> columnInfos,
								List<IItem> newItems, List<IItem> newVersionItems, List<IItem> updatedItems, List<string> troubleItems,
								List<ObjCxnObjTriple> connectionTriples, ReleaseCycleBehaviourBase releaseBehaviour, Dictionary<IPrimaryKey, IPrimaryKey> hierarchyRelationsDict)
		{
			// Logs the message with configuration name, column and row and files it as trouble;
			// returning its false result skips the row.
			bool Skip(string message, ImportColumnInfo column = null)
			{
				string text = string.Format(Resources.MSG_IMPORT_CONFIGURATION, config.Name) + " " + message
							  + (column == null ? string.Empty : " " + Resources.MSG_AFFECTED_IMPORT_COLUMN_IS + " '" + column.EntryName + "'.")
							  + " " + string.Format(Resources.MSG_AFFECTED_IMPORT_ROW_IS, rowCounter);
				LogError(text);
				troubleItems.Add(text);
				return false;
			}

			// Step one converts every column into a value; any failure here skips the row before
			// an item is touched.
			IMethod method = StorageUtility.GetFromApplicationLayerStorage(Storage, als => als.Context.Method);
			// The first configured culture is used to parse values and to translate SELECTION
			// texts; GetConfiguration guarantees at least one culture.
			CultureInfo displayCulture = cultures.First();
			Dictionary<ImportColumnInfo, object> values = new Dictionary<ImportColumnInfo, object>();
			foreach (ImportColumnInfo column in columnInfos)
			{
				if (string.IsNullOrEmpty(column.AttributeType))
				{
					return Skip(Resources.MSG_ATTRIBUTE_TYPE_MUST_NOT_BE_UNSET, column);
				}

				IAttributeType attributeType = null;
				// Types starting with application/ need not exist in the method; their values stay
				// strings because attributeType remains null.
				if (!method.AttributeTypes.TryGetValue(column.AttributeType, out attributeType) && !column.AttributeType.StartsWith(@"application/", StringComparison.Ordinal))
				{
					return Skip(Resources.MSG_ATTRIBUTE_TYPE_NOT_SUPPORTED, column);
				}

				List<string> cellValues = new List<string>();
				foreach (string columnName in column.AttributeValueColumns.Split(';'))
				{
					int columnIndex = FindColumnByName(worksheet, headerRow, columnName);
					// A missing optional header adds an empty string so the format arguments keep
					// their positions; e.g. ColumnName First;Last with First absent still passes
					// Last as {1}.
					if (columnIndex < 0)
					{
						if (column.IsRequiredForImport)
						{
							return Skip(Resources.MSG_REQUIRED_ATTRIBUTE_UNDISCOVERABLE + " '" + columnName.Trim() + "'.", column);
						}

						cellValues.Add(string.Empty);
						continue;
					}

					cellValues.Add(ReadCellValue(worksheet.Range[rowCounter, columnIndex], column.ValueSource));
				}

				string value;
				try
				{
					// The cell values fill the Scheme. Example: ColumnName First;Last, Scheme {1},
					// {0} and cells Ann and Lee give Lee, Ann. All cells empty gives an empty
					// value; an index past the last column, such as {2} with two columns, throws
					// FormatException and skips the row.
					value = cellValues.All(string.IsNullOrEmpty) ? string.Empty : string.Format(CultureInfo.InvariantCulture, column.AttributeValueFormat, cellValues.Cast<object>().ToArray()).Trim();
				}
				catch (FormatException)
				{
					return Skip(Resources.MSG_UNABLE_TO_DETERMINE_CFGVALUE + " 'COLUMNS//" + column.EntryName + "//Scheme'.", column);
				}

				// The ValueFilter regex keeps only its capture groups, joined; TryParseRegex
				// covers the no-match and no-group cases.
				if (!string.IsNullOrEmpty(value) && !string.IsNullOrEmpty(column.ValueFilter))
				{
					TryParseRegex(value, column.ValueFilter, out value);
				}

				if (string.IsNullOrEmpty(value))
				{
					if (column.IsRequiredForImport)
					{
						return Skip(Resources.MSG_REQUIRED_ATTRIBUTE_MISSING, column);
					}

					continue;
				}

				object finalValue = value;
				// SELECTION values map display text to a reference entry name; other kinds are
				// converted to the storage value of the attribute's data type.
				if (column.AttributeKind.Equals(SettingNames.SELECTION, StringComparison.OrdinalIgnoreCase))
				{
					finalValue = TranslateDisplayTextToAttributeValueRef(value, displayCulture.LCID, config.GetSection(SettingNames.ATTRIBUTEVALUEREF_SECTION), column.SelectionValues);
				}
				else if (attributeType != null)
				{
					finalValue = AttributeProxy.ConvertToStorageValue(attributeType.DataType, attributeType, displayCulture, Storage as ApplicationLayerStorage, value, null, null);
				}

				values[column] = finalValue;
			}

			// The items of the row, in the order they are found: predecessor (source), successor (target), self.
			string[] indicators = { SettingNames.PREDECESSOR, SettingNames.SUCCESSOR, SettingNames.SELF };
			// Parallel arrays indexed 0, 1, 2 for predecessor, successor and self; firstAccesses
			// and created are set by GetCurrentItem through ref.
			IItem[] items = new IItem[3];
			bool[] firstAccesses = new bool[3];
			bool[] created = new bool[3];
			ImportColumnInfo[] identityColumns = new ImportColumnInfo[3];
			for (int i = 0; i < indicators.Length; i++)
			{
				List<ImportColumnInfo> itemColumns = columnInfos.Where(c => GetUnderlayingItem(c) == indicators[i]).ToList();
				// Only the first column of an item may be its identity; a later identity column
				// skips the row.
				ImportColumnInfo misplaced = itemColumns.Skip(1).FirstOrDefault(c => c.IsIdentityAttribute);
				if (misplaced != null)
				{
					return Skip(Resources.MSG_ATTRIBUTE_TYPE_CAN_NOT_BE_IDENTITY_IF_NOT_THE_FIRST, misplaced);
				}

				// An item without identity column or without a value in it stays null, so its
				// other columns are not written.
				ImportColumnInfo identity = itemColumns.FirstOrDefault(c => c.IsIdentityAttribute);
				if (identity == null || !values.TryGetValue(identity, out object identityValue))
				{
					continue;
				}

				string itemKind = i == 0 ? itemRelationInfo.PredecessorItemKind : i == 1 ? itemRelationInfo.SuccessorItemKind : itemRelationInfo.SelfItemKind;
				string itemType = i == 0 ? itemRelationInfo.PredecessorItemType : i == 1 ? itemRelationInfo.SuccessorItemType : itemRelationInfo.SelfItemType;
				// Predecessor and successor must be of kind OBJ; any other kind, including unset,
				// skips the row once they have an identity value.
				if (i < 2 && !SettingNames.ITEM_KIND_OBJ.Equals(itemKind, StringComparison.OrdinalIgnoreCase))
				{
					return Skip(Resources.MSG_CURRENTLY_ONLY_OBJ_SUPPORTED + " '" + indicators[i] + "'.", identity);
				}

				// Finds the item by the identity value among items of the configured type or
				// creates it, registering it as found or new.
				items[i] = GetCurrentItem(itemKind, itemType, identityValue, identity.AttributeType, updatedItems, newItems, ref firstAccesses[i], ref created[i], releaseBehaviour);
				if (items[i] == null)
				{
					return Skip(Resources.MSG_NO_ITEMS_FOUND + " '" + indicators[i] + "'.", identity);
				}

				identityColumns[i] = identity;
			}

			IItem source = items[0];
			IItem target = items[1];
			IItem self = items[2];
			if (itemRelationInfo.IsHierarchyRelation)
			{
				if (source != null && target != null)
				{
					// Hierarchy rows only record the successor as child of the predecessor;
					// UpdateHierarchy applies all recorded pairs after the sheet.
					hierarchyRelationsDict[target.PrimaryKey] = source.PrimaryKey;
				}
			}
			else if (source != null && target != null)
			{
				// Without an identity column for a CXN self, the self is the existing connection
				// of this type between the two ends, after GetConnectionSourceAndTarget maps them
				// to containers where the relation type asks for it.
				if (self == null && itemRelationInfo.SelfItemKind.Equals(SettingNames.ITEM_KIND_CXN, StringComparison.OrdinalIgnoreCase))
				{
					// The connection of the two ends made in an earlier run (or row) is the self of this row.
					GetConnectionSourceAndTarget(source, target, out IItem cxnSource, out IItem cxnTarget, itemRelationInfo.SelfItemType);
					self = cxnSource.GetConnectionItem(cxnTarget, itemRelationInfo.SelfItemType);
					// A connection met for the first time counts as found, like items from
					// GetCurrentItem, so its attributes follow the first-access behaviour.
					if (self != null && !updatedItems.Contains(self) && !newItems.Contains(self))
					{
						updatedItems.Add(self);
						firstAccesses[2] = true;
					}
				}

				// Kept to tell afterwards whether EnsureSelfExists created the self.
				IItem existingSelf = self;
				if (!EnsureSelfExists(rowCounter, config, itemRelationInfo, troubleItems, connectionTriples, releaseBehaviour, source, target, ref self))
				{
					return false;
				}

				if (self != null && existingSelf == null)
				{
					newItems.Add(self);
					created[2] = true;
				}

				// A connection is recorded once per sheet even when several rows name the same
				// pair.
				if (self != null && itemRelationInfo.SelfItemKind.Equals(SettingNames.ITEM_KIND_CXN, StringComparison.OrdinalIgnoreCase) && !connectionTriples.Any(t => t.Connection.Equals(self)))
				{
					connectionTriples.Add(new ObjCxnObjTriple(source, self, target));
				}
			}

			items[2] = self;
			// Versions created from here on belong to this row and are stored with its items
			// below.
			int newVersionCount = newVersionItems.Count;
			for (int i = 0; i < indicators.Length; i++)
			{
				if (items[i] == null)
				{
					continue;
				}

				foreach (ImportColumnInfo column in columnInfos.Where(c => GetUnderlayingItem(c) == indicators[i] && values.ContainsKey(c)))
				{
					// A found item keeps its identity value; a new one gets it like any other value.
					if (column == identityColumns[i] && !created[i])
					{
						continue;
					}

					// Attribute types flagged invariant are written once with the invariant
					// culture; all others once for each configured culture.
					CultureInfo attributeCulture = GetAttributeCulture(method, column);
					foreach (CultureInfo culture in attributeCulture.Equals(CultureInfo.InvariantCulture) ? new[] { CultureInfo.InvariantCulture } : cultures)
					{
						SetAttributeValue(items[i], column, culture, firstAccesses[i], values[column], releaseBehaviour, newVersionItems);
					}
				}
			}

			// A CXN self gets its ends attached and is stored after any newly created end, so the
			// items it connects are stored with it.
			if (self != null && source != null && target != null && itemRelationInfo.SelfItemKind.Equals(SettingNames.ITEM_KIND_CXN, StringComparison.OrdinalIgnoreCase))
			{
				StoreWithDependencies(created[0], created[1], source, target, self);
			}

			// The items of the row and the versions made for them in this row are stored with the
			// attributes that are new on them.
			foreach (IItem item in items.Concat(newVersionItems.Skip(newVersionCount)).Where(x => x != null).Distinct())
			{
				// Transient items are stored, and every item of the row gets its still transient
				// attributes stored.
				if (item.IsTransient)
				{
					Storage.StoreWithDependencies(item);
				}

				foreach (IAttribute attrib in item.GetAttributes().Where(a => a.IsTransient))
				{
					Storage.StoreWithDependencies(attrib);
				}
			}

			// The row counts as imported when no root item is configured or found, otherwise only
			// when the root connection step succeeds.
			return rootItemInfo.Item == null || BuildRootConnection(rootItemInfo, source, target, self, rowCounter, connectionTriples, itemRelationInfo, troubleItems);
		}

		/// <summary>
		/// The item a column belongs to: PREDECESSOR, SUCCESSOR or SELF (also when unset).
		/// </summary>
		private static string GetUnderlayingItem(ImportColumnInfo column)
		{
			// Example: ' successor ' gives SUCCESSOR; 'parent' or an empty value gives SELF.
			string indicator = column.CurrentItemIndicator?.Trim().ToUpperInvariant();
			return indicator == SettingNames.PREDECESSOR || indicator == SettingNames.SUCCESSOR ? indicator : SettingNames.SELF;
		}

		/// <summary>
		/// The part of the cell that ValueSource names: FORMULA the formula (or the value without
		/// one), HYPERLINKADDRESS and HYPERLINKNAME the address and the shown text of the cell's first
		/// hyperlink, otherwise (VALUE) the value, calculated for a formula.
		/// </summary>
		private static string ReadCellValue(IRange cell, string valueSource)
		{
			switch (valueSource?.Trim().ToUpperInvariant())
			{
				case SettingNames.VALUE_SOURCE_FORMULA:
					return cell.Value?.Trim() ?? string.Empty;
				case SettingNames.VALUE_SOURCE_HYPERLINKADDRESS:
					return cell.Hyperlinks.Count > 0 ? cell.Hyperlinks[0].Address?.Trim() ?? string.Empty : string.Empty;
				case SettingNames.VALUE_SOURCE_HYPERLINKNAME:
					return cell.Hyperlinks.Count > 0 ? cell.Hyperlinks[0].TextToDisplay?.Trim() ?? string.Empty : string.Empty;
				default:
					string value = cell.Value ?? string.Empty;
					// A value starting with = is a formula, so its calculated result is used; this
					// relies on the sheet calculations enabled in DoImport.
					return (value.StartsWith("=", StringComparison.Ordinal) ? cell.CalculatedValue ?? string.Empty : value).Trim();
			}
		}

		#region BuildRootConnection
		/// <summary>
		/// Connects the root item to the row item named by ConnectedChildIndicator with the
		/// configured connection type, unless that connection already exists, and records it as a
		/// root triple. A created connection is registered as imported; a failed creation logs,
		/// files trouble and makes the row count as missed.
		/// </summary>
		private bool BuildRootConnection(RootItemInfo rootItemInfo, IItem source, IItem target, IItem self, int rowCounter, List<ObjCxnObjTriple> connections, ItemRelationInfo itemRelationInfo, List<string> troubleItems)
		{
			IItem connectTo = null;
			if (rootItemInfo.ConnectedChildIndicator == "PREDECESSOR" && source != null)
			{
				connectTo = source;
			}
			if (rootItemInfo.ConnectedChildIndicator == "SUCCESSOR" && target != null)
			{
				connectTo = target;
			}
			if (rootItemInfo.ConnectedChildIndicator == "SELF" && self != null)
			{
				connectTo = self;
			}

			// Ends may be replaced by their element containers when the relation type between the
			// two types asks for it.
			GetConnectionSourceAndTarget(rootItemInfo.Item, connectTo, out IItem objSource, out IItem objTarget, rootItemInfo.Connection);

			// Existing means the target already has the root as source through this connection
			// type.
			if (objTarget != null && !objTarget.GetConnectedSourceItems(objSource.Type, rootItemInfo.Connection).Contains(objSource))
			{
				// When creation is not allowed, nothing is made or recorded and the row still
				// succeeds.
				if (CanCreateRootConnection(rootItemInfo, connectTo, connections, itemRelationInfo))
				{
					ConnectInternal(rootItemInfo.Item, connectTo, rootItemInfo.Connection,
						out IItem sourceItem, out IItem targetItem, out IItem connectionItem, out IItemType _,
						x => x.Name == rootItemInfo.Connection);

					if (connectionItem == null)
					{
						LogError(Resources.MSG_NO_ITEMS_FOUND + "Unable to create CXN for ROOT and '" + rootItemInfo.ConnectedChildIndicator + @"' in import row " + rowCounter + @".");
						troubleItems.Add(Resources.MSG_NO_ITEMS_FOUND + "Unable to create CXN for ROOT and '" + rootItemInfo.ConnectedChildIndicator + @"' in import row " + rowCounter + @".");
						return false;
					}

					// Only a connection that was made is listed as a triple.
					connections.Add(new ObjCxnObjTriple(sourceItem, connectionItem, targetItem, true));

					AddImportedEntities(new[] { connectionItem });
				}
			}
			else
			{
				// An existing connection is recorded too, so EnsureSelfExists and
				// CanCreateRootConnection see it in later rows.
				connections.Add(new ObjCxnObjTriple(objSource, StorageUtility.GetConnectionItem(objSource, objTarget, rootItemInfo.Connection), objTarget, true));
			}

			return true;
		}

		/// <summary>
		/// Decides whether a missing root connection may be made. SELF never gets one. PREDECESSOR
		/// and SUCCESSOR may only be connected while no recorded triple targets them, unless
		/// targets may have several sources; every other case is allowed. Example: two rows with
		/// the same successor and the option off give one root connection.
		/// </summary>
		private static bool CanCreateRootConnection(RootItemInfo rootItemInfo, IItem connectTo, List<ObjCxnObjTriple> connections, ItemRelationInfo itemRelationInfo)
		{
			switch (rootItemInfo.ConnectedChildIndicator)
			{
				case @"PREDECESSOR" when !itemRelationInfo.TargetFromMultipleSourceRelationsSupported:
				case @"SUCCESSOR" when !itemRelationInfo.TargetFromMultipleSourceRelationsSupported:
					return !connections.Any(x => x.Target.Equals(connectTo));
				case @"SELF":
					return false;
				default:
					return true;
			}
		}
		#endregion

		/// <summary>
		/// Creates the CXN self between source and target when both exist and no self was given,
		/// after checking the sheet's multiplicity options against the connections recorded so far.
		/// Returns false, after logging and filing trouble, when source and target are the same or
		/// a recorded connection conflicts; with an OBJ self only these checks run. The self passed
		/// by ref becomes the new connection.
		/// </summary>
		private bool EnsureSelfExists(int rowCounter, Configuration config, ItemRelationInfo itemRelationInfo, List<string> troubleItems, 
										List<ObjCxnObjTriple> connectionTriples, ReleaseCycleBehaviourBase releaseBehaviour, IItem source, IItem target, ref IItem self)
		{
			if (source != null && target != null && self == null)
			{
				if (source.Equals(target))
				{
					LogError(Resources.MSG_IMPORT_CONFIGURATION + " " + Resources.MSG_TARGET_EQUALS_SOURCE, config.Name);
					troubleItems.Add(string.Format(Resources.MSG_IMPORT_CONFIGURATION, config.Name) + " " + Resources.MSG_TARGET_EQUALS_SOURCE);
					return false;
				}

				// Iterates over a copy because conflicting root connections are removed from the
				// list inside the loop.
				foreach (ObjCxnObjTriple triple in connectionTriples.ToList())
				{
					// The predecessor is already connected to a different successor in this sheet
					// while only one is allowed.
					if (!itemRelationInfo.SourceToMultipleTargetRelationsSupported && triple.Source.Equals(source) && !triple.Target.Equals(target))
					{
						LogError(string.Format(Resources.MSG_IMPORT_CONFIGURATION, config.Name) + " " +
								 Resources.MSG_MULTIPLE_RELATIONSHIP_NOT_SUPPORTED + @"COLUMNS//entryName'. " +
								 Resources.MSG_PREDECESSOR_SUPPORTS_ONE_RELATION_TO_SUCCESSOR_ONLY__SKIP + " " +
														 string.Format(Resources.MSG_AFFECTED_IMPORT_ROW_IS, rowCounter));
						troubleItems.Add(string.Format(Resources.MSG_IMPORT_CONFIGURATION, config.Name) + " " +
										 Resources.MSG_MULTIPLE_RELATIONSHIP_NOT_SUPPORTED + @"COLUMNS//entryName'. " +
										 Resources.MSG_PREDECESSOR_SUPPORTS_ONE_RELATION_TO_SUCCESSOR_ONLY__SKIP + " " + string.Format(Resources.MSG_AFFECTED_IMPORT_ROW_IS, rowCounter));
						return false;
					}

					// The successor is already connected from a different predecessor, both
					// compared through their element containers. A regular connection skips the
					// row; a root connection is deleted from storage and from the list instead,
					// making room for the new one.
					if (!itemRelationInfo.TargetFromMultipleSourceRelationsSupported &&
							(releaseBehaviour.GetElementContainer(triple.Target) ?? triple.Target).Equals(releaseBehaviour.GetElementContainer(target) ?? target))
					{
						if (!(releaseBehaviour.GetElementContainer(triple.Source) ?? triple.Source).Equals(releaseBehaviour.GetElementContainer(source) ?? source))
						{
							if (!triple.IsRootConnection)
							{
								LogError(string.Format(Resources.MSG_IMPORT_CONFIGURATION, config.Name) + " " +
								         Resources.MSG_MULTIPLE_RELATIONSHIP_NOT_SUPPORTED + @"COLUMNS//entryName'. " +
								         Resources.MSG_SUCCESSOR_SUPPORTS_ONE_RELATION_FROM_PREDECESSOR_ONLY__SKIP +
								         " " + string.Format(Resources.MSG_AFFECTED_IMPORT_ROW_IS, rowCounter));
								troubleItems.Add(string.Format(Resources.MSG_IMPORT_CONFIGURATION, config.Name) + " " +
								                 Resources.MSG_MULTIPLE_RELATIONSHIP_NOT_SUPPORTED + @"COLUMNS//entryName'. " +
								                 Resources.MSG_SUCCESSOR_SUPPORTS_ONE_RELATION_FROM_PREDECESSOR_ONLY__SKIP +
								                 " " + string.Format(Resources.MSG_AFFECTED_IMPORT_ROW_IS, rowCounter));
								return false;
							}

							Storage.Delete(triple.Connection.PrimaryKey);
							connectionTriples.Remove(triple);
						}
					}
				}

				if (itemRelationInfo.SelfItemKind.Equals(@"CXN", StringComparison.OrdinalIgnoreCase))
				{
					// With the delete option on, stored connections of the self type into the
					// successor from other predecessors are deleted first, each with a warning and
					// a trouble entry.
					if (!itemRelationInfo.TargetFromMultipleSourceRelationsSupported && itemRelationInfo.TargetDeleteDifferentOldSourceRelations)
					{
						foreach (IItem cxn in CollectConnectionsToDelete(target, itemRelationInfo.SelfItemType, source))
						{
							LogWarning(string.Format(Resources.MSG_IMPORT_CONFIGURATION, config.Name) + " " + Resources.MSG_MULTIPLE_RELATIONSHIP_NOT_SUPPORTED + @"COLUMNS//entryName'. " +
														 Resources.MSG_SUCCESSOR_SUPPORTS_ONE_RELATION_FROM_PREDECESSOR_ONLY__DELETE + @" " + string.Format(Resources.MSG_AFFECTED_IMPORT_ROW_IS, rowCounter));

							troubleItems.Add(string.Format(Resources.MSG_IMPORT_CONFIGURATION, config.Name) + " " +
										 Resources.MSG_MULTIPLE_RELATIONSHIP_NOT_SUPPORTED + @"COLUMNS//entryName'. " +
										 Resources.MSG_SUCCESSOR_SUPPORTS_ONE_RELATION_FROM_PREDECESSOR_ONLY__DELETE + @" " + string.Format(Resources.MSG_AFFECTED_IMPORT_ROW_IS, rowCounter));

							source.Storage.Delete(cxn.PrimaryKey);
						}
					}

					// The connection type is chosen by the filter matching the configured self
					// type name.
					ConnectInternal(source, target, itemRelationInfo.SelfItemType,
						out IItem cxnSource, out IItem cxnTarget, out IItem connection, out IItemType _,
						x => x.Name == itemRelationInfo.SelfItemType);

					if (connection == null)
					{
						LogError(string.Format(Resources.MSG_IMPORT_CONFIGURATION, config.Name) + " " +
								 Resources.MSG_NO_ITEMS_FOUND + string.Format(Resources.MSG_UNABLE_TO_CREATE_CXN_FOR_PREDECESSOR_AND_SUCCESSOR, rowCounter));

						troubleItems.Add(string.Format(Resources.MSG_IMPORT_CONFIGURATION, config.Name) + " " + string.Format(Resources.MSG_NO_ITEMS_FOUND
								 + string.Format(Resources.MSG_UNABLE_TO_CREATE_CXN_FOR_PREDECESSOR_AND_SUCCESSOR, rowCounter)));
						return false;
					}

					self = connection;
				}
			}

			return true;
		}

		private IItem CreateSelfConnection(IItem source, IItem target, List<string> troubleItems, List<ObjCxnObjTriple> connectionTriples, ItemRelationInfo itemRelationInfo, int rowCounter, string configName)
		{
			if (source == null || target == null)
			{
				LogError(string.Format(Resources.MSG_IMPORT_CONFIGURATION, configName) + " " +
						 Resources.MSG_NO_ITEMS_FOUND + @"COLUMNS//entryName'. " + Resources.MSG_PREDECESSOR_AND_SUCCESSOR_MUST_BE_DEF_FIRST
						 + " " + string.Format(Resources.MSG_AFFECTED_IMPORT_ROW_IS, rowCounter));
				troubleItems.Add(string.Format(Resources.MSG_IMPORT_CONFIGURATION, configName) + " " +
								 Resources.MSG_NO_ITEMS_FOUND + @"COLUMNS//entryName'. " + Resources.MSG_PREDECESSOR_AND_SUCCESSOR_MUST_BE_DEF_FIRST
								 + " " + string.Format(Resources.MSG_AFFECTED_IMPORT_ROW_IS, rowCounter));
				return null;
			}

			if (source.Equals(target))
			{
				LogError(Resources.MSG_TARGET_EQUALS_SOURCE);
				troubleItems.Add(Resources.MSG_TARGET_EQUALS_SOURCE);
				return null;
			}

			foreach (ObjCxnObjTriple triple in connectionTriples)
			{
				if (!itemRelationInfo.SourceToMultipleTargetRelationsSupported && triple.Source == source && triple.Target != target)
				{
					LogError(string.Format(Resources.MSG_IMPORT_CONFIGURATION, configName) + " " +
							 Resources.MSG_MULTIPLE_RELATIONSHIP_NOT_SUPPORTED + @"COLUMNS//entryName'. " +
							 Resources.MSG_PREDECESSOR_SUPPORTS_ONE_RELATION_TO_SUCCESSOR_ONLY__SKIP
							 + " " + string.Format(Resources.MSG_AFFECTED_IMPORT_ROW_IS, rowCounter));

					troubleItems.Add(string.Format(Resources.MSG_IMPORT_CONFIGURATION, configName) + " " +
									 Resources.MSG_MULTIPLE_RELATIONSHIP_NOT_SUPPORTED + @"COLUMNS//entryName'. " +
									 Resources.MSG_PREDECESSOR_SUPPORTS_ONE_RELATION_TO_SUCCESSOR_ONLY__SKIP
									 + " " + string.Format(Resources.MSG_AFFECTED_IMPORT_ROW_IS, rowCounter));
					return null;
				}

				if (!itemRelationInfo.TargetFromMultipleSourceRelationsSupported && triple.Target == target && triple.Source != source)
				{
					LogError(string.Format(Resources.MSG_IMPORT_CONFIGURATION, configName) + " " +
							 Resources.MSG_MULTIPLE_RELATIONSHIP_NOT_SUPPORTED + @"COLUMNS//entryName'. " +
							 Resources.MSG_SUCCESSOR_SUPPORTS_ONE_RELATION_TO_PREDECESSOR_ONLY__SKIP + " " +
							 string.Format(Resources.MSG_AFFECTED_IMPORT_ROW_IS, rowCounter));

					troubleItems.Add(string.Format(Resources.MSG_IMPORT_CONFIGURATION, configName) + " " +
									 Resources.MSG_MULTIPLE_RELATIONSHIP_NOT_SUPPORTED + @"COLUMNS//entryName'. " +
									 Resources.MSG_SUCCESSOR_SUPPORTS_ONE_RELATION_TO_PREDECESSOR_ONLY__SKIP + " " +
									 string.Format(Resources.MSG_AFFECTED_IMPORT_ROW_IS, rowCounter));

					return null;
				}
			}

			if (!itemRelationInfo.TargetFromMultipleSourceRelationsSupported && itemRelationInfo.TargetDeleteDifferentOldSourceRelations)
			{
				foreach (IItem cxn in CollectConnectionsToDelete(target, itemRelationInfo.SelfItemType, source))
				{
					LogWarning(string.Format(Resources.MSG_IMPORT_CONFIGURATION, configName) + " " + Resources.MSG_MULTIPLE_RELATIONSHIP_NOT_SUPPORTED + @"COLUMNS//entryName'. " +
					          Resources.MSG_SUCCESSOR_SUPPORTS_ONE_RELATION_FROM_PREDECESSOR_ONLY__DELETE + @" " + string.Format(Resources.MSG_AFFECTED_IMPORT_ROW_IS, rowCounter));

					troubleItems.Add(string.Format(Resources.MSG_IMPORT_CONFIGURATION, configName) + " " +
					                 Resources.MSG_MULTIPLE_RELATIONSHIP_NOT_SUPPORTED + @"COLUMNS//entryName'. " +
					                 Resources.MSG_SUCCESSOR_SUPPORTS_ONE_RELATION_FROM_PREDECESSOR_ONLY__DELETE + @" " + string.Format(Resources.MSG_AFFECTED_IMPORT_ROW_IS, rowCounter));

					source.Storage.Delete(cxn.PrimaryKey);
				}
			}

			ConnectInternal(source, target, itemRelationInfo.SelfItemType, 
							out IItem _, out IItem _, out IItem connection, out IItemType _,
							x => x.Name == itemRelationInfo.SelfItemType);

			if (connection == null)
			{
				LogError(string.Format(Resources.MSG_IMPORT_CONFIGURATION, configName) + " " +
						 Resources.MSG_NO_ITEMS_FOUND + string.Format(Resources.MSG_UNABLE_TO_CREATE_CXN_FOR_PREDECESSOR_AND_SUCCESSOR, rowCounter));

				troubleItems.Add(string.Format(Resources.MSG_IMPORT_CONFIGURATION, configName) + " " +
								 Resources.MSG_NO_ITEMS_FOUND + string.Format(Resources.MSG_UNABLE_TO_CREATE_CXN_FOR_PREDECESSOR_AND_SUCCESSOR, rowCounter));
			}

			return connection;
		}

		#region common/helper methods
		/// <summary>
		/// Returns the source-side items of the target that have the given connection type and do
		/// not have the given source among their own source items.
		/// </summary>
		private static List<IItem> CollectConnectionsToDelete(IItem targetOfConnectionsToCollect, string connectionTypeName, IItem sourceOfConnectionsToCollect)
		{
			return targetOfConnectionsToCollect.GetSourceItems()
				.Where(c => c.Type == connectionTypeName && !c.GetSourceItems().Contains(sourceOfConnectionsToCollect))
				.ToList();
		}

		/// <summary>
		/// Maps the ends to containers where needed and connects them; a failed connect only logs a
		/// warning and, at verbose level, the call stack, so callers check the connection output
		/// themselves.
		/// </summary>
		private void ConnectInternal(IItem source, IItem target, string cxnItemTypeHint, out IItem sourceItem, out IItem targetItem,
									out IItem connectionItem, out IItemType connectionItemType, Func<IItemType, bool> connectionItemTypeFilter = null)
		{
			GetConnectionSourceAndTarget(source, target, out IItem cxnSource, out IItem cxnTarget, cxnItemTypeHint);
			if (!StorageUtility.Connect(cxnSource, cxnTarget, out sourceItem, out targetItem, out connectionItem, out connectionItemType, connectionItemTypeFilter))
			{
				LogWarning("Connection could not be created for items of type '{SourceType}' and '{TargetType}'", cxnSource.Type, cxnTarget.Type);
				LogVerbose(new StackTrace(false).ToString());
			}
		}

		/// <summary>
		/// Starts with the items as given and replaces an end by its element container when the
		/// facet's hierarchical relation type between the two types, in either direction, has a
		/// mapping of the hinted connection type saying so. Example: ContainerToItemConnection
		/// replaces only the source, ItemToContainerConnection only the target. Without facet, view
		/// or matching mapping nothing changes.
		/// </summary>
		private void GetConnectionSourceAndTarget(IItem source, IItem target, out IItem cxnSource, out IItem cxnTarget, string cxnItemTypeHint)
		{
			IFacetViewDataSource dataSource = GetDataSource(source.Type, out FacetView view, out string _);
			cxnSource = source;
			cxnTarget = target;
			if (dataSource == null || view == null)
			{
				return;
			}

			RelationMappingType? mappingType = view.FacetType.OrderedHierarchicalElementRelationTypes
				.Where(hrt => (hrt.ParentPrimaryType == source.Type && hrt.ChildPrimaryType == target.Type)
							  || (hrt.ParentPrimaryType == target.Type && hrt.ChildPrimaryType == source.Type))
				.SelectMany(hrt => hrt.Mappings)
				.FirstOrDefault(m => m.EntityTypeString == cxnItemTypeHint)?.Type;

			ReleaseCycleBehaviourBase releaseBehaviour = ContextToken.Context.Behaviours.ReleaseBehaviour;
			switch (mappingType)
			{
				case RelationMappingType.ContainerToContainerConnection:
					cxnSource = releaseBehaviour.GetElementContainer(source);
					cxnTarget = releaseBehaviour.GetElementContainer(target);
					break;
				case RelationMappingType.ContainerToItemConnection:
					cxnSource = releaseBehaviour.GetElementContainer(source);
					break;
				case RelationMappingType.ItemToContainerConnection:
					cxnTarget = releaseBehaviour.GetElementContainer(target);
					break;
			}
		}

		/// <summary>
		/// Reads GLOBAL AttributeLanguage as LCIDs split on ';' or space and keeps the storage data
		/// cultures listed there; empty or * keeps all of them. Returns true when at least as many
		/// cultures were found as entries were given. Example: 1031;1033 with only 1031 in storage
		/// returns false, one culture and 1033 as missing.
		/// </summary>
		private bool TryGetCultures(Configuration config, out IEnumerable<CultureInfo> cultures, out IEnumerable<string> missingCultures)
		{
			string attributeLanguage = config.GetValue("GLOBAL", "AttributeLanguage", "TheValue").Trim();
			string[] languageList = attributeLanguage.Split(new[] { ';', ' ' });

			List<CultureInfo> validCultures = StorageUtility.GetDataCultures(Storage)
													.Where(c => string.IsNullOrEmpty(attributeLanguage) || attributeLanguage.Equals("*")
															 || languageList.Contains($@"{c.LCID}")).ToList();

			missingCultures = languageList.Where(l => !l.In(validCultures.Select(c => $@"{c.LCID}")));

			cultures = validCultures;
			return cultures.Count() >= languageList.Length;
		}

		/// <summary>
		/// Decides whether ImportRow writes the column once with the invariant culture or once per
		/// configured culture: method types use their IsInvariantCulture flag, application types
		/// their mapping or invariant when unmapped, and unknown types a culture-specific value.
		/// </summary>
		private static CultureInfo GetAttributeCulture(IMethod method, ImportColumnInfo importColumnInfo)
		{
			string type = importColumnInfo.AttributeType;
			if (method.AttributeTypes.ContainsKey(type))
			{
				return method.AttributeTypes[type].IsInvariantCulture ? CultureInfo.InvariantCulture : CultureInfo.CurrentUICulture;
			}

			if (type.StartsWith(@"application/", StringComparison.Ordinal))
			{
				if (StorageAttributes.ApplicationAttributeTypeMappings.ContainsKey(type))
				{
					return StorageAttributes.ApplicationAttributeTypeMappings[type].IsInvariantCulture ? CultureInfo.InvariantCulture : CultureInfo.CurrentUICulture;
				}

				return CultureInfo.InvariantCulture; // hard coded application attributes
			}

			return CultureInfo.CurrentUICulture;
		}

		/// <summary>
		/// Applies valueFilter to attributeValue and joins the text of all capture groups. Example:
		/// ^(\d+)-(\d+)$ on 12-34 gives 1234. Without a match, or with an invalid pattern (logged
		/// as a warning), result keeps the input and false is returned; a match with no capture
		/// group gives an empty result, which ImportRow treats as a missing value.
		/// </summary>
		private bool TryParseRegex(string attributeValue, string valueFilter, out string result)
		{
			result = attributeValue;
			try
			{
				Regex reg = new Regex(valueFilter);

				Match match = reg.Match(attributeValue);

				StringBuilder returnValue = new StringBuilder();
				if (match.Success)
				{
					for (int iReg = 1; iReg < match.Groups.Count; iReg++)
					{
						returnValue.Append(match.Groups[iReg].Value);
					}
					result = returnValue.ToString();
					return true;
				}
			}
			catch (Exception ex)
			{
				LoggingUtility.LogException(ex);
				LogWarning(ex.Message);
			}
			return false;
		}

		/// <summary>
		/// Sets each recorded child's parent through the orphans view of the current facet, or its
		/// default view. Children whose parent cannot be changed there are skipped with a warning;
		/// a failed change warns only when the child's current parent is not already the wanted
		/// one.
		/// </summary>
		private void UpdateHierarchy(Dictionary<IPrimaryKey, IPrimaryKey> hierarchyRelationsDict)
		{
			FacetView siblingsFv = ContextToken.Facet.Type.OrphansView.DefaultAtomicFacetView ?? ContextToken.Facet.Type.DefaultAtomicFacetView;
			ContextToken siblingsFvToken = ContextToken.CreateFacetViewContextToken(ContextToken, siblingsFv.Key);

			foreach ((IPrimaryKey childPk, IPrimaryKey parentPk) in hierarchyRelationsDict)
			{
				IEntity child = childPk.Load() as IEntity;
				IEntity parent = parentPk.Load() as IEntity;

				ProxyBase childProxy = ProxyBase.Get(ContextToken.Context, child);
				ProxyBase parentProxy = ProxyBase.Get(ContextToken.Context, parent);

				if (!siblingsFv.DataSource.CanChangeParent(siblingsFvToken, childProxy))
				{
					LogWarning("Parent of {ChildName} could not be changed using the facet view {FacetView}.", childProxy.Name, siblingsFv.Key);
					continue;
				}
				
				if (!siblingsFv.DataSource.ChangeParent(siblingsFvToken, childProxy, parentProxy) && !siblingsFv.DataSource.GetParentProxy(siblingsFvToken, childProxy).Equals(parentProxy))
				{
					LogWarning("Parent of {ChildName} could not be changed to {ParentName} using the facet view {FacetView}.", childProxy.Name, parentProxy.Name, siblingsFv.Key);
				}
			}
		}

		/// <summary>
		/// Writes one column value into the item for one culture, first making a new version of a
		/// read-only item when the value changes. A container is replaced by its editor version,
		/// else its last version, else a new version when that last one is expired; with none an
		/// InvalidOperationException ends the import. firstAccess picks FirstAccessBehaviour,
		/// otherwise AdditionalAccessBehaviour applies; forceSet makes an OVERRIDE value be written
		/// instead of collected.
		/// </summary>
		private void SetAttributeValue(IItem current, ImportColumnInfo importColumnInfo, CultureInfo attributeCulture, bool firstAccess,
										object finalAttributeValue, ReleaseCycleBehaviourBase releaseBehaviour, IList<IItem> newVersionItems, bool forceSet = false)
		{
			if (releaseBehaviour.GetReleaseCycleElementType(current)?.IsElementContainer(current) == true)
			{
				IItem newVersion = releaseBehaviour.GetVersionEntity(current, Role.Editor, ContextToken.Context.Storage.GetSystemUser()) as IItem;
				if (newVersion == null)
				{
					newVersion = releaseBehaviour.GetVersionEntities(current, Role.Editor, ContextToken.Context.Storage.GetSystemUser())
						.LastOrDefault() as IItem;
					if (newVersion != null && releaseBehaviour.IsInStateExpired(newVersion))
					{
						newVersion = GetNewVersion(releaseBehaviour, newVersion, newVersionItems);
					}
				}
				current = newVersion ?? throw new InvalidOperationException("For the Entity " + current.GetDisplayName() + " no version could be found.");
			}

			IAttribute attrib = current.GetAttribute(importColumnInfo.AttributeType, attributeCulture);
			// A value the attribute type counts as empty neither creates nor fills an attribute
			// that is missing or empty.
			if (attrib == null || attrib.IsEmpty())
			{
				if (MethodHelper.TryGetAttributeType(ContextToken.Context.Method, importColumnInfo.AttributeType, out IAttributeType attributeType) &&
					attributeType.IsEmpty(finalAttributeValue))
				{
					return;
				}
			}

			// A missing attribute is always created with the value, whatever the behaviours say.
			if (attrib == null)
			{
				current = GetNewVersion(releaseBehaviour, current, newVersionItems);
				attrib = Storage.CreateTransientAttribute(current, importColumnInfo.AttributeType, attributeCulture);
				attrib.Value = finalAttributeValue;
			}
			else if (firstAccess && importColumnInfo.FirstAccessBehaviour.Equals("OVERRIDE", StringComparison.OrdinalIgnoreCase))
			{
				// For OVERRIDE followed by APPEND the first value is only collected here and
				// joined with later rows in HandleOverrideAppendAttributes.
				if (!forceSet && importColumnInfo.AdditionalAccessBehaviour.StartsWith("APPEND(", StringComparison.Ordinal))
				{
					_overrideAppendAttributeList
						.GetOrAdd(releaseBehaviour.GetElementContainer(current) ?? current, _ => new Dictionary<ImportColumnInfo, Dictionary<CultureInfo, List<string>>>())
						.GetOrAdd(importColumnInfo, _ => new Dictionary<CultureInfo, List<string>>())
						.GetOrAdd(attributeCulture, _ => new List<string>()).Add(string.Format(@"{0}", finalAttributeValue));
				}
				// if finalAttributeValue differs to Attribute value from previous version we update this attribute
				else if (!(attrib.Value?.Equals(finalAttributeValue) ?? false) && attrib.GetAttributeDataType() != AttributeDataType.Html &&
					attrib.GetAttributeDataType() != AttributeDataType.Timestamp
					|| (attrib.GetAttributeDataType() == AttributeDataType.Html && !StorageUtility.ToXhtml(attrib.Value).Equals(finalAttributeValue))
					|| (attrib.GetAttributeDataType() == AttributeDataType.Timestamp && !((DateTime) attrib.Value).ToShortDateString().Equals(DateTime.Parse(finalAttributeValue.ToString()).ToShortDateString())))
				{
					// Html values are compared in their XHTML form and Timestamp values by short
					// date text, so a different time on the same day counts as equal.
					current = GetNewVersion(releaseBehaviour, current, newVersionItems);
					attrib = current.GetAttribute(importColumnInfo.AttributeType, attributeCulture) ?? Storage.CreateTransientAttribute(current, importColumnInfo.AttributeType, attributeCulture);
					attrib.Value = finalAttributeValue;
				}
			}
			else if (!importColumnInfo.FirstAccessBehaviour.Equals("RETAIN", StringComparison.OrdinalIgnoreCase) && !importColumnInfo.AdditionalAccessBehaviour.Equals("RETAIN", StringComparison.OrdinalIgnoreCase))
			{
				// RETAIN in either behaviour leaves an existing value unchanged on these paths. A
				// first access with APPEND(sep) appends to the stored text. Example: APPEND(; )
				// with stored A and value B gives A; B.
				if (firstAccess && importColumnInfo.FirstAccessBehaviour.StartsWith(@"APPEND(", StringComparison.OrdinalIgnoreCase))
				{
					current = GetNewVersion(releaseBehaviour, current, newVersionItems);
					attrib = current.GetAttribute(importColumnInfo.AttributeType, attributeCulture) ?? Storage.CreateTransientAttribute(current, importColumnInfo.AttributeType, attributeCulture);
					// Strips APPEND( and the closing character; the escapes \r and \n in the
					// separator become real line breaks.
					string appendAttribValue = importColumnInfo.FirstAccessBehaviour.Substring(@"APPEND(".Length, importColumnInfo.FirstAccessBehaviour.Length - @"APPEND(".Length - 1);
					appendAttribValue = appendAttribValue.Replace("\\r", "\r").Replace("\\n", "\n");
					attrib.Value = (attrib.Value?.ToString() + appendAttribValue + finalAttributeValue);
				}
				else if (!firstAccess && importColumnInfo.AdditionalAccessBehaviour.Equals(@"OVERRIDE", StringComparison.OrdinalIgnoreCase))
				{
					if (!(attrib.Value?.Equals(finalAttributeValue) ?? false))
					{
						current = GetNewVersion(releaseBehaviour, current, newVersionItems);
						attrib = current.GetAttribute(importColumnInfo.AttributeType, attributeCulture) ?? Storage.CreateTransientAttribute(current, importColumnInfo.AttributeType, attributeCulture);
						attrib.Value = finalAttributeValue;
					}
				}
				else if (!firstAccess && importColumnInfo.AdditionalAccessBehaviour.StartsWith(@"APPEND(", StringComparison.OrdinalIgnoreCase))
				{
					// When the first access collected an OVERRIDE value for this item and column,
					// later values join that list rather than being appended to the stored text.
					if (importColumnInfo.FirstAccessBehaviour.Equals("OVERRIDE", StringComparison.OrdinalIgnoreCase)
						&& _overrideAppendAttributeList.TryGetValue(releaseBehaviour.GetElementContainer(current) ?? current, out Dictionary<ImportColumnInfo, Dictionary<CultureInfo, List<string>>> cultureKeyDictForCurrentItem)
						&& cultureKeyDictForCurrentItem.TryGetValue(importColumnInfo, out Dictionary<CultureInfo, List<string>> appendList))
					{
						appendList.GetOrAdd(attributeCulture, _ => new List<string>()).Add(string.Format(@"{0}", finalAttributeValue));
						return;
					}
					current = GetNewVersion(releaseBehaviour, current, newVersionItems);
					attrib = current.GetAttribute(importColumnInfo.AttributeType, attributeCulture) ?? Storage.CreateTransientAttribute(current, importColumnInfo.AttributeType, attributeCulture);
					string appendAttribValue = importColumnInfo.AdditionalAccessBehaviour.Substring(@"APPEND(".Length, importColumnInfo.AdditionalAccessBehaviour.Length - @"APPEND(".Length - 1);
					appendAttribValue = appendAttribValue.Replace("\\r", "\r").Replace("\\n", "\n");
					attrib.Value = (attrib.Value?.ToString() + appendAttribValue + finalAttributeValue);
				}
				else if (!(attrib.Value?.Equals(finalAttributeValue) ?? false))
				{
					// Fallback when the behaviours match no case above: the value overrides when
					// it differs.
					current = GetNewVersion(releaseBehaviour, current, newVersionItems);
					attrib = current.GetAttribute(importColumnInfo.AttributeType, attributeCulture) ?? Storage.CreateTransientAttribute(current, importColumnInfo.AttributeType, attributeCulture);
					attrib.Value = finalAttributeValue;
				}
			}
		}

		/// <summary>
		/// Attaches source and target to the connection element when it has none on that side,
		/// stores each end that was created in this row and is still transient with its attributes,
		/// then stores the connection with its attributes.
		/// </summary>
		private void StoreWithDependencies(bool sourceContained, bool targetContained, IItem source, IItem target, IItem element)
		{
			if (element.GetSourceItems().IsEmpty()) element.AddSourceItem(source);
			if (element.GetTargetItems().IsEmpty()) element.AddTargetItem(target);

			if (sourceContained && source.IsTransient)
			{
				Storage.StoreWithDependencies(source);
				foreach (IAttribute attrib in source.GetAttributes())
				{
					Storage.StoreWithDependencies(attrib);
				}
			}
			if (targetContained && target.IsTransient)
			{
				Storage.StoreWithDependencies(target);
				foreach (IAttribute attrib in target.GetAttributes())
				{
					Storage.StoreWithDependencies(attrib);
				}
			}
			Storage.StoreWithDependencies(element);
			foreach (IAttribute attrib in element.GetAttributes())
			{
				Storage.StoreWithDependencies(attrib);
			}
		}

		/// <summary>
		/// Finds an item of itemType whose attributeType equals the identity value, resolving
		/// version types to their latest version; a found item first met in this sheet goes into
		/// updatedItems with firstAccess set. Otherwise a new item is made through the facet data
		/// source, or as a bare transient OBJ or CXN when no facet maps the type, gets the import
		/// name as OriginApp, and goes into newItems with created set.
		/// </summary>
		private IItem GetCurrentItem(string itemKind, string itemType, object attributeValue, string attributeType,
									IList<IItem> updatedItems, IList<IItem> newItems, ref bool firstAccess, ref bool created,
									ReleaseCycleBehaviourBase releaseBehaviour)
		{
			IItem rtn = StorageFindEntitiesUtility.FindEntity<IItem>(Storage, new ViewAttributeFilter(attributeType, attributeValue), itemType);
			if (rtn != null)
			{
				if (releaseBehaviour.IsVersionEntity(rtn.Type))
				{
					rtn = GetLatestVersion(releaseBehaviour, rtn);
				}
				if (!updatedItems.Contains(rtn) && !newItems.Contains(rtn))
				{
					updatedItems.Add(rtn);
					firstAccess = true;
				}
			}
			else
			{
				IFacetViewDataSource dataSource = GetDataSource(itemType, out FacetView view, out string elementType);
				if (dataSource == null || view == null)
				{
					LogWarning(@"Can not find datasource or facet for itemtype: {ItemType}", itemType);
					rtn = null;
					if (!string.IsNullOrEmpty(itemKind) && !string.IsNullOrEmpty(itemType))
					{
						rtn = Storage.CreateTransientItem(itemKind.Equals(@"OBJ", StringComparison.OrdinalIgnoreCase) ? ItemKind.OBJ : ItemKind.CXN);
					}

					if (rtn != null)
					{
						rtn.Type = itemType;
						rtn.OriginApp = _originApp;
						StorageUtility.EnsureOriginKey(rtn);
					}
				}
				else
				{
					// Insert may map several entities, e.g. a container and its version, so the
					// one of exactly itemType is picked.
					ProxyBase proxy = dataSource.Insert(ContextToken.CreatePrivilegedMasterContextToken(ContextToken.Context, view.FacetType.Name, view.Key), null, elementType, null);
					rtn = proxy.GetMappedEntities<IItem>().FirstOrDefault(x => x.Type == itemType);

					// The import name is set on every mapped entity and on the version or
					// container belonging to it, so GetDelta matches the whole element in later
					// runs.
					foreach (IEntity entity in proxy.GetMappedEntities<IEntity>())
					{
						entity.OriginApp = _originApp;
						if (releaseBehaviour.IsElementContainer(entity))
						{
							IEntity latestVersion = releaseBehaviour.GetVersionEntity(entity, Role.Editor, ContextToken.Context.Storage.GetSystemUser());
							if (latestVersion != null)
							{
								latestVersion.OriginApp = _originApp;
							}
						}
						else if (releaseBehaviour.IsVersionEntity(entity))
						{
							IItem containerFromEntityVersion = releaseBehaviour.GetElementContainer(entity);
							if (containerFromEntityVersion != null)
							{
								containerFromEntityVersion.OriginApp = _originApp;
							}
						}
					}
					
					// When no mapped entity has itemType, the release cycle type resolves it from
					// the mapped container or version: the editor version for a version type, the
					// container for a container type.
					if (rtn == null)
					{
						ReleaseCycleElementType type = releaseBehaviour.GetReleaseCycleElementType(itemType);
						if (type != null)
						{
							IItem mappedContainer = proxy.GetMappedEntities<IItem>()
								.FirstOrDefault(x => type.IsElementContainer(x) || type.IsVersionEntity(x));
							if (type.IsVersionEntity(itemType))
							{
								rtn = releaseBehaviour.GetVersionEntity(mappedContainer, Role.Editor,
									ContextToken.Context.Storage.GetSystemUser()) as IItem;
							}
							else if (type.IsElementContainer(itemType))
							{
								rtn = releaseBehaviour.GetElementContainer(mappedContainer);
							}
						}

						if (rtn != null)
						{
							rtn.OriginApp = _originApp;	
						}
					}
				}
				newItems.Add(rtn);
				created = true;
			}

			return rtn;
		}

		/// <summary>
		/// Finds the facet whose element types map this item type. The view falls back from the
		/// orphans view to the default view, then to the first view. With no such facet, the view,
		/// element type and data source are null.
		/// </summary>
		private IFacetViewDataSource GetDataSource(string itemType, out FacetView view, out string elementTypeName)
		{
			// Takes the first facet in the context's order that maps itemType; the element type
			// key found there is what Insert creates.
			Facet facet = ContextToken.Context.Facets.Values.FirstOrDefault(
											x => x.Type.ElementTypes.Any(
												y => y.Value.OrderedMappings.Any(
													z => z.EntityTypeString == itemType)));

			elementTypeName = facet?.Type.ElementTypes.FirstOrDefault(x => x.Value.OrderedMappings.Any(y => y.EntityTypeString == itemType)).Key;
			
			view = facet?.Type.OrphansView.DefaultAtomicFacetView;
			return view?.DataSource ?? (view = facet?.Type.DefaultAtomicFacetView)?.DataSource ?? (view = facet?.Type.OrderedFacetViews.FirstOrDefault())?.DataSource;
		}

		/// <summary>
		/// Returns the second-to-last version, e.g. v2 of v1, v2, v3; with fewer than two versions
		/// or no release behaviour the given item.
		/// </summary>
		private IItem GetLatestButOneVersion(IItem entity, ReleaseCycleBehaviourBase releaseBehaviour)
		{
			if (releaseBehaviour == null)
			{
				return entity;
			}

			IEnumerable<IEntity> versions = releaseBehaviour.GetVersionEntities(entity, Role.Editor, ContextToken.Context.Storage.GetSystemUser());
			int versionCount = versions.Count();
			if (versionCount > 1)
			{
				return versions.ElementAt(versionCount - 2) as IItem ?? entity;
			}
			return entity;
		}

		/// <summary>
		/// For types that have an element container type, returns the last version visible to the
		/// editor role, or null when there is none; any other item is returned as given.
		/// </summary>
		private IItem GetLatestVersion(ReleaseCycleBehaviourBase releaseBehaviour, IItem item, IUser user = null)
		{
			user = user ?? ContextToken.Context.Storage.GetSystemUser();
			if (releaseBehaviour.GetReleaseCycleElementType(item)?.HasElementContainerType ?? false)
			{
				return releaseBehaviour.GetVersionEntities(item, Role.Editor, user).LastOrDefault() as IItem;
			}
			return item;
		}

		/// <summary>
		/// Makes a new version only when the item is read-only and the release behaviour allows
		/// one, and lists it in newVersionItems; otherwise the item itself is written to directly.
		/// </summary>
		private IItem GetNewVersion(ReleaseCycleBehaviourBase releaseBehaviour, IItem item, IList<IItem> newVersionItems)
		{
			if (StorageUtility.IsReadOnly(item) && releaseBehaviour.CanCreateNewVersion(item))
			{
				GetDataSource(item.Type, out FacetView view, out string _);
				ContextToken masterToken = ContextToken.CreatePrivilegedMasterContextToken(ContextToken.Context, view.FacetType.Name, view.Key);
				ProxyBase proxy = ProxyBase.Get(ContextToken.Context, item);
				item = releaseBehaviour.CreateNewVersion(masterToken, proxy).GetMappedItem();
				newVersionItems.Add(item);
			}
			return item;
		}

		/// <summary>
		/// Returns false only when the stored connections of item match this sheet's triples: each
		/// triple's far end, in its latest or previous version, is connected, and the number of
		/// connected successor and predecessor containers equals the number of triples on each
		/// side. Example: two triples from item but three connected successors returns true.
		/// </summary>
		private bool HaveConnectionsChanged(IItem item, ReleaseCycleBehaviourBase releaseBehaviour, ItemRelationInfo relationInfo,
			List<ObjCxnObjTriple> connectionTriples, out IEnumerable<ObjCxnObjTriple> sourceTriples, out IEnumerable<ObjCxnObjTriple> targetTriples)
		{
			sourceTriples = connectionTriples.Where(x => x.Source.Equals(item));
			targetTriples = connectionTriples.Where(x => x.Target.Equals(item));

			// it doesn't have any connections, which were mentioned in the import configuration or
			// each mentined connection is on the latest or latest but one version of the mentioned target/source
			if (sourceTriples.IsEmpty()
				|| sourceTriples.All(t => 
					GetLatestVersion(releaseBehaviour, t.Target).IsConnected(item, t.ConnectionType)
					|| GetLatestButOneVersion(t.Target, releaseBehaviour).IsConnected(item, t.ConnectionType)))
			{
				// and also matches the amount of imported targets
				if (GroupByContainer(item.GetConnectedItems(relationInfo.SuccessorItemType, relationInfo.SelfItemType), releaseBehaviour)
					.Count == sourceTriples.Count())
				{
					// and also doesn't have any connections which do not match to its targets
					if (targetTriples.IsEmpty()
						|| targetTriples.All(t => 
							GetLatestVersion(releaseBehaviour, t.Source).IsConnected(item, t.ConnectionType) 
							|| GetLatestButOneVersion(t.Source, releaseBehaviour).IsConnected(item, t.ConnectionType)))
					{
						return GroupByContainer(item.GetConnectedItems(relationInfo.PredecessorItemType, relationInfo.SelfItemType), releaseBehaviour)
							   .Count != targetTriples.Count();
					}
				}
			}
			
			return true;
		}

		/// <summary>
		/// For found items of a version type whose connections changed, deletes connections of the
		/// self type to other found items that this sheet did not import, on the successor side and
		/// the predecessor side separately, each only when the sheet recorded triples on that side.
		/// </summary>
		private void HandleOldConnections(List<IItem> updatedItems, List<ObjCxnObjTriple> connectionTriples, ItemRelationInfo relationInfo, ReleaseCycleBehaviourBase releaseBehaviour)
		{
			foreach (IItem item in updatedItems.ToList())
			{
				if (releaseBehaviour.IsVersionEntity(item.Type))
				{
					if (HaveConnectionsChanged(item, releaseBehaviour, relationInfo, connectionTriples,
						out IEnumerable<ObjCxnObjTriple> sourceTriples, out IEnumerable<ObjCxnObjTriple> targetTriples))
					{
						// delete all old successor CXNs - new ones will be imported
						if (sourceTriples.IsNotEmpty())
						{
							// updatedItems is the per-sheet list of found items, so connections to
							// items outside this sheet are kept.
							IEnumerable<IItem> ris = item.GetTargetItems()
								.Where(c => c.Type == relationInfo.SelfItemType && c.GetTargetItems().Any(t => t.In(updatedItems)) && !sourceTriples.Any(t => t.Connection.Equals(c)));
							Storage.Delete(ris);
						}

						// delete all old predecessor CXNs - new ones will be imported
						if (targetTriples.IsNotEmpty())
						{
							IEnumerable<IItem> riss = item.GetSourceItems().Where(c => c.Type == relationInfo.SelfItemType &&
								c.GetSourceItems().Any(t => t.In(updatedItems)) && !targetTriples.Any(t => t.Connection.Equals(c)));
							Storage.Delete(riss);
						}
					}
				}
			}
		}

		/// <summary>
		/// Writes the collected OVERRIDE-then-APPEND values: each list is joined with the APPEND
		/// separator, converted with its own culture and passed to SetAttributeValue as a forced
		/// first access, so it overrides the stored value. Example: rows giving A, B and C with
		/// APPEND(, ) end as A, B, C.
		/// </summary>
		private void HandleOverrideAppendAttributes(ReleaseCycleBehaviourBase releaseBehaviour, List<IItem> newVersionItems)
		{
			foreach(KeyValuePair<IItem, Dictionary<ImportColumnInfo, Dictionary<CultureInfo, List<string>>>> itemCollection in _overrideAppendAttributeList)
			{
				IItem current = itemCollection.Key;
				foreach(KeyValuePair<ImportColumnInfo, Dictionary<CultureInfo, List<string>>> importColumnInfoCollection in itemCollection.Value)
				{
					string appendPrefix = importColumnInfoCollection.Key.AdditionalAccessBehaviour.Substring("APPEND(".Length, importColumnInfoCollection.Key.AdditionalAccessBehaviour.Length - "APPEND(".Length - 1);
					appendPrefix = appendPrefix.Replace("\\r", "\r").Replace("\\n", "\n");
					
					foreach(KeyValuePair<CultureInfo, List<string>> valuesCollection in importColumnInfoCollection.Value)
					{
						object finalAttributeValue = string.Join(appendPrefix, valuesCollection.Value);
						if (StorageUtility.GetFromApplicationLayerStorage(Storage, als => als.Context.Method).AttributeTypes
							.TryGetValue(importColumnInfoCollection.Key.AttributeType, out IAttributeType attributeType))
						{
							finalAttributeValue = AttributeProxy.ConvertToStorageValue(attributeType.DataType, attributeType, valuesCollection.Key,
								Storage as ApplicationLayerStorage, finalAttributeValue, null, null);
						}

						SetAttributeValue(current, importColumnInfoCollection.Key, valuesCollection.Key, true, finalAttributeValue, releaseBehaviour, newVersionItems, true);
					}
				}
			}
		}

		/// <summary>
		/// Returns the 1-based column whose header text equals columnName, trimmed and
		/// case-insensitive, or -1. Empty header cells are counted over the whole scan, so the
		/// search ends at the third empty cell wherever it lies.
		/// </summary>
		private static int FindColumnByName(IWorksheet xlWorksheet, int headerRow, string columnName)
		{
			int emptyCellCounter = 0;
			columnName = columnName.Trim();
			int colCount = 1;
			while (emptyCellCounter < 3) // hardcoded: there are maximum 3 empty cells
			{
				if (!string.IsNullOrEmpty(xlWorksheet.Range[headerRow, colCount].Value))
				{
					if (xlWorksheet.Range[headerRow, colCount].Value.Trim().Equals(columnName, StringComparison.OrdinalIgnoreCase))
					{
						return colCount;
					}
				}
				else
				{
					emptyCellCounter++;
				}
				colCount++;
			}
			return -1;
		}

		/// <summary>
		/// Returns the name of the first ATTRIBUTEVALUEREF entry, among those allowed for the
		/// column, whose text under the LCID key equals displayText. An empty section or no match
		/// logs an error and returns the display text unchanged.
		/// </summary>
		protected string TranslateDisplayTextToAttributeValueRef(string displayText, int lcid, Section valueRefList, IEnumerable<string> allowedSelectionValues)
		{
			if (valueRefList == null || valueRefList.EntryCount <= 0)
			{
				LogError(Resources.MSG_NO_REFERENCE_LIST_AVAILABLE);
				return displayText;
			}

			foreach (string attributeValueRef in valueRefList.EntryNames.Intersect(allowedSelectionValues))
			{
				if (valueRefList.GetEntry(attributeValueRef).GetValue(lcid.ToString()) == displayText)
				{
					return attributeValueRef;
				}
			}

			LogError(Resources.MSG_NO_VALUE_FOUND_FOR_SELECTION_ATTRIBUTE_REFERENCE, displayText, lcid);
			return displayText;
		}

		/// <summary>
		/// Warns when a connection sheet links predecessor and successor types of the same
		/// hierarchical facet that a hierarchical relation type could also join, in either
		/// parent-child direction. The warning points to IsHierarchyRelation and the example
		/// configuration; the import goes on unchanged.
		/// </summary>
		private void LogPossibleMisconfiguration(string predecessorItemType, string successorItemType, Configuration config, bool isHierarchyRelation)
		{
			// If IsHierarchyRelation is set to false, the Importer will check, if the buildin connection method you configured to connect pred and succ could also build a hierarchical connection. 
			// If that would be the case, than the import sheet probably is wrong and we check and notify the user in advance about the version update
			if (!isHierarchyRelation)
			{
				ContextToken.Context.Rules.TryFindElementType(predecessorItemType, out ElementType predElementType);
				ContextToken.Context.Rules.TryFindElementType(successorItemType, out ElementType succElementType);
				if (predElementType != null && predElementType.FacetType.Name == succElementType?.FacetType.Name && predElementType.FacetType.IsHierarchical)
				{
					// any hierarchical relation between the predecessor and the successor element type
					if (predElementType.FacetType.OrderedHierarchicalElementRelationTypes
							.Any(t => (predElementType.OrderedMappings.Any(m => m.EntityTypeString == t.ParentPrimaryType) && succElementType.OrderedMappings.Any(m => m.EntityTypeString == t.ChildPrimaryType))
									  || (succElementType.OrderedMappings.Any(m => m.EntityTypeString == t.ParentPrimaryType) && predElementType.OrderedMappings.Any(m => m.EntityTypeString == t.ChildPrimaryType))))
					{
						LogWarning(
							"The Import configuration: {0} tries to connect entities with a connection that can also be used to create a hierarchy, but the configuration does not state to import hierarchical information!"
								+ "If hierarchical information should be imported, please update the Version of the import file to at least 5.7 and set the value for \"IsHierarchyRelation\" to \"TRUE\" in the [{1}] section!"
								+ "For an example on how to configure it, have a look to the example configuration: {2}", 
								config.Name, "SELECTIONFILTER", ContextToken.Context.EvvitorWebFileProtocolDownloadUrl(ContextToken)?.Replace("locator", "PlainXlsImporter__ExampleConfig.xls").Replace("protocol", "Data") ?? string.Empty);
					}
				}
			}
		}
		#endregion

		#endregion
	}
}
