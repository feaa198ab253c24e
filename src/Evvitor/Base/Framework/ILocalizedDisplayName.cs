namespace Evvitor.Base.Framework
{
    /// <summary>
    /// Display name for an object.
    /// </summary>
    public interface ILocalizedDisplayName
    {
        /// <summary>
        /// Text key for the display name.
        /// </summary>
        string TextKey { get; }
    }
}
