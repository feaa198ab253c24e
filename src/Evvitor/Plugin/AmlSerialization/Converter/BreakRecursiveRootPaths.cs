/*
 * Finds cycles in the chain of diagrams that hold an item whose own diagram leads back to the
 * start, and breaks each cycle at the link that closes it. Starting from diagrams of the
 * configured types, CheckParentPaths walks upward through GetParents depth-first, carrying the set
 * of diagrams on the current path. When a parent is already on that path, the child's
 * structure-building shapes on that parent are retyped to the method's interface shape, or deleted
 * with their connections healed. A visited set shared across the run stops a diagram from being
 * walked again as a start.
 */
using System.Collections.Generic;
using System.Linq;

using Evvitor.Base.Framework;
using Evvitor.Base.Framework.FrameworkServices.Configuration.StorageConverter;
using Evvitor.Base.Framework.FrameworkServices.Storage.ApplicationLayer;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Method;

namespace Evvitor.Plugin.AmlSerialization.Converter
{
	internal class BreakRecursiveRootPaths : CustomStorageOperationBase
	{
		private readonly HashSet<string> _diagramTypes;

		public BreakRecursiveRootPaths(AmlOperationSetting settings)
		{
			if (settings is {})
			{
				// Missing settings or a missing DiagramTypes entry leave the set null.
				_diagramTypes = settings.TryGetValue("DiagramTypes", out var setting) ? setting.SplitValueToHashSet() : null;
			}
		}

		public override bool Run(IStorage storage, ConverterOptions options = null)
		{
			if (_diagramTypes.IsEmpty())
			{
				return false;
			}

			var diagrams = storage.FindEntities<IDiagram>(typeStringFilter: _diagramTypes);

			var method = storage.GetFromApplicationLayerStorage(als => als.Context.Method);

			var visitedDiagrams = new HashSet<string>();

			foreach (var diagram in diagrams)
			{
				// Diagrams already reached as a parent during an earlier walk are skipped, since
				// their upward paths were already followed.
				if (!visitedDiagrams.Contains(diagram.OriginKey))
				{
					visitedDiagrams.Add(diagram.OriginKey);

					var currentVisitedDiagrams = new HashSet<string>();

					CheckParentPaths(diagram, currentVisitedDiagrams, visitedDiagrams, method);
				}
			}

			return true;
		}

		private static IItem GetItem(IDiagram diagram)
		{
			// The linked object item is preferred, then the first linked item; a diagram with
			// neither yields null and so has no parents.
			return diagram.GetLinkedObjectItem() ?? diagram.GetLinkedItems().FirstOrDefault();
		}

		private bool CheckParentPaths(IDiagram diagram, HashSet<string> currentVisitedDiagrams, HashSet<string> visitedDiagrams, IMethod method)
		{
			visitedDiagrams.Add(diagram.OriginKey);

			// Reaching a diagram already on the current path means a cycle. Returning false tells
			// the caller, the child that led back here, to cut its link to this diagram.
			if (currentVisitedDiagrams.Contains(diagram.OriginKey))
			{
				return false;
			}

			currentVisitedDiagrams.Add(diagram.OriginKey);

			foreach (var parent in GetParents(diagram))
			{
				// The path set is copied for each parent, so sibling branches see only their
				// shared ancestors. Example: A's item is placed on B, and B's item is placed on A.
				// From A the path grows to {A,B}, B's parent A is on it, and B's item shapes on A
				// are changed.
				if (!CheckParentPaths(parent, currentVisitedDiagrams.ToHashSet(), visitedDiagrams, method))
				{
					var item = GetItem(diagram);

					foreach (IShape structureBuilding in item
						.GetShapes()
						.Where(s => s.IsStructureBuilding() && !s.IsInterfaceShape() && s.Diagram.Equals(parent)))
					{
						if (method.TryGetInterfaceShapeReference(item, parent.Type, out ShapeRef decompositionInterface))
						{
							structureBuilding.Type = decompositionInterface.Key;
						}
						else
						{
							diagram.GetEventLog().LogWarning(0, "Shape of type {Type} of {ItemName} in {DiagramName} ({BreakRecursiveRootPaths})", structureBuilding.Type, item.GetDebuggingName(), structureBuilding.Diagram.GetDebuggingName(), nameof(BreakRecursiveRootPaths));
							structureBuilding.DeleteAndHealStructureBuildingConnections();
						}
					}
				}
			}

			// True is returned even after a cut, so only the link that directly closes a cycle is
			// changed.
			return true;
		}

		private IEnumerable<IDiagram> GetParents(IDiagram diagram)
		{
			var item = GetItem(diagram);

			if (item is null)
			{
				yield break;
			}

			foreach (IShape structureBuilding in item.GetShapes())
			{
				// Each diagram holding a non-interface structure-building shape of the item counts
				// as a parent, except association diagrams.
				if (structureBuilding.IsStructureBuilding() && !structureBuilding.IsInterfaceShape() && !structureBuilding.Diagram.IsAssociationDiagram())
				{
					yield return structureBuilding.Diagram;
				}
			}
		}
	}
}
