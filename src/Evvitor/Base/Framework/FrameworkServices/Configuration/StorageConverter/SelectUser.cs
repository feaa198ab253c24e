/*
 * Selects users by type, name and an attribute condition, and runs nested entries on each match.
 * The candidates are a context user, the members of a context user group, or every user in the
 * storage. FilterSelection narrows them lazily, and Evaluate either reports whether any user
 * remains or applies all nested entries to each one.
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
    public class SelectUser : ConverterEntry, IConverterBox
    {
        [XmlAttribute]
        public String AttributeType { get; set; }

        [XmlAttribute]
        public String AttributeValue { get; set; }

        [XmlAttribute]
        public String Name { get; set; }

        [XmlAttribute]
        public String Type { get; set; }

        [XmlElement("AmlEntityOperation", typeof(AmlOperation))]
        [XmlElement("ConversionGroup", typeof(ConversionGroup))]
        [XmlElement("ConvertAttribute", typeof(ConvertAttribute))]
        [XmlElement("CustomEntityOperation", typeof(CustomOperation))]
        [XmlElement("DropAttribute", typeof(DropAttribute))]
        [XmlElement("DropUser", typeof(DropUser))]
        [XmlElement("SetAttributeValue", typeof(SetAttributeValue))]
        [XmlElement("ConvertUser", typeof(ConvertUser))]
        [XmlElement("EnsureUserGroup", typeof(EnsureUserGroup))]
        public SyncableLinkedList<ConverterEntry> OrderedEntries { get; } = new SyncableLinkedList<ConverterEntry>();

        /// <summary>
        /// Performs the conversion based on the given context entity.
        /// </summary>
        public override Boolean Run(IEntity context, ConverterOptions options)
        {
            IEnumerable<IUser> selection = null;
            switch (context)
            {
                case IUser users: selection = users.YieldThis(); break;
                case IUserGroup groups: selection = groups.GetUsers(); break;
            }
            // Any context that is neither a user nor a user group selects nothing and returns
            // false.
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
            // Unlike the entity overload, an empty storage result is not rejected here; Evaluate
            // returns false for it.
            IEnumerable<IUser> selection = context.FindEntities<IUser>();
            selection = this.FilterSelection(selection);
            return this.Evaluate(selection, options);
        }

        /// <summary>
        /// With no nested entries, this is a test that is true when at least one user passed the
        /// filter. Otherwise every entry runs on every user, in list order for each user, and any
        /// run that returns true makes the result true.
        /// </summary>
        private Boolean Evaluate(IEnumerable<IUser> selection, ConverterOptions options)
        {
            if (this.OrderedEntries.Count() == 0)
            {
                return selection.Count() > 0;
            }
            Boolean hasAnyResult = false;
            foreach (var entity in selection)
            {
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

        /// <summary>
        /// The filter is lazy and runs when Evaluate enumerates the result. Each set property must
        /// match, and a null property imposes no condition; a null user Type is compared as the
        /// empty string, and AttributeValue is ignored when AttributeType is null. Because
        /// &amp;&amp; binds tighter than ||, the attribute check passes when the user has no
        /// attribute of that type and AttributeValue is null, or when AttributeValue is set and one
        /// of those attributes, formatted as text, equals it. Example: AttributeType "Status" with
        /// no AttributeValue keeps only users without any Status attribute.
        /// </summary>
        private IEnumerable<IUser> FilterSelection(IEnumerable<IUser> selection)
        {
            return selection.Select((entity) => new { entity, attributes = entity.GetAttributes(this.AttributeType.YieldThis()) })
                            .Where((a) => (this.Type == null || this.Type.Equals(a.entity.Type ?? String.Empty))
                                          && (this.AttributeType == null
                                              || a.attributes.IsEmpty() && this.AttributeValue == null
                                              || (this.AttributeValue != null && a.attributes.Any((y) => this.AttributeValue.Equals($"{y.Value}"))))
                                          && (this.Name == null || this.Name.Equals(a.entity.Name)))
                            .Select((a) => a.entity);
        }
    }
}
