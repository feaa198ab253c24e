/*
 * A lane after rendering: its new position and size, plus the ILane it came from.
 */
using System.Drawing;

using Evvitor.Base.Framework.BusinessObjects;

namespace Evvitor.Base.Framework.FrameworkServices.Configuration.LayoutConfiguration
{
	public interface IRenderedLane
	{
		PointF NewPosition { get; }
		SizeF NewSize { get; }
		ILane OriginalLane { get; }
	}
}
