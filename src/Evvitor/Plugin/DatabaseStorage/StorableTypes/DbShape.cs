/*
 * Represents a shape whose look and geometry (brush, pen, points, position, size, arrows, z-order
 * and flags) are read and written as application properties through EntityHelper. The private
 * SetApplicationProperty skips unchanged values and writes only the Attributes part. Diagram and
 * Item are not cached: each read takes the owner key from DiagramShapes or ItemShapes and loads
 * the entity through the storage provider. Changing an owner key moves the shape's pair in that
 * relation and writes the entity row. Shape-to-shape connections follow the item pattern of add,
 * remove and lazy read, with ShapeRelations keyed (source, target).
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;

using Evvitor.Base.Framework;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Plugin.DatabaseStorage.SupportingTypes;

namespace Evvitor.Plugin.DatabaseStorage.StorableTypes
{
    /// <summary>
    /// Shape entity; its geometry and look live in application properties. The diagram and the item
    /// it belongs to are kept in the storage's DiagramShapes and ItemShapes relations and written
    /// on the shape's entity row; its connections to other shapes in ShapeRelations.
    /// </summary>
    public class DbShape : DbEntity, IShape, IEntityLoading<DbEntityCreationInformation>
    {
        private const string STORABLE_TYPE = nameof(IShape);

        /// <summary>
        /// Nothing is written here; the shape reaches the storage through Persist or a later Set.
        /// </summary>
        public DbShape(DbStorage storage)
            : base(storage)
        {
        }

        public DbShape(DbStorage storage, DbEntityCreationInformation creationInformation)
            : base(storage, creationInformation)
        {
            // Load reads nothing for a shape, so its state comes from application properties and
            // the relation managers.
            Load(creationInformation);
        }

        public BrushInfo Brush
        {
            // Read from the stored application property on every access; the setter goes through
            // SetApplicationProperty, so an equal value causes no write.
            get => EntityHelper.GetApplicationProperty<BrushInfo>(this, nameof(Brush));
            set => SetApplicationProperty(value, nameof(Brush));
        }

        public IDiagram Diagram
        {
            // Every read loads the diagram through the provider from a one-key sequence;
            // FirstOrDefault gives null when that key no longer loads.
            get => DiagramEntityKey.HasValue ? DbStorage.Configuration.StorageProvider.GetDiagrams(DbStorage, DiagramEntityKey.Value.YieldThis()).FirstOrDefault() : null;
            // Anything that is not a DbDiagram, null included, sets the key to null and so
            // detaches the shape from its diagram.
            set => DiagramEntityKey = (value as DbDiagram)?.EntityKey;
        }

        /// <summary>
        /// The key of the diagram that holds the shape, or null.
        /// </summary>
        public Guid? DiagramEntityKey
        {
            // The shape is on the many side of DiagramShapes, so its own key yields the single
            // diagram key or null.
            get => DbStorage.DiagramShapes.GetSingle(EntityKey);
            set
            {
                // Example: moving from diagram A to B removes (A, shape), adds (B, shape) and
                // writes the entity row once. Setting null only removes (A, shape), and setting A
                // again does nothing.
                var current = DiagramEntityKey;
                if (current != value)
                {
                    if (current.HasValue)
                        DbStorage.DiagramShapes.Remove(current.Value, EntityKey);
                    if (value.HasValue)
                        DbStorage.DiagramShapes.Add(value.Value, EntityKey);
                    Set(ChangeTypes.Entity);
                }
            }
        }

        public IPrimaryKey DiagramKey
        {
            get => Diagram?.PrimaryKey;
            // Load resolves the key; a key of another storable type becomes null through the cast
            // and clears the diagram.
            set => Diagram = value?.Load() as IDiagram;
        }

        public bool HasShadow
        {
            get => EntityHelper.GetApplicationProperty<bool>(this, nameof(HasShadow));
            set => SetApplicationProperty(value, nameof(HasShadow));
        }

        public bool IsActive
        {
            get => EntityHelper.GetApplicationProperty<bool>(this, nameof(IsActive));
            set => SetApplicationProperty(value, nameof(IsActive));
        }

        public bool IsVisible
        {
            get => EntityHelper.GetApplicationProperty<bool>(this, nameof(IsVisible));
            set => SetApplicationProperty(value, nameof(IsVisible));
        }

        public IItem Item
        {
            // Same pattern as Diagram: a fresh provider load on every read, and null when the key
            // does not load.
            get => ItemEntityKey.HasValue ? DbStorage.Configuration.StorageProvider.GetItems(DbStorage, ItemEntityKey.Value.YieldThis()).FirstOrDefault() : null;
            set => ItemEntityKey = (value as DbItem)?.EntityKey;
        }

        /// <summary>
        /// The key of the item the shape shows, or null.
        /// </summary>
        public Guid? ItemEntityKey
        {
            // ItemShapes maps one item to many shapes; DbItem.GetShapes reads the same relation
            // from the item's side.
            get => DbStorage.ItemShapes.GetSingle(EntityKey);
            set
            {
                // Same move as DiagramEntityKey: remove the old pair, add the new one, then write
                // the entity row once.
                var current = ItemEntityKey;
                if (current != value)
                {
                    if (current.HasValue)
                        DbStorage.ItemShapes.Remove(current.Value, EntityKey);
                    if (value.HasValue)
                        DbStorage.ItemShapes.Add(value.Value, EntityKey);
                    Set(ChangeTypes.Entity);
                }
            }
        }

        public IPrimaryKey ItemKey
        {
            get => Item?.PrimaryKey;
            set => Item = value?.Load() as IItem;
        }

        public PenInfo Pen
        {
            get => EntityHelper.GetApplicationProperty<PenInfo>(this, nameof(Pen));
            set => SetApplicationProperty(value, nameof(Pen));
        }

        public PointF[] Points
        {
            // SetApplicationProperty compares with object.Equals, which for arrays is reference
            // equality, so a new array holding the same points still counts as a change and is
            // written.
            get => EntityHelper.GetApplicationProperty<PointF[]>(this, nameof(Points));
            set => SetApplicationProperty(value, nameof(Points));
        }

        public PointF Position
        {
            // PointF is a value type, so object.Equals compares the boxed coordinates and an equal
            // position is not written again.
            get => EntityHelper.GetApplicationProperty<PointF>(this, nameof(Position));
            set => SetApplicationProperty(value, nameof(Position));
        }

        public SizeF Size
        {
            get => EntityHelper.GetApplicationProperty<SizeF>(this, nameof(Size));
            set => SetApplicationProperty(value, nameof(Size));
        }

        public ArrowheadInfo SourceArrow
        {
            get => EntityHelper.GetApplicationProperty<ArrowheadInfo>(this, nameof(SourceArrow));
            set => SetApplicationProperty(value, nameof(SourceArrow));
        }

        public override string StorableType => STORABLE_TYPE;

        public ArrowheadInfo TargetArrow
        {
            get => EntityHelper.GetApplicationProperty<ArrowheadInfo>(this, nameof(TargetArrow));
            set => SetApplicationProperty(value, nameof(TargetArrow));
        }

        public int ZIndex
        {
            get => EntityHelper.GetApplicationProperty<int>(this, nameof(ZIndex));
            set => SetApplicationProperty(value, nameof(ZIndex));
        }

        public void AddSourceShape(IShape shape)
        {
            // The other shape goes first, which makes it a source of this one. Only this shape is
            // written, and only when ShapeRelations.Add returns true.
            if (shape is DbShape dbShape && DbStorage.ShapeRelations.Add(dbShape.EntityKey, EntityKey))
            {
                Set(ChangeTypes.ShapeRelations);
            }
        }

        public void AddTargetShape(IShape shape)
        {
            // This shape's key goes first, so the argument becomes a target; an argument that is
            // not a DbShape is ignored.
            if (shape is DbShape dbShape && DbStorage.ShapeRelations.Add(EntityKey, dbShape.EntityKey))
            {
                Set(ChangeTypes.ShapeRelations);
            }
        }

        public override void Delete()
        {
            DbStorage.Configuration.StorageProvider.DeleteEntity(this);
        }

        /// <summary>
        /// Attribute displays are no longer kept by the DbStorage (see CreateTransientAttributeDisplay).
        /// </summary>
        public IAttributeDisplay GetAttributeDisplay(string type) => null;

        /// <summary>
        /// Always empty, whatever types are asked for, in line with GetAttributeDisplay returning
        /// null.
        /// </summary>
        public IEnumerable<IAttributeDisplay> GetAttributeDisplays(IEnumerable<string> types) => Enumerable.Empty<IAttributeDisplay>();

        /// <summary>
        /// Shapes are stored after the items and diagrams they refer to.
        /// </summary>
        public override int GetDependencyOrder() => 500;

        /// <summary>
        /// A null type list is passed on to ShapeRelations.GetSources.
        /// </summary>
        public IEnumerable<IShape> GetSourceShapes() => GetSourceShapes(null);

        public IEnumerable<IShape> GetSourceShapes(params string[] shapeTypes)
        {
            var entityKeys = DbStorage.ShapeRelations.GetSources(EntityKey, shapeTypes);
            // Keys are read now and shapes loaded on enumeration; a key that does not load is
            // removed in (source, this) order, matching AddSourceShape.
            return new LazyEntityResult<IShape>(
                entityKeys,
                () => DbStorage.Configuration.StorageProvider.GetShapes(DbStorage, entityKeys),
                x => { if (x != null) DbStorage.ShapeRelations.Remove(x.Value, EntityKey); });
        }

        public IEnumerable<IShape> GetTargetShapes() => GetTargetShapes(null);

        public IEnumerable<IShape> GetTargetShapes(params string[] shapeTypes)
        {
            var entityKeys = DbStorage.ShapeRelations.GetTargets(EntityKey, shapeTypes);
            // Here the failed key is a target, so it is removed in (this, target) order.
            return new LazyEntityResult<IShape>(
                entityKeys,
                () => DbStorage.Configuration.StorageProvider.GetShapes(DbStorage, entityKeys),
                x => { if (x != null) DbStorage.ShapeRelations.Remove(EntityKey, x.Value); });
        }

        /// <summary>
        /// Reads nothing from the creation information.
        /// </summary>
        public void Load(DbEntityCreationInformation creationInformation)
        {
        }

        public bool RemoveSourceShape(IShape shape)
        {
            // Stops at the first false: the argument is not a DbShape, no connection was removed,
            // or Set failed. In the last case the connection is already gone from ShapeRelations.
            return shape is DbShape dbShape && DbStorage.ShapeRelations.Remove(dbShape.EntityKey, EntityKey) && Set(ChangeTypes.ShapeRelations);
        }

        public bool RemoveTargetShape(IShape shape)
        {
            return shape is DbShape dbShape && DbStorage.ShapeRelations.Remove(EntityKey, dbShape.EntityKey) && Set(ChangeTypes.ShapeRelations);
        }

        /// <summary>
        /// Changes to an entity marked deleted are never saved and return false.
        /// </summary>
        public override bool Set(ChangeTypes changeTypes) =>
            !DbStorage.IsDeleted(EntityKey).GetValueOrDefault() &&
            DbStorage.Configuration.StorageProvider.SetEntity(this, changeTypes);

        /// <summary>
        /// Like the diagram's display settings, an unchanged value is not written again.
        /// </summary>
        private void SetApplicationProperty<T>(T value, string propertyName)
        {
            // The static object.Equals handles null on either side and compares boxed value types
            // by value.
            if (!Equals(EntityHelper.GetApplicationProperty<T>(this, propertyName), value))
            {
                // Set's result is not checked here, so this setter gives no sign when the write is
                // refused, for example for a deleted shape.
                EntityHelper.SetApplicationProperty(this, value, propertyName);
                Set(ChangeTypes.Attributes);
            }
        }
    }
}
