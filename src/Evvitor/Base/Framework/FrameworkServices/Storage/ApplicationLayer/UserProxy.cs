/*
 * Wraps a stored user in the same way UserGroupProxy wraps groups. Proxy arguments are unwrapped,
 * returned groups are wrapped, and changes to the name, password, type or groups are followed by
 * CreateAttributes on this proxy. The Name and Password setters write directly rather than through
 * TrySet. The type change runs inside a TransactionScope that commits only after attributes are
 * recreated.
 */
namespace Evvitor.Base.Framework.FrameworkServices.Storage.ApplicationLayer
{
    using Evvitor.Base.Framework.FrameworkServices.Utilities;
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Linq;

    [DebuggerDisplay("UserProxy Name={" + nameof(Name) + "}")]
    internal class UserProxy : EntityProxy, IUser
    {
        internal UserProxy(ApplicationLayerStorage storage, IUser user)
            : base(storage, user)
        {
            this.OriginUser = user;
        }

        public bool IsPrivileged => this.OriginUser.IsPrivileged;

        /// <summary>Gets or sets the Name.</summary>
        public string Name
        {
            get => this.OriginUser.Name;
            set
            {
                // The name is stored before attributes are recreated, so any attribute built from
                // it sees the new value.
                this.OriginUser.Name = value;
                this._storage.CreateAttributes(this);
            }
        }

        /// <summary>Gets or sets the Password.</summary>
        public string Password
        {
            get => this.OriginUser.Password;
            set
            {
                // Only the hash that UserUtility produces from this user and the given value is
                // stored. After this setter, the getter returns that hashed form, not the plain
                // text passed in.
                this.OriginUser.Password = UserUtility.GetHashedPassword(this, value);
                this._storage.CreateAttributes(this);
            }
        }

        /// <summary>Gets or sets the Type.</summary>
        public override string? Type
        {
            get => this.OriginUser.Type;
            set => this.TrySet(() => this.Type, () =>
            {
                if (value != null && value.Length >= 255)
                {
                    // Thrown before the scope opens, so the user stays unchanged.
                    throw new ApplicationException("The type cannot be longer than 255 characters!");
                }

                using (var transaction = new TransactionScope(this._storage))
                {
                    // Read before the type is overwritten; a blank previous type is passed on as a
                    // new type.
                    var isTypeNew = string.IsNullOrWhiteSpace(this.OriginUser.Type);
                    this.OriginUser.Type = value;
                    this._entityType = MethodHelper.FindEntityType(this._storage.Context.Method, this.OriginUser);
                    this._storage.CreateAttributes(this, isTypeNew);
                    transaction.Commit();
                }
            });
        }

        internal IUser OriginUser { get; }

        public void AddUserGroup(IUserGroup userGroup)
        {
            // A UserGroupProxy is unwrapped to its origin group so the stored user links only
            // origin objects.
            this.OriginUser.AddUserGroup(userGroup is UserGroupProxy up ? up.OriginUserGroup : userGroup);
            this._storage.CreateAttributes(this);
        }

        /// <summary>
        /// Select is deferred, so each enumeration wraps every group in a new UserGroupProxy.
        /// </summary>
        public IEnumerable<IUserGroup> GetUserGroups() => this.OriginUser.GetUserGroups().Select(group => new UserGroupProxy(this._storage, group));

        public bool RemoveUserGroup(IUserGroup userGroup)
        {
            // Attributes are refreshed after the group is removed, so they reflect the new
            // membership.
            var removed = this.OriginUser.RemoveUserGroup(userGroup is UserGroupProxy up ? up.OriginUserGroup : userGroup);
            this._storage.CreateAttributes(this);
            return removed;
        }
    }
}
