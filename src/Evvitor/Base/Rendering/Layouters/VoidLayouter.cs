using Evvitor.Base.Framework;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.LayoutConfiguration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;

namespace Evvitor.Base.Rendering.Layouters
{
    /// <summary>
    /// Does not touch the diagram for layouting.
    /// </summary>
    public class VoidLayouter : IDiagramLayouter
    {
        /// <summary>
        /// Ctor.
        /// </summary>
        public VoidLayouter(SettingsBase settings) { }

        #region Methods

        /// <summary>
        /// Does not layout anything.
        /// </summary>
        /// <param name="primaryDiagram">The diagram.</param>
        /// <param name="contextToken">The context token.</param>
        /// <param name="providers">The providers.</param>
        public IDiagram Layout(IDiagram primaryDiagram, ContextToken contextToken, LayouterProviders providers) => primaryDiagram;

        #endregion
    }
}
