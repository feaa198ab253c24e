/*
 * Picks Vertical or Horizontal for a diagram; the diagram hash is inherited from IDiagramHash.
 */
using Evvitor.Base.Framework.BusinessObjects;
using Evvitor.Base.Framework.Canvas;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;

namespace Evvitor.Base.Framework.FrameworkServices.Configuration.LayoutConfiguration
{
	public interface IOrientationProvider : IDiagramHash
	{
		Orientation GetOrientation( IDiagram diagram );
	}
}
