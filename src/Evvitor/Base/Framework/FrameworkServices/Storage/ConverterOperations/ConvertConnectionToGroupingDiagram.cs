/*
 * Replaces connection items of one configured type between an item and a linked item with a
 * grouping diagram. The child gets a diagram of the grouping type that is linked to the parent
 * item and holds a shape of the configured shape type for the child. Run picks the direction,
 * walks the matching connections, calls CheckAndCreate for a linked item and deletes each
 * connection, all in one transaction that is committed at the end. CheckAndCreate removes the
 * child's old grouping diagrams before CreateGroupingdiagram builds the new one.
 */
using Evvitor.Base.Framework.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.StorageConverter;
using Evvitor.Base.Framework.FrameworkServices.Storage.ApplicationLayer;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Method;
using System;
using System.Linq;

namespace Evvitor.Base.Framework.FrameworkServices.Storage.ConverterOperations
{
	internal class ConvertConnectionToGroupingDiagram : CustomEntityOperationBase
	{
		private readonly OperationSetting _settings;
		private string _connectionType;

		/// <summary>
		/// A positive value follows target connections, with the linked item as child and the
		/// context as parent. Zero, a negative value or a missing setting follows source
		/// connections, with the context as child.
		/// </summary>
		private int _direction;
		private string _groupingDiagramShapeType;
		private string _groupingDiagramType;

		public ConvertConnectionToGroupingDiagram(OperationSetting settings)
		{
			_settings = settings;
			if (_settings != null)
			{
				_connectionType = _settings.TryGetValue("ConnectionType", out var entry) ? entry.Value : null;
				_groupingDiagramType = _settings.TryGetValue("GroupingDiagramType", out entry) ? entry.Value : null;
				_groupingDiagramShapeType = _settings.TryGetValue("ShapeType", out entry) ? entry.Value : null;
				_direction = _settings.TryGetValue("Direction", out entry) ? entry.GetValue<int>() : 0;
			}
		}

		/// <summary>
		/// Returns false without touching storage when any of the three type settings is empty or
		/// the context is not an item.
		/// </summary>
		public override bool Run(IEntity context, ConverterOptions options)
		{
			if (string.IsNullOrEmpty(_groupingDiagramType) ||
				string.IsNullOrEmpty(_groupingDiagramShapeType) ||
				string.IsNullOrEmpty(_connectionType) ||
				!(context is IItem))
			{
				return false;
			}

			IStorage storage = context.Storage;
			IMethod method = storage.GetFromApplicationLayerStorage(
				als => als.Context.Method);
			var result = false;

			using (var scope = new TransactionScope(storage))
			{
				if (_direction > 0)
				{
					var actContext = (IItem)context;

					// ToList copies the matching connections first, because each one is deleted
					// inside the loop.
					foreach (IItem connection in actContext.GetTargetItems().Where(x => x.Type == _connectionType).ToList())
					{
						foreach (IItem item2 in connection.GetTargetItems())
						{
							// Once one linked item is handled, the rest are skipped, so at most
							// one grouping diagram is built per run. Every matching connection is
							// still deleted.
							if (result)
							{
								break;
							}

							CheckAndCreate(storage, method, item2, actContext);
							result = true;
						}

						storage.Delete(connection.PrimaryKey);
					}
				}
				else
				{
					var actContext = (IItem)context;

					foreach (IItem connection in actContext.GetSourceItems().Where(x => x.Type == _connectionType).ToList())
					{
						foreach (IItem item2 in connection.GetSourceItems())
						{
							if (result)
							{
								break;
							}

							CheckAndCreate(storage, method, actContext, item2);
							result = true;
						}

						storage.Delete(connection.PrimaryKey);
					}

					// With no matching source connection, the context still gets a grouping
					// diagram with no linked parent. The target direction has no such fallback.
					if (!result)
					{
						result = CreateGroupingdiagram(storage, method, actContext, null);
					}
				}

				scope.Commit();
			}

			return result;
		}

		private void CheckAndCreate(IStorage storage, IMethod method, IItem childItem, IItem parentItem)
		{
			// Rebuilds only when the child lacks a shape of the shape type on a diagram already
			// linked to this parent.
			if (!childItem.GetShapes().Any(s => s.Type == _groupingDiagramShapeType && s.Diagram.GetLinkedItems().Any(i => i.Equals(parentItem))))
			{
				DeleteExistingGroupingDiagrams(storage, childItem);
				CreateGroupingdiagram(storage, method, childItem, parentItem);
			}
		}

		private bool CreateGroupingdiagram(IStorage storage, IMethod method, IItem childItem, IItem parentItem)
		{
			if (childItem == null)
			{
				return false;
			}

			// Returns false if the child already has a shape of the shape type on a diagram of the
			// grouping type.
			if (childItem.GetShapes().Any(s => s.Type == _groupingDiagramShapeType && s.Diagram.Type == _groupingDiagramType))
			{
				return false;
			}

			IDiagram diagram = storage.CreateTransientDiagram().EnsureOriginKey();
			diagram.Type = _groupingDiagramType;

			if (parentItem != null)
			{
				diagram.AddLinkedItem(parentItem);
			}

			storage.StoreWithDependencies(diagram);

			// An unknown diagram type leaves diaType null, and then every attribute of the child
			// is copied without the IsAttributePossible check.
			IDiagramType diaType = method.DiagramTypes.ContainsKey(_groupingDiagramType)
									   ? method.DiagramTypes[_groupingDiagramType]
									   : null;

			foreach (IAttribute childAttribute in childItem.GetAttributes())
			{
				if (diaType == null || diagram.IsAttributePossible(childAttribute.Type, childAttribute.Culture))
				{
					try
					{
						diagram.SetAttributeValue(childAttribute.Type, childAttribute.Culture, childAttribute.Value);
					}
					catch (Exception e)
					{
						// A failing attribute is logged and skipped, so the remaining attributes
						// are still copied.
						e.LogException();
					}
				}
			}

			IShape newShape = method.CreateNewShape(storage, _groupingDiagramShapeType, diagram, 0, childItem);
			storage.StoreWithDependencies(newShape);

			return true;
		}

		private void DeleteExistingGroupingDiagrams(IStorage storage, IItem childItem)
		{
			var existingDiagrams = childItem.GetShapes()
				.Where(s => s.Type == _groupingDiagramShapeType)
				.Select(d => d.Diagram)
				.Where(d => d.Type == _groupingDiagramType)
				.ToList();

			// Distinct drops a diagram that is reached through several of the child's shapes, so
			// each key is deleted once.
			foreach (IDiagram diagram in existingDiagrams.Distinct())
			{
				storage.Delete(diagram.PrimaryKey);
			}
		}
	}
}
