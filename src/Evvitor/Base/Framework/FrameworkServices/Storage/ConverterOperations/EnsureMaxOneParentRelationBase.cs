using Evvitor.Base.Framework.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Configuration.StorageConverter;
using Evvitor.Base.Framework.Method;
using Evvitor.Base.Framework.Services.ContextService;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Evvitor.Base.Framework.FrameworkServices.Storage.ConverterOperations
{
	/// <summary>
	/// Base class for operations using parent relation methods.
	/// </summary>
	public abstract class EnsureMaxOneParentRelationBase : CustomStorageOperationBase
	{
		/// <summary>
		/// Executes operations for the given storage.
		/// </summary>
		/// <param name="storage">Storage where operations are run.</param>
		/// <param name="context">Function providing entities to iterate.</param>
		/// <returns>True if success.</returns>
		protected abstract bool Run(IStorage storage, Func<IEnumerable<string>, IEnumerable<IEntity>> context);

		public EnsureMaxOneParentRelationBase() : this(null, new OperationSetting())
		{

		}

		/// <summary>
		/// Initializes new instance of <see cref="EnsureMaxOneParentRelationBase"/>.
		/// </summary>
		/// <param name="context">Service context</param>
		/// <param name="setting">OperationSetting</param>
		public EnsureMaxOneParentRelationBase(IContext context, OperationSetting setting)
		{
			Context = context;
		}

		/// <summary>
		/// Gets the context object.
		/// </summary>
		protected IContext Context { get; private set; }

		/// <summary>
		/// Runs the operation for the given context.
		/// </summary>
		/// <param name="context">Object to operate on.</param>
		/// <param name="options"><see cref="ConverterOptions"/> settings.</param>
		/// <returns>True in case of success.</returns>
		public override bool Run(IStorage context, ConverterOptions options)
		{
			// Both items and diagrams are fetched, because links and shapes can make either one
			// the child.
			IEnumerable<IEntity> getEntities(IEnumerable<string> types)
			{
				return context.FindEntities<IItem, IDiagram>(typeStringFilter: types);
			}

			return Run(context, getEntities);
		}

		/// <summary>
		/// Runs the operation for the given context.
		/// </summary>
		/// <param name="entities">Collection of entities to operate on.</param>
		/// <param name="options"><see cref="ConverterOptions"/> settings.</param>
		/// <returns>True in case of success.</returns>
		public override bool Run(IEnumerable<IEntity> entities, ConverterOptions options)
		{
			// With no entities there is no storage to take, so the run reports no success.
			if (entities.IsEmpty())
			{
				return false;
			}

			var storage = entities.First().Storage;

			// Only entities whose type is among the requested child types are passed on.
			IEnumerable<IEntity> context(IEnumerable<string> types) => entities.Where(e => e.Type.In(types));

			return Run(storage, context);
		}


		private IEnumerable<(IEntity, IEntity)> FindParents(ParentRelation relation, IEntity entity)
		{
			switch (relation.MappingType)
			{
				case RelationMappingType.Item:
				case RelationMappingType.ContainerToContainerConnection:
				case RelationMappingType.ContainerToItemConnection:
				case RelationMappingType.ItemToContainerConnection:
					Func<IItem, string, IEnumerable<IItem>> getNextMethod = (e, type) => !relation.IsReverse ? e.GetSourceItems(type) : e.GetTargetItems(type);
					var mappedItems = getNextMethod(entity as IItem, relation.MappingEntityType);

					foreach (var relatedItem in mappedItems)
					{
						var parents = getNextMethod(relatedItem, relation.ParentType);

						// Only the first parent of each mapped item counts; secondary parents of
						// the same item are not treated as duplicates here.
						var parent = parents.FirstOrDefault(); // Leave out any secondary parents

						if (parent != null)
						{
							yield return (parent, relatedItem);
						}
					}

					break;
				case RelationMappingType.Link:
					if (entity is IItem item)
					{
						var diagrams = item.GetLinkedDiagrams(relation.ParentType);

						foreach (var parent in diagrams)
						{
							// For links the parent also stands in as the relating element, which
							// lets the caller recognise a link group by its key's type.
							yield return (parent, parent);
						}
					}

					if (entity is IDiagram diagram)
					{
						var items = diagram.GetLinkedItems(relation.ParentType);

						foreach (var parent in items)
						{
							yield return (parent, parent);
						}
					}
					break;
				case RelationMappingType.Shape:
				case RelationMappingType.ContainerShape:
					// An item is checked through its own shapes, while a diagram is checked
					// through the shapes of all items linked to it.
					var items2 = (entity as IItem).YieldThis();

					if (entity is IDiagram shapeDiagram)
					{
						items2 = shapeDiagram.GetLinkedItems();
					}

					var shapes = items2.SelectMany(i => i.GetShapes(relation.MappingEntityType));

					foreach (var parent in shapes.Where(s => s.Diagram.Type == relation.ParentType))
					{
						yield return (parent.Diagram, parent);
					}
					break;
			}
		}

		/// <summary>
		/// Common method to remove double parents - used in root specific base operations.
		/// </summary>
		/// <param name="storage">Storage where operations are run.</param>
		/// <param name="context">Function providing entities to iterate.</param>
		/// <param name="relationEntityTypes">The relations to use for finding parents.</param>
		/// <returns>True if changes effected.</returns>
		protected bool RemoveDoubleParentRelations(IStorage storage, Func<IEnumerable<string>, IEnumerable<IEntity>> context, IEnumerable<ParentRelation> relationEntityTypes)
		{
			var supporter = new EntityQuerySupport();

			var result = false;

			// Relations are grouped by child type so that each entity only looks at relations
			// where its own type is the child; the keys also select which entities are read.
			var relations = relationEntityTypes.ToLookup(r => r.ChildType, r => r).ToDictionary(l => l.Key, l => l.ToList());

			var entities = context(relations.Keys);

			foreach (var entity in entities)
			{
				// Groups are keyed by parent and ordered by the export date of each group's first
				// element, newest first, so the parent with the latest export comes first. A group
				// whose elements have no such attribute sorts with the default date, after any
				// dated group.
				var groups = relations[entity?.Type]
					.SelectMany(r => FindParents(r, entity))
					.ToLookup(t => t.Item1, t => t.Item2)
					.OrderByDescending(g => g.Select(e => e.GetAttributeValue<DateTime>("application/x-attribute.last-export-date"))
												.FirstOrDefault()).ToList();

				var first = groups.FirstOrDefault();

				if (first != null && !first.IsEmpty())
				{
					result = result || first.Count() > 1;

					// Only the newest parent survives, and within its group only the first
					// element; any further elements of that group are deleted.
					storage.Delete(first.Skip(1)); // Keep the first one
				}

				foreach (var group in groups.Skip(1))
				{
					// A group holding its own key comes from a link, where the relating element is the parent
					// itself, so there is nothing to delete and the link is removed instead.
					if (group.Contains(group.Key))
					{
						if (group.Key is IDiagram diagram)
						{
							(entity as IItem).RemoveLinkedDiagram(diagram);
						}

						if (group.Key is IItem linkedItem)
						{
							(entity as IDiagram).RemoveLinkedItem(linkedItem);
						}

						result = true;

						continue;
					}

					// A group reaching this point is never empty, so this marks a change whenever
					// older relations are deleted.
					result = result || group.IsNotEmpty();
					storage.Delete(group.ToList());
				}
			}

			return result;
		}

	}
}
