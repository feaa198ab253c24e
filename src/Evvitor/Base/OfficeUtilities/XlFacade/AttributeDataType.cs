namespace Evvitor.Base.OfficeUtilities.XlFacade {
    /// <summary>
    ///     The value type of a user-defined document property of a workbook
    ///     (<see cref="XlWorkbook.GetDocPropValue"/>, <see cref="XlWorkbook.SetDocPropValue"/>).</summary>
    public enum AttributeDataType {
        /// <summary>A yes/no value.</summary>
        CT_Bool,

        /// <summary>A date and time.</summary>
        CT_DateTime,

        /// <summary>A whole number.</summary>
        CT_Integer,

        /// <summary>A text.</summary>
        CT_String,

        /// <summary>A floating point number.</summary>
        CT_FLOAT
    }
}
