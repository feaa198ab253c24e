namespace Evvitor.Base.Framework.Storage
{
    /// <summary>
    /// Find query: like a view query, but the attribute filter may hold keyword filters.
    /// </summary>
    public interface IFindArgs : IViewFindArgsBase
    {
    }
}
