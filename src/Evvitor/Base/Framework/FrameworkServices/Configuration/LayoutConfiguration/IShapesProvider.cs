/*
 * Apply yields the shapes for a diagram under a token, and Filter decides shape by shape with a
 * bool; GetHash comes from IDiagramHash.
 */
using System.Collections.Generic;

using Evvitor.Base.Framework.BusinessObjects;
using Evvitor.Base.Framework.Canvas;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;

namespace Evvitor.Base.Framework.FrameworkServices.Configuration.LayoutConfiguration
{
	public interface IShapesProvider : IDiagramHash
	{
		IEnumerable<IShape> Apply( IDiagram diagram, ContextToken token );
		bool Filter( IShape shape );
	}
}
