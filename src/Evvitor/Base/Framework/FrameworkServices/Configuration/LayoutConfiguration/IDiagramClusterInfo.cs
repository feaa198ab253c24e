/*
 * Interfaces for a three-level grouping of diagram shapes, where primary clusters hold secondary
 * clusters and secondary clusters hold IShapeClusterInfo entries keyed by IPrimaryKey.
 * IDiagramClusterInfo exposes the full nesting through PrimaryClusterMapping, the
 * secondary-to-shape level through SecondaryClusterMapping, and a single-level key-to-info map
 * through ShapeClusterInfos. The levels also link upward: ISecondaryCluster names its
 * PrimaryCluster, and IShapeClusterInfo names its Clusters and StartCluster.
 */
using System.Collections.Generic;

using Evvitor.Base.Framework.BusinessObjects;
using Evvitor.Base.Framework.Canvas;

namespace Evvitor.Base.Framework.FrameworkServices.Configuration.LayoutConfiguration
{
	public interface IShapeClusterInfo
	{
		IEnumerable<ISecondaryCluster> Clusters { get; }
		IShape Shape { get; }
		ISecondaryCluster StartCluster { get; }
	}

	public interface ISecondaryCluster
	{
		IPrimaryCluster PrimaryCluster { get; }
		IEnumerable<IShapeClusterInfo> ShapeInfos { get; }
	}

	public interface IPrimaryCluster
	{
		IDictionary<ISecondaryCluster, IDictionary<IPrimaryKey, IShapeClusterInfo>> SecondaryClusterMapping { get; }
	}

	public interface IDiagramClusterInfo
	{
		IDictionary<IPrimaryCluster, IDictionary<ISecondaryCluster, IDictionary<IPrimaryKey, IShapeClusterInfo>>> PrimaryClusterMapping { get; }
		string PrimaryClusterText { get; }
		IDictionary<ISecondaryCluster, IDictionary<IPrimaryKey, IShapeClusterInfo>> SecondaryClusterMapping { get; }
		string SecondaryClusterText { get; }

		IDictionary<IPrimaryKey, IShapeClusterInfo> ShapeClusterInfos();
	}
}
