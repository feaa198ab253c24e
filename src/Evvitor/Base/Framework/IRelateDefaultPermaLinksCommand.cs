namespace Evvitor.Base.Framework
{
    /// <summary>
    /// Relates the default perma links to their entities. Has no input.
    /// </summary>
    public interface IRelateDefaultPermaLinksCommand : IDbStorageCommand
    {
    }
}
