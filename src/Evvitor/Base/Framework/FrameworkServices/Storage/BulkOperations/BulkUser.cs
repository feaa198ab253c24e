using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;
using Evvitor.Base.Framework.FrameworkServices.Utilities;

namespace Evvitor.Base.Framework.FrameworkServices.Storage.BulkOperations
{
    /// <summary>
    /// A bulk user class.
    /// </summary>
    public class BulkUser : BulkEntity, IUser
    {
        /// <summary>
        /// The parameterless constructor serves XML deserialization and leaves BulkData unset.
        /// </summary>
        public BulkUser()
            : base()
        {

        }

        /// <summary>
        ///     Initializes a new instance of the <see cref="BulkUser"/> class.
        /// </summary>
        /// <param name="bulkData">Origin bulk instance reference.</param>
        /// <param name="name">Name of the user.</param>
        public BulkUser(BulkData bulkData, String name)
            : base(bulkData)
        {
            this.Name = name;
        }

        /// <summary>
        ///   Gets a flag indicating whether the user has special (administrative) rights to access the
        ///   underlying storage
        /// </summary>
        [XmlAttribute("IsPrivileged")]
        public bool IsPrivileged
        {
            // Bulk users are never privileged.
            get { return false; }
        }

        /// <summary>
        ///   Gets or sets the name (See:<see cref="INamedEntity.Name"/>)
        /// </summary>
        [XmlAttribute("Name")]
        public string Name
        {
            get
            {
                return this.GetApplicationProperty<String>("Name");
            }
            set
            {
                this.SetApplicationProperty(value, "Name");
            }
        }

        /// <summary>
        ///   Gets or sets password.
        /// </summary>
        [XmlAttribute("Password")]
        public string Password
        {
            get
            {
                return this.GetApplicationProperty<String>("Password");
            }
            set
            {
                this.SetApplicationProperty(value, "Password");
            }
        }

        /// <summary>
        ///   Adds a user group to this user - if not existing.
        /// </summary>
        /// <param name="userGroup">User group</param>
        public void AddUserGroup(IUserGroup userGroup)
        {
            // The cast throws for a group that is not a BulkUserGroup. Null passes the cast and
            // returns on the next check.
            BulkUserGroup bulkUserGroup = (BulkUserGroup)userGroup;
            if (userGroup == null)
            {
                return;
            }

            // A membership is added only when none exists, so repeated calls create no duplicates.
            if (this.BulkData.IsMemberOf(this, bulkUserGroup) == false)
            {
                this.BulkData.Memberships.Add(new BulkMembership() { User = this, UserGroup = bulkUserGroup });
            }
        }

        /// <summary>
        ///   Gets all user groups this user is a member of
        /// </summary>
        /// <returns>Enumeration</returns>
        public IEnumerable<IUserGroup> GetUserGroups()
        {
            return this.BulkData.GetLinkedUserGroups(this);
        }

        /// <summary>
        ///   Removes a user group from this user - if existing.
        /// </summary>
        /// <param name="userGroup">User group</param>
        /// <returns>true - removed, false = could not be removed</returns>
        public bool RemoveUserGroup(IUserGroup userGroup)
        {
            BulkUserGroup bulkUserGroup = (BulkUserGroup)userGroup;
            if (bulkUserGroup == null)
            {
                return false;
            }

            if (this.BulkData.IsMemberOf(this, bulkUserGroup) == false)
            {
                return false;
            }

            // The membership is matched by origin keys rather than by object reference.
            var membership = this.BulkData.Memberships.FirstOrDefault(
                m =>
                    m.UserKey == this.OriginKey &&
                    m.UserGroupKey == bulkUserGroup.OriginKey);
            if (membership == null)
            {
                return false;
            }

            return this.BulkData.Memberships.Remove(membership);
        }

        /// <summary>
        ///     Prepares the entity for deletion - removes user from each user group.
        /// </summary>
        internal override void PrepareDelete()
        {
            // Memberships are removed before the base cleanup. The list is copied because
            // RemoveUserGroup changes Memberships during the loop.
            foreach (var userGroup in this.GetUserGroups().ToList())
            {
                this.RemoveUserGroup(userGroup);
            }
            base.PrepareDelete();
        }
    }
}
