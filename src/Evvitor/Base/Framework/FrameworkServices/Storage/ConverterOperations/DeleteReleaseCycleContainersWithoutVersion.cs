/*
 * Deletes release-cycle containers that have no version entities beneath them, together with the
 * entities tied to them. The constructor gathers the container types from the release behaviour.
 * The storage run finds every element or version container of those types, while the single-entity
 * run resolves one container from its entity. For each container without versions, a private
 * helper builds a deletion set through an element-container or version-container path and adds the
 * items behind shapes on release-cycle diagrams in that set, and the caller then deletes it.
 */
using System.Collections.Generic;
using System.Linq;
using Evvitor;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.StorageConverter;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Services.ContextService;

namespace Evvitor.Base.Framework.FrameworkServices.Storage.ConverterOperations
{
	public class DeleteReleaseCycleContainersWithoutVersion : CustomOperationBase
	{
		#region Fields

		private readonly IEnumerable<string> _containerTypes;
		private readonly IContext _context;

		#endregion

		#region Constructor

		public DeleteReleaseCycleContainersWithoutVersion(IContext context, OperationSetting settings)
		{
			_context = context;
			// Each release type with an element container type contributes that type and, when it
			// has one, its version container type; otherwise null is passed in its place.
			_containerTypes = context.Behaviours.ReleaseBehaviour.Types
									 .Where(t => t.Value.HasElementContainerType)
									 .SelectMany(t => StorageUtility.Yield(t.Value.ElementContainerType,
																			t.Value.HasVersionContainerType
																				? t.Value.VersionContainerType
																				: null));
		}
		#endregion

		#region Methods

		#region Overriden

		#region ConvertEntity
		public override bool Run(IEntity entity, ConverterOptions options)
		{
			var container = StorageUtility.GetItemOfEntity(entity);

			if (container == null) {
				return false;
			}

			var entitiesToDelete = DeleteReleaseCycleContainersWithoutVersionForEntity(container);

			if (entitiesToDelete != null) {
				_context.Storage.Delete(entitiesToDelete);
			}

			// A null set gives null > 0, which is false, and an empty set also gives false.
			return entitiesToDelete?.Count > 0;
		}

		public override bool Run(IStorage storage, ConverterOptions options)
		{
			// ToList fixes the container list before the loop starts deleting.
			var containers = storage.FindEntities<IItem>(new[] { ItemKind.ElementContainer, ItemKind.VersionContainer },
															_containerTypes,
															permissionType: PermissionType.OpenElement)
									.ToList();

			// This set is kept only for the return value; the HashSet counts an entity reached
			// from several containers once.
			var result = new HashSet<IEntity>();
			foreach (var container in containers) {
				var entitiesToDelete = DeleteReleaseCycleContainersWithoutVersionForEntity(container);
				if (entitiesToDelete != null) {
					result.UnionWith(entitiesToDelete);
					storage.Delete(entitiesToDelete);
				}
			}

			return result.Count > 0;
		}
		#endregion

		#endregion

		#region Private

		#region DeleteReleaseCycleContainersWithoutVersionForEntity
		private HashSet<IEntity> DeleteReleaseCycleContainersWithoutVersionForEntity(IItem container)
		{
			// A container that has version entities yields null, meaning there is nothing to
			// delete.
			if (_context.Behaviours.ReleaseBehaviour.GetSubjacentVersionEntities(container).IsEmpty()) {
				var result = new HashSet<IEntity>((_context.Behaviours.ReleaseBehaviour.IsElementContainer(container)
														? GetDeletableReleaseCycleElementTypeEntitiesForElementContainer(container)
														: GetDeletableReleaseCycleElementTypeEntitiesForVersionContainer(container)));

				// Only diagrams in the set that are release-cycle diagrams contribute the items of
				// their shapes.
				var shapes = result.OfType<IDiagram>()
									.Where(d => d.IsReleaseCycleDiagram())
									.SelectMany(d => d.GetShapes()
														.Select(s => s.Item))
									.ToList();
				result.UnionWith(shapes);

				return result;
			}

			return null;
		}
		#endregion

		#region GetDeletableReleaseCycleElementTypeEntitiesForElementContainer
		private IEnumerable<IEntity> GetDeletableReleaseCycleElementTypeEntitiesForElementContainer(IEntity entity)
		{
			if (entity == null) {
				return Enumerable.Empty<IEntity>();
			}

			var elementType = _context.Behaviours.ReleaseBehaviour.GetReleaseCycleElementType(entity);
			// A missing element type and one without an element container type both give an empty
			// set.
			if (elementType?.HasElementContainerType != true) {
				return Enumerable.Empty<IEntity>();
			}

			var elementContainer = _context.Behaviours.ReleaseBehaviour.GetElementContainer(entity);
			var result = new HashSet<IEntity>{
												entity,
												elementContainer
											};

			// Each version container of the element container adds its own version-path set.
			foreach (var versionContainer in _context.Behaviours.ReleaseBehaviour.GetVersionContainers(elementContainer)) {
				result.UnionWith(GetDeletableReleaseCycleElementTypeEntitiesForVersionContainer(versionContainer));
			}

			// Linked entities of everything collected so far are added, except tags. ToList
			// finishes reading the set before UnionWith changes it, because modifying a HashSet
			// during enumeration throws.
			result.UnionWith(result.SelectMany(e => e.GetLinkedEntities()
					.Where(le => !(le as IItem).IsTag()))
									.ToList());

			return result.ExcludeNullValues();
		}
		#endregion

		#region GetDeletableReleaseCycleElementTypeEntitiesForVersionContainer
		private IEnumerable<IEntity> GetDeletableReleaseCycleElementTypeEntitiesForVersionContainer(IEntity entity)
		{
			if (entity == null) {
				return Enumerable.Empty<IEntity>();
			}

			var versionContainer = _context.Behaviours.ReleaseBehaviour.GetVersionContainer(entity);

			var result = new HashSet<IEntity>{
												entity,
												versionContainer
											};
			// Sources over the container relation type are added first, then all target and source
			// items; the HashSet drops the overlap between the two source calls.
			result.UnionWith(versionContainer.GetSourceItems(_context.Behaviours.ReleaseBehaviour.ContainerRelationType));
			result.UnionWith(versionContainer.GetTargetItems());
			result.UnionWith(versionContainer.GetSourceItems());

			// Unlike the element path, this one skips linked element containers, so a version
			// container does not pull its element container into the set.
			result.UnionWith(result.SelectMany(e => e.GetLinkedEntities()
						.Where(le => !_context.Behaviours.ReleaseBehaviour.IsElementContainer(le) && !(le as IItem).IsTag()))
									.ToList());

			return result.ExcludeNullValues();
		}
		#endregion

		#endregion

		#endregion
	}
}
