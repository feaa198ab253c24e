using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;

namespace Evvitor.Base.Framework.FrameworkServices.Storage.BulkOperations
{
    /// <summary>
    /// A bulk user group class.
    /// </summary>
    public class BulkUserGroup : BulkEntity, IUserGroup
    {
        /// <summary>
        /// The parameterless constructor serves XML deserialization and leaves BulkData unset.
        /// </summary>
        public BulkUserGroup()
            : base()
        {

        }

        /// <summary>
        /// Initializes a new instance of the <see cref="BulkUserGroup"/> class.
        /// </summary>
        /// <param name="bulkData">The bulk data.</param>
        public BulkUserGroup(BulkData bulkData)
            : base(bulkData)
        {

        }

        /// <summary>
        ///   Adds a user to this user group - if not existing.
        /// </summary>
        /// <param name="user">User</param>
        public void AddUser(IUser user)
        {
            // The cast throws for a user that is not a BulkUser, and null returns without change.
            BulkUser bulkUser = (BulkUser)user;
            if (bulkUser == null)
            {
                return;
            }

            // A membership is added only when none exists, so repeated calls create no duplicates.
            if (this.BulkData.IsMemberOf(bulkUser, this) == false)
            {
                this.BulkData.Memberships.Add(new BulkMembership() { UserGroup = this, User = bulkUser });
            }
        }

        /// <summary>
        ///   Gets all users of this user group
        /// </summary>
        /// <returns>Enumeration</returns>
        public IEnumerable<IUser> GetUsers()
        {
            return this.BulkData.GetLinkedUsers(this);
        }

        /// <summary>
        ///   Removes a user from this user group - if existing.
        /// </summary>
        /// <param name="user">User</param>
        /// <returns>true - removed, false = could not be removed</returns>
        public bool RemoveUser(IUser user)
        {
            BulkUser bulkUser = (BulkUser)user;
            if (bulkUser == null)
            {
                return false;
            }

            if (this.BulkData.IsMemberOf(bulkUser, this) == false)
            {
                return false;
            }

            // The membership is matched by origin keys rather than by object reference.
            var membership = this.BulkData.Memberships.FirstOrDefault(
                m =>
                    m.UserGroupKey == this.OriginKey &&
                    m.UserKey == bulkUser.OriginKey);
            if (membership == null)
            {
                return false;
            }

            return this.BulkData.Memberships.Remove(membership);
        } 
        
        /// <summary>
        ///     Prepares the entity for deletion - removes user groups from user.
        /// </summary>
        internal override void PrepareDelete()
        {
            // Memberships are removed before the base cleanup. The list is copied because
            // RemoveUser changes Memberships during the loop.
            foreach (var user in this.GetUsers().ToList())
            {
                this.RemoveUser(user);
            }
            base.PrepareDelete();
        }
    }
}
