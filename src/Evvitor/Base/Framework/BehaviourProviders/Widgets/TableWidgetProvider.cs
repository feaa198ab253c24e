/*
 * Checks that the widget proxy has a primary entity and wraps the proxy and selection in
 * TableWidgetData, which is left to produce the table content.
 */
using Evvitor.Base.Framework.BusinessObjects;
using Evvitor.Base.Framework.BehaviourProviders.Widgets.BusinessObjects;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Utilities;

namespace Evvitor.Base.Framework.BehaviourProviders.Widgets
{
	public class TableWidgetProvider : IWidgetProvider
	{
		public OperationDataResult<object> GetData(ProxyBase proxy, FacetViewSelection selection)
		{
			// The selection must not be null, because its token is read before the proxy is
			// checked.
			var context = selection.Token.Context;
			IEntity widgetEntity = proxy?.PrimaryEntity;
			if (widgetEntity == null)
				return new OperationDataResult<DataSeries>(null, OperationResultType.Error, Resources.OpResult_NoElementSelected);

			return new OperationDataResult<object>(new TableWidgetData(proxy, selection));
		}
	}
}
