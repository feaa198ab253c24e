/*
 * Selects users from one entity or a whole storage, runs the nested converter entries on each, and
 * deletes a user when Mode and the nested results allow it. Run(IEntity) takes the context user
 * itself or a group's users, and Run(IStorage) takes every user of the storage. Both hand the
 * selection to Drop, which filters it and calls PerformDrop per user; the result is true when at
 * least one user was deleted.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Xml.Serialization;
using Evvitor.Base.Framework.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Utilities;

namespace Evvitor.Base.Framework.FrameworkServices.Configuration.StorageConverter
{
    /// <summary>
    /// Deletes users: the context user, the members of a context user group, or all users of the
    /// storage, filtered by Type and Name. Like DropItem, Mode decides whether the drop depends on
    /// the nested operations run on each user before.
    /// </summary>
    public class DropUser : ConverterEntry, IConverterBox
    {
        public DropUser()
        {
            // Matches the DefaultValue below, so XML serialization leaves Mode out when it is
            // unchanged.
            Mode = ConversionMode.RunAfterNestedOperations;
        }

        [XmlAttribute]
        [DefaultValue(ConversionMode.RunAfterNestedOperations)]
        public ConversionMode Mode { get; set; }

        [XmlAttribute]
        public String Name { get; set; }

        [XmlAttribute]
        public String Type { get; set; }

        /// <summary>
        /// Each listed element name maps to one entry type; the entries run on every matched user
        /// in list order.
        /// </summary>
        [XmlElement("AmlEntityOperation", typeof(AmlOperation))]
        [XmlElement("ConversionGroup", typeof(ConversionGroup))]
        [XmlElement("ConvertAttribute", typeof(ConvertAttribute))]
        [XmlElement("CustomEntityOperation", typeof(CustomOperation))]
        [XmlElement("DropAttribute", typeof(DropAttribute))]
        [XmlElement("SetAttributeValue", typeof(SetAttributeValue))]
        public SyncableLinkedList<ConverterEntry> OrderedEntries { get; } = new SyncableLinkedList<ConverterEntry>();

        public override Boolean Run(IEntity context, ConverterOptions options)
        {
            IEnumerable<IUser> selection;
            switch (context)
            {
                case IUser user: selection = user.YieldThis(); break;
                case IUserGroup group: selection = group.GetUsers(); break;
                // Any other entity has no users to select, so nothing is changed and false is
                // returned.
                default: return false;
            }

            return this.Drop(selection, options);
        }

        public override Boolean Run(IStorage context, ConverterOptions options)
        {
            return this.Drop(context.FindEntities<IUser>(), options);
        }

        private Boolean Drop(IEnumerable<IUser> selection, ConverterOptions options)
        {
            // A null Type or Name matches every user; a null user type is compared as the empty
            // string. The list is taken before any user is deleted.
            var matchingUsers = selection.Where(u => u != null
                                                     && (this.Type == null || this.Type.Equals(u.Type ?? String.Empty))
                                                     && (this.Name == null || this.Name.Equals(u.Name)))
                                         .ToList();

            Boolean ret = false;
            // The loop does not stop at the first deletion; every matched user is tried.
            foreach (var user in matchingUsers)
            {
                if (this.PerformDrop(user, options))
                {
                    ret = true;
                }
            }

            return ret;
        }

        private Boolean PerformDrop(IUser user, ConverterOptions options)
        {
            Boolean conversionDone = false;

            foreach (var innerEntry in this.OrderedEntries)
            {
                // Every nested entry runs whatever the earlier ones returned; one true result is
                // enough to set conversionDone.
                if (innerEntry.Run(user, options))
                {
                    conversionDone = true;
                }
            }

            // The two Run modes delete unconditionally, with the nested entries already run in
            // both. With no nested entries conversionDone stays false, so
            // RequireNestedOperationResults never deletes and NoneNestedOperationResults always
            // does.
            if (Mode.In(new[] { ConversionMode.RunAfterNestedOperations, ConversionMode.RunBeforeNestedOperations })
                || (Mode == ConversionMode.RequireNestedOperationResults && conversionDone)
                || (Mode == ConversionMode.NoneNestedOperationResults && !conversionDone))
            {
                // The delete goes through the user's own storage, not a storage passed in by the
                // caller.
                user.Storage.Delete(new IEntity[] { user });
                return true;
            }

            return false;
        }
    }
}
