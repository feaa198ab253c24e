/*
 * Specializes LazyResult for entities keyed by Guid, widening the keys to nullable Guid so a key
 * can be read from any IEntity.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Evvitor.Base.Framework;
using Evvitor.Plugin.DatabaseStorage.StorableTypes;

namespace Evvitor.Plugin.DatabaseStorage.SupportingTypes
{
    public class LazyEntityResult<TEntity> : LazyResult<Guid?, TEntity> where TEntity : IEntity
    {
        public LazyEntityResult(IEnumerable<Guid> keys, Func<IEnumerable<TEntity>> multiLoader,
            Action<Guid?> repairer = null)
            : base(keys.Cast<Guid?>(), multiLoader, KeyGetter, repairer)
        {
        }

        /// <summary>
        /// Entities that are not DbEntity get a null key, so Contains never matches them and they
        /// never cross a key off during repair.
        /// </summary>
        private static Guid? KeyGetter(TEntity entity) => (entity as DbEntity)?.EntityKey;
    }
}
