/*
 * Draws a diagram onto an ICanvas. Render returns success as a bool and hands back the laid-out
 * result through an out IDiagramLayoutControlling; NeedsPrecalculatedLayout is a flag callers can
 * read before calling Render.
 */
using System.Globalization;

using Evvitor.Base.Framework.Canvas;
using Evvitor.Base.Framework.Method;
using Evvitor.Base.Framework.Storage;

namespace Evvitor.Base.Framework.FrameworkServices.Configuration.LayoutConfiguration
{
	public interface IDiagramRenderer
	{
		bool NeedsPrecalculatedLayout { get; }
		bool Render( ICanvas canvas, IDiagram diagram, IMethod method, FontInfo font, CultureInfo culture, bool isVerticalLayout, out IDiagramLayoutControlling layoutedDiagram, RenderingOptions renderingOptions );
	}
}
