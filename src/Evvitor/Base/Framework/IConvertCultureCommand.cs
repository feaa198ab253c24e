namespace Evvitor.Base.Framework
{
    /// <summary>
    /// Culture conversion.
    /// </summary>
    public interface IConvertCultureCommand : IDbStorageCommand
    {
        /// <summary>
        /// Source culture lcid.
        /// </summary>
        int SourceLcid { get; }

        /// <summary>
        /// Target culture lcid.
        /// </summary>
        int TargetLcid { get; }
    }
}
