/*
 * Reads a link-list value for a widget from two elements: the given proxy names which attribute to
 * read, and a second element, loaded from the selected facet view's data source, supplies that
 * attribute's value. Every failed step ends in an error result carrying the no-element-selected
 * message.
 */
using Evvitor.Base.Framework.BusinessObjects;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.Method;
using Evvitor.Base.Framework.Utilities;
using System.Globalization;

namespace Evvitor.Base.Framework.BehaviourProviders.Widgets
{
	public class AttachmentWidgetProvider : IWidgetProvider
	{
		public OperationDataResult<object> GetData(ProxyBase proxy, FacetViewSelection selection)
		{
			var dataSource = selection.FacetView.DataSource;
			var token = selection.Token;
			// Prefers the selection's version key and falls back to its context key when the
			// version key is null.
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

			// Null, empty and whitespace names all stop here, so the loaded element is never asked
			// for an attribute without a key.
			var attributeKey = proxy.GetAttributeValue("ATX_VALID_FOR_ATTRIBUTE_TYPE", CultureInfo.InvariantCulture) as string;
			if (string.IsNullOrWhiteSpace(attributeKey))
			{
				return new OperationDataResult<LinksValue>(null, OperationResultType.Error,
					Resources.OpResult_NoElementSelected);
			}

			// A value that is missing or is not a LinksValue becomes null through the as cast and
			// is still returned, not reported as an error.
			var linksValue = proxyToUse.GetAttributeValue(attributeKey, CultureInfo.InvariantCulture) as LinksValue;
			return linksValue;
		}
	}
}
