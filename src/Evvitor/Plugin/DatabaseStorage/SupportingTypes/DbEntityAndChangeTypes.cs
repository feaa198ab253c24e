/*
 * Pairs a database entity with the kinds of change to save for it; ChangeTypes can be updated
 * later, while the entity stays fixed.
 */
using Evvitor.Plugin.DatabaseStorage.StorableTypes;

namespace Evvitor.Plugin.DatabaseStorage.SupportingTypes
{
    public sealed class DbEntityAndChangeTypes
    {
        public DbEntityAndChangeTypes(DbEntity entity, ChangeTypes changeTypes)
        {
            Entity = entity;
            ChangeTypes = changeTypes;
        }

        public ChangeTypes ChangeTypes { get; set; }

        public DbEntity Entity { get; }
    }
}
