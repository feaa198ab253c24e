/*
 * Changes the Type of users to the To type, optionally only for users whose current type equals
 * From, and runs nested operations on each user it handles. Users come either from a context
 * entity (a single user, or every member of a user group) or from a storage-wide query. Both paths
 * end in PerformConversion, where Mode decides whether the type is set before the nested entries
 * run, after them, or depending on whether any nested entry reported a result.
 */
using Evvitor.Base.Framework.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Utilities;
using System;
using System.ComponentModel;
using System.Linq;
using System.Xml.Serialization;

namespace Evvitor.Base.Framework.FrameworkServices.Configuration.StorageConverter
{
    public class ConvertUser : ConverterEntry, IConverterBox
    {
        [XmlAttribute]
        public String From { get; set; }

        [XmlAttribute]
        [DefaultValue(ConversionMode.RunBeforeNestedOperations)]
        public ConversionMode Mode { get; set; }

        [XmlAttribute]
        public String To { get; set; }

        [XmlElement("AmlEntityOperation", typeof(AmlOperation))]
        [XmlElement("ConvertAttribute", typeof(ConvertAttribute))]
        [XmlElement("CustomEntityOperation", typeof(CustomOperation))]
        [XmlElement("DropAttribute", typeof(DropAttribute))]
        [XmlElement("DropUser", typeof(DropUser))]
        [XmlElement("SetAttributeValue", typeof(SetAttributeValue))]
        [XmlElement("ConvertUserGroup", typeof(ConvertUserGroup))]
        [XmlElement("SelectUser", typeof(SelectUser))]
        [XmlElement("SelectUserGroup", typeof(SelectUserGroup))]
        public SyncableLinkedList<ConverterEntry> OrderedEntries { get; } = new SyncableLinkedList<ConverterEntry>();

        /// <summary>
        /// Performs the conversion based on the given context entity.
        /// </summary>
        public override Boolean Run(IEntity context, ConverterOptions options)
        {
            // A user group is expanded by calling this overload once per member, so the From check
            // applies to each user separately. The group result is true when any member returned
            // true.
            if (!(context is IUser contextUser))
            {
                if (context is IUserGroup contextUserGroup)
                {
                    var hasAnyResult = false;
                    foreach (var user in contextUserGroup.GetUsers())
                    {
                        if (this.Run(user, options))
                        {
                            hasAnyResult = true;
                        }
                    }
                    return hasAnyResult;
                }
                return false;
            }
            if (this.From != null)
            {
                // A null user Type is compared as the empty string, so a From of "" matches users
                // that have no type.
                if (!this.From.Equals(contextUser.Type ?? String.Empty))
                {
                    return false;
                }
            }
            // Without a target type nothing happens at all; the nested entries are not run either.
            if (this.To == null)
            {
                return false;
            }
            return this.PerformConversion(contextUser, options);
        }

        /// <summary>
        /// Performs the conversion on the database items, based in the query.
        /// </summary>
        public override Boolean Run(IStorage context, ConverterOptions options)
        {
            if (this.To == null)
            {
                return false;
            }
            // Here a null From selects users of any type; otherwise the results are
            // re-filtered by type in memory.
            var userTypes = this.From?.YieldThis().ToArray();
            var selection = context.FindEntities<IUser>(null, userTypes)
                                   .Where((u) => userTypes == null || u.Type.In(userTypes));
            if (selection.IsEmpty())
            {
                return false;
            }
            var hasAnyResult = false;
            foreach (var entity in selection)
            {
                if (this.PerformConversion(entity, options))
                {
                    hasAnyResult = true;
                }
            }
            return hasAnyResult;
        }

        /// <summary>
        /// Returns true only when the type was assigned; the results of the nested entries matter
        /// only for the two conditional modes. Example: with RequireNestedOperationResults and
        /// children returning false then true, the type is set after the loop and true is returned.
        /// With NoneNestedOperationResults, the same children leave the type alone and false is
        /// returned, even though a child succeeded.
        /// </summary>
        private Boolean PerformConversion(IUser entity, ConverterOptions options)
        {
            Boolean hasAnyResult = false;
            if (this.Mode == ConversionMode.RunBeforeNestedOperations)
            {
                // Because the type is set first, the nested entries already see the user with its
                // new type.
                entity.Type = this.To;
                hasAnyResult = true;
            }

            Boolean hasOperationResult = false;
            // Every child runs in list order even after one has succeeded, so all of their side
            // effects take place.
            foreach (var child in this.OrderedEntries)
            {
                if (child.Run(entity, options))
                {
                    hasOperationResult = true;
                }
            }

            if (this.Mode == ConversionMode.RunAfterNestedOperations
                || (this.Mode == ConversionMode.RequireNestedOperationResults && hasOperationResult)
                || (this.Mode == ConversionMode.NoneNestedOperationResults && !hasOperationResult))
            {
                entity.Type = this.To;
                hasAnyResult = true;
            }
            return hasAnyResult;
        }
    }
}
