/*
 * Gauge tile showing how many child diagrams of ProcessHouse elements are released, out of all
 * such diagrams, on a scale starting at zero. Each value re-queries the diagrams when read.
 */
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.WebUtilities;
using Evvitor.Web.Interfaces.TileModels;
using System.Linq;
using System.Web;

namespace Evvitor.Web.Plugin.Base.Areas.BasePlugin.Models
{
    public class GaugeReleasedDiagramsTileModel : GaugeTileModel
    {
        public override string Color => WebApplication.Current.Properties.GetProperty("Theme.Color.ChartPrimary", "#106ebe");

        public override int DisplayValue
        {
            get
            {
                // A diagram with no AT_STATE_1 value defaults to AVT_IN_PROC and so counts as not
                // released. For example, 4 released diagrams out of 10 give DisplayValue 4 and
                // EndValue 10.
                return GetAllChildDiagramsFromElementType("ProcessHouse").Where(d => "AVT_RELEASED".Equals(d.GetAttributeValue<string>("AT_STATE_1", "AVT_IN_PROC"))).Count();
            }
        }

        public override int EndValue
        {
            get
            {
                return GetAllChildDiagramsFromElementType("ProcessHouse").Count();
            }
        }

        public override string LabelText => LocalizationHelpers.Localize("DashboardReleasedProcessesGaugeText");

        public override int StartValue
        {
            get
            {
                return 0;
            }
        }

        public GaugeReleasedDiagramsTileModel() : base(1, 1, "") { }
    }
}
