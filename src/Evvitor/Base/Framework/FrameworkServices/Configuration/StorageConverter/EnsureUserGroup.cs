/*
 * Finds or creates one user group and runs its nested converter entries on it, mirroring
 * EnsureUser with the roles swapped. Run on a storage, it only ensures the group. Run on a user
 * entity, it also adds the group to that user's groups when missing and stores the user, not the
 * group.
 */
using System;
using System.Linq;
using System.Xml.Serialization;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Utilities;

namespace Evvitor.Base.Framework.FrameworkServices.Configuration.StorageConverter
{
    /// <summary>
    /// Makes sure a user group exists: the one with OriginKey, else the first one of Type, else
    /// a new one. In the context of a user the user is made a member of it. The nested
    /// operations run on the group.
    /// </summary>
    public class EnsureUserGroup : ConverterEntry, IConverterBox
    {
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
        [XmlElement("ConvertUserGroup", typeof(ConvertUserGroup))]
        [XmlElement("EnsureUser", typeof(EnsureUser))]
        public SyncableLinkedList<ConverterEntry> OrderedEntries { get; } = new SyncableLinkedList<ConverterEntry>();

        public override Boolean Run(IEntity context, ConverterOptions options)
        {
            // Any entity that is not a user returns false with nothing ensured.
            if (!(context is IUser user))
            {
                return false;
            }

            var group = this.PerformEnsure(user.Storage);
            if (group == null)
            {
                return false;
            }

            // Membership is matched by primary key. The user is stored only when the group was
            // added.
            if (!user.GetUserGroups().Any(g => g.PrimaryKey.Equals(group.PrimaryKey)))
            {
                user.AddUserGroup(group);
                user.Storage.StoreWithDependencies(user);
            }

            this.RunEntries(group, options);
            return true;
        }

        public override Boolean Run(IStorage context, ConverterOptions options)
        {
            var group = this.PerformEnsure(context);
            if (group == null)
            {
                return false;
            }

            this.RunEntries(group, options);
            return true;
        }

        /// <summary>
        /// Without OriginKey and Type no group can be told apart, so none is ensured.
        /// </summary>
        private IUserGroup PerformEnsure(IStorage storage)
        {
            // Unlike EnsureUser's Name check, an empty Type is not treated as blank here. With
            // Type empty and no OriginKey, the first group whose type is null or empty is ensured.
            if (string.IsNullOrWhiteSpace(this.OriginKey) && this.Type == null)
            {
                return null;
            }

            var type = this.Type ?? string.Empty;

            IUserGroup group = !string.IsNullOrWhiteSpace(this.OriginKey)
                ? storage.LoadByOriginKey<IUserGroup>(this.OriginKey)
                : storage.FindEntities<IUserGroup>().FirstOrDefault(g => type.Equals(g.Type ?? string.Empty));

            if (group != null)
            {
                return group;
            }

            // New groups get no name, and a null Type is stored as empty. The group is stored
            // before any nested entry runs on it.
            group = storage.CreateTransientUserGroup();
            group.Type = type;
            if (!string.IsNullOrWhiteSpace(this.OriginKey))
            {
                group.OriginKey = this.OriginKey;
            }

            storage.StoreWithDependencies(group);
            return group;
        }

        private void RunEntries(IUserGroup group, ConverterOptions options)
        {
            foreach (ConverterEntry converter in this.OrderedEntries)
            {
                // Each nested entry runs on the group, and the results are ignored. Both Run
                // overloads return true once a group exists.
                converter.Run(group, options);
            }
        }
    }
}
