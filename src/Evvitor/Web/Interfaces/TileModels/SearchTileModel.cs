/*
 * Tile model for the search tile, reporting the type SEARCH_TILE and a placeholder text.
 */
namespace Evvitor.Web.Interfaces.TileModels
{
    using System.Web;

    public class SearchTileModel : ITileModel
    {
        const string _type = "SEARCH_TILE";

        public SearchTileModel()
        {
        }

        public string PlaceholderText
        {
            get
            {
                // The placeholder is localized on every read from the key SearchTextboxWatermark.
                return LocalizationHelpers.Localize("SearchTextboxWatermark");
            }
        }

        public string Type
        {
            get
            {
                return _type;
            }
        }
    }
}
