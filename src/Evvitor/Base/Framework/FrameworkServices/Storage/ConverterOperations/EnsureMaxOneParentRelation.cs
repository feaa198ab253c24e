using Evvitor.Base.Framework.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Configuration.StorageConverter;
using Evvitor.Base.Framework.Method;
using Evvitor.Base.Framework.Services.ContextService;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Evvitor.Base.Framework.FrameworkServices.Storage.ConverterOperations
{
	/// <summary>
	/// After 18.06 migration, items can have more than one parent relation (e.g. more than one project or vehicle),
	/// This class ensures the double relations are deleted.
	/// </summary>
	public class EnsureMaxOneParentRelation : EnsureMaxOneParentRelationBase
	{
		public EnsureMaxOneParentRelation() : this(null, new OperationSetting())
		{
		}


		/// <summary>
		/// Initializes new instance of <see cref="EnsureMaxOneParentRelation"/>.
		/// </summary>
		public EnsureMaxOneParentRelation(IContext context, OperationSetting settings) : base(context, settings)
		{

		}

		/// <summary>
		/// This needs to be carried out for all items in all old cycles (at least items with vehicle and at least all having container as parent)
		/// Overall, it would be cleaner to check all items with every existing parent relation..
		///		But this new relation types (vehicle, artefact, container) won't exist anywhere else, and 
		///			we know that up to now any user error must have lead to two project relations rather than
		///					e.g. project and vehicle relations.
		/// </summary>
		private readonly HashSet<RelationMappingType> _parentContainerRelations = new HashSet<RelationMappingType>
		{
			RelationMappingType.ContainerToContainerConnection,
			RelationMappingType.ContainerToItemConnection
		};

		/// <summary>
		/// This needs to be carried out for all containers in all old cycles
		/// </summary>
		private readonly HashSet<RelationMappingType> _childContainerRelations = new HashSet<RelationMappingType>
		{
			RelationMappingType.ContainerShape,
			RelationMappingType.ContainerToContainerConnection,
			RelationMappingType.ItemToContainerConnection
		};

		/// <summary>
		/// Item-only variant; for links it returns no relating element, unlike the base class
		/// version, which yields the diagram in both places.
		/// </summary>
		private IEnumerable<(IEntity, IEntity)> FindParents(ParentRelation relation, IItem entity)
		{
			switch (relation.MappingType)
			{
				case RelationMappingType.Item:
				case RelationMappingType.ContainerToContainerConnection:
				case RelationMappingType.ContainerToItemConnection:
				case RelationMappingType.ItemToContainerConnection:
					Func<IItem, string, IEnumerable<IItem>> getNextMethod = (e, type) => !relation.IsReverse ? e.GetSourceItems(type) : e.GetTargetItems(type);
					var mappedItems = getNextMethod(entity, relation.MappingEntityType);

					foreach (var relatedItem in mappedItems)
					{
						var parents = getNextMethod(relatedItem, relation.ParentType);

						var parent = parents.FirstOrDefault(); // Leave out any secondary parents

						if (parent != null)
						{
							yield return (parent, relatedItem);
						}
					}

					break;
				case RelationMappingType.Link:
					// All linked diagrams are reported regardless of the relation's parent type.
					foreach (var parent in entity.GetLinkedDiagrams())
					{
						yield return (parent, null);
					}
					break;
				case RelationMappingType.Shape:
				case RelationMappingType.ContainerShape:
					var shapes = entity.GetShapes(relation.MappingEntityType);

					foreach (var parent in shapes.Where(s => s.Diagram.Type == relation.ParentType))
					{
						yield return (parent.Diagram, parent);
					}
					break;
			}
		}

		/// <summary>
		/// Executes operations for the given storage.
		/// </summary>
		/// <param name="storage">Storage where operations are run.</param>
		/// <param name="context">Function providing entities to iterate.</param>
		/// <returns>True if no error occured.</returns>
		protected override bool Run(IStorage storage, Func<IEnumerable<string>, IEnumerable<IEntity>> context)
		{
			// Every facet's default view adds its hierarchical relations, so each configured
			// parent relation kind is covered.
			var ruleSet = GetRuleSet(storage);

			var ownedViews =
				ruleSet.OrderedFacetTypes
				.Select(f => f.DefaultAtomicFacetView);

			var relations = ownedViews
				.SelectMany(f => f.FacetType.OrderedHierarchicalElementRelationTypes);

			// Relations are made distinct twice: first on the configured types, then again after
			// container types are substituted, because two configured relations can map to the
			// same container pair.
			var parentTypes = relations
				.DistinctBy(r => Tuple.Create(r.ParentPrimaryType, r.ChildPrimaryType, r.RelationMapping.Type))
				.Select(r => CreateReleationEntityTypeTuple(r))
					.DistinctBy(r => Tuple.Create(r.Item1, r.Item2, r.Item3.RelationMapping.Type))
					.Select(ret => new ParentRelation { ParentType = ret.Item1, ChildType = ret.Item2, MappingType = ret.Item3.RelationMapping.Type, IsReverse = ret.Item3.CxnDirection == CxnDirection.FromChildToParent, MappingEntityType = ret.Item3.PrimaryMapping.EntityTypeString });

			return RemoveDoubleParentRelations(storage, context, parentTypes);
		}

		private (string, string, HierarchicalElementRelationType) CreateReleationEntityTypeTuple(HierarchicalElementRelationType r)
		{
			var parentType = r.ParentPrimaryType;
			var childType = r.ChildPrimaryType;
			var rb = Context?.Behaviours?.ReleaseBehaviour;

			// For these connection kinds the parent is the container of the release-cycle element
			// type, so duplicates are searched on the container; without a context or release
			// behaviour the configured type is kept.
			if (_parentContainerRelations.Contains(r.RelationMapping.Type))
			{
				parentType = rb?.GetReleaseCycleElementType(r.ParentPrimaryType)?.ElementContainerType ?? parentType;
			}

			// For these kinds the child side is the container, so containers from old cycles are
			// checked as well.
			if (_childContainerRelations.Contains(r.RelationMapping.Type))
			{
				childType = rb?.GetReleaseCycleElementType(r.ChildPrimaryType)?.ElementContainerType ?? childType;
			}

			return (parentType, childType, r);
		}
	}
}
