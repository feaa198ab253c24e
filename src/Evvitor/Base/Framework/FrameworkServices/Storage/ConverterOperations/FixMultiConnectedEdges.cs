/*
 * Splits connection shapes that attach to several source or target shapes into edges that each
 * connect one source to one target. Run collects shapes of the configured type whose item is a
 * CXN, or shapes with no type filter when the setting is blank. FixEdges then splits each of them,
 * first on its source side and then on its target side. Shape links and item links are changed
 * together through AddConnected and RemoveConnected.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Evvitor.Base.Framework.FrameworkServices.Configuration.StorageConverter;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Method;
using Evvitor.Base.Framework.Services.ContextService;

namespace Evvitor.Base.Framework.FrameworkServices.Storage.ConverterOperations
{
	/// <summary>
	/// Converter operation class to fix multi connected edges
	/// </summary>
	internal class FixMultiConnectedEdges : CustomStorageOperationBase
	{
		private readonly IContext _context;
		private readonly string _edgeShapeType;

		/// <summary>
		/// Constructor
		/// </summary>
		/// <param name="context">The method context</param>
		/// <param name="settings">The given settings from the parameter file - these can be used as references for code</param>
		public FixMultiConnectedEdges(IContext context, OperationSetting settings)
		{
			_context = context;

			if (settings != null)
			{
				// Empty when the key is missing; Run then passes no type filter, just as it does
				// for null.
				_edgeShapeType = settings.TryGetValue("EdgeShapeType", out var kvSetting) ? kvSetting.Value : string.Empty;
			}
		}

		private static void AddConnected(IShape edge, IShape connected, Direction direction)
		{
			// Both applies the link on both sides; the shape link and the item link are updated in
			// the same step.
			if (direction.In(Direction.Source, Direction.Both))
			{
				edge.AddSourceShape(connected);
				edge.Item.AddSourceItem(connected.Item);
			}

			if (direction.In(Direction.Target, Direction.Both))
			{
				edge.AddTargetShape(connected);
				edge.Item.AddTargetItem(connected.Item);
			}
		}

		private static void RemoveConnected(IShape edge, IShape connected, Direction direction)
		{
			if (direction.In(Direction.Source, Direction.Both))
			{
				edge.RemoveSourceShape(connected);
				edge.Item.RemoveSourceItem(connected.Item);
			}

			if (direction.In(Direction.Target, Direction.Both))
			{
				edge.RemoveTargetShape(connected);
				edge.Item.RemoveTargetItem(connected.Item);
			}
		}

		/// <summary>
		/// Entry point for storage wide operations
		/// <para>ATTENTION: Does not make any changes to the history currently</para>
		/// </summary>
		/// <param name="storage">Storage to be converted</param>
		/// <param name="options">The converter options of the convert call</param>
		/// <returns><c>true </c>if data was changed, otherwise <c>false </c></returns>
		public override bool Run(IStorage storage, ConverterOptions options)
		{
			var edgeShapeTypes = string.IsNullOrWhiteSpace(_edgeShapeType) ? null : _edgeShapeType.YieldThis();

			var edges = storage.FindEntities<IShape>(null, edgeShapeTypes).Where(s => s.Item.Kind == ItemKind.CXN).ToList();
			return FixEdges(edges);
		}

		/// <summary>
		/// Keeps the first connected shape on the given side and moves every further one to a new
		/// edge in the same diagram. Each new edge also receives all shapes on the edge's opposite
		/// side. Returns the number of new edges.
		/// </summary>
		private int FixEdge(IShape edge, Direction direction, List<IShape> addedList = null)
		{
			int newEdgeCount = 0;

			IShape firstConnected = null;
			foreach (var connected in direction == Direction.Source ? edge.GetSourceShapes() : edge.GetTargetShapes())
			{
				if (firstConnected == null)
				{
					firstConnected = connected;
					continue;
				}

				var newEdge = MethodHelper.CreateNewConnectionShape(_context.Method, edge.Storage, MethodHelper.GetItemType(_context.Method, edge), edge.Diagram);
				++newEdgeCount;

				RemoveConnected(edge, connected, direction);
				AddConnected(newEdge, connected, direction);

				foreach (var otherConnected in direction == Direction.Source ? edge.GetTargetShapes() : edge.GetSourceShapes())
				{
					AddConnected(newEdge, otherConnected, direction == Direction.Source ? Direction.Target : Direction.Source);
				}

				addedList?.Add(newEdge);
			}

			// After a split, the kept first shape and its item are linked to the edge again.
			if (firstConnected != null && newEdgeCount > 0)
			{
				AddConnected(edge, firstConnected, direction);
			}

			return newEdgeCount;
		}

		private bool FixEdges(List<IShape> edges)
		{
			int edgesFixedCount = 0;
			foreach (var edge in edges)
			{
				if (edge.Item.Kind == ItemKind.CXN)
				{
					// The list starts with the edge itself, so the target pass covers it as well
					// as every edge split off in the source pass. Example: sources S1, S2, S3 and
					// targets T1, T2 give 2 new edges here and 3 more below, 6 edges in all, each
					// with one source and one target.
					var newEdges = new List<IShape>(edge.YieldThis());
					edgesFixedCount += FixEdge(edge, Direction.Source, newEdges);

					foreach (var newEdge in newEdges)
					{
						// No list is passed, because edges split off here already have a single
						// source and a single target.
						edgesFixedCount += FixEdge(newEdge, Direction.Target, null);
					}
				}
			}

			// True when at least one new edge was created.
			return edgesFixedCount > 0;
		}
	}
}
