using System.Collections.Generic;

using Evvitor.Base.Framework;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Plugin.DatabaseStorage.SupportingTypes;

namespace Evvitor.Plugin.DatabaseStorage.StorableTypes
{
    /// <summary>
    /// User entity; name and password live in application properties, and the groups the user
    /// belongs to in DbStorage.Memberships, keyed by the group's EntityKey.
    /// </summary>
    public class DbUser : DbEntity, IUser, IEntityLoading<DbEntityCreationInformation>
    {
        private const string STORABLE_TYPE = nameof(IUser);

        public DbUser(DbStorage storage)
            : base(storage)
        {
        }

        public DbUser(DbStorage storage, DbEntityCreationInformation creationInformation)
            : base(storage, creationInformation)
        {
            Load(creationInformation);
        }

        /// <summary>
        /// A storage user is never privileged; privileges come with the context's token.
        /// </summary>
        public bool IsPrivileged => false;

        public string Name
        {
            get => EntityHelper.GetApplicationProperty<string>(this, nameof(Name));
            set => EntityHelper.SetApplicationProperty(this, value, nameof(Name));
        }

        public string Password
        {
            get => EntityHelper.GetApplicationProperty<string>(this, nameof(Password));
            set => EntityHelper.SetApplicationProperty(this, value, nameof(Password));
        }

        public override string StorableType => STORABLE_TYPE;

        /// <summary>
        /// Only DbUserGroup instances can be joined; the membership is written with the group, its
        /// source.
        /// </summary>
        public void AddUserGroup(IUserGroup userGroup)
        {
            if (userGroup is DbUserGroup dbUserGroup && DbStorage.Memberships.Add(dbUserGroup.EntityKey, EntityKey, false))
            {
                dbUserGroup.Set(ChangeTypes.Memberships);
            }
        }

        public override void Delete()
        {
            DbStorage.Configuration.StorageProvider.DeleteEntity(this);
        }

        /// <summary>
        /// Users are stored before the user groups that hold them.
        /// </summary>
        public override int GetDependencyOrder() => 1300;

        /// <summary>
        /// Keys are read now, groups are loaded on first enumeration. A key whose group no longer
        /// loads is dropped from all memberships.
        /// </summary>
        public IEnumerable<IUserGroup> GetUserGroups()
        {
            IEnumerable<System.Guid> entityKeys = DbStorage.Memberships.GetUserGroups(EntityKey);
            return new LazyEntityResult<IUserGroup>(
                entityKeys,
                () => DbStorage.Configuration.StorageProvider.GetUserGroups(DbStorage, entityKeys),
                x => { if (x != null) DbStorage.Memberships.RemoveUserGroup(x.Value); });
        }

        public void Load(DbEntityCreationInformation creationInformation)
        {
        }

        public bool RemoveUserGroup(IUserGroup userGroup)
        {
            return userGroup is DbUserGroup dbUserGroup && DbStorage.Memberships.Remove(dbUserGroup.EntityKey, EntityKey) &&
                   dbUserGroup.Set(ChangeTypes.Memberships);
        }

        /// <summary>
        /// A deleted entity is never written back; false is returned instead.
        /// </summary>
        public override bool Set(ChangeTypes changeTypes)
        {
            return !DbStorage.IsDeleted(EntityKey).GetValueOrDefault() && DbStorage.Configuration.StorageProvider.SetEntity(this, changeTypes);
        }
    }
}
