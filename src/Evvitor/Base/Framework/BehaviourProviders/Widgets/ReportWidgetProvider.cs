/*
 * Finds the report a report widget shows. It reads the "Reports" group from the selection's facet
 * view, takes that group's "Reports" item, which must be a related context, and evaluates it for
 * the selection token and widget proxy. A null proxy or selection, any missing step or an empty
 * result returns the same no-element-selected error.
 */
using System.Linq;
using Evvitor.Base.Framework.BusinessObjects;
using Evvitor.Base.Framework.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;

namespace Evvitor.Base.Framework.BehaviourProviders.Widgets
{
    public class ReportWidgetProvider : IWidgetProvider
    {
        public OperationDataResult<object> GetData(ProxyBase proxy, FacetViewSelection selection)
        {
            if (proxy == null)
                return new OperationDataResult<string>(null, OperationResultType.Error, Resources.OpResult_NoElementSelected);

            if (selection == null)
                return new OperationDataResult<string>(null, OperationResultType.Error, Resources.OpResult_NoElementSelected);

            var reportGroup = selection.FacetView.DataSource.GetGroup("Reports");
            if (reportGroup == null)
                return new OperationDataResult<string>(null, OperationResultType.Error, Resources.OpResult_NoElementSelected);

            if ( ! reportGroup.Group.Items.TryGetValue("Reports", out GroupItem item))
                return new OperationDataResult<string>(null, OperationResultType.Error, Resources.OpResult_NoElementSelected);

            if (!(item is RelatedContextBase reportsContext))
                return new OperationDataResult<string>(null, OperationResultType.Error, Resources.OpResult_NoElementSelected);

            var reports = reportsContext.Get(selection.Token, proxy);
            if (reports.IsEmpty())
                return new OperationDataResult<string>(null, OperationResultType.Error, Resources.OpResult_NoElementSelected);

            // When several reports match, only the first one's origin key is returned.
            return new OperationDataResult<string>(reports.FirstOrDefault()?.OriginKey, OperationResultType.Success);
        }
    }
}
