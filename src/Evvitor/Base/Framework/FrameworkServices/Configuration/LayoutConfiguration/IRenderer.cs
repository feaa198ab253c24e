/*
 * Renderer that takes a ContextToken and a RendererProviders bundle. It reports success as a bool,
 * hands back the laid-out diagram through an out parameter, and accepts an optional sorted
 * name-to-object options map that defaults to null.
 */
using System.Collections.Generic;
using System.Globalization;

using Evvitor.Base.Framework.BusinessObjects;
using Evvitor.Base.Framework.Canvas;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.Method;
using Evvitor.Base.Framework.Storage;

namespace Evvitor.Base.Framework.FrameworkServices.Configuration.LayoutConfiguration
{
	public interface IRenderer
	{
		bool Render( ICanvas canvas, ContextToken token, IDiagram diagram, CultureInfo culture, RendererProviders providers, out IDiagramLayoutControlling layoutedDiagram, SortedDictionary<string, object> options = null );
	}
}
