namespace Evvitor.Base.Framework
{
    /// <summary>
    /// A type with a text key for its group.
    /// </summary>
    public interface IGroupableType : IType, IKey<string>, ILocalizedDisplayName
    {
        /// <summary>
        /// The group text key.
        /// </summary>
        string GroupTextKey { get; }
    }
}
