namespace Evvitor.Base.WebUtilities.Configuration
{
    /// <summary>
    /// An element identified by a key.
    /// </summary>
    public interface IKeyed
    {
        /// <summary>
        /// Gets the key.
        /// </summary>
        object Key { get; }
    }
}
