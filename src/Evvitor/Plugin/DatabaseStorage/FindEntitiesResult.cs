/*
 * Bundles four sequences given to the constructor (entities, missed entity keys, missed origin
 * keys and deleted entity keys) and exposes them through get-only properties.
 */
namespace Evvitor.Plugin.DatabaseStorage
{
   using Evvitor.Plugin.DatabaseStorage.StorableTypes;
   using System;
   using System.Collections.Generic;

   public class FindEntitiesResult
   {
      public FindEntitiesResult(IEnumerable<DbEntity> entities, IEnumerable<Guid> missedEntityKeys, IEnumerable<string> missedOriginKeys, IEnumerable<Guid> deletedEntityKeys)
      {
         // The references are stored as passed, with no null check or copy, so a lazily evaluated
         // sequence is enumerated again on each read.
         this.Entities = entities;
         this.MissedEntityKeys = missedEntityKeys;
         this.MissedOriginKeys = missedOriginKeys;
         this.DeletedEntityKeys = deletedEntityKeys;
      }

      public IEnumerable<Guid> DeletedEntityKeys { get; }
      public IEnumerable<DbEntity> Entities { get; }
      public IEnumerable<Guid> MissedEntityKeys { get; }
      public IEnumerable<string> MissedOriginKeys { get; }
   }
}
