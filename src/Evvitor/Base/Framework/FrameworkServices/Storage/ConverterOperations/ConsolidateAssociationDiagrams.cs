using Evvitor.Base.Framework.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.StorageConverter;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Method;
using Evvitor.Base.Framework.Services.ContextService;
using Evvitor.Base.Framework.Storage;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Evvitor.Base.Framework.FrameworkServices.Storage.ConverterOperations
{
	/// <summary>
	/// Consolidates multiple Association diagrams, if any, and moves
	/// shapes and connections to a Association diagram.
	/// </summary>
	public class ConsolidateAssociationDiagrams : CustomOperationBase
	{
		private readonly IContext _context;
		/// <summary>
		/// Stays false unless the "SearchForUnlinkedDiagrams" setting is present and converts to
		/// true.
		/// </summary>
		private readonly bool _searchForUnlinkedDiagrams;

		public ConsolidateAssociationDiagrams(IContext context, OperationSetting settings)
		{
			_context = context;

			if (!(settings is null))
			{
				_searchForUnlinkedDiagrams = settings.TryGetValue("SearchForUnlinkedDiagrams", out KeyValueSetting searchForUnlinkedDiagramsValue)
					? searchForUnlinkedDiagramsValue.ValueToBool()
					: _searchForUnlinkedDiagrams;
			}
		}

		/// <summary>
		/// Consolidates the association diagrams of the given entity/entities into a single diagram.
		/// </summary>
		/// <param name="entity">Any entity can be the parameter, however
		/// the outcome is better if the searched entities are <see cref="IItem"/> objects.</param>
		public override bool Run(IEntity entity, ConverterOptions options)
		{
			IEnumerable<IDiagram> associationDiagramsOfEntity = null;
			IItem foundItem = null;
			// If the found entity describes an item, then we should use it as the primary linked object
			string asscDgmType = "MT_FUNC_ALLOC_DGM";

			// An item is used only when its type names an association diagram type; otherwise
			// "MT_FUNC_ALLOC_DGM" remains the type searched for.
			if (entity is IItem item && _context.Method.TryFindItemType(item.Type, out IItemType itemType) && !string.IsNullOrEmpty(itemType.AssociationDiagram))
			{
				foundItem = item;
				asscDgmType = itemType.AssociationDiagram;
			}
			else if (entity is IDiagram diagram && _context.Method.TryFindDiagramType(diagram.Type, out IDiagramType diagramType) && !string.IsNullOrEmpty(diagramType.AssociationDiagram))
			{
				// The linked item may be null; consolidation then still runs, but the result is
				// not relinked.
				var linkedItem = diagram.GetLinkedObjectItem();

				if (linkedItem is null && !(options is null))
				{
					options.EventLog
						?.LogWarning(0, "There is no linked object item for the diagram ({OriginKey}) of type: {Type}. Linking may be incorrect after consolidating.", diagram.OriginKey, diagram.Type);
				}

				foundItem = linkedItem;
				asscDgmType = diagramType.AssociationDiagram;
			}

			// Stays null when no item was found; later steps then rely only on the unlinked
			// search.
			associationDiagramsOfEntity = foundItem?.GetLinkedDiagrams(asscDgmType);

			// If the found entity is not the primary linked object of a diagram, then
			// we have to filter for linked diagrams of the primary linked object
			if (entity.OriginKey != foundItem?.OriginKey)
			{
				associationDiagramsOfEntity =
					associationDiagramsOfEntity?.Where(d => d.GetAttributeValue<string>("application/x-attribute.originkey", CultureInfo.InvariantCulture) == entity.OriginKey);
			}

			if (_searchForUnlinkedDiagrams)
			{
				IEnumerable<IDiagram> associationDiagramsWithOriginKey = entity.Storage.FindEntities(null, -1, typeof(IDiagram).YieldThis(), asscDgmType.YieldThis(), new ViewAttributeFilter("application/x-attribute.originkey", entity.OriginKey, ViewAttributeFilter.ViewAttributeFilterOperator.Equals), null, null, null, null, LastVersionStrategy.DetectFromRole, PermissionType.None).OfType<IDiagram>();
				// Union drops diagrams found by both the link search and the origin key search, so
				// none is consolidated twice.
				associationDiagramsOfEntity = associationDiagramsOfEntity.CheckNull().Union(associationDiagramsWithOriginKey);
			}

			//We have no results or only one result we cannot consolidate more
			if (associationDiagramsOfEntity.OneOrEmpty())
			{
				return false;
			}

			return Consolidate(associationDiagramsOfEntity.ToList(), foundItem);
		}

		/// <summary>
		/// Consolidates all association diagrams.
		/// </summary>
		public override bool Run(IStorage storage, ConverterOptions options)
		{
			var itemTypes = _context.Method.ItemTypes
				.Where(it => !string.IsNullOrEmpty(it.Value.AssociationDiagram))
				.Select(it => it.Key);

			var diagramTypes = _context.Method.DiagramTypes
				.Where(dt => !string.IsNullOrEmpty(dt.Value.AssociationDiagram))
				.Select(dt => dt.Key);

			// Diagrams are searched by diagram type keys and items by item type keys; both key
			// lists go in as one filter.
			var foundItems = storage.FindEntities<IDiagram, IItem>(null, itemTypes.Concat(diagramTypes), null, null, null, null, null, null, PermissionType.OpenElement);

			return base.Run(foundItems, options);
		}

		private bool Consolidate(List<IDiagram> associationDiagrams, IItem linkedItem)
		{
			// The first diagram with a center shape is kept; with none, consolidated is null and
			// every diagram is deleted in the loop below.
			IDiagram consolidated = associationDiagrams.FirstOrDefault(d => d.GetCenterShape() != null);
			IShape consolidatedCenter = consolidated?.GetCenterShape();

			// YieldThis on a null consolidated diagram is expected to yield nothing, so all
			// diagrams end up in toRemove.
			var toRemove = associationDiagrams.Except(consolidated.YieldThis()).ToList();
			foreach (IDiagram dgm in toRemove)
			{
				IShape dgmCenter = dgm.GetCenterShape();
				// A diagram without a center has nothing to move, so it is deleted with its
				// content straight away.
				if (dgmCenter is null)
				{
					_context.Storage.Delete(dgm.GetDiagramContentToDelete().Append(dgm));
					continue;
				}

				// Each pair is an outgoing connection of the center and one of its target shapes;
				// a connection with two targets appears twice.
				var targetShapeList = dgmCenter.GetTargetShapes().SelectMany(tgtCxn => tgtCxn.GetTargetShapes().Select(shp => (tgtCxn, shp)));
				var sourceShapeList = dgmCenter.GetSourceShapes().SelectMany(srcCxn => srcCxn.GetSourceShapes().Select(shp => (srcCxn, shp)));

				foreach (var (sourceConnection, targetShape) in targetShapeList)
				{
					// If our final diagram has a center with the same type connections to any shape with the same type, then skip this
					if (consolidatedCenter.GetTargetShapes(sourceConnection.Type).Any(cxn => cxn.GetTargetShapes(targetShape.Type).Any(s => s.Item.Equals(targetShape.Item))))
					{
						continue;
					}

					// Shape and connection move together, and the connection is re-anchored from
					// the old center to the kept center, so it never points into the diagram being
					// deleted.
					targetShape.Diagram = consolidated;
					sourceConnection.Diagram = consolidated;
					sourceConnection.RemoveSourceShape(dgmCenter);
					sourceConnection.AddSourceShape(consolidatedCenter);
				}

				foreach (var (targetConnection, sourceShape) in sourceShapeList)
				{
					// If our final diagram has a center with the same type connections to any shape with the same type, then skip this
					if (consolidatedCenter.GetSourceShapes(targetConnection.Type).Any(cxn => cxn.GetSourceShapes(sourceShape.Type).Any(s => s.Item.Equals(sourceShape.Item))))
					{
						continue;
					}

					sourceShape.Diagram = consolidated;
					targetConnection.Diagram = consolidated;
					targetConnection.RemoveTargetShape(dgmCenter);
					targetConnection.AddTargetShape(consolidatedCenter);
				}

				// finally, remove unused association diagram
				_context.Storage.Delete(dgm.GetDiagramContentToDelete().Append(dgm));
			}

			if (consolidated is null || linkedItem is null)
			{
				// No diagram found or nothing to link to
				return true;
			}

			// Setting the Diagram Link of the unused items, so that it will point to the consolidated AssDgm.
			// This way if a model has more than one association diagrams only one will remain with all the information needed (e.g. source shapes).
			if (consolidated.GetLinkedItems().One() && consolidated.GetLinkedItems().First().OriginKey.Equals(linkedItem.OriginKey, System.StringComparison.OrdinalIgnoreCase))
			{
				return true;
			}

			var linkedItems = consolidated.GetLinkedItems();
			// Copied to a list because removing linked items while enumerating them would change
			// the sequence.
			foreach (var li in linkedItems.ToList())
			{
				consolidated.RemoveLinkedItem(li);
			}

			consolidated.AddLinkedItem(linkedItem);

			return true;
		}
	}
}
