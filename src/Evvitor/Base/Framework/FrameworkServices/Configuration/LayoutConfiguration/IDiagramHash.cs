/*
 * Gives a string hash for a diagram under a ContextToken; IClusterProvider, IFactoryProvider,
 * ILaneDetectionProvider, IOrientationProvider, IShapesProvider and ITailoringProvider all inherit
 * it.
 */
using Evvitor.Base.Framework.BusinessObjects;
using Evvitor.Base.Framework.Canvas;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;

namespace Evvitor.Base.Framework.FrameworkServices.Configuration.LayoutConfiguration
{
	public interface IDiagramHash
	{
		string GetHash( IDiagram diagram, ContextToken token );
	}
}
