/*
 * Shape proxy after rendering, with a hover title and a new position, size and point array;
 * IGroupShape builds on it.
 */
using System.Drawing;

using Evvitor.Base.Framework.BusinessObjects;
using Evvitor.Base.Framework.Canvas;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;

namespace Evvitor.Base.Framework.FrameworkServices.Configuration.LayoutConfiguration
{
	public interface IRenderedShape : IShapeProxy
	{
		string HoverTitle { get; }
		PointF[] NewPoints { get; }
		PointF NewPosition { get; }
		SizeF NewSize { get; }
	}
}
