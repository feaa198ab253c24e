namespace Evvitor.Web.Interfaces.TileModels
{
    /// <summary>
    /// The model of a dashboard tile; its type tag tells the client how to render it.
    /// </summary>
    public interface ITileModel
    {
        string Type { get; }
    }
}
