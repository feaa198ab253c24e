/*
 * Finds or creates one user and runs its nested converter entries on it. Run on a storage, it only
 * ensures the user. Run on a user group entity, it also adds the user to that group when the user
 * is not yet a member, then stores the group. PerformEnsure does the lookup and creation for both
 * paths, and RunEntries then passes the user to each nested entry in order.
 */
using System;
using System.Linq;
using System.Xml.Serialization;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Utilities;

namespace Evvitor.Base.Framework.FrameworkServices.Configuration.StorageConverter
{
    /// <summary>
    /// Makes sure a user exists: the one with OriginKey, else the one named Name (of Type),
    /// else a new one. In the context of a user group the user is made a member of it. The
    /// nested operations run on the user.
    /// </summary>
    public class EnsureUser : ConverterEntry, IConverterBox
    {
        [XmlAttribute]
        public String Name { get; set; }

        [XmlAttribute]
        public String OriginKey { get; set; }

        [XmlAttribute]
        public String Type { get; set; }

        [XmlElement("AmlEntityOperation", typeof(AmlOperation))]
        [XmlElement("ConversionGroup", typeof(ConversionGroup))]
        [XmlElement("ConvertAttribute", typeof(ConvertAttribute))]
        [XmlElement("CustomEntityOperation", typeof(CustomOperation))]
        [XmlElement("DropAttribute", typeof(DropAttribute))]
        [XmlElement("SetAttributeValue", typeof(SetAttributeValue))]
        [XmlElement("ConvertUser", typeof(ConvertUser))]
        [XmlElement("EnsureUserGroup", typeof(EnsureUserGroup))]
        public SyncableLinkedList<ConverterEntry> OrderedEntries { get; } = new SyncableLinkedList<ConverterEntry>();

        public override Boolean Run(IEntity context, ConverterOptions options)
        {
            // Any entity that is not a user group returns false before a user is looked up or
            // created.
            if (!(context is IUserGroup group))
            {
                return false;
            }

            var user = this.PerformEnsure(group.Storage);
            if (user == null)
            {
                return false;
            }

            // Membership is matched by primary key. The group is stored only when the user was
            // added, so a rerun changes nothing.
            if (!group.GetUsers().Any(u => u.PrimaryKey.Equals(user.PrimaryKey)))
            {
                group.AddUser(user);
                group.Storage.StoreWithDependencies(group);
            }

            // Nested entries run for a found user as well as a new one. Their results are ignored
            // and true is returned.
            this.RunEntries(user, options);
            return true;
        }

        public override Boolean Run(IStorage context, ConverterOptions options)
        {
            var user = this.PerformEnsure(context);
            if (user == null)
            {
                return false;
            }

            this.RunEntries(user, options);
            return true;
        }

        /// <summary>
        /// Without OriginKey and Name no user can be told apart, so none is ensured.
        /// </summary>
        private IUser PerformEnsure(IStorage storage)
        {
            if (string.IsNullOrWhiteSpace(this.OriginKey) && string.IsNullOrWhiteSpace(this.Name))
            {
                return null;
            }

            var type = this.Type ?? string.Empty;

            // A set OriginKey decides alone: if no user has it, a new user is made even when a
            // user named Name exists. Otherwise the first user whose name equals Name exactly is
            // taken. A null Type matches any type, while an empty Type matches users whose type is
            // null or empty.
            IUser user = !string.IsNullOrWhiteSpace(this.OriginKey)
                ? storage.LoadByOriginKey<IUser>(this.OriginKey)
                : storage.FindEntities<IUser>().FirstOrDefault(u => this.Name.Equals(u.Name) && (this.Type == null || type.Equals(u.Type ?? string.Empty)));

            if (user != null)
            {
                return user;
            }

            // Name is null here when only OriginKey was given, and a null Type is stored as empty.
            user = storage.CreateTransientUser(this.Name);
            user.Type = type;
            if (!string.IsNullOrWhiteSpace(this.OriginKey))
            {
                user.OriginKey = this.OriginKey;
            }

            storage.StoreWithDependencies(user);
            return user;
        }

        private void RunEntries(IUser user, ConverterOptions options)
        {
            foreach (ConverterEntry converter in this.OrderedEntries)
            {
                converter.Run(user, options);
            }
        }
    }
}
