/*
 * Rewrites the stored view key of a widget-list entity from a combined facet view to that view's
 * default atomic view. The facet key and view key are read from two attributes and resolved
 * through the context's rule set. Run returns true only when it changed the entity.
 */
using System.Globalization;
using Evvitor.Base.Framework.FrameworkServices.Configuration.StorageConverter;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Services.ContextService;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.BusinessObjects;

namespace Evvitor.Base.Framework.FrameworkServices.Storage.ConverterOperations
{
	internal class ChangeCombinedViewToDefaultViewForWidgetList : CustomEntityOperationBase
	{
		private readonly IContext _context;

		public ChangeCombinedViewToDefaultViewForWidgetList(IContext context, OperationSetting settings)
		{
			this._context = context;
		}

		/// <inheritdoc />
		public override bool Run(IEntity entity, ConverterOptions options)
		{
			var facetKey = StorageUtility.GetAttributeValue<string>(entity, "ATX_WIDGET_LIST_FACET_LIST", CultureInfo.InvariantCulture);
			var viewKey = StorageUtility.GetAttributeValue<string>(entity, "ATX_WIDGET_LIST_FACETVIEW_LIST", CultureInfo.InvariantCulture);

			// Null keys are checked before the lookups, so an entity without these attributes
			// yields false without touching the rules.
			if (facetKey != null && _context.Rules.Facets.TryGetValue(facetKey, out Facet facet))
			{
				if (viewKey != null && facet.Type.FacetViews.TryGetValue(viewKey, out FacetView facetView))
				{
					// Only combined views are rewritten; an atomic view that is already stored is
					// left as it is, and the method returns false.
					if (facetView is CombinedFacetView)
					{
						StorageUtility.SetAttributeValue(entity, "ATX_WIDGET_LIST_FACETVIEW_LIST", facetView.DefaultAtomicFacetView.Key);
						return true;
					}
				}
			}
			return false;
		}
	}
}
