using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.Services.ContextService;

namespace Evvitor.Base.Framework.FrameworkServices.BusinessObjects
{
    public class ReleaseCycleDetailDataSource : ReleaseCycleDataSource
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="ReleaseCycleDetailDataSource"/> class.
        /// </summary>
        /// <param name="settings">The settings configured in the <see cref="FacetType"/>.</param>
        public ReleaseCycleDetailDataSource(SettingsBase settings) : base(settings) { }

        /// <summary>
        /// Gets the view definition and content definition.
        /// </summary>
        protected override ContentDefinition GetContentDefinition(IContext context, Facet facet, FacetView facetView, out ViewDefinition viewDefinition)
        {
            // The "Detail" view definition is preferred whenever it exists, whatever view the
            // facet asked for; the base lookup is used only when no such view is configured.
            if (context.Views.ViewDefinitions.TryGetValue("Detail", out viewDefinition))
            {
                // The content definition is chosen by the facet type name inside the Detail view,
                // so a facet type missing there gets whatever FindContentDefinition returns for an
                // unknown name.
                return viewDefinition.FindContentDefinition(facet.Type.Name);
            }
            else
            {
                return base.GetContentDefinition(context, facet, facetView, out viewDefinition);
            }
        }
    }
}
