using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Evvitor.Base.Framework;
using Evvitor.Base.Framework.Services.ContextService;
using Evvitor.Base.Framework.Configuration;
using Evvitor.Base.Framework.Method;
using Evvitor.Base.Framework.Storage;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.StorageConverter;
using Evvitor.Base.Framework.FrameworkServices.Storage.ApplicationLayer;
using Evvitor.Base.Framework.FrameworkServices.Utilities;

namespace Evvitor.Plugin.AmlSerialization.Converter
{
    public class CreateProcessHouseAndCategories : CustomStorageOperationBase
    {
        #region Constructor

        /// <summary>
        /// Initializes a new instance of the <see cref="CreateProcessHouseAndCategories"/> class.
        /// </summary>
        /// <param name="context"> Current context object. </param>
        /// <param name="operationSetting">Converter specific settings.</param>
        public CreateProcessHouseAndCategories(IContext context, AmlOperationSetting operationSetting)
        {
            // Load settings form settings object
            if (operationSetting != null)
            {
                // Each string setting falls back to its default only when the key is absent. A key
                // that is present but empty is kept as it is and rejected later in Run.
                RecognizeProcessHouseByAttributeType = operationSetting.TryGetValue("RecognizeProcessHouseByAttributeType", out var recognizeProcessHouseByAttributeTypeSetting) ? recognizeProcessHouseByAttributeTypeSetting.GetValue<string>() : "AT_PARM_1";
                RecognizeProcessHouseByAttributeValue = operationSetting.TryGetValue("RecognizeProcessHouseByAttributeValue", out var recognizeProcessHouseByAttributeValueSetting) ? recognizeProcessHouseByAttributeValueSetting.GetValue<string>() : "ProcessHouse";
                // The boolean settings default to false, so without configuration a missing
                // process house is an error and no fallback is created.
                IgnoreFailedProcessHouseRecognition = operationSetting.GetValueBool("IgnoreFailedProcessHouseRecognition", false);
                CreateFallbackProcessHouse = operationSetting.GetValueBool("CreateFallbackProcessHouse", false);
                RecognizeCategoryByAttributeType = operationSetting.TryGetValue("RecognizeCategoryByAttributeType", out var recognizeCategoryByAttributeTypeSetting) ? recognizeCategoryByAttributeTypeSetting.GetValue<string>() : "AT_PARM_1";
                RecognizeCategoryByAttributeValue = operationSetting.TryGetValue("RecognizeCategoryByAttributeValue", out var recognizeCategoryByAttributeValueSetting) ? recognizeCategoryByAttributeValueSetting.GetValue<string>() : "Category";
            }

            // The existing process house is looked up once, in the constructor. Every later step
            // copies its type, origin key and root items, so a missing house cancels the whole
            // operation with an OperationCanceledException instead of returning false from Run.
            _processHouse = context.Storage.FindEntities("application/x-process-root-element", CultureInfo.InvariantCulture, "application/x-process-root-element")
                .OfType<IDiagram>()
                .FirstOrDefault();

            if (_processHouse == null)
            {
                throw new OperationCanceledException($"{GROUP__CREATE_PROCESS_HOUSE_AND_CATEGORIES}: The process house could not be found in the storage!");
            }

            // Appending 0 keeps Max() from throwing on a house with no shapes and puts the first
            // new shape at z-index 1 or above. With shapes at 3 and 7, the next shape placed gets
            // 8.
            _maxZIndex = _processHouse.GetShapes().Select(s => s.ZIndex).Append(0).Max();

            // The invariant culture is added so that lookups by attribute value also match values
            // that are stored without a culture.
            _cultures = context.DataCultures.AppendUnique(CultureInfo.InvariantCulture);
        }

        #endregion


        #region Properties

        /// <summary>
        /// Flag, if a fallback process house should be created.
        /// If a process house is not contained in the AML, a process house
        /// diagram can be created as a fallback, instead of an empty or wrong
        /// decorated one. If disabled and the process house is not found
        /// an error message would be emitted.
        /// </summary>
        public bool CreateFallbackProcessHouse { get; set; }

        /// <summary>
        /// Flag, if an error emitted by an not recognized process house should
        /// be suppressed.
        /// Most times the creation of the process house from the AML fails (probably
        /// from a wrong decoration) but the recognition of categories is not based
        /// on the process, hance a report is still necessary even for an wrong
        /// decorated process house.
        /// </summary>
        public bool IgnoreFailedProcessHouseRecognition { get; set; }
        /// <summary>
        /// The type of the attribute value that is used to recognize a
        /// category diagram.
        /// If a diagram contains an attribute of this type an its value
        /// equal to <see cref="RecognizeCategoryByAttributeValue" /> this
        /// diagram is recognized as a category diagram.
        /// Default value is "AT_PARM_1"
        /// </summary>
        public string RecognizeCategoryByAttributeType { get; set; }

        /// <summary>
        /// The value of the type that is used to recognize a
        /// category diagram.
        /// If a diagram contains an attribute of type
        /// <see cref="RecognizeCategoryByAttributeType"/> and its value
        /// equal to RecognizCategoryByAttributeValue this
        /// diagram is recognized as a category diagram.
        /// Default value is "Category"
        /// </summary>
        public string RecognizeCategoryByAttributeValue { get; set; }


        /// <summary>
        /// The type of the attribute value that is used to recognize the
        /// process house diagram.
        /// If a diagram contains an attribute of this type an its value
        /// equal to <see cref="RecognizeProcessHouseByAttributeValue" /> this
        /// diagram is recognized as the "ProcessHouse".
        /// Default value is "AT_PARM_1"
        /// </summary>
        public string RecognizeProcessHouseByAttributeType { get; set; }

        /// <summary>
        /// The value of the attribute type that is used ot recognize the
        /// process house diagram.
        /// If a diagram contains an attribute of type
        /// <see cref="RecognizeProcessHouseByAttributeType"/> and its value
        /// equals <see cref="RecognizeProcessHouseByAttributeValue"/> this 
        /// diagram is recognized as the ProcessHouse.
        /// Default value is "ProcessHouse"
        /// </summary>
        public string RecognizeProcessHouseByAttributeValue { get; set; }
        #endregion


        #region Methods

        /// <summary>
        /// Runs the converter.
        /// </summary>
        /// <param name="storage"> Current <see cref="IStorage" /> object. </param>
        /// <param name="options"> Converter options.</param>
        public override bool Run(IStorage storage, ConverterOptions options)
        {
            // The method is taken from the application layer, where it is used to look up shape
            // types for the new category shapes.
            var method = storage.GetFromApplicationLayerStorage(als => als.Context.Method);
            // All four recognition parameters must be non-blank before anything in storage is
            // touched. The first blank one logs an error and aborts the run.
            if (string.IsNullOrWhiteSpace(RecognizeProcessHouseByAttributeType))
            {
                options?.EventLog?.LogError(0, $"{GROUP__CREATE_PROCESS_HOUSE_AND_CATEGORIES}.  Parameter '{nameof(RecognizeProcessHouseByAttributeType)}' not maintained.");
                return false;
            }

            if (string.IsNullOrWhiteSpace(RecognizeProcessHouseByAttributeValue))
            {
                options?.EventLog?.LogError(0, $"{GROUP__CREATE_PROCESS_HOUSE_AND_CATEGORIES}.  Parameter '{nameof(RecognizeProcessHouseByAttributeValue)}' not maintained.");
                return false;
            }

            if (string.IsNullOrWhiteSpace(RecognizeCategoryByAttributeType))
            {
                options?.EventLog?.LogError(0, $"{GROUP__CREATE_PROCESS_HOUSE_AND_CATEGORIES}.  Parameter '{nameof(RecognizeCategoryByAttributeType)}' not maintained.");
                return false;
            }

            if (string.IsNullOrWhiteSpace(RecognizeCategoryByAttributeValue))
            {
                options?.EventLog?.LogError(0, $"{GROUP__CREATE_PROCESS_HOUSE_AND_CATEGORIES}.  Parameter '{nameof(RecognizeCategoryByAttributeValue)}' not maintained.");
                return false;
            }


            // identify process house
            IDiagram importProcessHouse = GetImportProcessHouse(storage, options);
            // recognize categories in imported aml
            if (importProcessHouse != null)
            {
                ConvertImportCategories(importProcessHouse, storage, method, options);
            }
            else if (IgnoreFailedProcessHouseRecognition)
            {
                // When recognition failed but the failure is to be ignored, categories are still
                // converted and mounted on the existing house from storage. Run still returns
                // false in this case.
                ConvertImportCategories(_processHouse, storage, method, options);
            }

            // Success only means a process house was recognised or created. Category conversion
            // does not affect the result, even when no category diagrams were found.
            return importProcessHouse != null;
        }

        /// <summary>
        /// Extract all diagram that are recognized as category diagrams,
        /// converts them beforehand and mount the to the process house.
        /// </summary>
        /// <param name="importProcessHouse">The recognized process house from the AML to mount all child process on.</param>
        /// <param name="storage">Storage to get the categories from.</param>
        /// <param name="method">Method to create new Shapetypes</param>
        /// <param name="options">A log object to report the conversion progress.</param>
        private void ConvertImportCategories(
            IDiagram importProcessHouse, IStorage storage, IMethod method, ConverterOptions options)
        {
            // Categories are matched by one attribute type and value, across every data culture
            // plus the invariant culture.
            IEnumerable<IDiagram> importCategories = storage.FindEntities<IDiagram>(
                null, null,
                RecognizeCategoryByAttributeType.YieldThis(), _cultures,
                RecognizeCategoryByAttributeValue);

            // IsNotEmpty is used here and the loop below enumerates the same query again, so the
            // storage search may run more than once.
            if(!importCategories.IsNotEmpty())
            {
                options?.ReportLog?.Log(ReportLogType.Error, GROUP__CREATE_PROCESS_HOUSE_AND_CATEGORIES,
                    string.Format(MESSAGE__NO_CATEGORY_DIAGRAMS_FOUND, RecognizeCategoryByAttributeType, RecognizeCategoryByAttributeValue));
            }
            else
            {
                // The report text is the same for every category. Only the message properties
                // below differ for each diagram.
                var report = string.Format(
                            MESSAGE__CATEGORY_DIAGRAMS_SUCCESS,
                            importProcessHouse.TryGetDebuggingName(), importProcessHouse.Type,
                            RecognizeCategoryByAttributeType, RecognizeCategoryByAttributeValue);

                foreach (var diagram in importCategories)
                {
                    options?.ReportLog?.Log(ReportLogType.Information, GROUP__CREATE_PROCESS_HOUSE_AND_CATEGORIES, report,
                        new ReportLogMessageProperty("Classification", "RecognizeCategoryDiagram"),
                        new ReportLogMessageProperty("RunTimeType", diagram.GetEntityTypeDebuggingName()),
                        new ReportLogMessageProperty("EntityType", diagram.Type),
                        new ReportLogMessageProperty("Name", diagram.TryGetDebuggingName()));
                }
            }
            // This loop runs even after the error above. With no categories it simply does
            // nothing.
            foreach (var diagram in importCategories)
            {
                // Ensure Visibility of diagram
                diagram.SetAttributeValue("AT_STATE_1", "AVTX_SHOW");

                // convert diagram type into "MTX_SUB_CATEGORY"
                diagram.Type = MTX_SUB_CATEGORY;

                bool hasItem = false;

                // transform item types into "OTX_SUB_CATEGORY"
                foreach (var item in diagram.GetLinkedItems().ToList())
                {
                    // Only process items survive as sub-category entries. Everything else is
                    // unlinked and then deleted from storage, in that order.
                    if (item.Kind != ItemKind.OBJ)
                    {
                        // delete all items that are not process items
                        diagram.RemoveLinkedItem(item);
                        storage.Delete(item.PrimaryKey);
                        continue;
                    }
                    hasItem = true;
                    item.Type = OTX_SUB_CATEGORY;
                    item.EnsureOriginKey();
                    storage.StoreWithDependencies(item);

                    var shapeType = method.FindShapeType(item, importProcessHouse);
                    // _maxZIndex is pre-incremented for every shape placed, so each new shape is
                    // stacked above all earlier ones. This counter carries on across every
                    // category diagram in this run.
                    var newShape = MethodHelper.CreateTransientNewShape(method, storage, shapeType, importProcessHouse, ++_maxZIndex, item).ToList();
                    storage.StoreWithDependencies(newShape);
                }

                // generate leading folder if there is no linked item
                if (!hasItem)
                {
                    IItem categoryFolderItem = storage.CreateTransientItem(ItemKind.OBJ);
                    categoryFolderItem.Type = OTX_SUB_CATEGORY;
                    categoryFolderItem.EnsureOriginKey();
                    categoryFolderItem.AddLinkedDiagram(diagram);
                    storage.StoreWithDependencies(categoryFolderItem);

                    var shapeType = method.FindShapeType(categoryFolderItem, importProcessHouse);
                    var newShape = MethodHelper.CreateTransientNewShape(method, storage, shapeType, importProcessHouse, ++_maxZIndex, categoryFolderItem).ToList();
                    storage.StoreWithDependencies(newShape);
                }
            }
        }


        /// <summary>
        /// Recognize or create the import process house diagram.
        /// Recognizes a process house as an diagram of the freshly
        /// mounted process house that has an attribute of type
        /// <see cref="CreateProcessHouseAndCategories.RecognizeProcessHouseByAttributeType"/> with a value of
        /// <see cref="CreateProcessHouseAndCategories.RecognizeProcessHouseByAttributeValue"/>.
        /// If non can be recognized one can define a fallback diagram
        /// to be created by <see cref="CreateProcessHouseAndCategories.CreateFallbackProcessHouse"/>.
        /// As soon as a process house is recognized its linked items and shapes are
        /// deleted and the root items of the existing process house are copied
        /// and linked to it.
        /// </summary>
        /// <param name="storage">The import storage to recognize process houses from.</param>
        /// <param name="options">The ConvertersOptions object.</param>
        /// <returns>The recognized or created process house diagram on success,
        /// otherwise null.</returns>
        private IDiagram GetImportProcessHouse(IStorage storage, ConverterOptions options)
        {
            // Get decorated process houses
            var importProcessHouse = storage.FindEntities<IDiagram>(
                null, null,
                RecognizeProcessHouseByAttributeType.YieldThis(), _cultures,
                RecognizeProcessHouseByAttributeValue)
                .FirstOrDefault();

            if (importProcessHouse != null)
            {
                options?.ReportLog?.Log(
                    ReportLogType.Information, GROUP__CREATE_PROCESS_HOUSE_AND_CATEGORIES,
                    string.Format(MESSAGE__PROCESS_HOUSE_DIAGRAM_FOUND,
                        importProcessHouse.TryGetDebuggingName(), importProcessHouse.Type,
                        RecognizeProcessHouseByAttributeType, RecognizeProcessHouseByAttributeValue),
                    new ReportLogMessageProperty("Classification", "ProcessHouseDiagramFound"),
                    new ReportLogMessageProperty("RunTimeType", importProcessHouse.GetEntityTypeDebuggingName()),
                    new ReportLogMessageProperty("EntityType", importProcessHouse.Type),
                    new ReportLogMessageProperty("OriginKey", importProcessHouse.OriginKey),
                    new ReportLogMessageProperty("OriginApp", importProcessHouse.OriginApp),
                    new ReportLogMessageProperty("Name", importProcessHouse.TryGetDebuggingName()),
                    new ReportLogMessageProperty("AttributeType", RecognizeProcessHouseByAttributeType),
                    new ReportLogMessageProperty("AttributeValue", RecognizeProcessHouseByAttributeValue)
                );
            }

            // The fallback is only created when recognition failed and the setting allows it.
            // Otherwise the error branch below returns null.
            if (importProcessHouse == null && CreateFallbackProcessHouse)
            {
                importProcessHouse = storage.CreateTransientDiagram()
                    .EnsureOriginKey();
                importProcessHouse.Type = "MTX_PROCESS_HOUSE";
                importProcessHouse.SetAttributeValue("AT_STATE_1", "AVTX_SHOW");

                // A name is set only for the cultures that are actually being imported, so the
                // fallback may end up with no name at all.
                if (_cultures.Contains(CultureInfo.GetCultureInfo(1031)))
                {
                    importProcessHouse.SetAttributeValue("AT_NAME", CultureInfo.GetCultureInfo(1031), "Prozesshaus", null);
                }
                if (_cultures.Contains(CultureInfo.GetCultureInfo(1033)))
                {
                    importProcessHouse.SetAttributeValue("AT_NAME", CultureInfo.GetCultureInfo(1033), "Process House", null);
                }

                // The new diagram is stored before it is logged, so that the log entry and the
                // path calculation see a diagram that has been persisted.
                storage.StoreWithDependencies(new IEntity[] { importProcessHouse });

                options?.ReportLog?.Log(
                    ReportLogType.Success, GROUP__CREATE_PROCESS_HOUSE_AND_CATEGORIES,
                    string.Format(MESSAGE__FALLBACK_PROCESS_HOUSE_DIAGRAM_CREATED,
                        importProcessHouse.TryGetDebuggingName(), importProcessHouse.Type),
                    new ReportLogMessageProperty("Classification", "ProcessHouseFallbackCreated"),
                    new ReportLogMessageProperty("RunTimeType", importProcessHouse.GetEntityTypeDebuggingName()),
                    new ReportLogMessageProperty("EntityType", importProcessHouse.Type),
                    new ReportLogMessageProperty("OriginKey", importProcessHouse.OriginKey),
                    new ReportLogMessageProperty("OriginApp", importProcessHouse.OriginApp),
                    new ReportLogMessageProperty("Name", importProcessHouse.TryGetDebuggingName()),
                    new ReportLogMessageProperty("Diagram path", MountUnallocatedProcess.Path(importProcessHouse))
                );
            }

            if (importProcessHouse == null)
            {
                options?.ReportLog?.Log(
                    ReportLogType.Error, GROUP__CREATE_PROCESS_HOUSE_AND_CATEGORIES,
                    string.Format(MESSAGE__NO_PROCESS_HOUSE_DIAGRAM,
                        RecognizeProcessHouseByAttributeType, RecognizeProcessHouseByAttributeValue));
                return null;
            }

            // The children of the process house in storage are unknownly fixed in there order.
            // These order is resolved by the process house type. All the children are USR-DD
            // hence the order is not function able and is resolved just by the dude of the
            // diagram type.
            importProcessHouse.Type = _processHouse.Type;
            // Taking over the origin key makes the import diagram carry the same origin key as the
            // existing house, in place of any key it had or was given by the fallback.
            importProcessHouse.OriginKey = _processHouse.OriginKey;


            // The list is materialised before the loop below removes links. Enumerating the live
            // collection while removing from it could fail or skip items.
            var itemsToDelete = importProcessHouse.GetLinkedItems().ToList();
            if (itemsToDelete.Count > 0)
            {
                options?.ReportLog?.Log(
                    ReportLogType.Warning, GROUP__CREATE_PROCESS_HOUSE_AND_CATEGORIES,
                    string.Format(MESSAGE__DELETE_SUPERORDINATED_ITEMS, itemsToDelete.Count),
                    new ReportLogMessageProperty("Classification", "DeleteSuperOrdinatedItems"),
                    new ReportLogMessageProperty("RunTimeType", importProcessHouse.GetEntityTypeDebuggingName()),
                    new ReportLogMessageProperty("EntityType", importProcessHouse.Type),
                    new ReportLogMessageProperty("OriginKey", importProcessHouse.OriginKey),
                    new ReportLogMessageProperty("OriginApp", importProcessHouse.OriginApp),
                    new ReportLogMessageProperty("Name", importProcessHouse.TryGetDebuggingName()),
                    new ReportLogMessageProperty("Diagram path", MountUnallocatedProcess.Path(importProcessHouse))
                );
            }

            foreach (var item in itemsToDelete)
            {
                importProcessHouse.RemoveLinkedItem(item);
                storage.Delete(item.PrimaryKey);
            }

            var shapesToDelete = importProcessHouse.GetShapes().ToList();
            if (shapesToDelete.Count > 0)
            {
                foreach (var shape in shapesToDelete)
                {
                    // One log entry is written per shape. Shapes without an item are reported with
                    // a placeholder name.
                    options?.ReportLog?.Log(
                        ReportLogType.Success, GROUP__CREATE_PROCESS_HOUSE_AND_CATEGORIES,
                        string.Format(MESSAGE__DELETE_SHAPE,
                            DropNonMethodEntitiesAndAttributes.ShapeTypeInfo(shape,false),
                            shape.Item != null ? shape.Item.TryGetDebuggingName() : "$empty$"
                        ),
                        new ReportLogMessageProperty("Classification", "ClearFromOldShapes"),
                        new ReportLogMessageProperty("RunTimeType", shape.GetEntityTypeDebuggingName()),
                        new ReportLogMessageProperty("EntityType", shape.Type)
                    );
                }
            }
            // The shapes are deleted only after the linked items are gone, so the house is empty
            // before the copied root items are linked in. No shape is deleted if the list is
            // empty.
            storage.Delete(shapesToDelete);

            // Mount all the root items of the process house
            foreach (var item in _processHouse.GetLinkedItems())
            {
                // Each root item is copied from its own storage into the import storage before it
                // is linked. The existing house's items therefore stay where they are, and the
                // import house gets copies of them.
                StorageCopyUtility.CopyTo(item.Storage, storage, item, null).AddLinkedDiagram(importProcessHouse);
            }

            return importProcessHouse;
        }

        #endregion

        #region Fields Conversion options

        // Group and messagee strings
        public static string GROUP__CREATE_PROCESS_HOUSE_AND_CATEGORIES = "Take over process house and mout categories";

        /// <summary>
        /// The format arguments are the house name, house type, attribute type and attribute value.
        /// </summary>
        private static string MESSAGE__CATEGORY_DIAGRAMS_SUCCESS =
            "Recognized diagram '{0}' of type '{1}' to be the 'ProcessHouse'. The following diagrams " +
            "match the requirements (attribute type '{2}' with value '{3}') to be recognized " +
            "as a 'Category' and will be mount to the process house.";

        private static string MESSAGE__DELETE_SUPERORDINATED_ITEMS =
            "Delete {0} super-ordinated (not supported by Evvitor method) items of the 'ProcessHouse'.";

        private static string MESSAGE__DELETE_SHAPE =
            "Delete shape of type '{0}' based on item '{1}'.";

        private static string MESSAGE__FALLBACK_PROCESS_HOUSE_DIAGRAM_CREATED =
            "New 'ProcessHouse' diagram '{0}' with type '{1}' created as a fall back.";

        /// <summary>
        /// The leading tab indents this entry in the report log.
        /// </summary>
        private static string MESSAGE__NO_CATEGORY_DIAGRAMS_FOUND =
            "\tNo diagram matches the requirements (attribute type '{0}' with value '{1}') " +
            "to be recognized as a 'Category'.";

        private static string MESSAGE__NO_PROCESS_HOUSE_DIAGRAM =
            "No diagram matches the requirements (attribute type '{0}' with value '{1}') to be recognized as the 'ProcessHouse'.";

        private static string MESSAGE__PROCESS_HOUSE_DIAGRAM_FOUND =
            "Found requested 'ProcessHouse' diagram '{0}' with type '{1}' and attribute type '{2}' of value '{3}'.";
        /// <summary>
        /// These are the target types for converted category diagrams and their process items.
        /// </summary>
        private const string MTX_SUB_CATEGORY = "MTX_SUB_CATEGORY";
        private const string OTX_SUB_CATEGORY = "OTX_SUB_CATEGORY";
        private readonly IEnumerable<CultureInfo> _cultures;
        private readonly IDiagram _processHouse;
        /// <summary>
        /// This starts at the highest z-index on the existing house and only ever grows while
        /// categories are mounted.
        /// </summary>
        private int _maxZIndex;
        #endregion
    }
}
