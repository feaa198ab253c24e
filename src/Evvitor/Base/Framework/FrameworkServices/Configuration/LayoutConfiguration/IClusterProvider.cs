/*
 * Clustering provider: GetClusterInformation builds an IDiagramClusterInfo for a diagram, and the
 * inherited GetHash gives a string for a diagram and token.
 */
using Evvitor.Base.Framework.BusinessObjects;
using Evvitor.Base.Framework.Canvas;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;

namespace Evvitor.Base.Framework.FrameworkServices.Configuration.LayoutConfiguration
{
	public interface IClusterProvider : IDiagramHash
	{
		IDiagramClusterInfo GetClusterInformation( IDiagram diagram );
	}
}
