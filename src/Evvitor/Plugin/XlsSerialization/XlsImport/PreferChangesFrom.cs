namespace Evvitor.Plugin.XlsSerialization.XlsImport {
    /// <summary>
    /// Which side is preferred if changes for the same cell occur in excel and storage simultaneously
    /// </summary>
    internal enum PreferChangesFrom  {
        // modifications are imported , version handling is applied only onto the excel workbook's version 
        Excel,
        // Change conflicts are resolved by ignoring changes to the transfer / excel workbooks
        Storage
    }
}
