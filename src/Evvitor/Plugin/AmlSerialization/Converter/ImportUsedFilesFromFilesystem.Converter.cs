/*
 * Replaces links that point at external files with links to copies of those files written into
 * storage. Each run first fills a mapping list from every sheet of the spreadsheet, where column B
 * holds a key and column A a file path below a subfolder named after the sheet. It then walks the
 * configured link attributes of each entity of the configured types. A regex pulls a key out of
 * each link locator, and the first mapping with that key names the file to copy. The mapping
 * records the outcome, so a mapped file is copied once and later links reuse its locator, while a
 * missing file is checked only once.
 */
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

using Evvitor.Base.Framework;
using Evvitor.Base.Framework.FrameworkServices.Configuration.StorageConverter;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Services.ContextService;
using Evvitor.Base.Framework.Utilities;
using Evvitor.Base.RegularExpressions;

namespace Evvitor.Plugin.AmlSerialization.Converter
{
    /// <summary>
    /// This class imports all files that are listed in a mapping Excel file (stored at a configured file location) and that are referenced
    /// by link attribute values of the configured attribute types on entities of the configured entity types.
    /// The files are written to the storage and the links are replaced by links to the stored files.
    /// Each sheet of the Excel mapping file should contain the path to the file in Column 1 (A) and the referenced key in Column 2 (B).
    /// The path is relative to the configured base folder and a subfolder named like the sheet. The first row is skipped.
    /// </summary>
    public class ImportUsedFilesFromFilesystem : CustomOperationBase
    {
        /// <summary>
        /// One spreadsheet row: the key from column B and the full file path. Locator stays null
        /// until StoreFileAndCreateLocator has handled the row.
        /// </summary>
        private class MappingAndFileLocator
        {
            public MappingAndFileLocator(string key, string fileSystemPath)
            {
                FileSystemPath = fileSystemPath;
                Key = key;
                Locator = null;
            }

            public string FileSystemPath { get; }
            public string Key { get; }
            /// <summary>
            /// Settable so StoreFileAndCreateLocator can cache either the generated storage locator
            /// or FILE_NOT_FOUND_MARK here, shared by all links that resolve to this mapping.
            /// </summary>
            public string Locator { get; set; }
        }

        /// <summary>
        /// Sentinel stored in MappingAndFileLocator.Locator for a path that did not exist, so the
        /// file system is not asked again.
        /// </summary>
        private const string FILE_NOT_FOUND_MARK = "###FileNotFound###";
        /// <summary>
        /// FindMapping reads the named group "Key" from this regex, so the pattern must define it.
        /// Without it the group value is empty and no mapping is ever found.
        /// </summary>
        private readonly Regex _attributeKeyExtractionRegex;
        private readonly HashSet<string> _attributeTypes;
        private readonly IContext _context;
        private readonly string _documentBaseFolderPath;
        private readonly HashSet<string> _entityTypes;
        private readonly string _excelMappingFilePath;
        /// <summary>
        /// Appended in sheet order and then row order by InitializeMappingsFromExcel. FindMapping
        /// scans it front to back.
        /// </summary>
        private readonly List<MappingAndFileLocator> _mappingsAndFiles;

        public ImportUsedFilesFromFilesystem(IContext context, AmlOperationSetting settings)
        {
            _context = context;
            if (settings is object)
            {
                settings.TryGetValue("FilesBaseFolder", out var settingFilesBaseFolder);
                // When the setting is absent, the base folder is empty and Path.Combine produces
                // paths relative to the current directory, starting with the sheet name.
                _documentBaseFolderPath = settingFilesBaseFolder is object ? settingFilesBaseFolder.GetValue<string>() : string.Empty;

                settings.TryGetValue("ExcelMappingFile", out var settingExcelMappingFilePath);
                _excelMappingFilePath = settingExcelMappingFilePath is object ? settingExcelMappingFilePath.GetValue<string>() : string.Empty;

                settings.TryGetValue("EntityTypes", out var entityTypes);
                // With an empty set no entity type matches, so Run(IEntity) returns false for
                // every entity.
                _entityTypes = entityTypes is object ? entityTypes.SplitValueToHashSet() : new HashSet<string>();

                settings.TryGetValue("AttributeTypes", out var attributeTypes);
                _attributeTypes = attributeTypes is object ? attributeTypes.SplitValueToHashSet() : new HashSet<string>();

                settings.TryGetValue("AttributeKeyExtractionRegex", out var attributeKeyExtractionRegex);
                var attributeKeyExtractionRegexValue = attributeKeyExtractionRegex is object ? attributeKeyExtractionRegex.GetValue<string>() : string.Empty;
                // Singleline lets '.' in the configured pattern also match line breaks inside a
                // locator.
                if (!string.IsNullOrEmpty(attributeKeyExtractionRegexValue))
                {
                    _attributeKeyExtractionRegex = new Regex(attributeKeyExtractionRegexValue, RegexOptions.Singleline);
                }
                else
                {
                    _attributeKeyExtractionRegex = new AttributeKeyExtractionRegex();
                }
            }

            _mappingsAndFiles = new List<MappingAndFileLocator>();
        }

        /// <summary>
        /// Finds the cell by its A1 reference, for example column "B" and row 7 give "B7", compared
        /// case-insensitively. Cells that are not shared strings return their raw inner text.
        /// Shared-string cells hold an index into the workbook's string table, which is resolved
        /// here. Returns null when the row, the cell or the string table is missing.
        /// </summary>
        private static string GetExcelCellValue(WorkbookPart workbookPart, Worksheet worksheet, string columnName, uint rowIndex)
        {
            Row row = GetExcelRow(worksheet, rowIndex);
            if (row is null)
            {
                return null;
            }

            Cell cell = row.Elements<Cell>().FirstOrDefault(c => string.Compare(c.CellReference.Value, columnName + rowIndex, true) == 0);
            if (cell is null)
            {
                return null;
            }
            if (cell.DataType is null || cell.DataType.Value != CellValues.SharedString)
            {
                return cell.InnerText;
            }

            var stringTablePart = workbookPart.GetPartsOfType<SharedStringTablePart>().FirstOrDefault();
            if (stringTablePart is null)
            {
                return null;
            }
            else
            {
                // The cell text is a zero-based index, so "3" returns the text of the fourth
                // string table entry.
                return stringTablePart.SharedStringTable.Elements().ElementAt(int.Parse(cell.InnerText)).InnerText;
            }
        }

        /// <summary>
        /// Matches on the RowIndex attribute rather than on position, because rows with no content
        /// may be absent from the sheet XML. Returns null for such a row.
        /// </summary>
        private static Row GetExcelRow(Worksheet worksheet, uint rowIndex)
        {
            return worksheet.GetFirstChild<SheetData>().Elements<Row>().FirstOrDefault(r => r.RowIndex == rowIndex);
        }

        public override bool Run(IStorage storage, ConverterOptions options)
        {
            bool hasChanged = false;
            // When no entity of the configured types exists, the spreadsheet is never opened.
            var allRelevantEntities = StorageFindEntitiesUtility.FindEntities(storage, _entityTypes);
            if (allRelevantEntities.IsEmpty())
            {
                return hasChanged;
            }

            // Loaded before the loop because every entity's link lookup depends on the filled
            // mapping list. Any failure to open the spreadsheet propagates out of Run.
            InitializeMappingsFromExcel();

            foreach (var entity in allRelevantEntities)
            {
                // Ensure Migration per Entity and not just cancel Migration for everything, because we can not evaluate one entity.
                if (PerformForEntity(entity))
                {
                    hasChanged = true;
                }
            }

            return hasChanged;
        }

        public override bool Run(IEntity entity, ConverterOptions options)
        {
            bool hasChanged = false;
            if (entity is null)
            {
                return hasChanged;
            }
            // The entity type is checked before the spreadsheet is read, so unrelated entities
            // cost no file access.
            if (!_entityTypes.Contains(entity.Type))
            {
                return hasChanged;
            }

            InitializeMappingsFromExcel();

            return PerformForEntity(entity);
        }

        private void EvaluateSheet(WorkbookPart workbookPart, Worksheet worksheet, string tabName)
        {
            // Counts consecutive rows in which both cells are blank. The sheet ends on the fifth
            // such row, so gaps of up to four blank rows are skipped. For example, if rows 10 to
            // 14 are all blank, reading stops at row 14.
            int nullValueRowCount = 0;
            // Starts at row 2 to skip the header row. The bound is never reached in practice,
            // because the loop ends through the blank-row rule.
            for (uint rowIndex = 2; rowIndex < int.MaxValue; ++rowIndex)
            {
                var cellValue1 = GetExcelCellValue(workbookPart, worksheet, "A", rowIndex)?.Trim();
                var cellValue2 = GetExcelCellValue(workbookPart, worksheet, "B", rowIndex)?.Trim();

                if (string.IsNullOrEmpty(cellValue1) && string.IsNullOrEmpty(cellValue2))
                {
                    nullValueRowCount++;
                    if (nullValueRowCount > 4)
                    {
                        // 4 consecutively empty rows are enough to be clearly not just a small empty gap
                        return;
                    }
                    continue;
                }
                // A row with any content resets the counter, even if it is then skipped for having
                // only one cell filled.
                nullValueRowCount = 0;
                if (string.IsNullOrEmpty(cellValue1) || string.IsNullOrEmpty(cellValue2))
                {
                    // Ignore lines with one empty cell
                    continue;
                }

                // For example, base "C:\docs", sheet "Manuals" and A "x\a.pdf" give
                // "C:\docs\Manuals\x\a.pdf". If column A holds a rooted path, Path.Combine
                // discards the base folder and the sheet name.
                _mappingsAndFiles.Add(new MappingAndFileLocator(cellValue2, Path.Combine(_documentBaseFolderPath, tabName, cellValue1)));
            }
        }

        /// <summary>
        /// Returns the first mapping whose key equals the extracted key, compared
        /// case-insensitively; row order decides between equal keys.
        /// </summary>
        private MappingAndFileLocator FindMapping(string locator)
        {
            // Match searches anywhere in the locator, so the pattern does not need to cover the
            // whole string.
            var match = _attributeKeyExtractionRegex.Match(locator);
            if (!match.Success)
            {
                return null;
            }

            var key = match.Groups["Key"].Value;
            if (string.IsNullOrEmpty(key))
            {
                return null;
            }
            foreach (var mappingAndFile in _mappingsAndFiles)
            {
                if (string.Equals(mappingAndFile.Key, key, StringComparison.OrdinalIgnoreCase))
                {
                    return mappingAndFile;
                }
            }

            return null;
        }

        private void InitializeMappingsFromExcel()
        {
            //Open the Excel file in Read Mode.
            using (SpreadsheetDocument xl = SpreadsheetDocument.Open(_excelMappingFilePath, false))
            {
                WorkbookPart workbookPart = xl.WorkbookPart;
                foreach (Sheet sheet in workbookPart.Workbook.Sheets.Elements<Sheet>())
                {
                    string tabName = sheet.Name.ToString();

                    // Sheet.Id is the relationship id that leads from the workbook to the
                    // worksheet part holding the rows.
                    WorksheetPart worksheetPart = (WorksheetPart)workbookPart.GetPartById(sheet.Id);
                    EvaluateSheet(workbookPart, worksheetPart.Worksheet, tabName);
                }
            }
        }

        private bool PerformForAttribute(IEntity entity, IAttribute attribute)
        {
            bool hasChanged = false;
            // Only link-list values are processed. Any other attribute value is left as it is.
            if (!(attribute.Value is LinksValue links))
            {
                return hasChanged;
            }

            // Iterates a copy, because the loop removes and adds links on the same collection.
            foreach (var link in links.Links.ToList())
            {
                if (StoreFileAndCreateLocator(link, out var newLocator, out var newTitle, out var newMimeType))
                {
                    hasChanged = true;
                    // The old link is identified by protocol key, locator and title, then replaced
                    // by a link under the "Storage" protocol carrying the new title, locator and
                    // MIME type.
                    links.RemoveLink(link.FileProtocolKey, link.Locator, link.Title);
                    _context.FileProtocols.TryGetProtocol("Storage", out var storageFileProtocol);
                    links.AddLink(storageFileProtocol, newTitle, newLocator, newMimeType);
                    // Writes the modified link list back to the entity for the attribute's type
                    // and culture after each replacement.
                    entity.SetAttributeValue(attribute.Type, attribute.Culture, links);
                }
            }

            return hasChanged;
        }

        private bool PerformForEntity(IEntity entity)
        {
            bool hasChanged = false;
            // The entity counts as changed if any of its configured attributes changed. Every
            // attribute is processed regardless.
            foreach (var attribute in entity.GetAttributes(_attributeTypes))
            {
                if (PerformForAttribute(entity, attribute))
                {
                    hasChanged = true;
                }
            }

            return hasChanged;
        }

        /// <summary>
        /// Returns true with the locator, title and MIME type for a stored copy. The title is the
        /// file name of the mapped path, and the MIME type is derived from that path. A cached
        /// locator is reused, a cached not-found mark returns false, and otherwise the file is
        /// checked and copied.
        /// </summary>
        private bool StoreFileAndCreateLocator(Link link, out string newLocator, out string newTitle, out string newMimeType)
        {
            // The out values are set first, so the early false returns still leave them assigned.
            newLocator = string.Empty;
            newTitle = string.Empty;
            newMimeType = string.Empty;

            var mapping = FindMapping(link.Locator);
            if (mapping is null)
            {
                // No Mapping info found so we can not do anything here
                return false;
            }

            var fileSystemPath = mapping.FileSystemPath;

            newMimeType = MimeTypeUtility.GetMIMEType(fileSystemPath);
            newTitle = Path.GetFileName(fileSystemPath);

            if (!string.IsNullOrEmpty(mapping.Locator))
            {
                newLocator = mapping.Locator;

                if (newLocator == FILE_NOT_FOUND_MARK)
                {
                    // The file was already looked up and not found, so do not read again
                    return false;
                }

                return true;
            }

            if (!File.Exists(fileSystemPath))
            {
                mapping.Locator = FILE_NOT_FOUND_MARK;
                return false;
            }

            // The "n" format yields 32 hex digits without hyphens, and this string becomes both
            // the cached locator and the storage path suffix.
            newLocator = Guid.NewGuid().ToString("n");
            mapping.Locator = newLocator;
            string storagePath = "storage://" + newLocator;
            // FileShare.ReadWrite allows the file to be read while another process holds it open
            // for writing.
            using (var fileStream = new FileStream(fileSystemPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                // The whole file is read into memory and then written to storage in one call.
                var byteArray = fileStream.ToByteArray();
                using (var fileStreamWriter = _context.Behaviours.FileSystemBehaviour.Create(storagePath, newMimeType, newTitle))
                {
                    fileStreamWriter.Write(byteArray, 0, byteArray.Count());
                }
            }

            return true;
        }
    }
}
