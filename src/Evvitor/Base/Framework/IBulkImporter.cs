namespace Evvitor.Base.Framework
{
    /// <summary>
    /// Interface for flat import files, like csv, xls(x) that need to be imported all at once.
    /// </summary>
    public interface IBulkImporter : IImporter, IPlugin, IIconResource
    {
        /// <summary>
        /// Indicates whether bulk import is supported. If not, an <see cref="Evvitor.Base.Framework.Exceptions.TechnicalException"/> is thrown.
        /// </summary>
        bool IsBulkImportSupported { get; }
    }
}
