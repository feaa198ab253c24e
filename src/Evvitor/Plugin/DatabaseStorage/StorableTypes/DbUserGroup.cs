/*
 * Persists a user group through the storage provider and keeps its user memberships in the shared
 * DbStorage.Memberships index. Adding or removing a user first updates that index. Only after that
 * does it ask the provider to save a Memberships change through Set. Set refuses entities that the
 * storage reports as deleted. GetUsers reads member keys from the index and loads the users
 * lazily, dropping index entries for keys the provider could not return.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Evvitor.Base.Framework;
using Evvitor.Plugin.DatabaseStorage.SupportingTypes;

namespace Evvitor.Plugin.DatabaseStorage.StorableTypes
{
    public class DbUserGroup : DbEntity, IUserGroup, IEntityLoading<DbEntityCreationInformation>
    {
        private const string STORABLE_TYPE = "IUserGroup";

        #region Construction

        public DbUserGroup(DbStorage storage) : base(storage)
        {
        }

        public DbUserGroup(DbStorage storage, DbEntityCreationInformation creationInformation)
            : base(storage, creationInformation)
        {
            Load(creationInformation);
        }

        #endregion

        public override string StorableType => STORABLE_TYPE;

        /// <summary>
        /// Users that are not DbUser are ignored, and Set runs only when the membership index
        /// reports the entry as new.
        /// </summary>
        public void AddUser(IUser user)
        {
            var dbUser = user as DbUser;
            if (dbUser != null && DbStorage.Memberships.Add(EntityKey, dbUser.EntityKey, false))
            {
                Set(ChangeTypes.Memberships);
            }
        }

        public override void Delete()
        {
            DbStorage.Configuration.StorageProvider.DeleteEntity(this);
        }

        public override int GetDependencyOrder()
        {
            return 1400;
        }

        public IEnumerable<IUser> GetUsers()
        {
            IEnumerable<Guid> entityKeys = DbStorage.Memberships.GetUsers(EntityKey);
            // The repairer runs during the first enumeration, once for each member key that
            // produced no loaded user.
            return new LazyEntityResult<IUser>(
                entityKeys,
                () => DbStorage.Configuration.StorageProvider.GetUsers(DbStorage, entityKeys, null),
                x =>
                {
                    // cleanup
                    if (x != null)
                    {
                        DbStorage.Memberships.RemoveUser(x.Value);
                    }
                });
        }

        public void Load(DbEntityCreationInformation creationInformation)
        {
        }

        /// <summary>
        /// Returns true only if the user is a DbUser, the membership existed and the provider save
        /// succeeded; short-circuiting skips the later steps once one fails.
        /// </summary>
        public bool RemoveUser(IUser user)
        {
            var dbUser = user as DbUser;
            return dbUser != null && DbStorage.Memberships.Remove(EntityKey, dbUser.EntityKey) &&
                   Set(ChangeTypes.Memberships);
        }

        /// <summary>
        /// A null answer from IsDeleted counts as not deleted.
        /// </summary>
        public override bool Set(ChangeTypes changeTypes)
        {
            return !DbStorage.IsDeleted(EntityKey).GetValueOrDefault() && DbStorage.Configuration.StorageProvider.SetEntity(this, changeTypes);
        }
    }
}
