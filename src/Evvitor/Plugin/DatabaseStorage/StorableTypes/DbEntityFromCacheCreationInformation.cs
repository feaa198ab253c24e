/*
 * Creation information wrapping an entity that already exists: it copies only the entity key and
 * reads the origin key live from the wrapped entity, while setting OriginKey throws.
 */
namespace Evvitor.Plugin.DatabaseStorage.StorableTypes
{
   using System;

   public class DbEntityFromCacheCreationInformation : DbEntityCreationInformation
   {
      #region Constructors

      public DbEntityFromCacheCreationInformation(DbEntity entity)
      {
         this.Entity = entity;
         // The entity is dereferenced here, so passing null throws.
         EntityKey = entity.EntityKey;
      }

      #endregion Constructors

      #region Properties

      public DbEntity Entity { get; }

      public override string OriginKey
      {
         get => this.Entity?.OriginKey;
         set => throw new InvalidOperationException("Setting the OriginKey of a DbEntityFromCacheCreationInformation is not possible");
      }

      #endregion Properties
   }
}
