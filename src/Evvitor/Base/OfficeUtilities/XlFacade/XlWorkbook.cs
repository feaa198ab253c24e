namespace Evvitor.Base.OfficeUtilities.XlFacade {
    using Framework;
    using Framework.FrameworkServices.Utilities;
    using Framework.Method;

    using static Framework.FrameworkServices.Utilities.LoggingUtility;

    using System;
    using System.Collections.Generic;
    using System.Diagnostics;

    using RegularExpressions;

    using Syncfusion.XlsIO;

    /// <summary>Encapsulates a workbook instance.</summary>
    public sealed class XlWorkbook {
        #region Fields

        /// <summary>
        /// Maps a global address to every name that refers to it, in the engine's enumeration
        /// order. It is filled only by GetCurrentNames.
        /// </summary>
        private readonly Dictionary<string, List<string>> _namesByReferenceCache;
        /// <summary>
        /// Maps each name to its global address. It is filled together with the other cache but is
        /// not read in the code shown.
        /// </summary>
        private readonly Dictionary<string, string> _referenceByNameCache;
        private readonly IWorkbook _workbook;

        #endregion

        #region Methods

        /// <summary>
        /// Splits a global reference such as "'Sheet 1'!A1:B2" into the sheet name "Sheet 1" and
        /// the range "A1:B2". A null reference gives two empty strings.
        /// </summary>
        private static void FromReference(string reference, out string sheetName, out string range) {
            sheetName = string.Empty;
            range = string.Empty;
            if(reference == null) {
                return;
            }
            // A reference without "!" makes IndexOf return -1, and Substring then throws
            // ArgumentOutOfRangeException.
            int first = reference.IndexOf("!", StringComparison.Ordinal);
            sheetName = reference.Substring(0, first);
            // Only one surrounding quote is removed on each side. Doubled quotes inside the sheet
            // name stay as they are.
            if(sheetName.StartsWith("'", StringComparison.Ordinal)) {
                sheetName = sheetName.Substring(1);
            }
            if(sheetName.EndsWith("'", StringComparison.Ordinal)) {
                sheetName = sheetName.Substring(0, sheetName.Length - 1);
            }
            range = reference.Substring(first + 1);
        }

        #endregion

        /// <summary>
        ///     Constructs a new object instance.</summary>
        /// <param name="workbook">The workbook to wrap.</param>
        /// <param name="autoDeletingObject"> The helper file object to release when
        ///     the workbook is disposed off.</param>
        private XlWorkbook(IWorkbook workbook, object autoDeletingObject) {
            // prepare
            this._workbook = workbook;
            // A null workbook gives an application wrapper that is also invalid. This wrapper
            // never owns an engine, so disposing it does not close anything.
            this.Application = XlApplication.WeakWrap(this.IsValid ? this._workbook.Application : null);
            // initialize internal state
            this._namesByReferenceCache = new Dictionary<string, List<string>>();
            // The caches start empty. GetChachedName treats two empty caches as "not built yet".
            this._referenceByNameCache = new Dictionary<string, string>();
        }

        #region Properties

        /// <summary>
        ///     Gets the application.</summary>
        public XlApplication Application { get; }

        /// <summary>
        ///     Gets or sets the comments document property.</summary>
        public string DocPropComments {
            get {
                if(this.IsValid) {
                    return this._workbook.BuiltInDocumentProperties.Comments;
                }
                return string.Empty;
            }
            set {
                if(this.IsValid) {
                    this._workbook.BuiltInDocumentProperties.Comments = value;
                }
            }
        }

        /// <summary>
        ///     Gets or sets the title document property.</summary>
        public string DocPropTitle {
            get {
                if(this.IsValid) {
                    return this._workbook.BuiltInDocumentProperties.Title;
                }
                return string.Empty;
            }
            set {
                if(this.IsValid) {
                    this._workbook.BuiltInDocumentProperties.Title = value;
                }
            }
        }

        /// <summary>
        ///     Gets a value indicating whether its parent workbook is protected.
        /// </summary>
        public bool IsProtected {
            get {
                if(!this.IsValid) {
                    return false;
                }
                // This reports the engine's cell protection flag, which is what Unprotect checks
                // before it acts.
                return this._workbook.IsCellProtection;
            }
        }

        /// <summary>
        ///     Gets a value indicating whether the <see cref="XlWorkbook"/> object
        ///     wraps a valid workbook object.</summary>
        public bool IsValid {
            get {
                return this._workbook != null;
            }
        }

        /// <summary>
        ///     Gets the number of worksheets.</summary>
        public int WorksheetCount {
            get {
                if(!this.IsValid) {
                    return 0;
                }
                return this._workbook.Worksheets.Count;
            }
        }
        #endregion

        /// <summary>
        ///     Converts a range reference specified as a pair of sheet name and
        ///     range name (in 'R1C1 notation') to a global range reference.
        /// </summary>
        /// <remarks>
        ///     The API does not validate the range name. The conversion process
        ///     might consumes infinite time and result in a stack overflow, if
        ///     the specfied name is not valid</remarks>
        /// <param name="sheetName">The name of the sheet that contains the range,
        ///     including any quote characters required to escape the name; must not
        ///     be <c>null</c>.</param>
        /// <param name="range">The range name in R1C1 notation.</param>
        /// <returns>The global reference.</returns>
        public static string ToReference(string sheetName, string range) {
            // The sheet name is always wrapped in quotes, so a caller who passes an already quoted
            // name gets doubled quotes. Example: ("Data", "A1") gives "'Data'!A1".
            return ('\'' + sheetName + "'!") + range;
        }

        #region Methods

        /// <summary>
        ///     Wraps an <see cref="XlWorkbook"/> object around a workbook object.
        /// </summary>
        /// <param name="obj">Specifies the object that wraps a workbook object.
        /// </param>
        /// <param name="autoDeletingObject">A workbook-related helper object that
        ///     should be deleted with the workbook object.</param>
        /// <returns>Returns the workbook wrapper object.</returns>
        public static XlWorkbook WeakWrap(object obj, object autoDeletingObject = null) {
            return new XlWorkbook(obj as IWorkbook, autoDeletingObject);
        }

        /// <summary>
        ///     Adds a defined name if it does not yet exist or modifies the
        ///     reference if it does exist.</summary>
        /// <param name="name">The name of the new or existing name.</param>
        /// <param name="reference">
        ///     The global range refrence to the cell or range of cells connected to
        ///     the name.</param>
        public void AddName(string name, string reference) {
            if(!this.IsValid) {
                return;
            }
            // The reference must contain "!" and name an existing sheet, or FromReference or the
            // indexer below throws.
            FromReference(reference, out string sheetName, out string range);
            IRange namedRange = this._workbook.Worksheets[sheetName].Range[range];
            // An existing name is repointed rather than added again, so a name never appears
            // twice.
            if(this._workbook.Names.Contains(name)) {
                this._workbook.Names[name].RefersToRange = namedRange;
                return;
            }
            // The name caches are not updated here. Callers must call RebuildNameCache after
            // changing names.
            this._workbook.Names.Add(name, namedRange);
        }

        /// <summary>
        ///     Deletes a defined name.</summary>
        /// <param name="reference">
        ///     The global reference of the names to delete.</param>
        public void DeleteName(string reference) {
            if(!this.IsValid) {
                return;
            }
            // Only the first name that refers exactly to the reference is deleted. Other names
            // with the same address remain.
            foreach(IName name in this._workbook.Names) {
                // The comparison is an ordinal string match against AddressGlobal, so the
                // reference must use the engine's exact formatting.
                if(name.RefersToRange == null || name.RefersToRange.AddressGlobal != reference) {
                    continue;
                }
                name.Delete();
                // The loop stops right after the delete, so the collection is never enumerated
                // after it has been changed.
                break;
            }
        }

        /// <summary>
        ///     Returns the name of a name defined for a given reference.</summary>
        /// <param name="reference">
        ///     The global reference to the equivalent name to look up.</param>
        /// <returns>Returns the best matching name in case of multiple matches.
        ///     </returns>
        public string GetChachedName(string reference) {
            // The caches are built lazily on first use. A workbook with no names rebuilds them on
            // every call, because both caches stay empty.
            if(this._namesByReferenceCache.Count == 0 && this._referenceByNameCache.Count == 0) {
                this.RebuildNameCache();
            }
            if(this._namesByReferenceCache.ContainsKey(reference) && this._namesByReferenceCache[reference].Count > 0) {
                // When several names share a reference, the first one found during enumeration is
                // returned.
                return this._namesByReferenceCache[reference][0];
            }
            return string.Empty;
        }

        /// <summary>
        ///     Gets the value of a built-in or user-defined document property.
        /// </summary>
        /// <param name="propertyName">The name of the built-in or user-defined
        ///     document property.</param>
        /// <param name="customType">Specifies the underlying type if the property
        ///     is a user-defined property. Use <c>null</c> if it is a built-in
        ///     property.</param>
        /// <returns>Returns the string representation of the property value.
        ///     </returns>
        public string GetDocPropValue(string propertyName, AttributeDataType? customType) {
            // This method does not check IsValid, so a null workbook throws here instead of
            // returning empty.
            if(customType != null) {
                // Reading a custom property goes through the engine's indexer, so the result for a
                // missing property name depends on that engine.
                object value = this._workbook.CustomDocumentProperties[propertyName].Value;
                if(value != null) {
                    return value.ToString();
                }
                return null;
            }
            // Built-in properties are matched by exact, case-sensitive display names. An unknown
            // name returns null.
            switch(propertyName) {
            case "Title":
                return this._workbook.BuiltInDocumentProperties.Title;
            case "Subject":
                return this._workbook.BuiltInDocumentProperties.Subject;
            case "Author":
                return this._workbook.BuiltInDocumentProperties.Author;
            case "Keywords":
                return this._workbook.BuiltInDocumentProperties.Keywords;
            case "Comments":
                return this._workbook.BuiltInDocumentProperties.Comments;
            case "Template":
                return this._workbook.BuiltInDocumentProperties.Template;
            case "Last author":
                return this._workbook.BuiltInDocumentProperties.LastAuthor;
            case "Revision number":
                return this._workbook.BuiltInDocumentProperties.RevisionNumber;
            case "Category":
                return this._workbook.BuiltInDocumentProperties.Category;
            case "Manager":
                return this._workbook.BuiltInDocumentProperties.Manager;
            case "Company":
                return this._workbook.BuiltInDocumentProperties.Company;
            }
            return null;
        }

        /// <summary>
        ///     Gets an <see cref="XlWorksheet"/> object by code name.</summary>
        /// <param name="codeName">The pre-defined code name.</param>
        /// <returns>
        ///     Returns the wrapper instance for the specified worksheet or an
        ///     invalid instance, if none is found or an error occurs.</returns>
        public XlWorksheet GetWorksheetByCodeName(string codeName) {
            if(this.IsValid) {
                foreach(IWorksheet worksheet in this._workbook.Worksheets) {
                    // Each sheet is wrapped in turn to read its CodeName. The first match wins; a
                    // miss gives an invalid wrapper.
                    XlWorksheet worksheetWrapper = XlWorksheet.WeakWrap(worksheet);
                    if(worksheetWrapper.CodeName == codeName) {
                        return worksheetWrapper;
                    }
                }
            }
            return XlWorksheet.WeakWrap(null);
        }

        /// <summary>
        ///     Gets an <see cref="XlWorksheet"/> object by index.</summary>
        /// <param name="index">Specifies the 1-based index of the worksheet to
        ///     look up.</param>
        /// <returns>Returns the wrapper instance for the specified worksheet or
        ///     an invalid instance, if none is found at the index or an error
        ///     occurs.</returns>
        public XlWorksheet GetWorksheetByIndex(int index) {
            // The public index is 1-based and the engine's is 0-based. An out-of-range index is
            // logged and gives an invalid wrapper.
            try {
                if(this.IsValid) {
                    return XlWorksheet.WeakWrap(this._workbook.Worksheets[index - 1]);
                }
                return XlWorksheet.WeakWrap(null);
            } catch(Exception e) {
                e.LogException(0, null, TraceEventType.Error, false);
                return XlWorksheet.WeakWrap(null);
            }
        }

        /// <summary>
        ///     Gets an <see cref="XlWorksheet"/> object by name.</summary>
        /// <param name="name">The name of the worksheet.</param>
        /// <returns>
        ///     Returns the wrapper instance for the specified worksheet or
        ///     an invalid instance, if none is found with that name or an error
        ///     occurs.</returns>
        public XlWorksheet GetWorksheetByName(string name) {
            try {
                if(this.IsValid) {
                    return XlWorksheet.WeakWrap(this._workbook.Worksheets[name]);
                }
                return XlWorksheet.WeakWrap(null);
            } catch(Exception e) {
                e.LogException(0, null, TraceEventType.Error, false);
                return XlWorksheet.WeakWrap(null);
            }
        }

        /// <summary>
        ///     Protects the worksheet against modifications.</summary>
        /// <param name="password">The password to verify against.</param>
        public void Protect(string password) {
            if(this.IsValid) {
                // Only the window flag is set here, not the structure flag. The password applies
                // to the whole workbook.
                this._workbook.Protect(false, true, password);
            }
        }

        /// <summary>
        ///     Rebuilds the caches that improve the performance of the
        ///     <see cref="GetChachedName(string)"/> method. The cache is cleared.
        /// </summary>
        public void RebuildNameCache() {
            this.GetCurrentNames(this._namesByReferenceCache, this._referenceByNameCache);
        }

        /// <summary>
        ///     Saves the workbook to a new file.</summary>
        /// <param name="path">Specifies the path to the file to write; may be
        ///     relative.</param>
        public void SaveAs(string path) {
            if(this.IsValid) {
                // The file is always written in the legacy binary XLS format, whatever extension
                // the path has.
                this._workbook.SaveAs(path, ExcelSaveType.SaveAsXLS);
            }
        }

        /// <summary>
        ///     Sets the value of a document property.</summary>
        /// <param name="propertyName">The name of the built-in or user-defined
        ///     document property.</param>
        /// <param name="customType">Specifies the underlying type if the property
        ///     is a user-defined property. Use <c>null</c> if it is a built-in
        ///     property.</param>
        /// <param name="propertyValue">The string representation of the value of
        ///     the property to set.</param>
        public void SetDocPropValue(string propertyName, AttributeDataType? customType, string propertyValue) {
            if(customType != null) {
                // get proper value type
                object value = null;
                switch(customType) {
                case AttributeDataType.CT_Bool:
                    // Only the exact text "True" gives true. Any other text, including "true",
                    // gives false.
                    value = propertyValue == bool.TrueString;
                    break;
                case AttributeDataType.CT_DateTime:
                    // A parse failure is ignored, and DateTime.MinValue is stored. Parsing uses
                    // the current culture.
                    DateTime.TryParse(propertyValue, out DateTime dateValue);
                    value = dateValue;
                    break;
                case AttributeDataType.CT_Integer:
                    // A parse failure is ignored, and 0 is stored.
                    int.TryParse(propertyValue, out int intValue);
                    value = intValue;
                    break;
                case AttributeDataType.CT_String:
                    value = propertyValue;
                    break;
                // A parse failure is ignored, and 0 is stored.
                case AttributeDataType.CT_FLOAT:
                    double.TryParse(propertyValue, out double floatValue);
                    value = floatValue;
                    break;
                }
                // Every custom type, including unhandled ones, reaches this assignment. This
                // method does not check IsValid either.
                this._workbook.CustomDocumentProperties[propertyName].Value = value;
                return;
            }
            switch(propertyName) {
            case "Title":
                this._workbook.BuiltInDocumentProperties.Title = propertyValue;
                break;
            case "Subject":
                this._workbook.BuiltInDocumentProperties.Subject = propertyValue;
                break;
            case "Author":
                this._workbook.BuiltInDocumentProperties.Author = propertyValue;
                break;
            case "Keywords":
                this._workbook.BuiltInDocumentProperties.Keywords = propertyValue;
                break;
            case "Comments":
                this._workbook.BuiltInDocumentProperties.Comments = propertyValue;
                break;
            case "Template":
                this._workbook.BuiltInDocumentProperties.Template = propertyValue;
                break;
            case "Last author":
                this._workbook.BuiltInDocumentProperties.LastAuthor = propertyValue;
                break;
            case "Revision number":
                this._workbook.BuiltInDocumentProperties.RevisionNumber = propertyValue;
                break;
            case "Category":
                this._workbook.BuiltInDocumentProperties.Category = propertyValue;
                break;
            // "Format", "Hyperlink base" and "Content status" are accepted but are not written.
            case "Format":
                break;
            case "Manager":
                this._workbook.BuiltInDocumentProperties.Manager = propertyValue;
                break;
            case "Company":
                this._workbook.BuiltInDocumentProperties.Company = propertyValue;
                break;
            case "Hyperlink base":
                break;
            case "Content status":
                break;
            }
        }

        /// <summary>
        ///     Unprotects the workbook.</summary>
        /// <param name="password">The password to verify against.</param>
        public void Unprotect(string password) {
            // The workbook is unprotected only when cell protection is reported. Otherwise the
            // password is not checked at all.
            if(this.IsValid && this._workbook.IsCellProtection) {
                this._workbook.Unprotect(password);
            }
        }

        internal XlWorksheet AddWorksheet(string sheetName, bool isHidden) {
            if(this.IsValid) {
                IWorksheet worksheet = this._workbook.Worksheets.Create(sheetName);
                // The sheet is created visible, and then it is hidden if requested.
                worksheet.Visibility = isHidden ? WorksheetVisibility.Hidden : WorksheetVisibility.Visible;
                return XlWorksheet.WeakWrap(worksheet);
            }
            return XlWorksheet.WeakWrap(null);
        }

        private void GetCurrentNames(Dictionary<string, List<string>> namesByReferenceCache, Dictionary<string, string> referenceByNameCache) {
            // Both caches are cleared before the validity check, so an invalid workbook leaves
            // them empty.
            namesByReferenceCache?.Clear();
            referenceByNameCache?.Clear();
            if(!this.IsValid) {
                return;
            }
            foreach(IName name in this._workbook.Names) {
                // Names that do not resolve to a range, such as formulas or constants, are left
                // out of both caches.
                if(name.RefersToRange == null) {
                    continue;
                }
                string rangeReference = name.RefersToRange.AddressGlobal;
                if(namesByReferenceCache != null) {
                    if(!namesByReferenceCache.ContainsKey(rangeReference)) {
                        namesByReferenceCache[rangeReference] = new List<string>();
                    }
                    namesByReferenceCache[rangeReference].Add(name.Name);
                }
                if(referenceByNameCache != null) {
                    // Only the last entry for each name is kept, while the reverse map collects
                    // every name per address.
                    referenceByNameCache[name.Name] = rangeReference;
                }
            }
        }

        #endregion
    }
}
