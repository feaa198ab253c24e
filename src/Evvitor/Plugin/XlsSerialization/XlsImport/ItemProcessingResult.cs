namespace Evvitor.Plugin.XlsSerialization.XlsImport {
    public enum ItemProcessingResult {
        // Item is equal and has not been changed
        ItemUnchanged,
        // Item: identically matching identity but attribute values are changed
        ItemAttributesChanged,
        // Item was not present in storage : New item (actually a new version)
        ItemAdded,
        /// <summary>
        /// Item present in storage but no longer present in the import source.
        /// </summary>
        ItemRemoved
    }
}
