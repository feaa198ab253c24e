/*
 * Tile model for a single link tile: it wraps one TileItem with a CSS size class, by default
 * "metro-1x1", and reports the type LINK_TILE.
 */
namespace Evvitor.Web.Interfaces.TileModels
{
    using System.Web;

    public class LinkTileModel : ITileModel
    {
        const string _type = "LINK_TILE";

        public LinkTileModel(TileItem item, string size = "metro-1x1")
        {
            this.Item = item;
            this.CssClass = size;
        }

        public string CssClass { get; private set; }
        public TileItem Item { get; private set; }

        public string Type
        {
            get
            {
                return _type;
            }
        }
    }
}
