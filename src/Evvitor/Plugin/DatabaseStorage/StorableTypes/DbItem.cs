/*
 * Wraps an item row and the item's relation entries. Adding or removing a relation first changes
 * the storage's in-memory relation manager (Links or ItemRelations). Only when that call returns
 * true is this item written through Set with the matching change type, and Set refuses items
 * marked deleted. Reading relations takes the keys from the manager at call time and returns a
 * LazyEntityResult. That result loads the entities through the storage provider when enumerated
 * and removes keys that fail to load from the same manager, in the same argument order that Add
 * uses.
 */
using System.Collections.Generic;
using System.Linq;

using Evvitor.Base.Framework;
using Evvitor.Plugin.DatabaseStorage.SupportingTypes;

namespace Evvitor.Plugin.DatabaseStorage.StorableTypes
{
    /// <summary>
    /// Item entity (object, connection, ...). Its kind is stored on the entity row; its relations to
    /// other items, to diagrams (links) and to its shapes live in the storage's relation managers
    /// and are read lazily through the storage provider.
    /// </summary>
    public class DbItem : DbEntity, IItem, IEntityLoading<DbEntityCreationInformation>
    {
        private const string STORABLE_TYPE = nameof(IItem);

        private ItemKind _kind;

        /// <summary>
        /// Creates a transient item that holds only its kind; nothing is written here, so the item
        /// reaches the storage through Persist or a later Set.
        /// </summary>
        public DbItem(DbStorage storage, ItemKind kind)
            : base(storage)
        {
            _kind = kind;
        }

        /// <summary>
        /// Builds an item from a loaded row; Load then takes the kind from the creation
        /// information.
        /// </summary>
        public DbItem(DbStorage storage, DbEntityCreationInformation creationInformation)
            : base(storage, creationInformation)
        {
            Load(creationInformation);
        }

        public ItemKind Kind
        {
            get => _kind;
            set
            {
                // Assigning the same kind again is a no-op, so no entity write is issued.
                if (_kind != value)
                {
                    _kind = value;
                    Set(ChangeTypes.Entity);
                }
            }
        }

        public override string StorableType => STORABLE_TYPE;

        public void AddLinkedDiagram(IDiagram diagram)
        {
            // The link is stored with the item (its source), so only the item is written.
            if (diagram is DbDiagram dbDiagram && DbStorage.Links.Add(EntityKey, dbDiagram.EntityKey))
            {
                Set(ChangeTypes.Links);
            }
        }

        public void AddSourceItem(IItem item)
        {
            // This item is the target here: the other item's key goes first, the same (source,
            // target) order GetSourceItems removes with. Only this item is written, never the
            // other one, and an argument that is not a DbItem is ignored without error.
            if (item is DbItem dbItem && DbStorage.ItemRelations.Add(dbItem.EntityKey, EntityKey))
            {
                Set(ChangeTypes.ItemRelations);
            }
        }

        public void AddTargetItem(IItem item)
        {
            // Mirror of AddSourceItem: this item's key goes first, so the argument becomes one of
            // its targets.
            if (item is DbItem dbItem && DbStorage.ItemRelations.Add(EntityKey, dbItem.EntityKey))
            {
                Set(ChangeTypes.ItemRelations);
            }
        }

        public override void Delete()
        {
            DbStorage.Configuration.StorageProvider.DeleteEntity(this);
        }

        /// <summary>
        /// Items are stored before the diagrams and shapes that refer to them.
        /// </summary>
        public override int GetDependencyOrder() => 100;

        /// <summary>
        /// The null type list is passed straight on to Links.GetLinkedDiagrams.
        /// </summary>
        public IEnumerable<IDiagram> GetLinkedDiagrams() => GetLinkedDiagrams(null);

        public IEnumerable<IDiagram> GetLinkedDiagrams(params string[] diagramTypes)
        {
            // The keys are fetched now, the diagrams are loaded when the result is enumerated; a
            // key whose diagram no longer loads is dropped from the links.
            var entityKeys = DbStorage.Links.GetLinkedDiagrams(EntityKey, diagramTypes);
            return new LazyEntityResult<IDiagram>(
                entityKeys,
                () => DbStorage.Configuration.StorageProvider.GetDiagrams(DbStorage, entityKeys),
                x => { if (x != null) DbStorage.Links.RemoveDiagram(x.Value); });
        }

        public IEnumerable<DbShape> GetShapes() => GetShapes(null);

        public IEnumerable<DbShape> GetShapes(params string[] shapeTypes)
        {
            var entityKeys = DbStorage.ItemShapes.GetRelatedEntities(EntityKey, shapeTypes);
            // Shapes hang off the item in ItemShapes, one item to many shapes; a shape key that no
            // longer loads is dropped with RemoveFromMany by the shape's own key.
            return new LazyEntityResult<DbShape>(
                entityKeys,
                () => DbStorage.Configuration.StorageProvider.GetShapes(DbStorage, entityKeys),
                x => { if (x != null) DbStorage.ItemShapes.RemoveFromMany(x.Value); });
        }

        public IEnumerable<IItem> GetSourceItems() => GetSourceItems(null);

        public IEnumerable<IItem> GetSourceItems(params string[] itemTypes)
        {
            var entityKeys = DbStorage.ItemRelations.GetSources(EntityKey, itemTypes);
            // A source that fails to load is removed in (source, this) order, the order
            // AddSourceItem adds with.
            return new LazyEntityResult<IItem>(
                entityKeys,
                () => DbStorage.Configuration.StorageProvider.GetItems(DbStorage, entityKeys),
                x => { if (x != null) DbStorage.ItemRelations.Remove(x.Value, EntityKey); });
        }

        public IEnumerable<IItem> GetTargetItems() => GetTargetItems(null);

        public IEnumerable<IItem> GetTargetItems(params string[] itemTypes)
        {
            var entityKeys = DbStorage.ItemRelations.GetTargets(EntityKey, itemTypes);
            return new LazyEntityResult<IItem>(
                entityKeys,
                () => DbStorage.Configuration.StorageProvider.GetItems(DbStorage, entityKeys),
                x => { if (x != null) DbStorage.ItemRelations.Remove(EntityKey, x.Value); });
        }

        /// <summary>
        /// The public overload returns DbShape; IEnumerable covariance lets that result satisfy
        /// IItem, which asks for IShape.
        /// </summary>
        IEnumerable<IShape> IItem.GetShapes() => GetShapes();

        IEnumerable<IShape> IItem.GetShapes(params string[] shapeTypes) => GetShapes(shapeTypes);

        public void Load(DbEntityCreationInformation creationInformation)
        {
            // Only the kind is read here.
            _kind = creationInformation.GetKind<ItemKind>();
        }

        public bool RemoveLinkedDiagram(IDiagram diagram)
        {
            // The && chain stops at the first false: the argument is not a DbDiagram, no link was
            // removed, or Set failed. In the last case, for example on a deleted item, the link is
            // already gone from Links.
            return diagram is DbDiagram dbDiagram && DbStorage.Links.Remove(EntityKey, dbDiagram.EntityKey) && Set(ChangeTypes.Links);
        }

        public bool RemoveSourceItem(IItem item)
        {
            return item is DbItem dbItem && DbStorage.ItemRelations.Remove(dbItem.EntityKey, EntityKey) && Set(ChangeTypes.ItemRelations);
        }

        public bool RemoveTargetItem(IItem item)
        {
            return item is DbItem dbItem && DbStorage.ItemRelations.Remove(EntityKey, dbItem.EntityKey) && Set(ChangeTypes.ItemRelations);
        }

        /// <summary>
        /// Changes to an entity marked deleted are never saved and return false.
        /// </summary>
        public override bool Set(ChangeTypes changeTypes) =>
            !DbStorage.IsDeleted(EntityKey).GetValueOrDefault() &&
            DbStorage.Configuration.StorageProvider.SetEntity(this, changeTypes);
    }
}
