#region

using System;
using System.Globalization;
using System.Linq;
using Evvitor.Base.Framework;
using Evvitor.Base.Framework.BusinessObjects;
using Evvitor.Base.Framework.FrameworkServices;
using Evvitor.Base.Framework.FrameworkServices.BusinessObjects;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Method;
using Evvitor.Base.Framework.Services.ContextService;

#endregion

namespace Evvitor.Base.WebUtilities
{
	/// <summary>
	/// Provides links to be used in LinkControl.
	/// </summary>
	public class GetGoToUrl : GetGoToLink
	{
        /// <summary>
        /// Initializes a new instance of <see cref="GetGoToUrl" />.
        /// </summary>
        /// <param name="settings">Configurable settings.</param>
        public GetGoToUrl(AttributeValueProviderDefinition settings)
            : base(settings)
        {
        }

		/// <summary>
		/// Returns the URL that navigates to the specified entity.
		/// </summary>
		protected override string FormatUrl(IEntity entity, CultureInfo culture, Facet facet, FacetView facetView, IContext context)
		{
			// Without a web application URL the link is left empty rather than producing a
			// relative address.
			if (context.EvvitorWebAppUrl == null)
			{
				return null;
			}

			// By default, navigate to the element itself
			var tenantOrganisationKey = entity.OriginKey;

            // But, when the selected element is an item of a diagram and the plugin is configured to navigate to diagrams, than try to navigate on a shape

            if (entity is IItem item && context?.RuleSet?.GetElementType(entity)?.NavigateToDiagramOnSearch == true)
            {
                // Try to find a structure building shape in this item
                var structureBuildingShape = item.GetShapes().FirstOrDefault(s => s.IsStructureBuilding(context.Method));

                // When no shape is found the item's own origin key is kept.
                if (structureBuildingShape != null)
                {
                    // Determine diagram element container
                    var container = context.Behaviours.ReleaseBehaviour.GetElementContainer(structureBuildingShape.Diagram);

                    // Navigate to structure building shape
                    tenantOrganisationKey = $"{container?.OriginKey ?? structureBuildingShape.Diagram.OriginKey}/{structureBuildingShape.Diagram.OriginKey}/{structureBuildingShape.OriginKey}";
                }
            }

			// Unlike the base class, this format has no view mode segment; only the action segment
			// differs from the find URL.
			return string.Format("{0}/{1}/{2}/GoTo/{3}/{4}/{5}",
				context.EvvitorWebAppUrl.TrimEnd('/')
				, culture.LCID
				, AREA_ID
				, facet.Type.Name
				, facetView.Key?.ToLower() ?? ""
				, tenantOrganisationKey
				);
		}

		/// <summary>
		/// Overrides the base wrapping so callers get the URL as a plain string.
		/// </summary>
		protected override object ReturnResult(IContext context, CultureInfo culture, FacetView facetView, string gotoLink)
		{
			return gotoLink;
		}
	}
}
