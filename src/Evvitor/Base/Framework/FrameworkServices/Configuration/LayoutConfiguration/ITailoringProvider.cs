/*
 * Lists the tailored shapes of a diagram and returns an ITailoringInfo for any one shape; only the
 * inherited GetHash receives a ContextToken.
 */
using System.Collections.Generic;

using Evvitor.Base.Framework.BusinessObjects;
using Evvitor.Base.Framework.Canvas;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;

namespace Evvitor.Base.Framework.FrameworkServices.Configuration.LayoutConfiguration
{
	public interface ITailoringProvider : IDiagramHash
	{
		IEnumerable<IShape> GetTailoredShapes(IDiagram diagram);
		ITailoringInfo GetTailoringInfo(IShape shape);
	}
}
