/*
 * Represents a diagram entity whose display settings are kept as application properties on the
 * entity, and whose linked items and shapes come from relation tables on the owning DbStorage.
 * Property setters and link changes persist through Set, which calls the storage provider only
 * while the storage does not report the entity deleted. Linked items and shapes are returned as
 * LazyEntityResult objects built from keys read up front, a delegate that loads the entities from
 * the provider, and a callback that removes a given key from the relation table.
 */
namespace Evvitor.Plugin.DatabaseStorage.StorableTypes
{
   using Evvitor.Base.Framework;
   using Evvitor.Base.Framework.FrameworkServices.Utilities;
   using Evvitor.Plugin.DatabaseStorage.SupportingTypes;
   using System.Collections.Generic;
   using System.Drawing;
   using System.Linq;

   public class DbDiagram : DbEntity, IDiagram, IEntityLoading<DbEntityCreationInformation>
   {
      private const string STORABLE_TYPE = nameof(IDiagram);

      public DbDiagram(DbStorage storage)
         : base(storage)
      {
      }

      public DbDiagram(DbStorage storage, DbEntityCreationInformation creationInformation)
         : base(storage, creationInformation)
      {
         this.Load(creationInformation);
      }

      public Color BackColor
      {
         get => EntityHelper.GetApplicationProperty<Color>(this, nameof(this.BackColor));
         set
         {
            if (this.BackColor != value)
            {
               // Empty and white are both written as default(Color), so white is kept as unset;
               // because the getter then returns that default, setting White again still differs
               // from BackColor and triggers another write and Set.
               EntityHelper.SetApplicationProperty(this, value.IsEmpty || value == Color.White ? default : value, nameof(this.BackColor));
               this.Set(ChangeTypes.Attributes);
            }
         }
      }

      public SizeF CurvatureSize
      {
         get => EntityHelper.GetApplicationProperty<SizeF>(this, nameof(this.CurvatureSize));
         set
         {
            if (this.CurvatureSize != value)
            {
               EntityHelper.SetApplicationProperty(this, value, nameof(this.CurvatureSize));
               this.Set(ChangeTypes.Attributes);
            }
         }
      }

      public DiagramDisplayFlags DisplayFlags
      {
         get => EntityHelper.GetApplicationProperty<DiagramDisplayFlags>(this, nameof(this.DisplayFlags));
         set
         {
            if (this.DisplayFlags != value)
            {
               EntityHelper.SetApplicationProperty(this, value, nameof(this.DisplayFlags));
               this.Set(ChangeTypes.Attributes);
            }
         }
      }

      public override string StorableType => STORABLE_TYPE;

      public void AddLinkedItem(IItem item)
      {
         if (item is DbItem dbItem)
         {
            // Set runs only when Links.Add returns true; an item that is not a DbItem is ignored
            // without error.
            if (this.DbStorage.Links.Add(dbItem.EntityKey, this.EntityKey))
            {
               this.Set(ChangeTypes.Links);
            }
         }
      }

      public override void Delete()
      {
         // Deletion is handed entirely to the storage provider; no link or shape relation is
         // touched here.
         this.DbStorage.Configuration.StorageProvider.DeleteEntity(this);
      }

      public override int GetDependencyOrder() => 300;

      /// <summary>
      /// A diagram here has no lanes, so an empty sequence is returned rather than null.
      /// </summary>
      public IEnumerable<ILane> GetLanes() => Enumerable.Empty<ILane>();

      public IEnumerable<IItem> GetLinkedItems() => this.GetLinkedItems(null);

      public IEnumerable<IItem> GetLinkedItems(params string[] itemTypes)
      {
         var entityKeys = this.DbStorage.Links.GetLinkedItems(this.EntityKey, itemTypes);
         // Keys are read from the link table at call time; the provider load is passed as a
         // delegate, and the removal callback skips a null key.
         return new LazyEntityResult<IItem>(
            entityKeys,
            () => this.DbStorage.Configuration.StorageProvider.GetItems(this.DbStorage, entityKeys),
            x => { if (x != null) this.DbStorage.Links.RemoveItem(x.Value); });
      }

      public IEnumerable<DbShape> GetShapes() => GetShapes(null);

      public IEnumerable<DbShape> GetShapes(params string[] shapeTypes)
      {
         var entityKeys = this.DbStorage.DiagramShapes.GetRelatedEntities(this.EntityKey, shapeTypes);
         return new LazyEntityResult<DbShape>(
            entityKeys,
            () => this.DbStorage.Configuration.StorageProvider.GetShapes(this.DbStorage, entityKeys),
            x => { if (x != null) this.DbStorage.DiagramShapes.RemoveFromMany(x.Value); });
      }

      /// <summary>
      /// The explicit interface versions forward to the DbShape overloads, relying on IEnumerable
      /// covariance to return them as IShape.
      /// </summary>
      IEnumerable<IShape> IDiagram.GetShapes() => GetShapes();

      IEnumerable<IShape> IDiagram.GetShapes(params string[] shapeTypes) => GetShapes(shapeTypes);

      /// <summary>
      /// Empty because the base DbEntity constructor already applies the key, type, origin,
      /// attributes and permission redirects from the creation information.
      /// </summary>
      public void Load(DbEntityCreationInformation creationInformation)
      {
      }

      public bool RemoveLinkedItem(IItem item)
      {
         var result = false;
         if (item is DbItem dbItem)
         {
            // With && short-circuiting, Set runs only after a successful removal, and the result
            // is true only if both the removal and the save succeed.
            result = this.DbStorage.Links.Remove(dbItem.EntityKey, this.EntityKey) && this.Set(ChangeTypes.Links);
         }
         return result;
      }

      /// <summary>
      /// Returns false without saving when IsDeleted reports true; a null from IsDeleted counts as
      /// not deleted, so the provider is called.
      /// </summary>
      public override bool Set(ChangeTypes changeTypes) =>
         !this.DbStorage.IsDeleted(this.EntityKey).GetValueOrDefault() &&
         this.DbStorage.Configuration.StorageProvider.SetEntity(this, changeTypes);
   }
}
