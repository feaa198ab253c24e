/*
 * Registers a process-maturity view as an ItemListViewService whose template is a canvas bound to
 * the attribute named by [NAME] through the iseditorornotempty and percentageBarChart bindings.
 */
using Evvitor.Base.Framework;
using Evvitor.Base.Framework.Configuration;
using Evvitor.Base.Framework.Services;

namespace Evvitor.Web.Plugin.Base.Services
{
    public class ProcessMaturityViewService : ItemListViewService
    {
        public override string Key
        {
            get { return "ProcessMaturityViewService"; }
        }

        public override string ServiceName
        {
            get { return "Process Maturity View Service"; }
        }

        protected override string Pattern
        {
            get { return "<canvas id=\"BarContainer_ProcessMaturityViewService\" data-bind=\"iseditorornotempty: Attributes.[NAME], percentageBarChart: Attributes.[NAME]\" style=\"width: 100%; height: 60px;clear:both\"></canvas>"; }
        }
    }
}
