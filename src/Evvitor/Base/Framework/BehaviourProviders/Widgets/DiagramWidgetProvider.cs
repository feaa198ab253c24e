/*
 * Checks that a widget entity is selected, returning an error with a null DataSeries payload
 * otherwise, and wraps the proxy and selection unchanged in a DiagramWidgetData.
 */
using Evvitor.Base.Framework.BehaviourProviders.Widgets.BusinessObjects;
using Evvitor.Base.Framework.BusinessObjects;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Utilities;

namespace Evvitor.Base.Framework.BehaviourProviders.Widgets;

public class DiagramWidgetProvider : IWidgetProvider
{
    public OperationDataResult<object> GetData(ProxyBase proxy, FacetViewSelection selection)
    {
        if (proxy?.PrimaryEntity == null)
        {
            return OperationDataResult<object>.Create((DataSeries)null, OperationResultType.Error, Resources.OpResult_NoElementSelected);
        }

        return new DiagramWidgetData(proxy, selection);
    }
}
