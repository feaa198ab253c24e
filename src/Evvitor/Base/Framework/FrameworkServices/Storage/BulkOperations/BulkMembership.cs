using System;
using System.Xml.Serialization;

namespace Evvitor.Base.Framework.FrameworkServices.Storage.BulkOperations
{
    /// <summary>
    /// Serializes a user-group membership as two origin-key attributes. User and UserGroup must be
    /// set before the membership is written.
    /// </summary>
    public class BulkMembership
    {
        /// <summary>
        /// Gets or sets the user.
        /// </summary>
        /// <value>
        /// The user.
        /// </value>
        [XmlIgnore]
        public BulkUser User { get; set; }

        /// <summary>
        /// Gets or sets the user group.
        /// </summary>
        /// <value>
        /// The user group.
        /// </value>
        [XmlIgnore]
        public BulkUserGroup UserGroup { get; set; }

        /// <summary>
        /// Gets the user group key.
        /// </summary>
        /// <value>
        /// The user group key.
        /// </value>
        [XmlAttribute("UserGroupKey")]
        public string UserGroupKey
        {
            get
            {
                // The key is read from the linked group on every get, so it always reflects that
                // group's current origin key.
                return this.UserGroup.OriginKey;
            }
            set
            {
                // The setter throws, so this attribute can be written but not read back through
                // XML deserialization.
                throw new NotSupportedException();
            }
        }

        /// <summary>
        /// Gets the user key.
        /// </summary>
        /// <value>
        /// The user key.
        /// </value>
        [XmlAttribute("UserKey")]
        public string UserKey
        {
            get
            {
                return this.User.OriginKey;
            }
            set
            {
                throw new NotSupportedException();
            }
        }
    }
}
