/*
 * Defines a pie diagram dashboard tile: a three-color palette read from the application's theme
 * properties, and a label taken from the "PieDiagramText" localization key.
 */
using Evvitor.Base.WebUtilities;
using Evvitor.Web.Interfaces.TileModels;
using System.Collections.Generic;
using System.Text;
using System.Web;

namespace Evvitor.Web.Plugin.Base.Areas.BasePlugin.Models
{
    public class PieDiagramsTileModel : DashboardPieTileModel
    {
        /// <summary>
        /// A new list is built on every read, so theme property changes show up on the next access;
        /// any missing property falls back to its hex default, always giving three entries in
        /// primary, secondary, third order.
        /// </summary>
        public override IEnumerable<string> Colors
        {
            get
            {
                return new List<string>
                {
                    WebApplication.Current.Properties.GetProperty("Theme.Color.ChartPrimary", "#106ebe"),
                    WebApplication.Current.Properties.GetProperty("Theme.Color.ChartSecondary", "#4574C6"),
                    WebApplication.Current.Properties.GetProperty("Theme.Color.ChartThird", "#A6B4D9")
                };
            }
        }

        public override string DataSource
        {
            get
            {
                var cachekey = new StringBuilder();
                return string.Empty;
            }
        }

        /// <summary>
        /// Looked up on each read rather than cached.
        /// </summary>
        public override string LabelText => LocalizationHelpers.Localize("PieDiagramText");

        public PieDiagramsTileModel() : base(1, 1)
        {
        }
    }
}
