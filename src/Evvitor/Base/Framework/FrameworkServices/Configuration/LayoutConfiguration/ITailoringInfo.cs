/*
 * Tailoring result for one shape: whether to remove it, plus a background colour and a line
 * colour.
 */
using System.Drawing;

using Evvitor.Base.Framework.BusinessObjects;

namespace Evvitor.Base.Framework.FrameworkServices.Configuration.LayoutConfiguration
{
	public interface ITailoringInfo
	{
		bool RemoveShape { get; }
		Color TailoringBackgroundColor { get; }
		Color TailoringLineColor { get; }
	}
}
