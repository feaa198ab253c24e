/*
 * Abstract base for dashboard gauge tiles. It derives a CSS class and a pixel size from a tile
 * size in grid cells, and leaves the colour, label and value range to subclasses.
 */
namespace Evvitor.Web.Interfaces.TileModels
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Web;

    using Evvitor.Base.Framework;

    public abstract class GaugeTileModel : ITileModel
    {
        const string _type = "DASHBOARD_GAUGE_TILE";

        public GaugeTileModel(int tileWidth = 1, int tileHeight = 1, string url = "")
        {
            // Example: 2 by 1 cells give "metro-2x1".
            this.CssClass = string.Format("metro-{0}x{1}", tileWidth, tileHeight);
            // Each cell is 150 pixels plus a 10-pixel gap between cells, so 2 cells give 2*150 +
            // 1*10 = 310 and 1 cell gives 150.
            this.DashboardWidth = tileWidth * 150 + (tileWidth - 1) * 10;
            this.DashboardHeight = tileHeight * 150 + (tileHeight - 1) * 10;
        }

        public virtual string CssClass { get; set; }

        public virtual int DashboardHeight { get; private set; }

        public virtual int DashboardWidth { get; private set; }

        public abstract string Color { get; }
        public abstract int DisplayValue { get; }
        public abstract int EndValue { get; }
        public abstract string LabelText { get; }

        public string Type
        {
            get
            {
                return _type;
            }
        }
        public abstract int StartValue { get; }

        protected IEnumerable<IDiagram> GetAllChildDiagramsFromElementType(string ElementTypeName)
        {
            return Enumerable.Empty<IDiagram>();
        }
    }
}
