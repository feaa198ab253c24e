using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.Services.ContextService;

namespace Evvitor.Base.Framework.FrameworkServices.BusinessObjects
{
    /// <summary>
    /// A datasource for loading the data of the detail view.
    /// </summary>
    public class DetailDataSource : ElementsDataSource
    {
        /// <summary>
        /// Read once in the constructor, so later changes to the settings do not affect an existing
        /// instance.
        /// </summary>
        private readonly bool _mapToEditorMode;

        /// <summary>
        /// Initializes a new instance of the <see cref="DetailDataSource"/> class.
        /// </summary>
        /// <param name="settings">The settings configured in the <see cref="FacetType"/>.</param>
        public DetailDataSource(SettingsBase settings)
            : base(settings)
        {
            // An explicit "MapToEditorMode" setting wins; without it the inherited default is
            // kept, so the property never changes behaviour for facets that leave the setting out.
            _mapToEditorMode = settings.TryGetValue("MapToEditorMode", out var kvp) ? kvp.ValueToBool() : base.MapToEditorMode;
        }

        /// <summary>
        /// Gets a value indicating whether the <see cref="ElementContext" /> should be mapped to the item editor.
        /// Returns the setting of this instance
        /// </summary>
        /// <value>
        /// <c>true</c> if the <see cref="ElementContext" /> should be mapped to the item editor; otherwise, <c>false</c>.
        /// </value>
        public override bool MapToEditorMode => this._mapToEditorMode;

        /// <summary>
        /// Gets the view definition and content definition.
        /// </summary>
        protected override ContentDefinition GetContentDefinition(IContext context, Facet facet, FacetView facetView, out ViewDefinition viewDefinition)
        {
            // Same rule as the release cycle detail: a configured "Detail" view overrides the
            // requested facet view, and the base lookup is only the fallback.
            if (context.Views.ViewDefinitions.TryGetValue("Detail", out viewDefinition))
            {
                return viewDefinition.FindContentDefinition(facet.Type.Name);
            }
            else
            {
                return base.GetContentDefinition(context, facet, facetView, out viewDefinition);
            }
        }
    }
}
