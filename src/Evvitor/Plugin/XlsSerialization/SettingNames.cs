/*
 * Declares only internal const strings inside a public static class, so there is no state, no call
 * order and nothing computed at run time. The values are names of plugin settings and import
 * configuration keys, together with upper-case keyword and section words. Each const is inlined
 * where it is used, so changing a value, or even its letter case, changes the exact key or word
 * that gets compared.
 */
namespace Evvitor.Plugin.XlsSerialization {
    /// <summary>
    /// Names of the plugin settings and of the import configuration keys
    /// </summary>
    public static class SettingNames {
        // access behavior for attributes
        // appends any available text to a current attribute value
        internal const string ACCESS_BEHAVIOUR_APPEND = "APPEND(";
        // overrides the attribute value
        internal const string ACCESS_BEHAVIOUR_OVERRIDE = "OVERRIDE";
        /// <summary>
        /// This is the third access behaviour next to APPEND( and OVERRIDE. Unlike APPEND(, whose
        /// value ends with an opening parenthesis, this value is a bare word.
        /// </summary>
        internal const string ACCESS_BEHAVIOUR_RETAIN = "RETAIN";
        internal const string ADDITIONAL_ACCESS_BEHAVIOUR = "AdditionalAccessBehaviour";
        /// <summary>
        /// Its value has the same letters as ATTRIBUTE_VALUEREF below and differs only in letter
        /// case, so a lookup that ignores case cannot tell the two apart.
        /// </summary>
        internal const string ATTRIBUTEVALUEREF_SECTION = "ATTRIBUTEVALUEREF";
        internal const string ATTRIBUTE_KIND = "AttributeKind";
        internal const string ATTRIBUTE_LANGUAGE = "AttributeLanguage";
        internal const string ATTRIBUTE_TYPE = "AttributeType";
        internal const string ATTRIBUTE_VALUEREF = "AttributeValueRef";
        internal const string COLUMNS = "COLUMNS";
        internal const string COLUMN_NAME = "ColumnName";
        internal const string DATA_SHEET = "DataSheet";
        /// <summary>
        /// DATE, GUID and TEXT hold upper-case words, which are distinct from the PascalCase
        /// DATE_FORMAT key next to them.
        /// </summary>
        internal const string DATE = "DATE";
        internal const string DATE_FORMAT = "DateFormat";
        internal const string DEACTIVATED = "Deactivated";
        internal const string EXPIRE_OLD_ELEMENTS = "ExpireOldElements";
        internal const string FIRST_ACCESS_BEHAVIOUR = "FirstAccessBehaviour";
        internal const string FIRST_DATA_ROW = "FirstDataRow";
        internal const string GLOBAL = "GLOBAL";
        internal const string GUID = "GUID";
        internal const string HEADER_ROW = "HeaderRow";
        internal const string IDENTITY = "Identity";
        // the name of the metadata section that contains all Ixxx metadata item kind - value mappings
        internal const string IITEM = "IItem";
        /// <summary>
        /// Its value, ItemClass, is the same as ITEM_CLASS, so both constants name one and the same
        /// key.
        /// </summary>
        internal const string IITEM_CLASS = "ItemClass";
        // name of the setting stating full path to the import configuration file
        internal const string IMPORT_EXCEL_CONFIGFILEPATH = "PlainXlsImportConfigFilePath";
        // supported Excel workbook file types
        internal const string IMPORT_EXCEL_FILE_TYPES = "*.xls;*.xlst;*.xlsm;*.xlsx";
        // name of the setting stating full path to the xls(x) export file to import
        internal const string IMPORT_FILEPATH = "ImportFilePath";
        /// <summary>
        /// As a string, this is not the plural of IMPORT_FILEPATH. Its value is upper case with no
        /// word breaks, while IMPORT_FILEPATH holds ImportFilePath.
        /// </summary>
        internal const string IMPORT_FILEPATHS = "IMPORTFILEPATHS";
        internal const string IMPORT_NAME = "ImportName";
        internal const string IMPORT_REPORT_OUTPUTPATH = "ImportReportOutputPath";
        // the setting that stores the import source type : workbook, database
        internal const string IMPORT_SOURCE = "IMPORTSOURCE";
        // imports directly from a Evvitor Factory Suite database
        internal const string IMPORT_SOURCE_DB = "ATPX_IMPORT_SOURCE_DB";
        // imports data from an excel workbook (xls, xlsx, xlsm, xlst)
        internal const string IMPORT_SOURCE_EXCEL = "ATPX_IMPORT_SOURCE_EXCEL";
        /// <summary>
        /// The value, ImportableItemTypes, does not match the constant name, so any search for the
        /// stored key has to use the value.
        /// </summary>
        internal const string IMPORT_TYPES = "ImportableItemTypes";
        /// <summary>
        /// The value drops the IMPORT_ prefix of the constant name and reads UseParallelRelease.
        /// </summary>
        internal const string IMPORT_USE_PARALLEL_RELEASE = "UseParallelRelease";
        internal const string IS_HIERARCHY_RELATION = "IsHierarchyRelation";
        internal const string ITEM_CLASS = "ItemClass";
        internal const string ITEM_KIND = "ItemKind";
        /// <summary>
        /// CXN and OBJ are the only two ITEM_KIND_ codes defined in this class.
        /// </summary>
        internal const string ITEM_KIND_CXN = "CXN";
        internal const string ITEM_KIND_OBJ = "OBJ";
        internal const string ITEM_SORTATTRIBUTE = "ItemSortAttribute";
        internal const string ITEM_TYPE = "ItemType";
        internal const string LINK = "LINK";
        internal const string PREDECESSOR = "PREDECESSOR";
        /// <summary>
        /// Predecessor and successor keys mirror each other. Each side has a kind, a type, a sort
        /// attribute and a supports-multiple key.
        /// </summary>
        internal const string PREDECESSOR_ITEM_KIND = "PredecessorItemKind";
        internal const string PREDECESSOR_ITEM_SORTATTRIBUTE = "PredecessorItemSortAttribute";
        internal const string PREDECESSOR_ITEM_TYPE = "PredecessorItemType";
        internal const string PREDECESSOR_SUPPORTS_MULTIPLE_SUCCESSORS = "PredecessorSupportsMultipleSuccessors";
        internal const string RELEASE_IMPORTED_ELEMENTS = "ReleaseImportedElements";
        internal const string REQUIRED_FOR_IMPORT = "RequiredForImport";
        internal const string ROOTITEM_CLASS = "RootItemClass";
        internal const string ROOTITEM_CONNECTEDCHILD = "RootItemConnectedChild";
        internal const string ROOTITEM_CONNECTION = "RootItemConnection";
        internal const string ROOTITEM_ORIGINKEY = "RootItemOriginKey";
        internal const string ROOTITEM_TYPE = "RootItemType";
        internal const string SCHEME = "Scheme";
        internal const string SELECTED_FACET_VIEW = "SelectedFacetView";
        internal const string SELECTION = "SELECTION";
        internal const string SELECTION_FILTER = "SELECTIONFILTER";
        internal const string SELF = "SELF";
        internal const string STATE_ATTRIBUTE_TYPE = "AT_STATE_1";
        internal const string STATE_EXPIRED = "AVTX_EXPIRED";
        internal const string SUCCESSOR = "SUCCESSOR";
        /// <summary>
        /// This key has no predecessor-side counterpart, unlike the four SUCCESSOR_ keys after it.
        /// </summary>
        internal const string SUCCESSOR_DELETE_DIFFERENT_OLD_PREDECESSORS = "SuccessorDeleteDifferentOldPredecessors";
        internal const string SUCCESSOR_ITEM_KIND = "SuccessorItemKind";
        internal const string SUCCESSOR_ITEM_SORTATTRIBUTE = "SuccessorItemSortAttribute";
        internal const string SUCCESSOR_ITEM_TYPE = "SuccessorItemType";
        internal const string SUCCESSOR_SUPPORTS_MULTIPLE_PREDECESSORS = "SuccessorSupportsMultiplePredecessors";
        internal const string TEXT = "TEXT";
        /// <summary>
        /// Its value, TheValue, is PascalCase, unlike VALUE_SOURCE_VALUE, which holds VALUE.
        /// </summary>
        internal const string THEVALUE = "TheValue";
        internal const string UNDERLAYING_ITEM = "UnderlayingItem";
        internal const string VALUE_FILTER = "ValueFilter";
        internal const string VALUE_SOURCE = "ValueSource";
        /// <summary>
        /// The VALUE_SOURCE_ constants hold upper-case words, while VALUE_SOURCE above holds the
        /// PascalCase ValueSource.
        /// </summary>
        internal const string VALUE_SOURCE_FORMULA = "FORMULA";
        internal const string VALUE_SOURCE_HYPERLINKADDRESS = "HYPERLINKADDRESS";
        internal const string VALUE_SOURCE_HYPERLINKNAME = "HYPERLINKNAME";
        internal const string VALUE_SOURCE_VALUE = "VALUE";
        internal const string VERSION = "Version";
    }
}
