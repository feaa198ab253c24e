/*
 * Tile models for a metro-style start page, each reporting a fixed Type string. LinkListTileModel
 * pairs a link tile model with a list tile model. The two abstract dashboard models turn a tile
 * size in grid units into a CSS class and a pixel size. They leave the data source, the label and
 * the colors to subclasses.
 */
using System.Collections.Generic;

namespace Evvitor.Web.Interfaces.TileModels
{
    /// <summary>
    /// Metro tile model for LinkList
    /// </summary>
    public class LinkListTileModel : ITileModel
    {
        /// <summary>
        /// This constant type tag is returned by Type, and each model class has its own.
        /// </summary>
        const string _type = "LINK_LIST_TILE";

        public LinkListTileModel(LinkTileModel linkTileModel
            , ListTileModel listTileModel)
        {
            // Both parts are stored as given, without null checks.
            LinkTile = linkTileModel;
            ListTile = listTileModel;
        }

        public LinkTileModel LinkTile
        {
            get;
            private set;
        }

        public ListTileModel ListTile
        {
            get;
            private set;
        }

        public string Type
        {
            get
            {
                return _type;
            }
        }
    }

    /// <summary>
    /// Metro tile model for DashboardPie
    /// </summary>
    public abstract class DashboardPieTileModel : ITileModel
    {
        const string _type = "DASHBOARD_PIE_TILE";

        public DashboardPieTileModel(int tileWidth = 1, int tileHeight = 1)
        {
            // Example: width 2 and height 1 give "metro-2x1".
            CssClass = string.Format("metro-{0}x{1}", tileWidth, tileHeight);

            // Each grid unit is 150 pixels and each gap between units is 10. Width 1 gives 150,
            // width 2 gives 2*150+1*10 = 310, and width 3 gives 470.
            DashboardWidth = (tileWidth * 150) + ((tileWidth - 1) * 10);
            DashboardHeight = (tileHeight * 150) + ((tileHeight - 1) * 10);
        }

        /// <summary>
        /// CssClass stays settable, so the computed class can be replaced, but the pixel sizes do
        /// not change with it.
        /// </summary>
        public virtual string CssClass
        {
            get;
            set;
        }
               
        public virtual int DashboardHeight
        {
            get;
            private set;
        }

        public virtual int DashboardWidth
        {
            get;
            private set;
        }

        public string Type
        {
            get
            {
                return _type;
            }
        }

        /// <summary>
        /// Gets the Query.
        /// </summary>
        /// <returns>A String.</returns>
        public abstract string DataSource
        {
            get;
        }

        /// <summary>
        /// Gets the LabelText. 
        /// Eg: "1239/ 1280"
        /// </summary>
        /// <returns>A String.</returns>
        public abstract string LabelText
        {
            get;
        }

        public abstract IEnumerable<string> Colors
        {
            get;
        }
    }

    /// <summary>
    /// Metro tile model for DashboardBar
    /// </summary>
    public abstract class DashboardBarTileModel : ITileModel
    {
        const string _type = "DASHBOARD_BAR_TILE";

        /// <summary>
        /// Sizing works as in the pie model, but the default is two units wide, giving 310 by 150
        /// pixels.
        /// </summary>
        public DashboardBarTileModel(int tileWidth = 2, int tileHeight = 1, string url = "")
        {
            CssClass = string.Format("metro-{0}x{1}", tileWidth, tileHeight);

            DashboardWidth = (tileWidth * 150) + ((tileWidth - 1) * 10);
            DashboardHeight = (tileHeight * 150) + ((tileHeight - 1) * 10);
        }

        public virtual string CssClass
        {
            get;
            set;
        }
               
        public virtual int DashboardHeight
        {
            get;
            private set;
        }

        public virtual int DashboardWidth
        {
            get;
            private set;
        }

        public string Type
        {
            get
            {
                return _type;
            }
        }

        /// <summary>
        /// Gets the CSS Color for the goal state.
        /// </summary>
        /// <returns>A String.</returns>
        /// <value>
        /// A String.
        /// </value>
        public abstract string Color
        {
            get;
        }

        /// <summary>
        /// Gets the Query.
        /// </summary>
        /// <returns>A String.</returns>
        public abstract string DataSource
        {
            get;
        }

        /// <summary>
        /// Gets the LabelText. 
        /// Eg: "1239/ 1280"
        /// </summary>
        /// <returns>A String.</returns>
        public abstract string LabelText
        {
            get;
        }
    }
}
