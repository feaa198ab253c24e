/*
 * Picks a set of user groups from the context, narrows it by Type and attribute value, then runs
 * each nested entry on each remaining group. The entity overload starts from a user's groups or
 * from the group itself, and the storage overload from every stored group; both pass through
 * FilterSelection and then Evaluate. FilterSelection only builds a deferred LINQ query, so the
 * filtering and attribute lookups happen while Evaluate enumerates. Evaluate reports true when any
 * nested entry reports a result, or, with no nested entries, when any group passes the filter.
 */
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Utilities;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;

namespace Evvitor.Base.Framework.FrameworkServices.Configuration.StorageConverter
{
    /// <summary>
    /// Selects user groups from a user's groups, from the group itself, or from all groups in
    /// storage, filtered by Type and an attribute condition.
    /// </summary>
    public class SelectUserGroup : ConverterEntry, IConverterBox
    {
        /// <summary>
        /// Paired with AttributeValue in FilterSelection; when this is null the attribute condition
        /// is skipped entirely.
        /// </summary>
        [XmlAttribute]
        public String AttributeType { get; set; }

        [XmlAttribute]
        public String AttributeValue { get; set; }

        /// <summary>
        /// Compared exactly with the group's type; null here accepts groups of any type.
        /// </summary>
        [XmlAttribute]
        public String Type { get; set; }

        /// <summary>
        /// Nested entries run in list order, each on the group being evaluated, and a
        /// SelectUserGroup may appear among its own entries.
        /// </summary>
        [XmlElement("AmlEntityOperation", typeof(AmlOperation))]
        [XmlElement("ConversionGroup", typeof(ConversionGroup))]
        [XmlElement("ConvertAttribute", typeof(ConvertAttribute))]
        [XmlElement("CustomEntityOperation", typeof(CustomOperation))]
        [XmlElement("DropAttribute", typeof(DropAttribute))]
        [XmlElement("DropUser", typeof(DropUser))]
        [XmlElement("SetAttributeValue", typeof(SetAttributeValue))]
        [XmlElement("ConvertUser", typeof(ConvertUser))]
        [XmlElement("ConvertUserGroup", typeof(ConvertUserGroup))]
        [XmlElement("SelectUserGroup", typeof(SelectUserGroup))]
        [XmlElement("EnsureUser", typeof(EnsureUser))]
        public SyncableLinkedList<ConverterEntry> OrderedEntries { get; } = new SyncableLinkedList<ConverterEntry>();

        /// <summary>
        /// Performs the conversion based on the given context entity.
        /// </summary>
        public override Boolean Run(IEntity context, ConverterOptions options)
        {
            IEnumerable<IUserGroup> selection = null;
            // Any context other than a user or a group leaves selection null, so the entry reports
            // no result without filtering.
            switch (context)
            {
                // A user context selects the groups that user belongs to, not the user.
                case IUser user: selection = user.GetUserGroups(); break;
                case IUserGroup groups: selection = groups.YieldThis(); break;
            }
            if (selection == null)
            {
                return false;
            }
            selection = this.FilterSelection(selection);
            return this.Evaluate(selection, options);
        }

        /// <summary>
        /// Performs the conversion on the database items, based in the query.
        /// </summary>
        public override Boolean Run(IStorage context, ConverterOptions options)
        {
            // Unlike the entity overload, an empty storage result is not checked here and still
            // reaches Evaluate, which then returns false.
            IEnumerable<IUserGroup> selection = context.FindEntities<IUserGroup>();
            selection = this.FilterSelection(selection);
            return this.Evaluate(selection, options);
        }

        private Boolean Evaluate(IEnumerable<IUserGroup> selection, ConverterOptions options)
        {
            // With no nested entries this is a pure test: true if at least one group passes the
            // filter.
            if (this.OrderedEntries.Count() == 0)
            {
                return selection.Count() > 0;
            }
            Boolean hasAnyResult = false;
            foreach (var entity in selection)
            {
                // A false result does not stop later entries or groups, so every entry runs on
                // every selected group.
                foreach (var e in this.OrderedEntries)
                {
                    if (e.Run(entity, options))
                    {
                        hasAnyResult = true;
                    }
                }
            }
            return hasAnyResult;
        }

        private IEnumerable<IUserGroup> FilterSelection(IEnumerable<IUserGroup> selection)
        {
            // The same attribute rules as SelectUser, but without a name filter: with
            // AttributeValue null, only groups lacking that attribute type pass.
            return selection.Select((entity) => new { entity, attributes = entity.GetAttributes(this.AttributeType.YieldThis()) })
                            .Where((a) => (this.Type == null || this.Type.Equals(a.entity.Type ?? String.Empty))
                                          && (this.AttributeType == null
                                              || a.attributes.IsEmpty() && this.AttributeValue == null
                                              || (this.AttributeValue != null && a.attributes.Any((y) => this.AttributeValue.Equals($"{y.Value}")))))
                            .Select((a) => a.entity);
        }
    }
}
