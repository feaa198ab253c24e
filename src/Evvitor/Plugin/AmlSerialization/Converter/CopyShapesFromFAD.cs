/*
 * Mirrors, onto a shape's own diagram, the neighbours its item has in a linked allocation diagram.
 * Settings supply the allocation diagram type and the shape types to copy. Run finds the
 * allocation diagram and the item's shape in it. For each configured type, it walks that shape's
 * incoming and outgoing connections. Each neighbour not yet linked to the shape gets a new shape
 * and connection in the parent diagram, carrying over the connection attributes the new connection
 * item accepts.
 */
using Evvitor.Base.Framework;
using Evvitor.Base.Framework.FrameworkServices.Configuration.StorageConverter;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Method;
using System;
using System.Collections.Generic;
using System.Linq;
using Evvitor.Base.Framework.Configuration;

namespace Evvitor.Plugin.AmlSerialization.Converter
{
	public class CopyShapesFromFAD : CustomEntityOperationBase
	{
		string _allocationDiagramType;
		HashSet<string> _connectedShapeTypes;

		public CopyShapesFromFAD(AmlOperationSetting settings)
		{
			if (settings != null)
			{
				_allocationDiagramType = settings.TryGetValue("AllocationDiagramType", out KeyValueSetting allocationDiagramType) ? allocationDiagramType.Value : null;
				// When the key is missing, the empty set makes Run add nothing but still return
				// true once an allocation shape is found.
				_connectedShapeTypes = settings.TryGetValue("ConnectedShapeTypes", out KeyValueSetting connectedShapeTypes) ? connectedShapeTypes.SplitValueToHashSet() : new HashSet<string>();
			}
		}

		public override bool Run(IEntity context, ConverterOptions options)
		{
			if (!(context is IShape shape))
			{
				return false;
			}
			IStorage storage = shape.Storage;
			IMethod method = storage.GetFromApplicationLayerStorage(als => als.Context.Method);
			if (method == null)
			{
				storage.GetEventLog()
					.LogWarning(
						eventId: 0,
						messageTemplate: "No Method found in storage!");
				return false;
			}

			IItem item = shape.Item;
			IDiagram parentDiagram = shape.Diagram;
			// Shapes that already sit on an allocation diagram are the source of the copy, so they
			// are left alone.
			if (parentDiagram.Type == _allocationDiagramType) // attribute-Changes will not effect those shapes
			{
				return false;
			}

			// An association diagram of the shape's child diagram takes precedence. Otherwise the
			// first of the item's linked diagrams with the allocation type is used.
			IDiagram allocationDiagram = shape.GetChildDiagram()
				.TryGetAssociationDiagram(out IDiagram linkedToFAD)
				? linkedToFAD
				: item?.GetLinkedDiagrams()?.FirstOrDefault(x => x.Type == _allocationDiagramType);
			if (allocationDiagram == null)
			{
				return false;
			}
			// Only the item's first shape in the allocation diagram serves as the reference, even
			// if the item appears there more than once.
			IShape itemShape = allocationDiagram.GetShapesOf(item).FirstOrDefault();
			if (itemShape == null)
			{
				storage.GetEventLog()
					.LogWarning(
						eventId: 0,
						messageTemplate: "The item with key '{ItemKey}' has no shape in the linked allocation diagram '{DiagramKey}'",
						propertyValues: new object[] { item.OriginKey, allocationDiagram.OriginKey });
				return false;
			}

			foreach (string connectedShapeType in _connectedShapeTypes)
			{
				foreach (IShape connectedSourceShape in itemShape.GetConnectedSourceShapes(connectedShapeType))
				{
					IItem connectedSourceItem = connectedSourceShape.Item;
					IShape connection = allocationDiagram.FindConnectionShape(connectedSourceShape, itemShape);
					if (connection != null)
					{
						string connectionItemType = connection.Item.Type;

						// Connections whose item has no type, or a type the method does not know,
						// are skipped, since no connection item of that type could be created.
						if (!String.IsNullOrEmpty(
								connectionItemType) // no connection item type is Exception, because some exports do not have connection items.
							&& method.GetItemType(connectionItemType) != null)
						{
							// Duplicate guard: a neighbour is added only if the shape has no
							// source-side neighbour of the same shape type, joined by the same
							// connection type, that holds the same item. Repeated runs therefore
							// add no second copy.
							if (!shape.GetConnectedShapes(
									Direction.Source,
									StorageUtility.YieldThis(connectedSourceShape.Type),
									StorageUtility.YieldThis(connection.Type))
								   .Any(s => s.Item.Equals(connectedSourceItem)))
							{
								IShape shapeOfLinkedItem
									= method.CreateNewShape(storage, connectedShapeType, parentDiagram, 0, connectedSourceItem);
								IShape connectionShape
									= method.CreateNewConnectionShape(
										storage,
										method.GetItemType(connectionItemType),
										parentDiagram);
								// Arguments are the connection, then its source, then its target,
								// so the new neighbour stays the source as it is in the allocation
								// diagram.
								MethodHelper.ConnectShapes(connectionShape, shapeOfLinkedItem, shape);
								// Attributes are copied only where the new connection item's type
								// allows them; others are dropped silently.
								foreach (IAttribute attribute in connection.Item.GetAttributes())
								{
									if (connectionShape.Item.IsAttributePossible(attribute.Type))
									{
										connectionShape.Item.SetAttributeValue(attribute.Type, attribute.Culture, attribute.Value);
									}
								}
							}
						}
					}
				}
				// Mirror of the loop above with directions swapped: the item's shape is the source
				// and the neighbour is the target.
				foreach (IShape connectedTargetShape in itemShape.GetConnectedTargetShapes(connectedShapeType))
				{
					IItem connectedTargetItem = connectedTargetShape.Item;
					IShape connection = allocationDiagram.FindConnectionShape(itemShape, connectedTargetShape);
					if (connection != null)
					{
						string connectionItemType = connection.Item.Type;

						if (!String.IsNullOrEmpty(
								connectionItemType) // no connection item type is Exception, because some exports do not have connection items.
							&& method.GetItemType(connectionItemType) != null)
						{
							if (!shape.GetConnectedShapes(Direction.Target,
									StorageUtility.YieldThis(connectedTargetShape.Type),
									StorageUtility.YieldThis(connection.Type))
								   .Any(s => s.Item.Equals(connectedTargetItem)))
							{
								IShape shapeOfLinkedItem
									= method.CreateNewShape(
										storage,
										connectedShapeType,
										parentDiagram,
										0,
										connectedTargetItem);
								IShape connectionShape
									= method.CreateNewConnectionShape(
										storage,
										method.GetItemType(connectionItemType),
										parentDiagram);
								MethodHelper.ConnectShapes(connectionShape, shape, shapeOfLinkedItem);
								foreach (IAttribute attribute in connection.Item.GetAttributes())
								{
									if (connectionShape.Item.IsAttributePossible(attribute.Type))
									{
										connectionShape.Item.SetAttributeValue(attribute.Type, attribute.Culture, attribute.Value);
									}
								}
							}
						}
					}
				}
			}
			// True means the shape was processed, even when every neighbour already existed and
			// nothing was added.
			return true;
		}

	}
}
