/*
 * Runs the Excel plugins against a file storage kept in a temporary folder of each test's own. The
 * constructor registers the plugins and a context compilation in the root service locator. Each
 * test builds a configured storage, then opens a fixed context on the current thread with the
 * administrator role and the system user registered, and runs a pair of begin and end export or
 * import calls through that context. The helpers write workbooks with the Open XML SDK, build
 * configuration sheets for the plain importer, edit exported cells and merge settings into a
 * plugin's defaults. Dispose releases the storage, the locator registrations and the folder.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using Evvitor;
using Evvitor.Base.Framework;
using Evvitor.Base.Framework.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Plugins;
using Evvitor.Base.Framework.FrameworkServices.Services;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Services;
using Evvitor.Base.Framework.Services.ContextService;
using Evvitor.Base.Framework.Utilities;
using Evvitor.Plugin.MemoryStorage;
using Evvitor.Plugin.XlsSerialization;
using Xunit;

namespace Evvitor.Tests
{
    // Excel exchange: a facet view exported to .xlsx and read back, and the plain Excel import.
    public class XlsTests : IDisposable
    {
        /// <summary>
        /// Holds the storage that CreateConfiguredStorage made last, so that Dispose can release
        /// it; each test calls that helper once.
        /// </summary>
        private IStorage _storage;
        /// <summary>
        /// A new Guid in the "N" format gives 32 hex digits without hyphens, so no two test
        /// instances share a folder, its workbooks or its storage file.
        /// </summary>
        private readonly string _folder = Path.Combine(Path.GetTempPath(), "xls-tests-" + Guid.NewGuid().ToString("N"));

        public XlsTests()
        {
            // Created before anything else, because the storage file and every workbook the
            // helpers write go into this folder.
            Directory.CreateDirectory(_folder);
            // The tests fetch these plugins from PluginManager by the keys "XlsExporter",
            // "XlsImporter" and "PlainXlsImporter", so all three must be registered before a test
            // runs.
            PluginManager.RegisterPlugin(typeof(MemoryStorageProvider));
            PluginManager.RegisterPlugin(typeof(XlsExporter));
            PluginManager.RegisterPlugin(typeof(XlsImporter));
            PluginManager.RegisterPlugin(typeof(PlainXlsImporter));
            // As ServicesConfig registers it at start: compiling a context initializes the data sources of its facet views.
            // The import compiles on a worker thread, which sees the root locator only: the root gets it, and
            // Dispose clears the root again, so the other tests' storages compile as they did.
            ServiceLocator.Current.RegisterType<IContextCompilation, GenerateAutoElementTypesContextCompilation>();
        }

        public void Dispose()
        {
            // The storage is disposed before the folder is deleted, because its file lies in that
            // folder; it is null when a test ends before creating one.
            _storage?.Dispose();
            ServiceLocator.Current.Cleanup();
            // An IOException while deleting is swallowed so that it cannot fail a test whose
            // asserts already passed; the folder then stays behind in the temporary path.
            try { Directory.Delete(_folder, true); } catch (IOException) { }
        }

        // The grid of a file storage goes to .xlsx; a description changed in the workbook comes back into the storage.
        // The storage has three functions and a default data culture (1033) without strings of its own: its texts
        // fall back to the invariant strings.
        [Fact]
        public void FacetView_ExportedToXlsx_ReimportsAChangedCell()
        {
            var storage = CreateConfiguredStorage();
            // The culture item is only created here; the store below saves it together with the
            // functions.
            var english = English(storage);
            MvcTestHost.AddFunctions(storage);
            // The function with origin key "order" must exist after AddFunctions, since the load
            // below looks it up by that key.
            var order = storage.LoadByOriginKey<IItem>("order");
            // The description is set in the invariant culture, which the existing header explains
            // the texts fall back to.
            order.SetAttributeValue("AT_DESC", CultureInfo.InvariantCulture, "Checks the order");
            // A further function that has a type and no attributes set.
            var invoice = storage.CreateTransientItem(ItemKind.OBJ);
            invoice.Type = "OT_FUNC";
            // One store call saves the culture and both functions together.
            storage.StoreWithDependencies(new IStorable[] { english, order, invoice });

            // The usings are disposed in reverse order: first the fixed context, then the thread
            // context.
            using (ThreadManager.CreateCurrentThreadContext())
            using (var context = new FixedContext(storage))
            {
                // The role is handed over as a function, so it is read each time the context
                // service asks for it, not fixed once here.
                ServiceLocator.Current.RegisterInstance<IContextService>(new FixedContextService(context, () => Role.Administrator));
                var user = context.Storage.GetSystemUser();
                ServiceLocator.Current.RegisterInstance<IUserService>(new FixedUserService(user.Name, user));
                // The token binds the context, the administrator role, the system user, the
                // "Functions" facet and its "Grid" view; the export and the import below both use
                // it.
                var token = GridToken(context);

                // The cast throws InvalidCastException if the plugin under that key is not an
                // exporter.
                var exporter = (IExporter)PluginManager.GetInstance().Plugins["XlsExporter"].GetInstance();
                // The export directory is the test folder, so the workbook lands where
                // Assert.Single looks for it.
                var exportSettings = Settings(exporter, ("SelectedFacetView", "Grid"), ("ExportDirectory", _folder));
                var exportLog = new RecordingEventLog();
                // Begun in the context as PluginBehaviour.StartExport and StartImport do, which hand their user and role to the plugin's thread.
                var export = context.BeginExport(token, exporter, null, exportSettings, Enumerable.Empty<IEntity>, new PluginOptions(exportLog, null), null, null);
                // On failure the recorded log messages, one per line, become the assertion
                // message.
                Assert.True(context.EndExport(exporter, export), string.Join("\n", exportLog.Messages));
                // Only .xlsx files are counted, so the storage's .symx file in the same folder
                // does not break the single match.
                var workbook = Assert.Single(Directory.GetFiles(_folder, "*.xlsx"));

                ChangeCell(workbook, "order", "Checks the order twice");

                var importer = (IImporter)PluginManager.GetInstance().Plugins["XlsImporter"].GetInstance();
                // The flag gets bool.TrueString, the text "True", as its setting value.
                var importSettings = Settings(importer, ("IMPORTFILEPATHS", workbook), ("ATPX_IMPORT_SOURCE_EXCEL", bool.TrueString));
                var log = new RecordingEventLog();
                var operation = context.BeginImport(token, importer, null, importSettings, new PluginOptions(log, null), null, null);
                Assert.True(context.EndImport(importer, operation), string.Join("\n", log.Messages));

                // The description is read back from the context's storage in the same invariant
                // culture in which it was first set.
                Assert.Equal("Checks the order twice", context.Storage.LoadByOriginKey<IItem>("order").GetAttributeValue<string>("AT_DESC", CultureInfo.InvariantCulture));
            }
        }

        // A spreadsheet writer leaves out the empty cells of a row (here the variant) and names each cell's column in
        // its reference: the description typed into column E still goes to the description, not to the name.
        [Fact]
        public void FacetView_ReimportedRowWithoutItsEmptyCells_ChangesTheCellsOwnColumn()
        {
            var storage = CreateConfiguredStorage();
            MvcTestHost.AddFunctions(storage);

            using (ThreadManager.CreateCurrentThreadContext())
            using (var context = new FixedContext(storage))
            {
                ServiceLocator.Current.RegisterInstance<IContextService>(new FixedContextService(context, () => Role.Administrator));
                var user = context.Storage.GetSystemUser();
                ServiceLocator.Current.RegisterInstance<IUserService>(new FixedUserService(user.Name, user));
                var token = GridToken(context);

                var exporter = (IExporter)PluginManager.GetInstance().Plugins["XlsExporter"].GetInstance();
                var exportLog = new RecordingEventLog();
                var export = context.BeginExport(token, exporter, null, Settings(exporter, ("SelectedFacetView", "Grid"), ("ExportDirectory", _folder)), Enumerable.Empty<IEntity>, new PluginOptions(exportLog, null), null, null);
                Assert.True(context.EndExport(exporter, export), string.Join("\n", exportLog.Messages));
                var workbook = Assert.Single(Directory.GetFiles(_folder, "*.xlsx"));

                ChangeCell(workbook, "order", "Checks the order twice");
                // Reopens the workbook that ChangeCell has already saved and closed, so both edits
                // end up in the file.
                using (var document = SpreadsheetDocument.Open(workbook, true))
                {
                    var strings = document.WorkbookPart.SharedStringTablePart.SharedStringTable;
                    // Rows 1 and 2 are skipped as in ChangeCell, and the row found is the first
                    // one that holds the new description.
                    var row = document.WorkbookPart.WorksheetParts.SelectMany(w => w.Worksheet.Descendants<Row>())
                        .First(r => r.RowIndex.Value > 2 && r.Elements<Cell>().Any(c => c.CellValue?.Text == "Checks the order twice"));
                    // ToList takes a snapshot of the cells with their original positions, so cells
                    // can be removed inside the loop without breaking the enumeration.
                    foreach (var (cell, column) in row.Elements<Cell>().Select((c, i) => (c, i)).ToList())
                    {
                        // Each kept cell gets the letter of its original position, for example the
                        // fourth cell of row 5 gets "D5"; the arithmetic holds only up to 26
                        // columns.
                        cell.CellReference = (char)('A' + column) + row.RowIndex.Value.ToString();
                        // The first cell is kept in any case; any other cell is dropped when its
                        // text, looked up in the shared string table for a shared-string cell, is
                        // null or empty.
                        if (column > 0 && string.IsNullOrEmpty(cell.DataType?.Value == CellValues.SharedString ? XlsImporter.GetSharedString(strings, cell.InnerText) : cell.InnerText))
                        {
                            cell.Remove();
                        }
                    }
                    // The assertion pins the gap at C, so the description now stands in E, behind
                    // a missing cell.
                    Assert.Equal(new[] { "A", "B", "D", "E" }, row.Elements<Cell>().Select(c => c.CellReference.Value.Substring(0, 1)));
                }

                var importer = (IImporter)PluginManager.GetInstance().Plugins["XlsImporter"].GetInstance();
                var log = new RecordingEventLog();
                var operation = context.BeginImport(token, importer, null, Settings(importer, ("IMPORTFILEPATHS", workbook), ("ATPX_IMPORT_SOURCE_EXCEL", bool.TrueString)), new PluginOptions(log, null), null, null);
                Assert.True(context.EndImport(importer, operation), string.Join("\n", log.Messages));

                var order = context.Storage.LoadByOriginKey<IItem>("order");
                // The name keeps the value the export wrote, which shows that the text from column
                // E did not go into the name.
                Assert.Equal("Check order", order.GetAttributeValue<string>("AT_NAME", CultureInfo.InvariantCulture));
                Assert.Equal("Checks the order twice", order.GetAttributeValue<string>("AT_DESC", CultureInfo.InvariantCulture));
            }
        }

        // A file that is no workbook is not imported, and the import says so.
        [Fact]
        public void XlsImporter_FileThatIsNoWorkbook_ReportsFailure()
        {
            var storage = CreateConfiguredStorage();
            var file = Path.Combine(_folder, "notes.xlsx");
            // A plain text file that only has a workbook's extension.
            File.WriteAllText(file, "plain text, not a workbook");

            using (ThreadManager.CreateCurrentThreadContext())
            using (var context = new FixedContext(storage))
            {
                ServiceLocator.Current.RegisterInstance<IContextService>(new FixedContextService(context, () => Role.Administrator));
                var user = context.Storage.GetSystemUser();
                ServiceLocator.Current.RegisterInstance<IUserService>(new FixedUserService(user.Name, user));

                var importer = (IImporter)PluginManager.GetInstance().Plugins["XlsImporter"].GetInstance();
                // Only the file path is overridden; every other import setting keeps its default.
                var operation = context.BeginImport(GridToken(context), importer, null, Settings(importer, ("IMPORTFILEPATHS", file)), new PluginOptions(new RecordingEventLog(), null), null, null);
                // EndImport returns false instead of throwing, so the failure is reported through
                // its result.
                Assert.False(context.EndImport(importer, operation));
            }
        }

        // A configuration workbook of our own maps the columns of a plain sheet onto functions, the name being their
        // identity: a known function gets the new description, an unknown one is created.
        [Fact]
        public void PlainXlsImporter_WithOwnConfiguration_UpdatesAndCreatesFunctions()
        {
            var storage = CreateConfiguredStorage();
            // An existing function named "Check order" with an old description, which the import
            // must update rather than duplicate.
            var order = storage.CreateTransientItem(ItemKind.OBJ);
            order.Type = "OT_FUNC";
            order.SetAttributeValue("AT_NAME", CultureInfo.InvariantCulture, "Check order");
            order.SetAttributeValue("AT_DESC", CultureInfo.InvariantCulture, "old text");
            storage.StoreWithDependencies(new IStorable[] { English(storage), order });

            // No selection rows. The name is the identity and is required for import; the
            // description is neither, and both overwrite existing values.
            var configuration = WriteConfiguration("OT_FUNC", new string[0][],
                new[] { "", "[COLUMNS]", "ColumnName", "Scheme", "Identity", "RequiredForImport", "AttributeType", "FirstAccessBehaviour", "AdditionalAccessBehaviour" },
                new[] { "", "Name", "Function", "{0}", "1", "1", "AT_NAME", "OVERRIDE", "OVERRIDE" },
                new[] { "", "Description", "Description", "{0}", "0", "0", "AT_DESC", "OVERRIDE", "OVERRIDE" });
            // The header sits in row 1 and the data starts in row 2, matching HeaderRow and
            // FirstDataRow in the configuration.
            var data = WriteWorkbook("functions.xlsx", new[]
            {
                new[] { "Function", "Description" },
                new[] { "Check order", "Checks the order" },
                new[] { "Ship goods", "Ships the goods" }
            });

            ImportPlain(storage, configuration, data, (imported, messages) =>
            {
                // ToDictionary throws on a duplicate name, so this line also proves that "Check
                // order" was updated, not created a second time.
                var functions = imported.FindEntities<IItem>(null, new[] { "OT_FUNC" }, null)
                    .ToDictionary(f => f.GetAttributeValue<string>("AT_NAME"), f => f.GetAttributeValue<string>("AT_DESC"));
                // The expected dictionary has exactly two entries, so no other function may exist
                // in the storage.
                Assert.Equal(new Dictionary<string, string> { ["Check order"] = "Checks the order", ["Ship goods"] = "Ships the goods" }, functions);
            });
        }

        // A type that no facet maps is imported all the same: its items are created without a facet view.
        [Fact]
        public void PlainXlsImporter_TypeOfNoFacet_CreatesItsItems()
        {
            var storage = CreateConfiguredStorage();
            // Inserts an item type OT_PROC with a single name attribute just before the closing
            // ItemTypes tag of the method; it adds no facet for that type.
            MvcTestHost.Configure(storage, MvcTestHost.METHOD.Replace("</ItemTypes>",
                @"<ItemType Key=""OT_PROC"" Kind=""OBJ""><AttributeTypes><AttributeType Key=""AT_NAME"" /></AttributeTypes></ItemType></ItemTypes>"));
            // Only the culture is stored; the storage has no OT_PROC items before the import.
            storage.StoreWithDependencies(English(storage));

            var configuration = WriteConfiguration("OT_PROC", new string[0][],
                new[] { "", "[COLUMNS]", "ColumnName", "Scheme", "Identity", "RequiredForImport", "AttributeType", "FirstAccessBehaviour", "AdditionalAccessBehaviour" },
                new[] { "", "Name", "Process", "{0}", "1", "1", "AT_NAME", "OVERRIDE", "OVERRIDE" });
            var data = WriteWorkbook("processes.xlsx", new[] { new[] { "Process" }, new[] { "Order to cash" } });

            ImportPlain(storage, configuration, data, (imported, messages) =>
            {
                // Assert.Single proves that exactly one process was created from the one data row.
                var process = Assert.Single(imported.FindEntities<IItem>(null, new[] { "OT_PROC" }, null));
                Assert.Equal("Order to cash", process.GetAttributeValue<string>("AT_NAME"));
            });
        }

        // A root item that cannot be connected to the row's successor (no connection type of the method joins them): the
        // row is reported and left out, the import goes on.
        [Fact]
        public void PlainXlsImporter_RootThatCannotBeConnected_ReportsTheRowAndImports()
        {
            var storage = CreateConfiguredStorage();
            storage.StoreWithDependencies(English(storage));
            MvcTestHost.AddFunctions(storage);
            // The method configured here defines no CT_FOLLOWS, unlike the next test, so the root
            // cannot be connected.
            var configuration = WriteRootConfiguration("SUCCESSOR");
            var data = WriteWorkbook("functions.xlsx", new[] { new[] { "Function" }, new[] { "Pay invoice" } });

            // Import row 2 is the first data row; ImportPlain still asserts that the import as a
            // whole succeeded.
            ImportPlain(storage, configuration, data, (imported, messages) =>
                Assert.Contains(messages, m => m.Contains("Unable to create CXN for ROOT and 'SUCCESSOR' in import row 2.")));
        }

        // The root's connected child is accepted in any case: "successor" connects the root to each row's successor.
        [Fact]
        public void PlainXlsImporter_RootConnectedChildInLowerCase_ConnectsTheRootToTheSuccessor()
        {
            var storage = CreateConfiguredStorage();
            // Adds CT_FOLLOWS as a connection type from function to function, which the root
            // connection needs.
            MvcTestHost.Configure(storage, MvcTestHost.METHOD.Replace("</ItemTypes>",
                @"<ItemType Key=""CT_FOLLOWS"" Kind=""CXN""><Connections><Connection Source=""OT_FUNC"" Target=""OT_FUNC"" /></Connections></ItemType></ItemTypes>"));
            storage.StoreWithDependencies(English(storage));
            MvcTestHost.AddFunctions(storage);
            // The connected child is written in lower case, while the column's UnderlayingItem
            // says SUCCESSOR.
            var configuration = WriteRootConfiguration("successor");
            var data = WriteWorkbook("functions.xlsx", new[] { new[] { "Function" }, new[] { "Pay invoice" } });

            ImportPlain(storage, configuration, data, (imported, messages) =>
            {
                // Follows CT_FOLLOWS from the root "order" to its function targets; the single
                // expected name is the one data row.
                var successors = imported.LoadByOriginKey<IItem>("order").GetConnectedTargetItems("OT_FUNC", "CT_FOLLOWS");
                Assert.Equal(new[] { "Pay invoice" }, successors.Select(f => f.GetAttributeValue<string>("AT_NAME")));
            });
        }

        // An import that fails before it has copied the user's files (here: no storage to import into) keeps them.
        [Fact]
        public void PlainXlsImporter_FailingBeforeItsCopies_KeepsTheUsersFiles()
        {
            var storage = CreateConfiguredStorage();
            // A configuration that has nothing but its [BOF] marker.
            var configuration = WriteWorkbook("configuration.xlsx", new[] { new[] { "", "[BOF]" } });
            var data = WriteWorkbook("functions.xlsx", new[] { new[] { "Function" } });

            // Unlike the other tests, no user service is registered here.
            using (ThreadManager.CreateCurrentThreadContext())
            using (var context = new FixedContext(storage))
            {
                ServiceLocator.Current.RegisterInstance<IContextService>(new FixedContextService(context, () => Role.Administrator));
                var importer = (IImporter)PluginManager.GetInstance().Plugins["PlainXlsImporter"].GetInstance();
                var settings = Settings(importer, ("PlainXlsImportConfigFilePath", configuration), ("ImportFilePath", data));
                // The importer is called directly, not through context.BeginImport.
                var operation = importer.BeginImport(GridToken(context), settings, null, new PluginOptions(new RecordingEventLog(), null), null, null);
                Assert.False(importer.EndImport(operation));
            }

            // Both files are checked after the context is disposed, so they remain once the test
            // is over.
            Assert.True(File.Exists(configuration));
            Assert.True(File.Exists(data));
        }

        // A workbook of one sheet with the given rows as texts.
        private string WriteWorkbook(string name, string[][] rows)
        {
            var path = Path.Combine(_folder, name);
            // Disposing the document at the end of the using saves the workbook to the path.
            using (var document = SpreadsheetDocument.Create(path, SpreadsheetDocumentType.Workbook))
            {
                var workbookPart = document.AddWorkbookPart();
                workbookPart.Workbook = new Workbook(new Sheets());
                var worksheetPart = workbookPart.AddNewPart<WorksheetPart>();
                // Rows are numbered from 1. Every text, even an empty one, becomes an
                // inline-string cell, and the cells carry no cell reference.
                worksheetPart.Worksheet = new Worksheet(new SheetData(rows.Select((cells, r) => new Row(cells.Select(text =>
                    new Cell { DataType = CellValues.InlineString, InlineString = new InlineString(new Text(text)) })) { RowIndex = (uint)r + 1 })));
                // The single sheet is named "Sheet1", has sheet id 1 and is tied to its worksheet
                // part by the relationship id.
                workbookPart.Workbook.Sheets.AppendChild(new Sheet { Id = workbookPart.GetIdOfPart(worksheetPart), SheetId = 1, Name = "Sheet1" });
            }
            return path;
        }

        // A configuration of the plain importer for items of the given type, whose predecessors and successors are of
        // that type too: the given rows of the selection filter come before the item's rows, then the column rows.
        private string WriteConfiguration(string itemType, string[][] selection, params string[][] columns)
        {
            // Each row leaves column A empty: markers and keys stand in column B, values in column
            // C, and bracketed rows open sections.
            var rows = new List<string[]>
            {
                new[] { "", "[BOF]" },
                new[] { "", "[GLOBAL]", "TheValue" },
                new[] { "", "Version", "5.8" },
                new[] { "", "ImportName", "Element list" },
                new[] { "", "DataSheet", "1" },
                new[] { "", "HeaderRow", "1" },
                new[] { "", "FirstDataRow", "2" },
                new[] { "", "ReleaseImportedElements", "false" },
                new[] { "", "ExpireOldElements", "false" },
                new[] { "", "[SELECTIONFILTER]", "TheValue" }
            };
            // The given selection rows come first inside the [SELECTIONFILTER] section, before the
            // item's class, kind and type.
            rows.AddRange(selection);
            rows.AddRange(new[]
            {
                new[] { "", "ItemClass", "IItem" },
                new[] { "", "ItemKind", "OBJ" },
                new[] { "", "ItemType", itemType },
                new[] { "", "PredecessorItemKind", "OBJ" },
                new[] { "", "PredecessorItemType", itemType },
                new[] { "", "SuccessorItemKind", "OBJ" },
                new[] { "", "SuccessorItemType", itemType }
            });
            // The column rows follow: a [COLUMNS] header row, then one row per mapped column.
            rows.AddRange(columns);
            // [EOF] closes the configuration.
            rows.Add(new[] { "", "[EOF]" });
            return WriteWorkbook("configuration.xlsx", rows.ToArray());
        }

        // A configuration importing functions by their name as the successor of each row, with the function "order" as
        // the root item, connected by CT_FOLLOWS to the row's item as given.
        private string WriteRootConfiguration(string connectedChild)
        {
            // The root is the function with origin key "order"; its CT_FOLLOWS connection goes to
            // the row item named by connectedChild.
            return WriteConfiguration("OT_FUNC", new[]
                {
                    new[] { "", "RootItemClass", "IItem" },
                    new[] { "", "RootItemType", "OT_FUNC" },
                    new[] { "", "RootItemOriginKey", "order" },
                    new[] { "", "RootItemConnection", "CT_FOLLOWS" },
                    new[] { "", "RootItemConnectedChild", connectedChild }
                },
                new[] { "", "[COLUMNS]", "ColumnName", "Scheme", "Identity", "RequiredForImport", "AttributeType", "FirstAccessBehaviour", "AdditionalAccessBehaviour", "UnderlayingItem" },
                new[] { "", "Name", "Function", "{0}", "1", "1", "AT_NAME", "OVERRIDE", "OVERRIDE", "SUCCESSOR" });
        }

        // Runs the plain importer on the storage as its administrator, as the import dialog does, and hands the imported
        // storage and the import's messages to the check once the import succeeded.
        private void ImportPlain(IStorage storage, string configuration, string data, Action<IStorage, List<string>> check)
        {
            using (ThreadManager.CreateCurrentThreadContext())
            using (var context = new FixedContext(storage))
            {
                ServiceLocator.Current.RegisterInstance<IContextService>(new FixedContextService(context, () => Role.Administrator));
                var user = context.Storage.GetSystemUser();
                ServiceLocator.Current.RegisterInstance<IUserService>(new FixedUserService(user.Name, user));

                var importer = (IImporter)PluginManager.GetInstance().Plugins["PlainXlsImporter"].GetInstance();
                var settings = Settings(importer, ("PlainXlsImportConfigFilePath", configuration), ("ImportFilePath", data));
                var log = new RecordingEventLog();
                var operation = context.BeginImport(GridToken(context), importer, null, settings, new PluginOptions(log, null), null, null);
                Assert.True(context.EndImport(importer, operation), string.Join("\n", log.Messages));

                // The check runs inside the usings, while the context and its storage are still
                // open.
                check(context.Storage, log.Messages);
            }
        }

        // The default data culture (1033), without strings of its own; the caller stores it.
        private static IItem English(IStorage storage)
        {
            var english = storage.CreateTransientItem(ItemKind.OBJ);
            english.Type = "OTX_CONFIG_CULTURE";
            // The LCID is set as the integer 1033, and the flag below marks this culture as the
            // default.
            english.SetAttributeValue("ATX_LCID", CultureInfo.InvariantCulture, 1033);
            english.SetAttributeValue("ATX_CULTURE_IS_DEFAULT", CultureInfo.InvariantCulture, true);
            return english;
        }

        private IStorage CreateConfiguredStorage()
        {
            // The storage file lies in the test folder, so Dispose deletes it with the folder.
            _storage = PluginExtensions.CreateFileStorage(Path.Combine(_folder, "functions.symx"), noBackup: true);
            var storage = _storage;
            // Applies the default test method; tests that need more types configure the storage
            // again with a changed method.
            MvcTestHost.Configure(storage);
            return storage;
        }

        private static ContextToken GridToken(IContext context)
        {
            // The facet is looked up by name, and its "Grid" view is picked from the views of the
            // facet's type.
            var facet = context.Facets["Functions"];
            return new ContextToken(context, Role.Administrator, context.Storage.GetSystemUser(), facet, facet.Type.FacetViews["Grid"]);
        }

        // The description cell of the row of the given origin key gets a new text, as a user typing into it.
        private static void ChangeCell(string workbook, string originKey, string text)
        {
            using (var document = SpreadsheetDocument.Open(workbook, true))
            {
                var workbookPart = document.WorkbookPart;
                var strings = workbookPart.SharedStringTablePart.SharedStringTable;
                // A shared-string cell holds an index that is resolved through the table; any
                // other cell gives its own value, or null when it has none.
                string Text(Cell c) => c.DataType?.Value == CellValues.SharedString ? XlsImporter.GetSharedString(strings, c.CellValue.Text) : c.CellValue?.Text;
                // Collects the rows of every sheet, in sheet order.
                var rows = workbookPart.WorksheetParts.Select(w => w.Worksheet.GetFirstChild<SheetData>()).SelectMany(s => s.Elements<Row>()).ToList();
                // The first row below row 2 whose first cell's text is the origin key; rows
                // without cells are skipped so that First does not throw.
                var row = rows.First(r => r.RowIndex.Value > 2 && r.Elements<Cell>().Any() && Text(r.Elements<Cell>().First()) == originKey);
                // Origin key, type and variant come first, then the view's columns: name, description.
                var cell = row.Elements<Cell>().ElementAt(4);
                // With the type String, the value holds the text itself, not an index into the
                // shared string table.
                cell.DataType = CellValues.String;
                cell.CellValue = new CellValue(text);
            }
        }

        private static string Settings(IPlugin plugin, params (string Name, string Value)[] values)
        {
            var builder = new SettingsBuilder();
            // Starts from the plugin's default settings XML, so only the named values differ from
            // the defaults.
            builder.FromXml(plugin.GetDefaultSettings());
            var settings = builder.ToSettingCollection();
            foreach (var (name, value) in values)
            {
                // Each name is matched to a setting of the defaults and its value is replaced by
                // the given text.
                settings.GetSetting(name).Value = value;
            }
            builder.FromSettingCollection(settings);
            // The collection goes back through the builder and is written out as XML under the
            // plugin's name.
            return builder.ToXml(plugin.GetPluginName());
        }

        /// <summary>
        /// Records each logged event as text, so failing assertions can show the log and tests can
        /// search it for messages.
        /// </summary>
        private sealed class RecordingEventLog : IEventLog
        {
            public List<string> Messages { get; } = new List<string>();

            public void LogEvent(object eventSource, TraceEventType eventType, int eventId, string messageTemplate, params object[] propertyValues)
            {
                // The lock guards the list, since the plugin may log from a thread other than the
                // test's.
                lock (Messages)
                {
                    // The template is not formatted: the event type, the template and the values
                    // separated by commas are joined, and a null values array adds nothing.
                    Messages.Add(eventType + ": " + messageTemplate + " " + string.Join(", ", propertyValues ?? new object[0]));
                }
            }

            public void LogEvent(object eventSource, TraceEventType eventType, int eventId, Exception exception, string messageTemplate, params object[] propertyValues)
            {
                // The exception's text is appended to the template, so the recorded message keeps
                // its details.
                LogEvent(eventSource, eventType, eventId, messageTemplate + " " + exception, propertyValues);
            }
        }
    }
}
