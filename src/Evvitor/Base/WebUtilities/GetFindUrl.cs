using Evvitor.Base.Framework;
using Evvitor.Base.Framework.FrameworkServices.BusinessObjects;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Method;
using Evvitor.Base.Framework.Services.ContextService;
using System;
using System.Globalization;
using System.Linq;

namespace Evvitor.Base.WebUtilities
{
    /// <summary>
    /// Builds a plain find URL string instead of the link collection the base class returns.
    /// </summary>
    public class GetFindUrl : GetGoToLink
    {
        public GetFindUrl(AttributeValueProviderDefinition settings)
            : base(settings)
        {
        }

        protected override string FormatUrl(IEntity entity, CultureInfo culture, Facet facet, FacetView facetView, IContext context)
        {
            // Without a web application URL no link can be built; the provider then reports an
            // empty value.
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

                // Items with no structure-building shape fall back to their own origin key.
                if (structureBuildingShape != null)
                {
                    // Determine diagram element container
                    var container = context.Behaviours.ReleaseBehaviour.GetElementContainer(structureBuildingShape.Diagram);

                    // Navigate to structure building shape
                    tenantOrganisationKey = $"{container?.OriginKey ?? structureBuildingShape.Diagram.OriginKey}/{structureBuildingShape.Diagram.OriginKey}/{structureBuildingShape.OriginKey}";
                }
            }

            return string.Format("{0}/{1}/{2}/Find/{3}/{4}/{5}",
                context.EvvitorWebAppUrl.TrimEnd('/'),
                culture.LCID,
                AREA_ID,
                facet.Type.Name,
                facetView.Key?.ToLower() ?? "",
                tenantOrganisationKey
                );
        }

        /// <summary>
        /// Returns the bare URL rather than a LinksValue.
        /// </summary>
        protected override object ReturnResult(IContext context, CultureInfo culture, FacetView facetView, string gotoLink)
        {
            return gotoLink;
        }
    }
}
