namespace Evvitor.Base.Framework
{
    /// <summary>
    /// A keyed type with a localized display name.
    /// </summary>
    public interface IKey<out TKey> : ILocalizedDisplayName
    {
        /// <summary>
        /// The key.
        /// </summary>
        TKey Key { get; }
    }
}
