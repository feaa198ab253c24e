using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using Evvitor.Base.Framework.BusinessObjects;
using Evvitor.Base.Framework.FrameworkServices;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Services;
using Evvitor.Base.Framework.FrameworkServices.Storage;
using Evvitor.Base.Framework.FrameworkServices.Storage.ApplicationLayer;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Configuration;
using Evvitor.Base.Framework.Exceptions;
using Evvitor.Base.Framework.Method;
using Evvitor.Base.Framework.Storage;
using Evvitor.Base.Framework.Utilities;

namespace Evvitor.Base.Framework.Services
{
	public abstract partial class ReleaseCycleBehaviourBase : BehaviourBase
	{
		#region Methods

		/// <summary>
		/// Updates the variant's shape's child diagram (corona shapes) to match the master shape.
		/// </summary>
		/// <param name="simulation">An operation result that is used when the update is performed to simulate the update and provide an explanation.</param>
		/// <param name="variantShape">The variant shape's corona diagram containing the corona shapes which is updated.</param>
		/// <param name="masterShape">The master shape's corona diagram.</param>
		private void UpdateLocalCorona(OperationDataResult<bool> simulation, IShape variantShape, IShape masterShape)
		{
			if (masterShape is null || !masterShape.IsStructureBuilding() || variantShape is null || !variantShape.IsStructureBuilding())
				return;

			var simulationMode = simulation != null;

			var storage = variantShape.Storage;

			var variantDiagram = variantShape.Diagram;

			var variantCoronaShapes = variantShape.GetCoronaShapes();

			// ToDictionary throws on a repeated key, so corona shapes under one shape must each
			// have a distinct base shape key; the same holds for the master corona.
			var variantCoronaShapesByBaseShapeKey = variantCoronaShapes.ToDictionary(GetBaseShapeKey);

			var masterCoronaShapes = masterShape.GetCoronaShapes();

			var masterCoronaShapesByBaseShapeKey = masterCoronaShapes.ToDictionary(GetBaseShapeKey);

			// The corona is treated as changed only when the two key sets differ; equal keys with
			// different content are left alone here.
			if (variantCoronaShapesByBaseShapeKey.Count != masterCoronaShapesByBaseShapeKey.Count || variantCoronaShapesByBaseShapeKey.Keys.Any(k => !masterCoronaShapesByBaseShapeKey.ContainsKey(k)))
			{
				// In dry-run mode the first difference is reported and the method returns without
				// touching storage.
				if (simulationMode)
				{
					simulation.SetData(true);

					simulation.AppendFormat(Resources.Info_UpdateVariant_ChangedCorona, StorageUtility.GetDisplayName(variantShape.Item));

					simulation.SetType(OperationResultType.Success);

					return;
				}

				//delete corona of variant
				var shapesToDelete = variantCoronaShapesByBaseShapeKey.Where(kvp => !masterCoronaShapesByBaseShapeKey.ContainsKey(kvp.Key)).Select(kvp => kvp.Value);
				// add new corona to variant
				var shapesToCopy = masterCoronaShapesByBaseShapeKey.Where(kvp => !variantCoronaShapesByBaseShapeKey.ContainsKey(kvp.Key)).Select(kvp => kvp.Value);

				// Deletion runs before copying so that shapes removed from the variant are gone
				// before the master's corona is added.
				foreach (var shape in shapesToDelete)
				{
					// Corona edges are removed through their connection rather than deleted by key
					// from storage.
					if (shape.IsCoronaEdge())
						shape.DeleteCxn();
					else
						storage.Delete(shape.PrimaryKey);
				}

				var copiedShapes = new HashSet<IShape>();
				foreach (var shape in shapesToCopy)
				{
					var isEdge = shape.IsCoronaEdge();
					// Edges are copied without an item of their own, while other shapes are copied
					// together with their item into the variant diagram.
					var copiedShape = storage.CopyTo(storage, shape, isEdge ? null : shape.Item, variantDiagram, new StorageCopyOptions { ReadOnlyCollectionContext = ReadOnlyCollectionContext.All, ReadOnlyContext = ReadOnlyContext.All, EventLog = storage.GetEventLog() }, isEdge);

					// A copied edge is marked as not localized, so later updates keep syncing it
					// from the master.
					if (isEdge)
						StorageUtility.SetAttributeValue(copiedShape.Item, "application/x-attribute.release-cycle.is-element-localized", CultureInfo.InvariantCulture, false);

					copiedShapes.Add(copiedShape);
				}

				// Each copy is matched back to its master shape by base shape key, so a copy must
				// keep the key of the shape it was copied from.
				var copiedShapesByMasterShapes = copiedShapes
					.Select(s => new { VariantShape = s, MasterShape = masterCoronaShapesByBaseShapeKey[GetBaseShapeKey(s)] })
					.Where(s => s.MasterShape != null)
					.ToDictionary(s => s.VariantShape, s => s.MasterShape);

				// This reverse map sends a master corona shape to its copy and is used to rebuild
				// the links between copies.
				var masterShapesByCopiedShapes = copiedShapesByMasterShapes.ToDictionary(x => x.Value, x => x.Key);

				foreach (var keyValuePair in copiedShapesByMasterShapes)
				{
					var copiedShape = keyValuePair.Key;
					var masterCoronaShape = keyValuePair.Value;

					// Only links to other corona shapes or to the master shape itself are carried
					// over; links to anything else in the master diagram are dropped.
					var masterTargetShapes = masterCoronaShape.GetTargetShapes().Where(s => s.IsCoronaShape() || s.Equals(masterShape));

					var masterSourceShapes = masterCoronaShape.GetSourceShapes().Where(s => s.IsCoronaShape() || s.Equals(masterShape));

					foreach (var masterTargetShape in masterTargetShapes)
					{
						// A link to the master shape becomes a link to the variant shape. A link
						// to a master corona shape that was not copied in this run goes to the
						// variant corona shape with the same base shape key.
						var shape = (masterTargetShape.Equals(masterShape)) ? variantShape : masterShapesByCopiedShapes.TryGetValue(masterTargetShape, out var copiedTargetShape) ? copiedTargetShape : variantCoronaShapesByBaseShapeKey[GetBaseShapeKey(masterTargetShape)];

						// The link is set both between shapes and between their items, so the
						// diagram and the model stay consistent.
						copiedShape.AddTargetShape(shape);

						copiedShape.Item.AddTargetItem(shape.Item);
					}

					foreach (var masterSourceShape in masterSourceShapes)
					{
						var shape = (masterSourceShape.Equals(masterShape)) ? variantShape : masterShapesByCopiedShapes.TryGetValue(masterSourceShape, out var copiedSourceShape) ? copiedSourceShape : variantCoronaShapesByBaseShapeKey[GetBaseShapeKey(masterSourceShape)];

						copiedShape.AddSourceShape(shape);

						copiedShape.Item.AddSourceItem(shape.Item);
					}
				}
			}
		}

		/// <summary>
		/// Updates the variant's diagram z-indices to match the master order and skips manual elements.
		/// </summary>
		/// <param name="variantDiagram">The variant's diagram.</param>
		/// <param name="masterDiagram">The master's diagram containing the master z-index ordering.</param>
		/// <param name="simulation">An operation result that is used when the update is performed to simulate the update and provide an explanation.</param>
		private void UpdateLocalZIndices(IDiagram variantDiagram, IDiagram masterDiagram, OperationDataResult<bool> simulation)
		{
			var simulationMode = simulation != null;

			// Only structure-building shapes take part in reordering; every other shape keeps its
			// z-index.
			var structShapes = variantDiagram.GetShapes()
				.Where(s => s.IsStructureBuilding())
				.ToList();

			var masterStructShapes = masterDiagram.GetShapes()
				.Where(s => s.IsStructureBuilding())
				.ToList();

			if (structShapes.IsNotEmpty() && masterStructShapes.IsNotEmpty())
			{
				// Both lists are sorted into diagram order first, so list position stands for
				// drawing order.
				structShapes.Sort(new DiagramShapesSorter(structShapes));

				masterStructShapes.Sort(new DiagramShapesSorter(masterStructShapes));

				// The linked list holds the working order, so a shape can be moved in front of
				// another without shifting indices.
				var workingShapes = new LinkedList<IShape>(structShapes);

				// match shapes
				var variantShapesByMasterShapes = structShapes
					.Select(s => new { VariantShape = s, MasterShape = masterStructShapes.FirstOrDefault(y => GetBaseShapeKey(y) == GetBaseShapeKey(s)) })
					.Where(s => s.MasterShape != null)
					.ToDictionary(s => s.VariantShape, s => s.MasterShape);

				var masterShapesByVariantShapes = variantShapesByMasterShapes.ToDictionary(x => x.Value, x => x.Key);

				// sort shapes
				var sorted = true;
				while (sorted)
				{
					sorted = false;

					// used to avoid O(n^2), but all shapes that should have been swapped in diagram already were skipped
					var indexSkips = 0;

					// try to find any shape that is out-of-order
					var shapeNode = workingShapes.First;
					while (shapeNode != null)
					{
						var shape = shapeNode.Value;

						// Shapes with no master counterpart exist only in the variant; they keep
						// their place relative to their neighbours.
						if (!variantShapesByMasterShapes.ContainsKey(shape))
						{
							shapeNode = shapeNode.Next;

							continue; // skip new shapes
						}

						var checkedMasterShape = variantShapesByMasterShapes[shape];

						// check if out of order
						var outOfOrderFound = false;
						for (; indexSkips < masterStructShapes.Count; indexSkips++)
						{
							var masterShape = masterStructShapes[indexSkips];

							// upon finding our master shape, no shape before this has two "equal" shapes in variant diagram
							if (masterShape.Equals(checkedMasterShape))
								break;

							// if we find a gap everything is out of order after this
							if (masterShapesByVariantShapes.ContainsKey(masterShape))
							{
								outOfOrderFound = true;
								break;
							}
						}

						if (outOfOrderFound)
							break;

						indexSkips++;

						shapeNode = shapeNode.Next;
					}

					// From the out-of-order point, variant shapes are pulled in front of the
					// current node in master order until one has no variant match or is already in
					// place.
					for (; indexSkips < masterStructShapes.Count; indexSkips++)
					{
						var masterShape = masterStructShapes[indexSkips];

						if (!masterShapesByVariantShapes.ContainsKey(masterShape))
							break;

						var targetShape = masterShapesByVariantShapes[masterShape];

						// When no out-of-order shape was found, shapeNode is null, so the loop
						// either stops or AddBefore is called with a null node.
						if (targetShape.Equals(shapeNode?.Value))
							break;

						sorted = true;

						workingShapes.Remove(targetShape);

						workingShapes.AddBefore(shapeNode, targetShape);
					}
				}

				var firstWorkingNode = workingShapes.First;
				// Z-indices are only raised, and only where they do not increase along the sorted
				// order. Example: 3, 3, 7 becomes 3, 4, 7.
				while (firstWorkingNode?.Next != null)
				{
					var currentShape = firstWorkingNode.Value;
					var nextShape = firstWorkingNode.Next.Value;

					if (currentShape.ZIndex >= nextShape.ZIndex)
					{
						if (simulationMode)
						{
							simulation.SetData(true);

							simulation.AppendFormat(Resources.Info_UpdateVariant_ChangedSorting);

							simulation.SetType(OperationResultType.Success);

							return;
						}

						nextShape.ZIndex = currentShape.ZIndex + 1;
					}

					firstWorkingNode = firstWorkingNode.Next;
				}
			}
		}

		private void UpdateNonLocalizedAttributes(ProxyBase proxy, ProxyBase sourceProxy, OperationDataResult<bool> simulation)
		{
			if (proxy == null) throw new ParameterException(nameof(proxy), nameof(UpdateNonLocalizedAttributes));
			if (sourceProxy == null) throw new ParameterException(nameof(sourceProxy), nameof(UpdateNonLocalizedAttributes));

			// A localized element keeps all its own attribute values.
			if (IsElementLocalized(proxy))
				return;

			foreach (var sourceAttribute in sourceProxy.PrimaryEntity.GetAttributes().Where(a => !IsAttributeUpdateDisabled(a.Type)))
			{
				proxy.SetAttributeValue(sourceAttribute.Type, sourceAttribute.Culture, sourceAttribute.Value);
			}
		}

		/// <summary>
		/// Updates the variant that's referenced by the <paramref name="variantProxy"/> to reflect the master structure that's referenced by the <paramref name="masterProxy"/>.
		/// </summary>
		/// <param name="token">The context token.</param>
		/// <param name="variantProxy">A reference to the variant, the proxy must contain a diagram.</param>
		/// <param name="masterProxy">A reference to the master structure, the proxy must contain a diagram.</param>
		/// <param name="selections">A lis that should be populated with all the facet view selections that represents changes that needs to be propagated to the clients.</param>
		/// <param name="updates">A list containing all the updates that has been performed by the algorithm, which will be merges with the <paramref name="selections"/> at the end of the process.</param>
		/// <param name="removes">A list containing all the removes that has been performed by the algorithm, which will be merges with the <paramref name="selections"/> at the end of the process.</param>
		/// <param name="inserts">A list containing all the inserts that has been performed by the algorithm, which will be merges with the <paramref name="selections"/> at the end of the process.</param>
		private void UpdateVariant(ContextToken token, ProxyBase variantProxy, ProxyBase masterProxy, HashSet<FacetViewSelection> selections, HashSet<FacetViewSelection> updates, HashSet<FacetViewSelection> removes, HashSet<FacetViewSelection> inserts,
			OperationDataResult<bool> simulation)
		{
			var simulationMode = simulation != null;

			var storage = token.Context.Storage;

			UpdateVariantElement(simulation, variantProxy.PrimaryEntity, masterProxy.PrimaryEntity);

			UpdateAssociationDiagram(variantProxy, masterProxy, storage, simulation);

			// Only diagrams are walked for structure; a plain item has its attributes updated and
			// stops before any facet updates are queued.
			if (variantProxy.PrimaryEntity is IDiagram variantDiagram)
			{
				var variantStructShapes = variantDiagram.GetShapes().Where(s => s.IsStructureBuilding() || s.IsStructureConnection()).ToList();

				var masterDiagram = (IDiagram)masterProxy.PrimaryEntity;

				var masterShapes = masterDiagram.GetShapes().Where(s => s.IsStructureBuilding() || s.IsStructureConnection()).ToList();

				// The flow is updated before shapes are matched, but the shape lists above are
				// taken beforehand, so shapes the flow update adds are not matched in this call.
				UpdateVariantFlow(token, variantDiagram, masterDiagram, simulation);

				// match structure
				var variantShapesByMasterShapes = variantStructShapes
					.Select(s => new { VariantShape = s, MasterShape = masterShapes.FirstOrDefault(y => GetBaseShapeKey(y) == GetBaseShapeKey(s)) })
					.Where(s => s.MasterShape != null)
					.ToDictionary(s => s.VariantShape, s => s.MasterShape);

				foreach (var keyValuePair in variantShapesByMasterShapes)
				{
					var variantShape = keyValuePair.Key;

					// IInterfaceStructure are handled by `UpdateVariantFlow` and IInterfaceInfo are from part types so nothing to do
					if (variantShape.IsInterfaceShape() || IsUnderVersionManagement(variantShape.Item))
						continue;

					var masterShape = keyValuePair.Value;

					var childDiagram = variantShape.GetChildDiagram(null, token);

					// A shape with a child diagram is judged and updated through that diagram;
					// otherwise its item is used.
					var @this = (IEntity)childDiagram ?? variantShape.Item;

					if (!IsElementLocalized(@this))
					{
						if (!variantShape.IsInterfaceShape() || IsFlowLocalized(variantShape.Diagram))
							UpdateLocalCorona(simulation, variantShape, masterShape);
					}

					// The recursion passes the master shape; ProxyBase.Get resolves a structure
					// shape to its child diagram as the master proxy for the sub-diagram.
					if (childDiagram != null)
						UpdateVariant(token, ProxyBase.Get(token.Context, childDiagram), ProxyBase.Get(token.Context, masterShape), selections, updates, removes, inserts, simulation);
					else
					{
						var that = (IEntity)masterShape.GetChildDiagram(null, token) ?? masterShape.Item;

						UpdateVariantElement(simulation, @this, that);
					}
				}
			}
			else if (variantProxy.PrimaryEntity is IItem)
			{
				return;
			}

			// In dry-run mode with no change found, a "no changes" message is set and no
			// selections are queued.
			if (simulationMode && !simulation.Data)
			{
				simulation.SetType(OperationResultType.Success);

				simulation.SetMessage(Resources.Info_UpdateVariant_NoChanges);

				return;
			}

			var elementContainer = GetElementContainer(variantProxy.PrimaryEntity);
			if (elementContainer != null)
				updates.Add(new FacetViewSelection(token, elementContainer.OriginKey, null, null, null));

			var versionContainer = GetVersionContainer(variantProxy.PrimaryEntity);
			if (versionContainer != null)
				updates.Add(new FacetViewSelection(token, versionContainer.OriginKey, null, null, null));

			updates.Add(new FacetViewSelection(token, variantProxy.PrimaryEntity.OriginKey, null, null, null));
		}

		private void UpdateVariantElement(OperationDataResult<bool> simulation, IEntity variantEntity, IEntity masterEntity)
		{
			if (IsElementLocalized(variantEntity))
				return;

			if (masterEntity == null) // no master for this particular abstract structure
				return;

			var simulationMode = simulation != null;

			// Attributes are keyed by type and culture LCID, so the same type in different
			// cultures is compared separately.
			var variantAttributes = variantEntity.GetAttributes().Where(a => !IsAttributeUpdateDisabled(a.Type)).ToDictionary(a => (a.Type, a.Culture.LCID));

			var masterAttributes = masterEntity.GetAttributes().Where(a => !IsAttributeUpdateDisabled(a.Type)).ToDictionary(a => (a.Type, a.Culture.LCID));

			// match new and changed attributes
			foreach (var keyValuePair in masterAttributes)
			{
				var masterType = keyValuePair.Key;
				var masterAttribute = keyValuePair.Value;

				// Master attributes whose type the method cannot resolve are neither compared nor
				// copied.
				if (!Context.Method.TryGetAttributeType(masterAttribute.Type, out var type))
					continue;

				if (!variantAttributes.TryGetValue(masterType, out var variantAttribute) || !StorageUtility.ValueEquals(type.DataType, variantAttribute.Value, masterAttribute.Value))
				{
					if (simulationMode)
					{
						simulation.SetData(true);

						simulation.AppendFormat(Resources.Info_UpdateVariant_ChangedAttributes, StorageUtility.GetDisplayName(variantEntity, CultureInfo.CurrentUICulture));

						simulation.SetType(OperationResultType.Success);

						return;
					}

					variantEntity.SetAttributeValue(masterType.Item1, CultureInfo.GetCultureInfo(masterType.Item2), masterAttribute.Value);
				}
			}

			// match deleted attributes
			foreach (var variantAttribute in variantAttributes.Where(x => !masterAttributes.Keys.Contains(x.Key)))
			{
				if (simulationMode)
				{
					simulation.SetData(true);

					simulation.AppendFormat(Resources.Info_UpdateVariant_ChangedAttributes, StorageUtility.GetDisplayName(variantEntity, CultureInfo.CurrentUICulture));

					simulation.SetType(OperationResultType.Success);

					return;
				}

				// Attributes the master no longer has are cleared by setting them to null.
				variantEntity.SetAttributeValue(variantAttribute.Key.Item1, CultureInfo.GetCultureInfo(variantAttribute.Key.Item2), null);
			}
		}

		#endregion
	}
}
