/*
 * Returns a text widget's text, read in the data culture and formatted against the current context
 * element when one can be found. Formatting uses a detail-view token built from that element
 * type's inheritance hierarchy. Without such an element, the raw text is returned unchanged.
 */
using Evvitor.Base.Framework.BusinessObjects;
using Evvitor.Base.Framework.FrameworkServices;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.BusinessObjects;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Utilities;

namespace Evvitor.Base.Framework.BehaviourProviders.Widgets
{
    public class TextWidgetProvider : IWidgetProvider
    {
        public OperationDataResult<object> GetData(ProxyBase proxy, FacetViewSelection selection)
        {
            var widgetEntity = proxy?.PrimaryEntity;
            if (widgetEntity == null)
                return new OperationDataResult<string>(null, OperationResultType.Error, Resources.OpResult_NoElementSelected);

            string value = widgetEntity.GetAttributeValue<string>("ATX_WIDGET_TEXT", ExternalServices.GetDataCulture());

            // attribute values not found
            if (value == null)
                return new OperationDataResult<object>(value);

            // A version key takes precedence over the context key, so a versioned selection
            // formats against that version.
            var contextProxy = selection.FacetView.DataSource.GetProxy(selection.Token, selection.VersionKey ?? selection.ContextKey);
            if (contextProxy == null)
                return new OperationDataResult<object>(value);

            // The token follows the element type's inheritance hierarchy so detail-view rules of
            // base types apply when formatting.
            var token = ContextToken.CreateDetailViewContextToken(selection.Token, contextProxy.PrimaryEntityType.InheritanceHierarchy);
            var formattedText = Evvitor.FormatUtility.Format(contextProxy, token, ExternalServices.GetDataCulture(), value);
            return new OperationDataResult<object>(formattedText);
        }
    }
}
