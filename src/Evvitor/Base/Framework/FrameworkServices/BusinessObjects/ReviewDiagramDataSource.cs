using Evvitor.Base.Framework.BusinessObjects;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.Method;
using Evvitor.Base.Framework.Services;
using Evvitor.Base.Framework.Services.ContextService;
using System;
using System.ComponentModel.DataAnnotations;
using System.Linq;

namespace Evvitor.Base.Framework.FrameworkServices.BusinessObjects
{
    /// <summary>
    /// Provide access to details of elements in a diagram view using the context
    /// of the version that is in review.
    /// </summary>
    public class ReviewDiagramDataSource : ReadOnlyDiagramShapesDataSource
    {
        /// <summary>
        /// Constructor only for bean factory standard constructor implemetation.
        /// </summary>
        /// <param name="settings"></param>
        public ReviewDiagramDataSource(Evvitor.Base.Framework.FrameworkServices.Configuration.SettingsBase settings)
            : base(settings)
        {
        }

        /// <summary>
        /// Diagram review is also mapped to editor mode while the base data source keeps the shapes
        /// read-only.
        /// </summary>
        public override bool MapToEditorMode { get => true; }

        // If diagram view is defined for the element, the diagram view should be used.
        protected override Configuration.ContentDefinition GetContentDefinition(IContext context, Facet facet, FrameworkServices.Configuration.Rules.FacetView facetView, out Configuration.ViewDefinition viewDefinition)
        {
            // A view named "Diagram" takes precedence; its content definition for the facet type
            // is used even if it finds none.
            return context.Views.ViewDefinitions.TryGetValue("Diagram", out viewDefinition)
                ? viewDefinition.FindContentDefinition(facet.Type.Name)
                : base.GetContentDefinition(context, facet, facetView, out viewDefinition);
        }

        /// <summary>
        /// Only reviewers listed under "ATX_REVIEWER" see the proxy, either on the element itself
        /// or on the diagram of its defining shape.
        /// </summary>
        protected override ProxyBase GetProxyInternal(Configuration.Rules.ContextToken token, string id)
        {
            var proxy = base.GetProxyInternal(token, id);

            if (proxy == null) return null;

            if (Configuration.RelatedEntitiesContext.GetOriginKeys(proxy.PrimaryEntity, "ATX_REVIEWER").Contains(token.User.OriginKey))
                return proxy;

            // A proxy without a defining shape passes a null diagram here.
            if (Configuration.RelatedEntitiesContext.GetOriginKeys(proxy.DefiningShape?.Diagram, "ATX_REVIEWER").Contains(token.User.OriginKey))
                return proxy;

            // Users who are not reviewers of either get null, as if the element did not exist.
            return null;
        }
    }
}
