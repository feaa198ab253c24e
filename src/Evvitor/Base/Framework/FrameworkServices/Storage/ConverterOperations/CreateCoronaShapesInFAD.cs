/*
 * For an item, or for the item behind a diagram, takes the association diagram from
 * TryGetOrCreateAssociationDiagram. Around the item's shape there, it adds a shape for each
 * neighbour reached through a filtered connection item, plus a shape for that connection.
 * CreateShapes picks the connections and neighbours in both directions. CreateShape places the new
 * pair of shapes relative to the item's existing shape and keeps the connection's source-to-target
 * direction.
 */
using Evvitor.Base.Framework.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.StorageConverter;
using Evvitor.Base.Framework.FrameworkServices.Storage.ApplicationLayer;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Method;
using System.Collections.Generic;
using System.Linq;

namespace Evvitor.Base.Framework.FrameworkServices.Storage.ConverterOperations
{
	internal class CreateCoronaShapesInFAD : CustomEntityOperationBase
	{
		/// <summary>
		/// With settings present but this key missing, this is an empty set, while the two
		/// connection filters stay null. A null included set admits every connection type.
		/// </summary>
		private readonly HashSet<string> _connectedItemTypes;
		private readonly HashSet<string> _excludedConnectionTypes;
		private readonly HashSet<string> _includedConnectionTypes;

		public CreateCoronaShapesInFAD(OperationSetting settings)
		{
			if (settings != null)
			{
				_excludedConnectionTypes = settings.TryGetValue("ExcludedConnectionTypes", out var entry)
											   ? entry.SplitValueToHashSet()
											   : null;

				_includedConnectionTypes = settings.TryGetValue("IncludedConnectionTypes", out entry)
											   ? entry.SplitValueToHashSet()
											   : null;

				_connectedItemTypes = settings.TryGetValue("ConnectedItemTypes", out entry)
										  ? entry.SplitValueToHashSet()
										  : new HashSet<string>();
			}
		}

		/// <summary>
		/// Returns true only when shapes were created for at least one connection.
		/// </summary>
		public override bool Run(IEntity entity, ConverterOptions options)
		{
			if (entity is IItem item)
			{
				if (item.TryGetOrCreateAssociationDiagram(out var assDia))
				{
					return CreateShapes(item, assDia);
				}
			}

			if (entity is IDiagram dia)
			{
				// For a diagram, the new shapes are anchored on the item returned by
				// GetItemOfEntity.
				if (dia.TryGetOrCreateAssociationDiagram(out var assDia) &&
					CreateShapes(dia.GetItemOfEntity(), assDia))
				{
					return true;
				}
			}

			return false;
		}

		private void CreateShape(IItem sourceItem, IItem targetItem, IItem cxn, IShape shape)
		{
			IStorage storage = sourceItem.Storage;
			IMethod method = storage.GetFromApplicationLayerStorage(
				als => als.Context.Method);

			// The existing shape can stand for either end of the connection. If it is the source,
			// a shape for the target is created and connected from it. If it is the target, a
			// shape for the source is created and connected into it. Otherwise nothing is created.
			if (sourceItem.Equals(shape.Item))
			{
				IShape targetShape = method.CreateNewShape(
					storage,
					method.FindShapeType(targetItem, shape.Diagram),
					shape.Diagram,
					0,
					targetItem);

				IShape cxnShape = method.CreateNewShape(
					storage,
					method.FindShapeType(cxn, shape.Diagram),
					shape.Diagram,
					0,
					cxn);

				cxnShape.ConnectShapes(shape, targetShape);
			}
			else if (targetItem.Equals(shape.Item))
			{
				IShape sourceShape = method.CreateNewShape(
					storage,
					method.FindShapeType(sourceItem, shape.Diagram),
					shape.Diagram,
					0,
					sourceItem);

				IShape cxnShape = method.CreateNewShape(
					storage,
					method.FindShapeType(cxn, shape.Diagram),
					shape.Diagram,
					0,
					cxn);

				cxnShape.ConnectShapes(sourceShape, shape);
			}
		}

		private bool CreateShapes(IItem item, IDiagram allocationDiagram)
		{
			// This may be null when the item has no shape on the diagram yet; then nothing is
			// created.
			IShape sourceShape = allocationDiagram.GetShapesOf(item).FirstOrDefault();
			if (sourceShape == null)
			{
				return false;
			}

			var result = false;

			foreach (IItem cxn in item.GetSourceItems().Where(
						 x => !x.Type.In(_excludedConnectionTypes) &&
							  (_includedConnectionTypes == null || x.Type.In(_includedConnectionTypes))))
			{
				// Uses only the first source endpoint whose type is a connected item type. That
				// endpoint becomes the source and the item the target, so CreateShape takes its
				// second branch.
				IItem functionalDesign = cxn.GetSourceItems().FirstOrDefault(x => x.Type.In(_connectedItemTypes));
				if (functionalDesign != null)
				{
					CreateShape(functionalDesign, item, cxn, sourceShape);
					result = true;
				}
			}

			foreach (IItem cxn in item.GetTargetItems().Where(
						 x => !x.Type.In(_excludedConnectionTypes) &&
							  (_includedConnectionTypes == null || x.Type.In(_includedConnectionTypes))))
			{
				// Mirrors the loop above for outgoing connections. The item is the source here, so
				// CreateShape takes its first branch.
				IItem functionalDesign = cxn.GetTargetItems().FirstOrDefault(x => x.Type.In(_connectedItemTypes));
				if (functionalDesign != null)
				{
					CreateShape(item, functionalDesign, cxn, sourceShape);
					result = true;
				}
			}

			return result;
		}
	}
}
