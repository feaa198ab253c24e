/*
 * Retypes user groups: each group whose type matches From, or any group when From is null, gets
 * its type set to To, and the nested OrderedEntries run on it. Groups are reached directly,
 * through the groups of a user, or by a search of the whole storage. Mode orders the retyping
 * against the nested entries in the same way for every group. A null To stops all work and returns
 * false.
 */
namespace Evvitor.Base.Framework.FrameworkServices.Configuration.StorageConverter
{
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Xml.Serialization;

    using Evvitor.Base.Framework.Configuration;
    using Evvitor.Base.Framework.FrameworkServices.Utilities;
    using Evvitor.Base.Framework.Utilities;

    public class ConvertUserGroup : ConverterEntry, IConverterBox
    {
        [XmlAttribute]
        public string From { get; set; }

        [XmlAttribute]
        [DefaultValue(ConversionMode.RunBeforeNestedOperations)]
        public ConversionMode Mode { get; set; }

        [XmlAttribute]
        public string To { get; set; }

        /// <summary>
        /// Entries run in list order on each matched group; only these element kinds are read from
        /// XML.
        /// </summary>
        [XmlElement("AmlEntityOperation", typeof(AmlOperation)),
         XmlElement("ConvertAttribute", typeof(ConvertAttribute)),
         XmlElement("CustomEntityOperation", typeof(CustomOperation)),
         XmlElement("DropAttribute", typeof(DropAttribute)),
         XmlElement("DropUser", typeof(DropUser)),
         XmlElement("SetAttributeValue", typeof(SetAttributeValue)),
         XmlElement("ConvertUser", typeof(ConvertUser)),
         XmlElement("SelectUser", typeof(SelectUser)),
         XmlElement("SelectUserGroup", typeof(SelectUserGroup))]
        public SyncableLinkedList<ConverterEntry> OrderedEntries { get; } = new SyncableLinkedList<ConverterEntry>();

        /// <summary>
        /// A user group is checked against From and To; a user passes each of its groups back into
        /// this method and returns true if any of them converted; any other entity gives false.
        /// </summary>
        public override bool Run(IEntity context, ConverterOptions options)
        {
            if (context is IUserGroup userGroup)
            {
                if (this.From != null)
                {
                    // A group with a null type compares as the empty string, so it matches only an
                    // empty From.
                    if (!this.From.Equals(userGroup.Type ?? string.Empty))
                    {
                        return false;
                    }
                }

                if (this.To is null)
                {
                    return false;
                }

                return this.PerformConversion(userGroup, options);
            }
            else if (context is IUser user)
            {
                var result = false;
                foreach (IUserGroup childUserGroup in user.GetUserGroups())
                {
                    if (this.Run(childUserGroup, options))
                    {
                        result = true;
                    }
                }

                return result;
            }

            return false;
        }

        public override bool Run(IStorage context, ConverterOptions options)
        {
            if (this.To is null)
            {
                return false;
            }

            // Groups are found by From here, so the storage path only reaches groups of that type;
            // a null From finds groups of any type.
            IEnumerable<IUserGroup> selection = context.FindEntities<IUserGroup>(typeStringFilter: this.From is null ? null : StorageUtility.YieldThis(this.From));

            if (selection.IsEmpty())
            {
                return false;
            }

            var result = false;
            // True if at least one group's conversion reported success; every group is still
            // processed.
            foreach (IUserGroup entity in selection)
            {
                if (this.PerformConversion(entity, options))
                {
                    result = true;
                }
            }

            return result;
        }

        private bool PerformConversion(IUserGroup entity, ConverterOptions options)
        {
            var successful = false;
            // With RunBeforeNestedOperations the nested entries already see the type To.
            if (this.Mode == ConversionMode.RunBeforeNestedOperations)
            {
                entity.Type = this.To;
                successful = true;
            }

            var performedNested = false;
            foreach (ConverterEntry convEntry in this.OrderedEntries)
            {
                if (convEntry.Run(entity, options))
                {
                    performedNested = true;
                }
            }

            // RunAfterNestedOperations always retypes after the entries;
            // RequireNestedOperationResults retypes only if at least one entry returned true;
            // NoneNestedOperationResults only if none did. For example, with
            // NoneNestedOperationResults and two entries that both return false, the group is
            // retyped and true is returned.
            if (this.Mode == ConversionMode.RunAfterNestedOperations
                || this.Mode == ConversionMode.RequireNestedOperationResults & performedNested
                || this.Mode == ConversionMode.NoneNestedOperationResults && !performedNested)
            {
                entity.Type = this.To;
                successful = true;
            }

            // False means the group's type was left unchanged.
            return successful;
        }
    }
}
