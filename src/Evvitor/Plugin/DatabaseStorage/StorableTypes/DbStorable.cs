using Evvitor.Base.Framework;
using Evvitor.Plugin.DatabaseStorage.SupportingTypes;

namespace Evvitor.Plugin.DatabaseStorage.StorableTypes
{
    /// <summary>
    /// Base of everything a DbStorage holds. A storable is transient until it is persisted; changes
    /// to a transient storable stay in memory, changes to a persistent one go to the storage
    /// through Set.
    /// </summary>
    public abstract class DbStorable : IStorable
    {
        protected DbStorable(DbStorage storage)
        {
            DbStorage = storage;
        }

        public DbStorage DbStorage { get; }

        public bool IsPersistent { get; protected set; }

        public bool IsTransient => !IsPersistent;

        public abstract IPrimaryKey PrimaryKey { get; }

        public IStorage Storage => DbStorage;

        /// <summary>
        /// The storable's interface name ("IItem", "IAttribute", ...), as the key strings and the
        /// entity rows name it.
        /// </summary>
        public abstract string StorableType { get; }

        public abstract void Delete();

        /// <summary>
        /// Storables are persisted in ascending order of this number, so what others depend on
        /// comes first.
        /// </summary>
        public abstract int GetDependencyOrder();

        /// <summary>
        /// Marks the storable persistent and writes all of it to the storage.
        /// </summary>
        public virtual bool Persist()
        {
            IsPersistent = true;
            return Set(ChangeTypes.Entity | ChangeTypes.Attributes | ChangeTypes.ItemRelations | ChangeTypes.ShapeRelations
                       | ChangeTypes.Links | ChangeTypes.Memberships);
        }

        /// <summary>
        /// Writes the given parts of the storable to the storage (or to the running transaction).
        /// </summary>
        public abstract bool Set(ChangeTypes changeTypes);
    }
}
