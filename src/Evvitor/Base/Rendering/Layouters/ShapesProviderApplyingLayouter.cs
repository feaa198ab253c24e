/*
 * Runs the configured shapes provider on the diagram without positioning anything. When a provider
 * exists, the result is a render diagram built with the provider's filter; otherwise the input
 * diagram is returned unchanged.
 */
using System.Linq;
using Evvitor.Base.Framework;
using Evvitor.Base.Framework.FrameworkServices.Configuration.LayoutConfiguration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.Services.ContextService;

namespace Evvitor.Base.Rendering.Layouters
{
    internal class ShapesProviderApplyingLayouter: IDiagramLayouter
    {
        #region Methods
        public IDiagram Layout(IDiagram primaryDiagram, ContextToken contextToken, LayouterProviders providers)
        {
            if (providers.ShapesProvider != null)
            {
                primaryDiagram = new RenderDiagram(primaryDiagram, contextToken.Context.Method,
                    primaryDiagram.Type, contextToken, null, providers.ShapesProvider.Filter, false);
                // `ToList` enumerates the sequence `Apply` returns, so any work deferred in it
                // runs; the list itself is dropped.
                providers.ShapesProvider.Apply(primaryDiagram, contextToken).ToList();
            }
            return primaryDiagram;
        }

        #endregion
    }
}
