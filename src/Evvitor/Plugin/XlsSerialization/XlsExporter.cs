using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using Evvitor.Base.Framework;
using Evvitor.Base.Framework.BusinessObjects;
using Evvitor.Base.Framework.Configuration;
using Evvitor.Base.Framework.Exceptions;
using Evvitor.Base.Framework.FrameworkServices.BusinessObjects;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Plugins;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Method;
using Evvitor.Base.Framework.Serialization.BasicXml;
using Evvitor.Base.Framework.Services;
using Evvitor.Base.Framework.Services.ContextService;
using Evvitor.Base.Framework.Storage;
using Evvitor.Base.Framework.Utilities;
using Evvitor.Base.Model.Entities;
using Evvitor.Plugin.XlsSerialization.Properties;
using Attribute = Evvitor.Base.Framework.FrameworkServices.Configuration.Attribute;

namespace Evvitor.Plugin.XlsSerialization
{
	// PluginType and LocalizedDisplayName annotations for the Evvitor library.
	[DiscoverablePlugin(nameof(XlsExporter))]
	[LocalizedDisplayName("de", "Evvitor® XLS-Exporter")]
	[LocalizedDisplayName("en", "Evvitor® XLS-Exporter")]
	public class XlsExporter : SimpleExporter
	{
		// Names of settings
		private static readonly string SETTINGS_NAME_EXPORTDIRECTORY = "ExportDirectory";
		private static readonly string SETTINGS_NAME_SELECTEDFACETVIEW = "SelectedFacetView";
		private static readonly string SETTINGS_NAME_SELECTION_BASED_EXPORT = "SelectionBasedExport";

		// Maximum length of a sheet name
		private const int MAX_SHEET_NAME_LENGTH = 31;

		// Maximum number of columns for excel (zero-based index is 15.682)
		private const int ZERO_BASED_LAST_COLUMN_NUMBER = 15682;

		// Maximum number of rows per exported file
		private const int MAX_ROW_COUNT = 10000;

		private readonly List<string> _internalProgressLog = new List<string>();
		private TimeSpan _lastElapsed = TimeSpan.FromSeconds(0.0);

		public override bool IsMultiStorageExportSupported => false;

		/// <summary>
		/// Shared method to check if this method is valid
		/// </summary>
		/// <param name="property">Process context facet view property</param>
		/// <param name="contextToken">Context token</param>
		public static bool IsMethodicallyValid(FacetViewProperty property, ContextToken contextToken)
		{
			string attrTypeName = property.GetAttributeType(contextToken.Context)?.Name ?? property.GroupItem switch
			{
				RelatedEntitiesContext relCtx => relCtx.RelationAttribute,
				UsersContext usersCtx => usersCtx.RelationAttribute,
				UserGroupsContext userGroupsCtx => userGroupsCtx.RelationAttribute,
				_ => null
			};
			if (string.IsNullOrWhiteSpace(attrTypeName))
			{
				return true;
			}

			return contextToken.Filters.Any(filter => MethodHelper.GetAttributeTypeRef(contextToken.Context.Method, filter, attrTypeName) != null);
		}

		private static uint AddHeaderRows(SheetData sheetData, MergeCells mergeCells, SharedStringTableManager sharedStringTableManager, uint nextFreeRowIndex, ContextToken contextToken, IEnumerable<PropertyInfo> properties, XlsDataConverter.StyleIndexes styleIndexes)
		{
			var firstRow = sheetData.AppendChild(new Row { RowIndex = nextFreeRowIndex++ });
			var secondRow = sheetData.AppendChild(new Row { RowIndex = nextFreeRowIndex++ });

			// The first-row cell above OriginKey carries an exporter marker extension; it is
			// appended before the loop so column positions in both rows stay aligned.
			CreateEmptyLockedStringHeadlineCell(firstRow, styleIndexes).AppendChild(new ExtensionList()).AppendChild(CreateExtension("XlsExporter", "XlsExporter"));
			var titleNames = new HashSet<string>();

			// 1 - OriginKey
			var cell = secondRow.AppendChild(new Cell
			{
				DataType = CellValues.String,
				CellValue = new CellValue("OriginKey"),
				StyleIndex = styleIndexes.StringLockedStyleIndex
			});
			ShareStringValueOfCell(cell, sharedStringTableManager);
			titleNames.Add("OriginKey");
			// The OriginKey header carries the facet view key and facet type name as extensions,
			// which identify the view for re-import.
			cell.AppendChild(new ExtensionList()).AppendChild(CreateExtension("FacetView", contextToken.FacetView.Key));
			cell.ExtensionList.AppendChild(CreateExtension("FacetType", contextToken.FacetView.FacetType.Name));

			// 2 - Type
			CreateEmptyLockedStringHeadlineCell(firstRow, styleIndexes);
			cell = secondRow.AppendChild(new Cell
			{
				DataType = CellValues.String,
				CellValue = new CellValue(Resources.COLUMNTITLE_TYPE_DISPLAY_NAME),
				StyleIndex = styleIndexes.StringLockedStyleIndex
			});
			ShareStringValueOfCell(cell, sharedStringTableManager);
			titleNames.Add(Resources.COLUMNTITLE_TYPE_DISPLAY_NAME);

			// 3 - Variant
			CreateEmptyLockedStringHeadlineCell(firstRow, styleIndexes);
			cell = secondRow.AppendChild(new Cell
			{
				DataType = CellValues.String,
				CellValue = new CellValue(Resources.COLUMNTITLE_VARIANT_NAME),
				StyleIndex = styleIndexes.StringLockedStyleIndex
			});
			ShareStringValueOfCell(cell, sharedStringTableManager);
			titleNames.Add(Resources.COLUMNTITLE_VARIANT_NAME);

			int firstColumn = 1;
			string currentTextKey = null;

			foreach (var property in properties)
			{
				// Every property gets a first-row cell so that both header rows keep the same
				// column count; only the first cell of each group receives text.
				var mergeCell = CreateEmptyLockedStringHeadlineCell(firstRow, styleIndexes);

				// Counted after the headline cell for this property is appended, so it equals the
				// one-based column of this property's value column.
				int lastColumn = firstRow.ChildElements.Count;
				var nextTextKey = property.Group.TextKey;
				if(nextTextKey != currentTextKey)
				{
					// firstColumn is one-based here, so subtracting one yields the zero-based
					// index that GetColumnName expects.
					string firstCell = $"{GetColumnName(firstColumn - 1)}{firstRow.RowIndex}";
					// The group that just ended spans firstColumn to the column before the current
					// one; firstRow now holds the new cell, so its count minus two is the
					// zero-based index of the previous column. Example: with three fixed columns
					// and one property, count is 4, giving column C (index 2) as the last cell of
					// the previous group.
					string lastCell = $"{GetColumnName(lastColumn - 1 - 1)}{firstRow.RowIndex}";
					// A single-column group needs no merge; a merge reference of one cell to
					// itself is not written.
					if (firstCell != lastCell)
					{
						mergeCells.AppendChild(new MergeCell { Reference = firstCell + ":" + lastCell });
					}
					mergeCell.CellValue = new CellValue(property.Group.GetLocalizedDisplayName(contextToken.Context.Storage));
					mergeCell.StyleIndex = styleIndexes.HeadlineStringLockedStyleIndex;
					ShareStringValueOfCell(mergeCell, sharedStringTableManager);

					// The new group starts at the column of the cell just appended, stored
					// one-based as the current cell count.
					firstColumn = lastColumn;
					currentTextKey = nextTextKey;
				}
				
				var columnText = property.GetLocalizedDisplayName(contextToken.Context.Storage);
				if (property.IsMultiLanguage)
				{
					columnText += " [" + property.Culture.Name + "]";
				}

				// Titles must be unique within the header row because GenerateTableDefPart uses
				// them as table column names, and duplicate table column names are rejected by
				// Excel.
				columnText = GetUniqueTitleName(titleNames, property.IsCombinedValue ? columnText + " " + Resources.COLUMN_TITLE_COMBINEDVALUE_VALUEPART_SUFFIX : columnText);
				titleNames.Add(columnText);
				cell = secondRow.AppendChild(new Cell
				{
					DataType = CellValues.String,
					CellValue = new CellValue(columnText),
					StyleIndex = styleIndexes.StringLockedStyleIndex
				});
				ShareStringValueOfCell(cell, sharedStringTableManager);

				var extensions = new ExtensionList();
				extensions.AppendChild(CreateExtension("TextKey", property.TextKey));
				extensions.AppendChild(CreateExtension("Key", property.GroupItem.Key));
				extensions.AppendChild(CreateExtension("LCID", property.Culture.LCID.ToString()));
				var valueCell = cell;

				// For combined values, we need to add another column 
				if (property.IsCombinedValue)
				{
					// A combined value occupies two columns, so an extra empty headline cell keeps
					// the first row aligned with the second.
					CreateEmptyLockedStringHeadlineCell(firstRow, styleIndexes);
					columnText = property.GetLocalizedDisplayName(contextToken.Context.Storage);
					if (property.IsMultiLanguage)
					{
						columnText += " [" + property.Culture.Name + "]";
					}

					columnText = GetUniqueTitleName(titleNames, columnText + " " + Resources.COLUMN_TITLE_COMBINEDVALUE_UNITPART_SUFFIX);
					titleNames.Add(columnText);
					cell = secondRow.AppendChild(new Cell
					{
						DataType = CellValues.String,
						CellValue = new CellValue(columnText),
						StyleIndex = styleIndexes.StringLockedStyleIndex
					});
					ShareStringValueOfCell(cell, sharedStringTableManager);

					var unitExtensions = new ExtensionList();
					unitExtensions.AppendChild(CreateExtension("TextKey", property.TextKey));
					unitExtensions.AppendChild(CreateExtension("Key", property.GroupItem.Key));
					// The unit column records the current culture's LCID rather than the property
					// culture.
					unitExtensions.AppendChild(CreateExtension("LCID", CultureInfo.CurrentCulture.LCID.ToString()));
					// Added to the value column's list, which is attached to the value cell
					// after the unit cell is created.
					extensions.AppendChild(CreateExtension("CombinedValue", "Float"));
					unitExtensions.AppendChild(CreateExtension("CombinedValue", "SelectionValue"));

					cell.AppendChild(unitExtensions);
				}

				// For a combined value, cell refers to the unit column at this point, so the
				// list is attached to the saved value column cell.
				valueCell.AppendChild(extensions);
			}

			return nextFreeRowIndex;
		}

		private static Cell CreateEmptyLockedStringHeadlineCell(Row row, XlsDataConverter.StyleIndexes styleIndexes)
		{
			// first column for information like: Versioncontainer, Elementcontainer ...
			return row.AppendChild(new Cell
			{
				DataType = CellValues.String,
				CellValue = new CellValue(string.Empty),
				StyleIndex = styleIndexes.HeadlineStringLockedStyleIndex
			});
		}

		private static Extension CreateExtension(string key, string value)
		{
			// The value is stored in the Uri attribute, so it is escaped to keep characters
			// invalid in a URI out of the attribute.
			var extension = new Extension { Uri = Uri.EscapeUriString(value) };
			extension.AddNamespaceDeclaration("x", "http://schemas.openxmlformats.org/spreadsheetml/2006/main");
			// The key is lower-cased into the namespace so each extension kind is distinguishable
			// by namespace.
			extension.AddNamespaceDeclaration("Evvitor", $"http://www.exporter.example/web/exporter/xls/{key.ToLower()}");
			return extension;
		}

		/// <summary>
		/// Create a shared string table manager for the passed workbook part.
		/// </summary>
		/// <param name="workbookPart">A workbook part where the shared string table manager should write shared strings to.</param>
		/// <returns>A shared string table manager.</returns>
		private static SharedStringTableManager CreateSharedStringTableManager(WorkbookPart workbookPart)
		{
			var sharedStringTablePart = workbookPart.AddNewPart<SharedStringTablePart>();
			sharedStringTablePart.SharedStringTable = new SharedStringTable();
			return new SharedStringTableManager(sharedStringTablePart.SharedStringTable);
		}

		/// <summary>
		/// Export an information sheet to a provided excel file into the first workbook part.
		/// </summary>
		/// <param name="workbookPart">A workbook part head.</param>
		/// <param name="sheets">The sheets object of the workbook part.</param>
		/// <param name="styleIndexes">Passed style indexes to use during the export.</param>
		private static void ExportTitleSheet(WorkbookPart workbookPart, SharedStringTableManager sharedStringTableManager, Sheets sheets, XlsDataConverter.StyleIndexes styleIndexes, ContextToken contextToken)
		{
			var titleSheet = workbookPart.AddNewPart<WorksheetPart>();
			titleSheet.Worksheet = new Worksheet(new Columns(), new SheetData());

			const double columnWidthSmall = 15;
			const double columnWidthLarge = 40;

			var columns = titleSheet.Worksheet.GetFirstChild<Columns>();
			columns.AppendChild(new Column { Min = 1, Max = 1, Width = columnWidthSmall, Hidden = false, CustomWidth = true });
			columns.AppendChild(new Column { Min = 2, Max = 2, Width = columnWidthLarge, Hidden = false, CustomWidth = true });
			columns.AppendChild(new Column { Min = 3, Max = 3, Width = columnWidthLarge, Hidden = false, CustomWidth = true });

			var sheet = new Sheet
			{
				Id = workbookPart.GetIdOfPart(titleSheet),
				SheetId = 1,
				Name = LimitString("Info", MAX_SHEET_NAME_LENGTH)
			};
			sheets.Append(sheet);

			var sheetData = titleSheet.Worksheet.GetFirstChild<SheetData>();

			uint rowIndex = 1;
			// Rows 1 to 6 are created up front so rows can be fetched by position below; only the
			// first five receive cells.
			while (rowIndex < 7) // 7 because we need the next index to calculate merge columns
			{
				sheetData.AppendChild(new Row { RowIndex = rowIndex++ });
			}

			// Row 1 gets three empty cells and the following rows one empty leading cell, so the
			// texts always sit in columns B and C.
			var firstRow = sheetData.ChildElements.ElementAt(0);
			firstRow.AppendChild(new Cell());
			firstRow.AppendChild(new Cell());
			firstRow.AppendChild(new Cell());

			var secondRow = sheetData.ChildElements.ElementAt(1);
			secondRow.AppendChild(new Cell());
			var cell = secondRow.AppendChild(new Cell
			{
				DataType = CellValues.String,
				CellValue = new CellValue(Resources.COLUMN_TITLE_STORAGECOLLECTIONNAME + ": "),
				StyleIndex = styleIndexes.HeadlineStringLockedStyleIndex
			});
			ShareStringValueOfCell(cell, sharedStringTableManager);
			cell = secondRow.AppendChild(new Cell
			{
				DataType = CellValues.String,
				CellValue = new CellValue(contextToken.Context.BaseContext?.Name),
				StyleIndex = styleIndexes.HeadlineStringLockedStyleIndex
			});
			ShareStringValueOfCell(cell, sharedStringTableManager);

			var thirdRow = sheetData.ChildElements.ElementAt(2);
			thirdRow.AppendChild(new Cell());
			cell = thirdRow.AppendChild(new Cell
			{
				DataType = CellValues.String,
				CellValue = new CellValue(Resources.COLUMN_TITLE_DATABASENAME + ": "),
				StyleIndex = styleIndexes.HeadlineStringLockedStyleIndex
			});
			ShareStringValueOfCell(cell, sharedStringTableManager);
			cell = thirdRow.AppendChild(new Cell
			{
				DataType = CellValues.String,
				CellValue = new CellValue(contextToken.Context.Name),
				StyleIndex = styleIndexes.HeadlineStringLockedStyleIndex
			});
			ShareStringValueOfCell(cell, sharedStringTableManager);

			var fourthRow = sheetData.ChildElements.ElementAt(3);
			fourthRow.AppendChild(new Cell());
			cell = fourthRow.AppendChild(new Cell
			{
				DataType = CellValues.String,
				CellValue = new CellValue(Resources.COLUMN_TITLE_FACETNAME + ": "),
				StyleIndex = styleIndexes.HeadlineStringLockedStyleIndex
			});
			ShareStringValueOfCell(cell, sharedStringTableManager);
			cell = fourthRow.AppendChild(new Cell
			{
				DataType = CellValues.String,
				CellValue = new CellValue(contextToken.Facet.Type.GetLocalizedDisplayName(contextToken.Context.Storage)),
				StyleIndex = styleIndexes.HeadlineStringLockedStyleIndex
			});
			ShareStringValueOfCell(cell, sharedStringTableManager);

			var fifthRow = sheetData.ChildElements.ElementAt(4);
			fifthRow.AppendChild(new Cell());
			cell = fifthRow.AppendChild(new Cell
			{
				DataType = CellValues.String,
				CellValue = new CellValue(Resources.COLUMN_TITLE_EXPORTDATE + ": "),
				StyleIndex = styleIndexes.HeadlineStringLockedStyleIndex
			});
			ShareStringValueOfCell(cell, sharedStringTableManager);
			cell = fifthRow.AppendChild(new Cell
			{
				DataType = CellValues.Number,
				CellValue = new CellValue(DateTime.Now.ToOADate().ToString(CultureInfo.InvariantCulture)),
				StyleIndex = styleIndexes.HeadlineDateStyleIndex
			});
			// The cell is a number, so this call returns without changes; only string cells are
			// moved into the shared string table.
			ShareStringValueOfCell(cell, sharedStringTableManager);

			titleSheet.Worksheet.Save();
		}

		/// <summary>
		/// Export a custom xml part with information about attributes of the related business context.
		/// </summary>
		/// <param name="workbookPart">A workbook part head.</param>
		/// <param name="flattenedView">Flattened view of facet view.</param>
		/// <param name="attributeTypes">List o attribute types that should be integrated into the xml part.</param>
		private static void ExportXmlData(WorkbookPart workbookPart, IEnumerable<ProxyInfo> flattenedView, IEnumerable<string> attributeTypes)
		{
			Data container = DataUtility.CreateInstance(flattenedView.Select(p => p.PrimaryEntity), null, attributeTypes, false, null);
			// Keys are compared case-insensitively; when several proxies share an origin key only
			// the first one's related-context attributes are added.
			var lookup = flattenedView.ToLookup(p => p.OriginKey, StringComparer.OrdinalIgnoreCase);
			container.Entities.ForEach(entity =>
			{
				if (lookup.Contains(entity.EntityKey))
				{
					foreach (var kvp in lookup[entity.EntityKey].First().RelatedContextApplicationAttributes)
					{
						// These attributes are always written as invariant-culture strings,
						// whatever their original data type.
						entity.Attributes.Add(new Evvitor.Base.Model.Entities.Attribute { Culture = CultureInfo.InvariantCulture.LCID, DataType = typeof(string).FullName, Type = kvp.Key, Value = kvp.Value });
					}
				}
			});
			using var stream = workbookPart.AddCustomXmlPart(CustomXmlPartType.CustomXml, "EvvitorXmlDataExport").GetStream(FileMode.OpenOrCreate, FileAccess.ReadWrite);
			container.Serialize(stream);
		}

		/// <summary>
		/// Flatten a hierarchy view with depth first search strategy.
		/// </summary>
		/// <param name="visitedProxyIds">Hashset of proxy ids that are already flattened</param>
		private static void FlattenHierarchyUsingDfs(Action<string> logInternalProgress, ContextToken contextToken, ProxyBase current, List<ProxyInfo> flattened, uint parentDepth = 0, HashSet<string> visitedProxyIds = null)
		{
			// The set is shared by all recursive calls so a proxy reached through several parents
			// is only flattened once, which also stops cycles.
			visitedProxyIds ??= new HashSet<string>();

			// get data from datamodel without hierarchy information 
			var proxies = new Paging { Page = 0, PageSize = 100, HasProbablyMorePages = true };
			while (proxies.HasProbablyMorePages)
			{
				proxies.Page++;
				logInternalProgress?.Invoke($"Flatten hierarchy using DFS (depth={parentDepth}), requesting page {proxies.Page} with size {proxies.PageSize}");

				var dataSource = contextToken.FacetView.DataSource;
				bool retrievedAtLeastOneProxy = false;
				foreach (var proxy in dataSource.GetProxies(contextToken, current, proxies))
				{
					if (!visitedProxyIds.Contains(proxy.Id))
					{
						visitedProxyIds.Add(proxy.Id);
						retrievedAtLeastOneProxy = true;

						var targetEntity = proxy.PrimaryEntity;
						var lastVersion = contextToken.Context.Behaviours.ReleaseBehaviour.GetLastVersionEntity(targetEntity, contextToken.Role, contextToken.User);
						lastVersion ??= targetEntity; // If no last version could be found, we assume that the current primary entity is the last version.
						// Proxies that are an older version of an entity of the same type are
						// skipped; only the last version is exported.
						if (targetEntity.Type == lastVersion.Type && targetEntity.PrimaryKey != lastVersion.PrimaryKey)
						{
							continue;
						}

						var variant = proxy.Variant;

						// get entity without 'container'
						var depth = parentDepth;
						var oldFlattenedCount = flattened.Count;
						// Version and element containers are not exported themselves, but their
						// children are still visited below.
						if(!(contextToken.Context.Behaviours.ReleaseBehaviour.IsVersionContainer(proxy.PrimaryEntity) || contextToken.Context.Behaviours.ReleaseBehaviour.IsElementContainer(proxy.PrimaryEntity)))
						{
							// Element types with export disabled, or with no element type, are
							// left out but still searched for children.
							if(proxy.ElementType?.IsExportDisabled == false)
							{
								// Depth is only increased for rows actually added, so children of
								// a container keep the container's depth.
								flattened.Add(new ProxyInfo(proxy, variant, ++depth));
							}
						}

						// check for childs
						if (dataSource.IsHierarchical)
						{
							FlattenHierarchyUsingDfs(logInternalProgress, contextToken, proxy, flattened, depth, visitedProxyIds);
						}

						// if last version added ?
						// then add last version as seperated element to the end of all proxies
						if (flattened.Count == oldFlattenedCount || 
							flattened[oldFlattenedCount].PrimaryEntityTypeString != lastVersion.Type ||
							flattened[oldFlattenedCount].PrimaryKey != lastVersion.PrimaryKey)
						{
							flattened.Insert(oldFlattenedCount, new ProxyInfo(ProxyBase.Get(contextToken.Context, lastVersion), contextToken.Context.Behaviours.ReleaseBehaviour.GetVariantMetaData(contextToken.Context, lastVersion), depth));
						}
					}
				}

				// Paging stops once a page yields no new proxies, even if the data source reports
				// more pages; this avoids endless requests when pages only repeat visited proxies.
				proxies.HasProbablyMorePages &= retrievedAtLeastOneProxy;
			}
		}

		/// <summary>
		/// Generates the table definition part object with corresponding content.
		/// </summary>
		/// <param name="sheetData">Used sheet data object, which header and shared string table manager are given to compute table display name and last column name.</param>
		/// <param name="sharedStringTableManager">Used shared string table manager with the given sheet data</param>
		/// <param name="lastUsedRow">Last used/exported row, required to compute the maximum reference cell index.</param>
		/// <returns>The table definition part object.</returns>
		private static Table GenerateTableDefPart(SheetData sheetData, SharedStringTableManager sharedStringTableManager, uint lastUsedRow)
		{
			// The first row holds the group headings; the table header is the second row, whose
			// cells supply the column names.
			var headerRow = sheetData.GetFirstChild<Row>();
			var lastColumn = headerRow.NextSibling();
			string lastColumnString = GetColumnName(lastColumn.ChildElements.Count - 1);

			var table = new Table
			{
				Reference = $"A2:{lastColumnString}{lastUsedRow - 1}",
				Id = 1,
				Name = "Tabelle1",
				DisplayName = "Tabelle1",
				TotalsRowShown = false
			};
			var autoFilter = new AutoFilter();
			autoFilter.Reference = table.Reference;

			var tableColumns = new TableColumns();
			uint j = 0;
			Func<string, string> loadStringFromSharedStringTable = (s =>
			{
				if (s == null) return string.Empty;
				// Header cells hold shared-string indexes, so numeric values are resolved back to
				// their text; any value that is not an index or not found is used as it is.
				return uint.TryParse(s, out uint result) ? sharedStringTableManager.TextOf(result) ?? s : s;
			});
			foreach (var cell in lastColumn.Elements<Cell>())
			{
				++j;
				var tableColumn = new TableColumn
				{
					Id = j,
					Name = loadStringFromSharedStringTable(cell.CellValue.InnerText)
				};
				tableColumns.Append(tableColumn);
			}

			tableColumns.Count = j;

			TableStyleInfo tableStyleInfo = new TableStyleInfo()
			{
				Name = "TableStyleMedium2",
				ShowFirstColumn = false,
				ShowLastColumn = false,
				ShowRowStripes = true,
				ShowColumnStripes = false
			};

			table.Append(autoFilter);
			table.Append(tableColumns);
			table.Append(tableStyleInfo);
			table.HeaderRowCount = 1;
			return table;
		}

		private static string GetColumnName(int zeroBasedColumnIndex)
		{
			// Column indexes at or beyond the limit throw instead of producing a name.
			if(zeroBasedColumnIndex >= ZERO_BASED_LAST_COLUMN_NUMBER) throw new InvalidOperationException("The max count of columns in an excel file is exceeded.");
			int number = zeroBasedColumnIndex + 1;
			string name = string.Empty;
			while (number > 0)
			{
				// Bijective base 26: e.g. zero-based index 27 gives number 28, remainder 1 gives
				// "B", then (28-1)/26 = 1 gives "A", so the name is "AB".
				int remainder = (number - 1) % 26;
				name = ((char)(65 + remainder)) + name;
				number = (number - remainder) / 26;
			}
			return name;
		}

		/// <summary>
		/// Append an index in parenthesis to the title so that the given title name is unique within the passed collection.
		/// </summary>
		/// <param name="titleNames">Set of title names in the export. Function expects that the set does not contain the given title yet.</param>
		/// <param name="title">The name of the title that should be unique within the collection.</param>
		/// <returns>A unique name within the passed title collection.</returns>
		private static string GetUniqueTitleName(HashSet<string> titleNames, string title)
		{
			var finishedTitle = title;
			int trialCount = 1;
			// Suffixes start at (2), so the second "Name" becomes "Name (2)". After 1000 attempts
			// the last candidate is returned even if it still collides.
			while (titleNames.Contains(finishedTitle) && trialCount < 1000)
			{
				finishedTitle = $"{title} ({++trialCount})";
			}
			return finishedTitle;
		}

		private static StringValue LimitString(string s, int maxLength)
		{
			// Sheet names longer than 31 characters are cut; a null string is passed through as
			// null.
			return s?.Length > maxLength ? s.Substring(0, maxLength) : s;
		}

		private static void ShareStringValueOfCell(Cell cell, SharedStringTableManager sharedStringTableManager)
		{
			if (cell == null || sharedStringTableManager == null) return;

			// We can only share direct strings
			if (cell.DataType != CellValues.String) return;

			cell.DataType = CellValues.SharedString;
			// A null cell text is passed on to IndexOf as null.
			cell.CellValue = new CellValue(sharedStringTableManager.IndexOf(cell.CellValue?.Text).ToString());
		}

		/// <inheritdoc/>
		public override string GetDefaultSettings()
		{
			var builder = new SettingsBuilder();

			var setting = builder.AddNewSetting(SETTINGS_NAME_SELECTEDFACETVIEW);
			setting.SetSettingType(SettingType.CreateSelectionType(false));
			setting.CategoryPath = Resources.SETTINGS_CATEGORY_GENERAL;
			setting.DisplayName = Resources.SETTINGS_DISPLAYNAME_SELECTEDFACETVIEW;
			setting.IsRequired = true;

			setting = builder.AddNewSetting(SETTINGS_NAME_EXPORTDIRECTORY);
			setting.SetSettingType(SettingType.CreateFolderPathType(SettingType.WebHandlingType.Download));
			setting.CategoryPath = Resources.SETTINGS_CATEGORY_GENERAL;
			setting.DisplayName = Resources.SETTINGS_DISPLAYNAME_EXPORTDIRECTORY;
			setting.IsRequired = true;

			setting = builder.AddNewSetting(SETTINGS_NAME_SELECTION_BASED_EXPORT);
			setting.SetSettingType(SettingType.CreateNumberType(0, 1));
			setting.CategoryPath = Resources.SETTINGS_CATEGORY_GENERAL;
			setting.DisplayName = Resources.SETTINGS_DISPLAYNAME_SELECTION_BASED_EXPORT;
			setting.IsRequired = false;
			setting.Value = "0";

			return builder.ToXml("XlsExporterSettings");
		}

		protected override bool DoExport()
		{
			try
			{
				var cultures = GetCultureSettings();
				if (cultures == null || cultures.IsEmpty())
				{
					// Without configured cultures the export falls back to the current culture, so
					// at least one culture always exists.
					cultures = new[] { CultureInfo.CurrentCulture };
				}

				var directoryPath = SettingType.DecodeFirstFolderPath(SettingCollection.GetSetting(SETTINGS_NAME_EXPORTDIRECTORY)?.Value ?? string.Empty);
				if (string.IsNullOrWhiteSpace(directoryPath))
				{
					LogError(Resources.MSG_REQUIRED_SETTING_MISSING, SETTINGS_NAME_EXPORTDIRECTORY);
					return false;
				}

				var setting = SettingCollection.GetSetting(SETTINGS_NAME_SELECTEDFACETVIEW);
				// A missing or unknown facet view key counts as a missing required setting.
				var selectedFacetView = ContextToken.Facet.Type.FacetViews.ContainsKey(setting.Value) ? ContextToken.Facet.Type.FacetViews[setting.Value] : null;
				if (selectedFacetView == null)
				{
					LogError(Resources.MSG_REQUIRED_SETTING_MISSING, SETTINGS_NAME_SELECTEDFACETVIEW);
					return false;
				}

				bool baseExportOnExpandedSelection = SettingCollection.GetSetting(SETTINGS_NAME_SELECTION_BASED_EXPORT)?.Value == "1";

				{   // Create adjusted context token

					var filters = new List<string>();
					// The filters restrict the token to the editor view, the facet type, its
					// element types and the matching entity types including their inheritance
					// hierarchy.
					filters.Add("editor");
					filters.Add(selectedFacetView.FacetType.Name);
					filters.AddRange(selectedFacetView.FacetType.OrderedElementTypes.Select(e => e.Name));
					// For hierarchical views with hierarchy relation types, only entity types that
					// appear as parent or child in one of those relations are added.
					filters.AddRange(selectedFacetView.FacetType.OrderedElementTypes.Select(e => e.PrimaryMapping.EntityTypeString).Where(ets => !selectedFacetView.IsHierarchical || selectedFacetView.FacetType.OrderedHierarchicalElementRelationTypes.IsEmpty() || selectedFacetView.FacetType.OrderedHierarchicalElementRelationTypes.Any(hrt => hrt.ParentPrimaryType == ets || hrt.ChildPrimaryType == ets)).SelectMany(ets => ContextToken.Context.Method.FindEntityType(ets)?.InheritanceHierarchy ?? ets.YieldThis()));
					var adjustedContextToken = new ContextToken(ContextToken.Context, ContextToken.Role, ContextToken.User, ContextToken.Facet, selectedFacetView, filters);

					// The data source setting is only consulted when the plugin setting did not
					// already request a selection-based export.
					if (!(baseExportOnExpandedSelection) && adjustedContextToken.FacetView.DataSourceSettings.TryGetValue(SETTINGS_NAME_SELECTION_BASED_EXPORT, out KeyValueSetting datasourceSetting))	// Allow datasource setting to enforce expanded selection export
					{
						baseExportOnExpandedSelection = datasourceSetting?.Value == "1";
					}

					bool success = ExportFacetViewContent(ContextToken, adjustedContextToken, cultures, directoryPath, baseExportOnExpandedSelection);

					if (success)
					{
						LogInformation(Resources.MSG_XLSEXPORT_SUCCESS);
					}
					else
					{
						LogWarning(Resources.MSG_XLSEXPORT_FAILURE);
					}

					return success;
				}
			}
			catch (Exception ex)
			{
				LogError(ex.Message);
				LoggingUtility.LogException(ex);
				return false;
			}
			finally
			{
				// The progress log is replayed in the finally block so timings are written even
				// when the export fails.
				LogVerbose("VERBOSE logging-only internal progress log");
				foreach (var log in _internalProgressLog)
				{
					LogVerbose(log);
				}
			}
		}

		/// <summary>
		/// Adds all needed data row for the selected context to the excel file.
		/// </summary>
		/// <param name="sheetData">The Sheet data.</param>
		/// <param name="dataValidations">Data validations object required for drop down values.</param>
		/// <param name="sharedStringTableManager">Shared string table manager to share common strings.</param>
		/// <param name="nextFreeRowIndex">Next free desired row index.</param>
		/// <param name="contextToken">Current context.</param>
		/// <param name="properties">A list of column title headers.</param>
		/// <param name="flattenedView">Hierarchy in flattened view.</param>
		/// <param name="styleIndexes">Style indexes for alternative display.</param>
		/// <returns>The new next free row index.</returns>
		private uint AddDataRows(SheetData sheetData, DataValidations dataValidations, SharedStringTableManager sharedStringTableManager,
			uint nextFreeRowIndex, ContextToken contextToken, IEnumerable<PropertyInfo> properties, IEnumerable<ProxyInfo> flattenedView, XlsDataConverter.StyleIndexes styleIndexes)
		{
			int rowsCount = flattenedView.Count();
			LogInformation(Resources.MSG_XLSEXPORT_NUMBEROFOBJECTSTOEXPORT, rowsCount.ToString(), FrameworkServicesLocalizationUtility.GetLocalizedDisplayName(contextToken.FacetView.FacetType, contextToken.Context.Storage, CultureInfo.CurrentCulture));

			if (flattenedView.IsEmpty())
			{
				// An empty view still gets one data row with a blank cell, so the table below
				// covers at least one row after the header.
				var emptyValueRow = sheetData.AppendChild(new Row { RowIndex = nextFreeRowIndex++ });
				var emptyValueCell = emptyValueRow.AppendChild(new Cell());
				emptyValueCell.DataType = CellValues.String;
				emptyValueCell.CellValue = new CellValue(" ");
				emptyValueCell.StyleIndex = styleIndexes.StringLockedStyleIndex;
			}
			else
			{
				int rowIndex = 0;
				var isTopLevelNode = true;
				foreach (var proxy in flattenedView)
				{
					var dataRow = sheetData.AppendChild(new Row { RowIndex = nextFreeRowIndex++ });
					int currentColumnNumber = 0;

					var isReadOnly = contextToken.FacetView.DataSource.IsReadOnly(contextToken, proxy);
					if (isReadOnly)
					{
						var releaseBehavior = contextToken.Context.Behaviours.ReleaseBehaviour;
						// Released entities that allow a new version are editable in the sheet,
						// since editing them can create a new version on import.
						if (releaseBehavior.IsInStateCategoryReleased(proxy.PrimaryEntity) && releaseBehavior.CanCreateNewVersion(proxy.PrimaryEntity))
						{
							isReadOnly = false;
						}
					}

					var cell = dataRow.AppendChild(new Cell
					{
						DataType = CellValues.String,
						CellValue = new CellValue(proxy.OriginKey),
						StyleIndex = styleIndexes.StringLockedStyleIndex
					});
					ShareStringValueOfCell(cell, sharedStringTableManager);
					currentColumnNumber++;

					cell = dataRow.AppendChild(new Cell
					{
						DataType = CellValues.String,
						CellValue = new CellValue(proxy.ElementType.GetLocalizedDisplayName(contextToken.Context.Storage)),
						StyleIndex = styleIndexes.StringLockedStyleIndex
					});
					ShareStringValueOfCell(cell, sharedStringTableManager);
					currentColumnNumber++;

					var variant = proxy.Variant;
					cell = dataRow.AppendChild(new Cell
					{
						DataType = CellValues.String,
						CellValue = new CellValue(variant?.GetDisplayName(null)),
						StyleIndex = styleIndexes.StringLockedStyleIndex
					});
					ShareStringValueOfCell(cell, sharedStringTableManager);
					currentColumnNumber++;

					foreach (var property in properties)
					{
						var groupItem = property.GroupItem;
						var processState = groupItem as SimpleGroupItem;
						var attribute = property.GetAttributeTypeRef(contextToken.Context.Method, proxy.PrimaryEntity);
						bool isAvailable = !property.IsAttribute || attribute != null;
						bool isSummary = attribute?.Kind == KindType.EntityCountSummary;
						bool isLinksList = property.AttributeType?.DataType == AttributeDataType.LinksValue;
						bool isPropertyReadOnly = isReadOnly || !isAvailable || isSummary || isLinksList;
						if (groupItem is RelatedContextBase relatedContextBase)
						{
							// Related contexts are read-only when flagged so, or when nothing can
							// be added, created or removed for this proxy.
							isPropertyReadOnly = isPropertyReadOnly || relatedContextBase.ReadOnly || (!relatedContextBase.CanAdd(contextToken, proxy) && !relatedContextBase.CanAddNew && !relatedContextBase.CanRemove(contextToken, proxy));
						}
						else
						{
							isPropertyReadOnly = isPropertyReadOnly || property.IsReadOnly;
						}

						if(processState is ApplicationAttribute appAttr)
						{
							isPropertyReadOnly = isPropertyReadOnly || appAttr.IsEditorDisabled;
						}

						var cellValues = CellValues.String;
						var styleIndex = isPropertyReadOnly ? styleIndexes.StringLockedDataStyleIndex : styleIndexes.StringStyleIndex;
						cell = dataRow.AppendChild(new Cell());
						XlsDataConverter.ConvertValueToXls(property.Getter?.Invoke(proxy, contextToken), property.AttributeType, property.Culture, contextToken.Context.Storage, isPropertyReadOnly, styleIndexes, null,
							proxy.PrimaryEntity, ref cellValues, ref styleIndex, out var propertyValue, out var combinedValue, out var relatedContextAppAttrName, out var relatedContextAppAttrValue, out var convertWarning, out var convertError);

						if (!string.IsNullOrEmpty(convertWarning))
						{
							// nextFreeRowIndex was already incremented for this row, so minus one
							// is the sheet row being written.
							LogWarning("WARNING: Affected row {Row}, affected attribute {AttributeType}: {ConvertWarning}", nextFreeRowIndex - 1, property.AttributeType.Name, convertWarning);
						}
						if(!string.IsNullOrEmpty(convertError))
						{
							LogError("ERROR: Affected row {Row}, affected attribute {AttributeType}: {Error}", nextFreeRowIndex - 1, property.AttributeType.Name + convertError);
						}
						proxy.SetRelatedContextApplicationAttribute(relatedContextAppAttrName, relatedContextAppAttrValue);

						cell.DataType = cellValues;
						cell.CellValue = new CellValue(propertyValue?.ToString());
						cell.StyleIndex = styleIndex;
						ShareStringValueOfCell(cell, sharedStringTableManager);
						currentColumnNumber++;

						if (property.IsSelectionValue)
						{
							// A shared list is created once, on the first row, covering all data
							// rows; otherwise every row gets its own list.
							if (isTopLevelNode || property.CanShareSelectionValues != true)
							{
								// currentColumnNumber has already been incremented past this cell,
								// so it is the one-based column of the value cell.
								DataValidation dataValidation = property.GetDataValidation(contextToken.Context.Storage, proxy.PrimaryEntity, currentColumnNumber, nextFreeRowIndex, rowsCount);
								dataValidations.AppendChild(dataValidation);
							}
						}

						if (property.IsCombinedValue)	// Combined values are split into their simple values in the export. The combined value follows the simple value they belong to.
						{
							cell = dataRow.AppendChild(new Cell
							{
								DataType = CellValues.String,
								CellValue = new CellValue(combinedValue?.ToString()),
								StyleIndex = isPropertyReadOnly ? styleIndexes.StringLockedDataStyleIndex : styleIndexes.StringStyleIndex
							}); ;
							ShareStringValueOfCell(cell, sharedStringTableManager);
							currentColumnNumber++;

							// For a shared list, later rows skip the unit column validation
							// because the first row's validation already spans the whole column.
							if (isTopLevelNode == false && property.CanShareSelectionValues == true)
							{
								continue;
							}

							var comboDataValidation = property.GetDataValidation(contextToken.Context.Storage, proxy.PrimaryEntity, currentColumnNumber, nextFreeRowIndex, rowsCount);
							dataValidations.AppendChild(comboDataValidation);
						}
					}

					isTopLevelNode = false;

					// The row count message is only logged once, after the final row.
					if (++rowIndex == rowsCount)
					{
						LogInformation(Resources.MSG_EXPORTROW, rowIndex);
					}
				}
			}

			return nextFreeRowIndex;
		}

		private IEnumerable<string> ExportExcelSheet(WorkbookPart workbookPart, SharedStringTableManager sharedStringTableManager, Sheets sheets,
			XlsDataConverter.StyleIndexes styleIndexes, ContextToken contextToken, IEnumerable<ProxyInfo> flattenedView, IEnumerable<CultureInfo> exportCultures)
		{
			var properties = contextToken.FacetView.DataSource.GetProperties(contextToken)
				.Where(p => !p.GroupItem.IsExportDisabled && IsMethodicallyValid(p, contextToken)).SelectMany(p => {
					var prop = new PropertyInfo(p, contextToken.Context);
					if (prop.IsAttribute && !prop.AttributeType.IsInvariantCulture)
					{
						// Non-invariant attributes get one column per export culture; note these
						// use the outer ContextToken's context.
						return exportCultures.Select(c => new PropertyInfo(p, ContextToken.Context, c));
					}
					else
					{
						return prop.YieldThis();
					}
				}).ToList();

			// determine if we can share selection values per column
			foreach (var property in properties) property.SetCanShareSelectionValues(contextToken.Context.Method, flattenedView.Select(p => p.Proxy));

			LogInformation(Resources.MSG_XLSEXPORT_EXPORTFACET, contextToken.FacetView.FacetType.GetLocalizedDisplayName(contextToken.Context.Storage, CultureInfo.CurrentCulture));

			var worksheetPart = workbookPart.AddNewPart<WorksheetPart>();
			// Child order follows the worksheet schema order (columns, sheet data, protection,
			// merge cells, validations, table parts); changing it can produce an invalid file.
			worksheetPart.Worksheet = new Worksheet(new Columns(), new SheetData(), new SheetProtection(), new MergeCells(), new DataValidations(), new TableParts(new TablePart { Id = "EvvitorTableFormat" }) { Count = 1 });

			// add hidden column to verify template hash
			var columns = worksheetPart.Worksheet.GetFirstChild<Columns>();
			// Column A holds the OriginKey and is hidden with zero width.
			columns.AppendChild(new Column { Min = 1, Max = 1, Width = 0, Hidden = true, CustomWidth = true });

			var sheet = new Sheet
			{
				Id = workbookPart.GetIdOfPart(worksheetPart),
				SheetId = 2,
				Name = LimitString($"{contextToken.FacetView.FacetType.Name}-{contextToken.FacetView.Key}", MAX_SHEET_NAME_LENGTH)
			};
			sheets.Append(sheet);
			var sheetData = worksheetPart.Worksheet.GetFirstChild<SheetData>();
			var dataValidations = worksheetPart.Worksheet.GetFirstChild<DataValidations>();
			var mergeCells = worksheetPart.Worksheet.GetFirstChild<MergeCells>();

			uint nextFreeRowIndex = 1;	// Excel is not zero based. The minimal index is 1!
			nextFreeRowIndex = AddHeaderRows(sheetData, mergeCells, sharedStringTableManager, nextFreeRowIndex, contextToken, properties, styleIndexes);	// Create headers
			nextFreeRowIndex = AddDataRows(sheetData, dataValidations, sharedStringTableManager, nextFreeRowIndex, contextToken, properties, flattenedView, styleIndexes);	// Fill table rows

			// allow columns formatting and autofilter
			var sheetProtection = worksheetPart.Worksheet.GetFirstChild<SheetProtection>();
			// This is the legacy 16-bit protection hash, which only marks the sheet as protected.
			sheetProtection.Password = HashPassword("Evvitor");
			sheetProtection.Sheet = true;
			sheetProtection.Objects = true;
			sheetProtection.Scenarios = true;
			// Column formatting and auto filter stay usable on the protected sheet.
			sheetProtection.FormatColumns = false;
			sheetProtection.AutoFilter = false;
			var tableParts = worksheetPart.Worksheet.GetFirstChild<TableParts>();
			var tablePart = tableParts.GetFirstChild<TablePart>();
			// The table part id must match the TablePart id placed in the worksheet above.
			worksheetPart.AddNewPart<TableDefinitionPart>((string)tablePart.Id).Table = GenerateTableDefPart(sheetData, sharedStringTableManager, nextFreeRowIndex); // If the table is slow, look here!

			// An empty DataValidations element is removed because Excel does not accept it without
			// children.
			if (dataValidations.ChildElements.IsEmpty())
			{
				worksheetPart.Worksheet.RemoveAllChildren<DataValidations>();
			}

			worksheetPart.Worksheet.Save();

			return properties
				.Where(property => property.IsAttribute || property.IsAttributeOfRelatedContext)
				.Select(property => property.AttributeType.Name);
		}

		private bool ExportFacetViewContent(ContextToken originalContextToken, ContextToken adjustedContextToken, IEnumerable<CultureInfo> exportCultures, string directoryPath, bool baseExportOnExpandedSelection)
		{
			var stopwatch = new Stopwatch();
			LogInternalProgress(stopwatch, "Start progress logging");

			stopwatch.Start();

			// For editor views the original token is used; other views use the adjusted token.
			ContextToken contextToken = adjustedContextToken.FacetView.Type == FacetViewType.DiagramEditor ? originalContextToken : adjustedContextToken;	// Use the original context token in case of a historical facet view

			ProxyBase baseProxy = null;
			var selectedEntity = Selection.FirstOrDefault();
			if (baseExportOnExpandedSelection && selectedEntity != null)
			{
				baseProxy = contextToken.FacetView.DataSource.GetProxy(contextToken, selectedEntity.OriginKey);
				if (baseProxy == null)
				{
					LogWarning(Resources.MSG_XLSEXPORT_NO_VALID_ELEMENT_SELECTED);
					return false;
				}
			}

			LogInternalProgress(stopwatch, "Flatten hierarchy using DFS");
			var flattenedView = new List<ProxyInfo>();
			if (baseProxy != null)
			{
				// Add baseProxy
				flattenedView.Add(new ProxyInfo(baseProxy, contextToken.Context.Behaviours.ReleaseBehaviour.GetVariantMetaData(contextToken.Context, selectedEntity), 0));
			}
			FlattenHierarchyUsingDfs((msg) => LogInternalProgress(stopwatch, msg), contextToken, baseProxy, flattenedView);

			LogInternalProgress(stopwatch, "Filter flattened hierarchy (ignored)");
			var releaseBehavior = adjustedContextToken.Context.Behaviours.ReleaseBehaviour;
			// The result of this filter is not applied, as it is assumed that the logic in 'Evvitor.Plugin.Views.GlobalDataSource.Grid' will specify well-working filters.
			flattenedView.Where(proxy => releaseBehavior == null || (!releaseBehavior.IsElementContainer(proxy.PrimaryEntity) && !releaseBehavior.IsVersionContainer(proxy.PrimaryEntity)));

			LogInternalProgress(stopwatch, "Check and limit flattened hierarchy size");
			if (flattenedView.Count > MAX_ROW_COUNT)
			{
				LogWarning(Resources.MSG_X_EXCEEDS_THE_NUMBER_OF_ALLOWED_ELEMENTS_OF, flattenedView.Count, MAX_ROW_COUNT);
				LogWarning(Resources.MSG_WILL_LIMIT_NUMBER_OF_ELEMENTS_TO, MAX_ROW_COUNT);
			}

			// Splits into buckets of at most 10,000 rows; e.g. 25,000 rows give buckets of 10,000,
			// 10,000 and 5,000. Exactly 10,000 rows leave a trailing empty bucket, which still
			// becomes a file with an empty data sheet.
			var flatViewBuckets = flattenedView.Aggregate(
				new List<List<ProxyInfo>> { new List<ProxyInfo>() },
				(accumulator, proxyInfo) => {
					var currentBatch = accumulator.Last();
					currentBatch.Add(proxyInfo);
					if (currentBatch.Count >= MAX_ROW_COUNT) accumulator.Add(new List<ProxyInfo>());
					return accumulator;
				}
			);

			for (int index = 0; index < flatViewBuckets.Count; index++)
			{
				var currentBucket = flatViewBuckets[index];
				ExportFlattenedViewBatchToFile(adjustedContextToken, exportCultures, directoryPath, stopwatch, currentBucket, index);
			}

			LogInternalProgress(stopwatch, "Stop progress logging");
			stopwatch.Stop();

			return true;
		}

		private void ExportFlattenedViewBatchToFile(ContextToken adjustedContextToken, IEnumerable<CultureInfo> exportCultures, string directoryPath, Stopwatch stopwatch, IEnumerable<ProxyInfo> flattenedView, int iteration)
		{
			LogInternalProgress(stopwatch, $"Create and prepare spreadsheet document {iteration}");
			// The workbook is built in memory and handed to the file system behaviour as a byte
			// array only after the document is closed.
			using (var memoryStream = new MemoryStream())
			{
				using (var doc = SpreadsheetDocument.Create(memoryStream, SpreadsheetDocumentType.Workbook))
				{
					var workbookPart = doc.AddWorkbookPart();
					workbookPart.Workbook = new Workbook();
					var sheets = workbookPart.Workbook.AppendChild(new Sheets());
					var styleIndexes = XlsDataConverter.CreateStyleSheet(workbookPart, adjustedContextToken.Context.Method);
					var sharedStringTableManager = CreateSharedStringTableManager(workbookPart);

					LogInternalProgress(stopwatch, $"Export title sheet of document {iteration}");
					ExportTitleSheet(workbookPart, sharedStringTableManager, sheets, styleIndexes, adjustedContextToken);

					LogInternalProgress(stopwatch, $"Export data sheet of document {iteration}");
					var selectionValueAttributeTypes = ExportExcelSheet(workbookPart, sharedStringTableManager, sheets, styleIndexes, adjustedContextToken, flattenedView, exportCultures);

					LogInternalProgress(stopwatch, $"Export XML data of document {iteration}");
					ExportXmlData(workbookPart, flattenedView, selectionValueAttributeTypes);

					LogInternalProgress(stopwatch, $"Save shared string table manager of document {iteration}");
					sharedStringTableManager.Save();

					LogInternalProgress(stopwatch, $"Save workbook of workbook part of document {iteration}");
					workbookPart.Workbook.Save();

					LogInternalProgress(stopwatch, $"Close spreadsheet document {iteration}");
					// The document must be closed before reading the stream, otherwise the package
					// is not completely written.
					doc.Close();

					memoryStream.Position = 0; // Reset stream.

					var dateString = DateTime.Now.ToString("yyyy-MM-dd");
					var fileSystemBehaviour = adjustedContextToken.Context.Behaviours.FileSystemBehaviour;
					LogInternalProgress(stopwatch, $"Add file of document {iteration} to folder");
					// The file name includes the bucket index so several files from one export on
					// the same day do not overwrite each other.
					fileSystemBehaviour.AddFileToFolder(directoryPath, memoryStream.ToArray(), $"{dateString}_{adjustedContextToken.Facet.Type.Name}_Excel-Export_{iteration}.xlsx");
				}
			}
		}

		private string HashPassword(string password)  // Does not protect the excel document, only reflects if it was altered.
		{
			var bytes = System.Text.Encoding.ASCII.GetBytes(password);
			int hash = 0;
			if (bytes.Length > 0)
			{
				int index = bytes.Length;
				while (index-- > 0)
				{
					// Rotates the 15-bit hash left by one: bit 14 moves to bit 0 and the result is
					// masked to 15 bits.
					hash = (((hash >> 14) & 0x01) | ((hash << 1) & 0x7fff));
					hash ^= bytes[index];
				}
				// Also hash with charcount
				hash = (((hash >> 14) & 0x01) | ((hash << 1) & 0x7fff));
				hash ^= bytes.Length;
				// Bytes are processed from last to first, then the length and a fixed constant are
				// mixed in; an empty password yields 0.
				hash ^= 0xCE4B;
			}

			return Convert.ToString(hash, 16).ToUpperInvariant();  // Used for office version < 2013
		}

		private void LogInternalProgress(Stopwatch stopwatch, string message)
		{
			var elapsed = stopwatch.Elapsed;
			// The delta is measured against the previous log call, which is instance state shared
			// across all documents of one export.
			var deltaElapsed = elapsed - _lastElapsed;
			var log = $"Total={elapsed} (delta={deltaElapsed}) {message}";
			_lastElapsed = elapsed;
			_internalProgressLog.Add(log);
			LogVerbose(log);
		}

		private class PropertyInfo : ILocalizedDisplayName
		{
			public PropertyInfo(FacetViewProperty property, IContext context, CultureInfo culture = null)
			{
				Property = property;
				Culture = culture ?? CultureInfo.CurrentCulture;
				// Only properties created with an explicit culture are marked multi-language and
				// get a culture suffix in their header.
				IsMultiLanguage = culture != null;
				IAttributeType attributeType = null;
				IsAttribute = Property?.IsAttribute(context, out attributeType) == true;
				IAttributeType attributeTypeOfRelatedContext = null;
				IsAttributeOfRelatedContext = Property?.IsAttributeOfRelatedContext(context, out attributeTypeOfRelatedContext) == true;
				AttributeType = attributeType ?? attributeTypeOfRelatedContext;

				if (IsAttribute)
				{
					Getter = (proxy, token) =>
					{
						var value = proxy.GetAttributeValue(AttributeType, Culture);

						// Links lists in comma-separated format are exported as the locators
						// joined by semicolons; other formats return the raw value.
						if (attributeType.DataType == AttributeDataType.LinksValue)
						{
							if (value is LinksValue linksValue)
							{
								var groupItem = property.GroupItem as Attribute;
								if (groupItem?.Format == DisplayFormat.CommaSeparatedList)
								{
									value = string.Join("; ", linksValue.Links.Select(l => l.Locator ?? ""));
								}
							}
						}

						return value;
					};
				}
				else
				{
					Getter = Property?.Getter;
				}
			}

			/// <summary>
			/// Gets the attribute type of the property. This property is null if the underlying property does not represent an attribute and if there is no attribute type for the underlying property of a related context.
			/// </summary>
			public IAttributeType AttributeType { get; }

			/// <summary>
			/// If true, all rows can share the same selection and combined data validation lists.
			/// If false, each row needs it's own data validations.
			/// </summary>
			public bool? CanShareSelectionValues { get; private set; }

			/// <summary>
			/// Gets the culture of the property.
			/// </summary>
			public CultureInfo Culture { get; }

			/// <summary>
			/// Gets a function that takes a proxy and a context token as input and returns the corresponding facet view property value of the proxy.
			/// </summary>
			public Func<ProxyBase, ContextToken, object> Getter { get; }

			/// <summary>
			/// Gets the group of the property.
			/// </summary>
			public GroupDefinition Group => Property?.Group;

			/// <summary>
			/// Gets the group item of the property.
			/// </summary>
			public GroupItem GroupItem => Property?.GroupItem;

			/// <summary>
			/// Gets a boolean value indicating if the property represents an attribute or not.
			/// </summary>
			public bool IsAttribute { get; }

			/// <summary>
			/// Gets a boolean value indicating if the property represents an attribute of a related context or not.
			/// </summary>
			public bool IsAttributeOfRelatedContext { get; }

			/// <summary>
			/// Gets a boolean value indicating if the attribute type of the property is a combined value or not.
			/// </summary>
			public bool IsCombinedValue => AttributeType?.DataType == AttributeDataType.CombinedValue;

			/// <summary>
			/// Gets a boolean value indicating if the underlying property has more than one culture or not.
			/// </summary>
			public bool IsMultiLanguage { get; }

			/// <summary>
			/// Gets a boolean value indicating if the attribute type of the property is a read-only or not.
			/// </summary>
			public bool IsReadOnly => Property?.IsReadOnly ?? true;

			/// <summary>
			/// Gets a boolean value indicating if the attribute type of the property is a selection value or not.
			/// </summary>
			public bool IsSelectionValue => AttributeType?.DataType == AttributeDataType.SelectionValue;

			/// <summary>
			/// Gets a reference to the attribute of the property.
			/// </summary>
			public FacetViewProperty Property { get; }

			/// <summary>
			/// Gets the text key of the property.
			/// </summary>
			public string TextKey => Property?.TextKey;

			/// <summary>
			/// Defines an implicit conversion from <see cref="PropertyInfo"/> to <see cref="FacetViewProperty"/>  in a null-saved way. <see langword="null"/> if argument <paramref name="info"/> is <see langword="null"/>.
			/// </summary>
			/// <param name="info">Info for which the facet view property should be returned.</param>
			public static implicit operator FacetViewProperty(PropertyInfo info) => info?.Property;

			/// <summary>
			/// Get a reference to the attribute type of the attribute of the group item for the passed entity. References that are null should not be null if there is an attribute type for the group item.
			/// </summary>
			/// <param name="method">Method to get the reference from.</param>
			/// <param name="entity">Entity to get the reference from.</param>
			/// <returns>A reference to the attribute type of the attribute of the group item for the passed entity.</returns>
			/// <remarks>Calculation can be expensive. The result should not be stored for further use.</remarks>
			public AttributeTypeRef GetAttributeTypeRef(IMethod method, IEntity entity)
			{
				if (AttributeType == null) return null;
				if (method == null) return null;
				return MethodHelper.GetAttributeTypeRef(method, entity, AttributeType.Name);
			}

			/// <summary>
			/// Determines and returns the data validation of the attribute type of the attribute for the passed storage, entity, column, first data row and number of last data row.
			/// </summary>
			/// <param name="storage">Storage that determines the culture to use for localized display names.</param>
			/// <param name="entity">Entity that determines the culture to use for localized display names.</param>
			/// <param name="currentColumnNumber">Current column number to add validation list. Only concerns combo strings.</param>
			/// <param name="nextRowIndex">Row where data rows starts.</param>
			/// <param name="countRows">Count of data rows in the export.</param>
			public DataValidation GetDataValidation(IStorage storage, IEntity entity, int currentColumnNumber, uint nextRowIndex, int countRows)
			{
				storage = storage ?? throw new ParameterException("storage", nameof(GetDataValidation));

				// Shared lists use all selectable values of the type; otherwise only those
				// selectable for this entity.
				var values = CanShareSelectionValues == true ? AttributeType?.AllSelectableValues.Select(kvp => kvp.Value) : AttributeType?.SelectableValues(entity);
				var dataValidationItems = values.Select(s => s.GetLocalizedDisplayName(storage));

				// CAUTION: Data validation formulas are limited to 255 characters, so we can use list as data source only with limited count of items.
				var formula = string.Join(",", dataValidationItems.Select(s => s.Replace(",", "").Replace("\"", "\"\"")));
				if (formula.Length > 255)
				{
					formula = formula.Substring(0, 255);

					// prevent escaped quotation errors when shortening
					if (formula.EndsWith("\"", StringComparison.Ordinal))
					{
						// An odd quote count after cutting means the cut split a doubled quote, so
						// the dangling quote is dropped.
						if (formula.Count(c => c == '"') % 2 == 1)
						{
							formula = formula.Substring(0, formula.Length - 1);
						}
					}
				}

				formula = "\"" + formula + "\"";

				var sqValues = new ListValue<StringValue>();
				string columnText = XlsExporter.GetColumnName(currentColumnNumber - 1);
				// nextRowIndex is already one past the current row, so minus one is the current
				// row.
				string rowFromText = (nextRowIndex - 1).ToString();
				// Example: first data row 3 with 5 rows gives a shared range from row 3 to row 7.
				string rowToText = (nextRowIndex - 1 + countRows - 1).ToString();
				string cellFrom = columnText + rowFromText;
				string cellTo = columnText + rowToText;
				sqValues.InnerText = CanShareSelectionValues == true ? cellFrom + ":" + cellTo : cellFrom + ":" + cellFrom;

				return new DataValidation
				{
					Type = DataValidationValues.List,
					AllowBlank = true,
					ShowInputMessage = false,
					ShowErrorMessage = true,
					SequenceOfReferences = sqValues,
					Formula1 = new Formula1(formula)
				};
			}

			/// <summary>
			/// Determines the appropriate value for the property <see cref="CanShareSelectionValues"/> of <see cref="PropertyInfo"/> under the given constraints using the passed <paramref name="method"/> and <paramref name="proxies"/>.
			/// </summary>
			/// <param name="method">The method of facet view property.</param>
			/// <param name="proxies">The proxies of facet view.</param>
			public void SetCanShareSelectionValues(IMethod method, IEnumerable<ProxyBase> proxies)
			{
				CanShareSelectionValues = true;

				if (IsSelectionValue && proxies != null)
				{
					// Sharing is disabled as soon as any proxy has a changing handler or selection
					// filter, since then values can differ per row.
					CanShareSelectionValues = !proxies.Any(p =>
					{
						var attributeTypeRef = GetAttributeTypeRef(method, p.PrimaryEntity);
						return attributeTypeRef?.ChangingEventHandlerDefinition != null || attributeTypeRef?.SelectionFilterDefinition != null;
					});
				}
			}
		}

		private class ProxyInfo
		{
			private readonly SortedDictionary<string, string> _relatedContextApplicationAttributes;

			public ProxyInfo(ProxyBase proxy, VariantMetaData variant, uint depth)
			{
				Proxy = proxy;
				Variant = variant;
				Depth = depth;
				_relatedContextApplicationAttributes = new SortedDictionary<string, string>();
				RelatedContextApplicationAttributes = new ReadOnlyDictionary<string, string>(_relatedContextApplicationAttributes);
			}

			/// <summary>
			/// Gets the depth of the element in the facet view.
			/// </summary>
			public uint Depth { get; }

			/// <summary>
			/// Gets the element type of the proxy.
			/// </summary>
			public ElementType ElementType => Proxy?.ElementType;

			/// <summary>
			/// Gets the origin key of the primary entity of the proxy.
			/// </summary>
			public string OriginKey => Proxy?.OriginKey;

			/// <summary>
			/// Gets the primary entity of the proxy.
			/// </summary>
			public IEntity PrimaryEntity => Proxy?.PrimaryEntity;

			/// <summary>
			/// Gets the primary entity type string of the proxy.
			/// </summary>
			public string PrimaryEntityTypeString => PrimaryEntity?.Type;

			/// <summary>
			/// Gets the primary key of the primary entity of the proxy.
			/// </summary>
			public IPrimaryKey PrimaryKey => PrimaryEntity?.PrimaryKey;

			/// <summary>
			/// Gets a reference to the proxy.
			/// </summary>
			public ProxyBase Proxy { get; }

			/// <summary>
			/// Gets a read-only dictionary that contains application attributes of the root related context. The attribute type name is the key and the respective value is the string representation of the respective attribute value.
			/// </summary>
			public ReadOnlyDictionary<string, string> RelatedContextApplicationAttributes { get; }

			/// <summary>
			/// Gets a reference to the variant meta data of the proxy.
			/// </summary>
			public VariantMetaData Variant { get; }

			/// <summary>
			/// Defines an implicit conversion from <see cref="ProxyInfo"/> to <see cref="ProxyBase"/>  in a null-saved way. <see langword="null"/> if argument <paramref name="info"/> is <see langword="null"/>.
			/// </summary>
			/// <param name="info">Info for which the proxy should be returned.</param>
			public static implicit operator ProxyBase(ProxyInfo info) => info?.Proxy;

			public void SetRelatedContextApplicationAttribute(string relatedContextAppAttrTypeName, string relatedContextAppAttrValue)
			{
				// Note that If attributes represent the same entity but are added in a circular/alternating order, the value is overridden.
				if (!string.IsNullOrWhiteSpace(relatedContextAppAttrTypeName))
				{
					// A later value for the same attribute name replaces the earlier one.
					_relatedContextApplicationAttributes[relatedContextAppAttrTypeName] = relatedContextAppAttrValue;
				}
			}
		}
	}
}
