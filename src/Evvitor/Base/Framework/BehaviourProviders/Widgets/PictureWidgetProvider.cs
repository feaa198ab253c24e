/*
 * Returns the picture link value of the element loaded from the selected facet view's data source.
 * The attribute it reads is the name stored on the given proxy under the picture-link key. Every
 * failed step yields an error result with the no-element-selected message.
 */
using Evvitor;
using Evvitor.Base.Framework.BusinessObjects;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.Services.ContextService;
using Evvitor.Base.Framework.Utilities;
using System.Globalization;

namespace Evvitor.Base.Framework.BehaviourProviders.Widgets
{
	public class PictureWidgetProvider : IWidgetProvider
	{
		public OperationDataResult<object> GetData(ProxyBase proxy, FacetViewSelection selection)
		{
			var context = selection.Token.Context;
			var dataSource =selection.FacetView.DataSource;
			var token = selection.Token;
			var versionKey = selection.VersionKey ?? selection.ContextKey;
			var proxyToUse = dataSource.GetProxy(token, versionKey);
			if (proxy == null)
			{
				return new OperationDataResult<LinksValue>(null, OperationResultType.Error,
					Resources.OpResult_NoElementSelected);
			}

			if (proxyToUse == null)
			{
				return new OperationDataResult<LinksValue>(null, OperationResultType.Error,
					Resources.OpResult_NoElementSelected);
			}

			var pictureLinkAttribute = proxy.GetAttributeValue("ATX_WIDGET_PICTURE_LINK_ATTRIBUTE", CultureInfo.InvariantCulture) as string;
			// Only a null name stops here; an empty or whitespace name, unlike in the attachment
			// provider, is passed on to the attribute lookup.
			if (pictureLinkAttribute == null)
			{
				return new OperationDataResult<LinksValue>(null, OperationResultType.Error,
					Resources.OpResult_NoElementSelected);
			}

			// A missing value, or one that is not a LinksValue, is returned as null rather than as
			// an error.
			var picture = proxyToUse.GetAttributeValue(pictureLinkAttribute, CultureInfo.InvariantCulture) as LinksValue;
			return picture;
		}
	}
}
