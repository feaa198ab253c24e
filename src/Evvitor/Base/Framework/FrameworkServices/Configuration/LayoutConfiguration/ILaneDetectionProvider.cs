/*
 * Builds an IDiagramLaneInfo for a diagram and token, next to two flags, AllowLaneSorting and
 * SortLanesByName; GetHash comes from IDiagramHash.
 */
using Evvitor.Base.Framework.BusinessObjects;
using Evvitor.Base.Framework.Canvas;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;

namespace Evvitor.Base.Framework.FrameworkServices.Configuration.LayoutConfiguration
{
	public interface ILaneDetectionProvider : IDiagramHash
	{
		bool AllowLaneSorting { get; }
		bool SortLanesByName { get; }
		IDiagramLaneInfo GetLaneInfo( IDiagram diagram, ContextToken token );
	}
}
