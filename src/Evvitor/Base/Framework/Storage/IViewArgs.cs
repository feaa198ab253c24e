namespace Evvitor.Base.Framework.Storage
{
    /// <summary>
    /// View query: the attribute filter must not hold keyword filters (see ViewArgsBuilder.Filter).
    /// </summary>
    public interface IViewArgs : IViewFindArgsBase
    {
    }
}
