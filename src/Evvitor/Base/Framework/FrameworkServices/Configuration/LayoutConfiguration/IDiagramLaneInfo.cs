/*
 * Lane assignment for a diagram. LaneInfos maps each lane to its shapes keyed by IPrimaryKey,
 * ShapesByLaneInfo lists plain shape sequences per lane, and GetLaneInfo goes from a shape back to
 * its lane.
 */
using System.Collections.Generic;

using Evvitor.Base.Framework.BusinessObjects;
using Evvitor.Base.Framework.Canvas;

namespace Evvitor.Base.Framework.FrameworkServices.Configuration.LayoutConfiguration
{
	public interface IDiagramLaneInfo
	{
		bool IsEmpty { get; }
		bool IsSorted { get; }
		Dictionary<ILaneInfo, Dictionary<IPrimaryKey, IShape>> LaneInfos { get; }
		Dictionary<ILaneInfo, IEnumerable<IShape>> ShapesByLaneInfo { get; }

		ILaneInfo GetLaneInfo( IShape shape );
	}
}
