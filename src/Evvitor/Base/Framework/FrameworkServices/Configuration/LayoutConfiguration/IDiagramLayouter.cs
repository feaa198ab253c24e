/*
 * Layout takes a primary diagram, a ContextToken and a LayouterProviders bundle, and returns an
 * IDiagram as its result.
 */
using Evvitor.Base.Framework.BusinessObjects;
using Evvitor.Base.Framework.Canvas;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;

namespace Evvitor.Base.Framework.FrameworkServices.Configuration.LayoutConfiguration
{
	public interface IDiagramLayouter
	{
		IDiagram Layout( IDiagram primaryDiagram, ContextToken contextToken, LayouterProviders providers );
	}
}
