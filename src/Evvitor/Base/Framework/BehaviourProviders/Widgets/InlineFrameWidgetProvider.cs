/*
 * Returns the URL stored on the selected widget entity for an inline frame, as a plain string
 * result.
 */
using System.Globalization;
using Evvitor.Base.Framework.BehaviourProviders.Widgets.BusinessObjects;
using Evvitor.Base.Framework.BusinessObjects;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Utilities;

namespace Evvitor.Base.Framework.BehaviourProviders.Widgets;

public class InlineFrameWidgetProvider : IWidgetProvider
{
    public OperationDataResult<object> GetData(ProxyBase proxy, FacetViewSelection selection)
    {
        // Every failure here, a blank URL included, returns a null string with the same
        // no-element-selected message, so callers cannot tell the cases apart by message.
        if (proxy == null)
        {
            return OperationDataResult<object>.Create((string)null, OperationResultType.Error, Resources.OpResult_NoElementSelected);
        }

        if (selection == null)
        {
            return OperationDataResult<object>.Create((string)null, OperationResultType.Error, Resources.OpResult_NoElementSelected);
        }

        var primaryEntity = proxy.PrimaryEntity;
        if (primaryEntity == null)
        {
            return OperationDataResult<object>.Create((string)null, OperationResultType.Error, Resources.OpResult_NoElementSelected);
        }

        // Read with invariant culture; whitespace-only values count as missing.
        var url = StorageUtility.GetAttributeValue<string>(primaryEntity, "ATX_URL", CultureInfo.InvariantCulture);
        if (string.IsNullOrWhiteSpace(url))
        {
            return OperationDataResult<object>.Create((string)null, OperationResultType.Error, Resources.OpResult_NoElementSelected);
        }

        // The URL is returned exactly as stored; this provider does not alter it.
        return OperationDataResult<object>.Create(url, OperationResultType.Success);
    }
}
