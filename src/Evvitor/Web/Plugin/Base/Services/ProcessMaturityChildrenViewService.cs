/*
 * Emits a canvas bar chart for an attribute's children, using the shared [NAME] substitution of
 * ItemListViewService.
 */
using Evvitor.Base.Framework;
using Evvitor.Base.Framework.Configuration;

namespace Evvitor.Web.Plugin.Base.Services
{
    public class ProcessMaturityChildrenViewService : ItemListViewService
    {
        public override string Key => "ProcessMaturityChildrenViewService";
        public override string ServiceName => "Process Maturity Children View Service";

        /// <summary>
        /// Only this markup differs from the base service. The canvas id is fixed and does not
        /// include the name.
        /// </summary>
        protected override string Pattern => "<canvas id=\"BarContainer_ProcessMaturityChildrenViewService\" data-bind=\"iseditorornotempty: Attributes.[NAME], percentageBarChartChildren: Attributes.[NAME]\" style=\"width: 100%; height: 120px;clear:both\"></canvas>";
    }
}
