/*
 * Prepares a related-element list for a widget. The given proxy's entity names a related context.
 * The element loaded from the selected facet view is re-opened in its facet's detail view with
 * widget-specific filters. The property whose group item carries that name is then found, and its
 * related context is returned with widget navigation, bound to that element and token. Missing
 * inputs give a no-element-selected error, and an unresolvable context gives an
 * action-not-performed error.
 */
using Evvitor.Base.Framework;
using Evvitor.Base.Framework.BehaviourProviders.Widgets.BusinessObjects;
using Evvitor.Base.Framework.BusinessObjects;
using Evvitor.Base.Framework.FrameworkServices;
using Evvitor.Base.Framework.FrameworkServices.BusinessObjects;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using System.Linq;

namespace Evvitor.Base.Framework.BehaviourProviders.Widgets
{
	public class RelatedListWidgetProvider : IWidgetProvider
	{
		public OperationDataResult<object> GetData(ProxyBase proxy, FacetViewSelection selection)
		{
			if (proxy == null)
			{
				return new OperationDataResult<ListWidgetData>(null, OperationResultType.Error,
					Resources.OpResult_NoElementSelected);
			}

			if (selection == null)
			{
				return new OperationDataResult<ListWidgetData>(null, OperationResultType.Error,
					Resources.OpResult_NoElementSelected);
			}

			var context = selection.Token.Context;
			var entity = proxy.PrimaryEntity;
			if (entity == null)
			{
				return new OperationDataResult<ListWidgetData>(null, OperationResultType.Error,
					Resources.OpResult_NoElementSelected);
			}

			var relatedContextName = StorageUtility.GetAttributeValue<string>(entity, "ATX_VALID_FOR_RELATED_CONTEXT");
			if (string.IsNullOrWhiteSpace(relatedContextName))
			{
				return new OperationDataResult<ListWidgetData>(null, OperationResultType.Error,
					Resources.OpResult_NoElementSelected);
			}

			var dataSource =selection.FacetView.DataSource;
			var token = selection.Token;
			var versionKey = selection.VersionKey ?? selection.ContextKey;
			var proxyToUse = dataSource.GetProxy(token, versionKey);
			if (proxyToUse == null)
			{
				return new OperationDataResult<ListWidgetData>(null, OperationResultType.Error,
					Resources.OpResult_NoElementSelected);
			}
			var facet = context.Rules.Facets[proxyToUse.FacetType.Name];

			// Falls back to the facet type's default view when the facet type defines no view
			// named Detail.
			var originalFacetView = facet.Type.FacetViews.TryGetValue("Detail", out var view) 
				? view 
				: facet.Type.DefaultView;

			// When the selection's data source maps to editor mode the new token gets the Editor
			// role; otherwise the selection's own role is kept.
			var contextToken = new ContextToken(
				context, selection.Token.FacetView.DataSource.MapToEditorMode ? Role.Editor : selection.Token.Role, 
				selection.Token.User, facet, originalFacetView, selection.Token.CancellationToken);
			var contextTokenWithExtendedFilters = ContextToken.CreateContextTokenWithExtendedFilters(
				contextToken, proxyToUse, "RelatedListWidget");

			// Scans the properties of all groups in order and takes the first whose group item key
			// equals the configured name, skipping null properties and null group items.
			var relatedContextProperty = contextTokenWithExtendedFilters.FacetView.DataSource.GetGroups(contextTokenWithExtendedFilters)
				.SelectMany( g => g.Properties)
				.FirstOrDefault(p => p?.GroupItem?.Key == relatedContextName);
			if (relatedContextProperty == null)
			{
				return new OperationDataResult<ListWidgetData>(null, OperationResultType.Error,
					Resources.OpResult_ActionCouldNotBePerformed);
			}

			if (!(relatedContextProperty.GroupItem is RelatedContextBase originalRelatedContext))
			{
				return new OperationDataResult<ListWidgetData>(null, OperationResultType.Error,
					Resources.OpResult_ActionCouldNotBePerformed);
			}

			// Navigation is set on the object Clone returns rather than on the group item found
			// above.
			var relatedContext = originalRelatedContext.Clone() as RelatedContextBase;
			relatedContext.Navigation = RelatedContextBase.NavigationType.Widget;
			return new RelatedContext(relatedContext, proxyToUse, contextTokenWithExtendedFilters);
		}
	}
}
