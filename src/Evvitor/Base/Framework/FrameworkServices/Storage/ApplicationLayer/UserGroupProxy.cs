/*
 * Wraps a stored user group. UserProxy arguments are unwrapped before they reach the origin group,
 * and returned users are wrapped in new proxies. Every type or membership change is followed by
 * CreateAttributes on this proxy so that its attributes reflect the change.
 */
namespace Evvitor.Base.Framework.FrameworkServices.Storage.ApplicationLayer
{
    using Evvitor.Base.Framework.FrameworkServices.Utilities;
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Linq;

    [DebuggerDisplay("EntityProxy Name={Name}")]
    internal class UserGroupProxy : EntityProxy, IUserGroup
    {
        internal UserGroupProxy(ApplicationLayerStorage storage, IUserGroup userGroup)
            : base(storage, userGroup)
        {
            this.OriginUserGroup = userGroup;
        }

        /// <summary>Gets or sets the Type.</summary>
        public override string? Type
        {
            get => this.OriginUserGroup.Type;
            set => this.TrySet(() => this.Type, () =>
            {
                if (value != null && value.Length >= 255)
                {
                    // Thrown before the transaction scope opens, so a rejected type changes
                    // nothing.
                    throw new ApplicationException("The type cannot be longer than 255 characters!");
                }

                // The type, entity type and attributes change within one scope, and Commit is
                // reached only if all three steps succeed.
                using (var transaction = new TransactionScope(this._storage))
                {
                    // Read before the type is overwritten; a blank previous type is passed on as a
                    // new type.
                    var isTypeNew = string.IsNullOrWhiteSpace(this.OriginUserGroup.Type);
                    this.OriginUserGroup.Type = value;
                    this._entityType = MethodHelper.FindEntityType(this._storage.Context.Method, this.OriginUserGroup);
                    this._storage.CreateAttributes(this, isTypeNew);
                    transaction.Commit();
                }
            });
        }

        internal IUserGroup OriginUserGroup { get; }

        public void AddUser(IUser user)
        {
            this.OriginUserGroup.AddUser(user is UserProxy up ? up.OriginUser : user);
            this._storage.CreateAttributes(this);
        }

        /// <summary>
        /// Select is deferred, so each enumeration wraps every user in a new UserProxy.
        /// </summary>
        public IEnumerable<IUser> GetUsers() => this.OriginUserGroup.GetUsers().Select(user => new UserProxy(this._storage, user));

        public bool RemoveUser(IUser user)
        {
            // Attributes are refreshed after the user is removed, so they reflect the new
            // membership.
            var removed = this.OriginUserGroup.RemoveUser(user is UserProxy up ? up.OriginUser : user);
            this._storage.CreateAttributes(this);
            return removed;
        }
    }
}
