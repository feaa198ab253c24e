/*
 * Defines three outcomes; Undefined comes first, so it is the default zero value.
 */
namespace Evvitor.Plugin.XlsSerialization.XlsImport {
    public enum CombinedValueProcessingResult {
        Undefined,
        FloatPartEqual,
        FloatPartDifferent
    }
}
