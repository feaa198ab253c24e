/*
 * Supplies a dashboard gauge that counts the child diagrams of the ProcessHouse element type whose
 * AT_STATE_1 value equals AVT_IN_PROC, against the total count of those diagrams, on a scale
 * starting at zero. Each count fetches the diagram list again on every property read.
 */
using Evvitor.Base.Framework;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.WebUtilities;
using Evvitor.Web.Interfaces.TileModels;
using System.Linq;
using System.Web;

namespace Evvitor.Web.Plugin.Base.Areas.BasePlugin.Models
{
    /// <summary>
    /// Example: with 8 diagrams, 3 of them in process, the gauge shows 3 on a 0 to 8 scale.
    /// </summary>
    public class GaugeInProcessDiagramsTileModel : GaugeTileModel
    {
        /// <summary>
        /// The colour is read from the theme properties on each access, with #106ebe passed as the
        /// default.
        /// </summary>
        public override string Color => WebApplication.Current.Properties.GetProperty("Theme.Color.ChartPrimary", "#106ebe");

        /// <inheritdoc cref="GaugeTileModel.DisplayValue" />
        public override int DisplayValue => GetAllChildDiagramsFromElementType("ProcessHouse").Where(d => "AVT_IN_PROC".Equals(StorageUtility.GetAttributeValue<string>(d, "AT_STATE_1", "AVT_IN_PROC"))).Count();
        ///<inheritdoc cref="GaugeTileModel.EndValue"/>
        public override int EndValue => GetAllChildDiagramsFromElementType("ProcessHouse").Count();

        /// <inheritdoc cref="GaugeTileModel.LabelText"/>
        public override string LabelText => LocalizationHelpers.Localize("DashboardInProcessDiagramsGaugeText");

        /// <inheritdoc cref="GaugeTileModel.StartValue" />
        public override int StartValue => 0;

        /// <inheritdoc cref="GaugeTileModel()" />
        public GaugeInProcessDiagramsTileModel() : base(1, 1, "")
        { }

    }
}
