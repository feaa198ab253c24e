using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;
using Evvitor.Base.Framework.FrameworkServices.Storage;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Storage;

namespace Evvitor.Base.Framework.FrameworkServices.Configuration.StorageConverter
{
    /// <summary>
    /// Moves the values of the attribute named From to the attribute named To. EntityType,
    /// EntityTypeString and ItemKind narrow which entities are affected, and each filter applies
    /// only when it is set.
    /// </summary>
    public class ConvertAttribute : ConverterEntry
    {
        #region Attributes
        [XmlAttribute]
        public string EntityType { get; set; }

        [XmlAttribute]
        public string EntityTypeString { get; set; }

        [XmlAttribute]
        public string From { get; set; }

        [XmlAttribute]
        public ItemKind ItemKind
        {
            // This getter throws when ItemKindN is null. The serializer only reads it when
            // ItemKindSpecified is true, and the entity-level Run does the same.
            get => this.ItemKindN.Value;
            set => this.ItemKindN = value;
        }

        [XmlIgnore]
        public ItemKind? ItemKindN {get;set;}

        /// <summary>
        /// The serializer treats a property named with the suffix Specified as deciding whether
        /// ItemKind is written. This lets an unset kind stay null rather than becoming the first
        /// enum value.
        /// </summary>
        public bool ItemKindSpecified => this.ItemKindN.HasValue;

        [XmlAttribute]
        public string To { get; set; }
        #endregion


        #region Public Methods
        /// <summary>
        /// This converter will use entity commands to perform the configured conversion.
        /// 
        /// The method will return true if the operation completes entirely, and false
        /// if unable to execute or completed unsuccesfully (e.g. the target was not found).
        /// </summary>
        /// <param name="storage">The conversion target to run the operation on</param>
        /// <param name="options">Conversion options</param>
        /// <returns>True if succesful, false otherwise</returns>
        public override bool Run(IStorage storage, ConverterOptions options)
        {
            var support = new EntityQuerySupport();
            // The storage is asked what commands it supports. A native convert command is
            // preferred, and a search followed by per-entity conversion is the fallback.
            if (storage.Execute(support))
            {
                if (support.SupportedCommandTypes.Contains(typeof(IConvertAttributeCommand)))
                {
                    var args = new ConvertAttributeCommand(this.From, this.To)
                    {
                        EntityType = MethodHelper.GetEntityTypeFromName(this.EntityType),
                        EntityTypeString = this.EntityTypeString,
                        ItemKind = this.ItemKindN
                    };
                    // A command that succeeds but changes no entity is still reported as false.
                    return storage.Execute(args) && args.ChangedEntitiesCount > 0;
                }
                else if (support.SupportedCommandTypes.Contains(typeof(ISearchArgs)))
                {
                    return this.HandleManualSearchAndExecution(storage, options);
                }
            }
            // This is also reached when the support query itself fails, not only when neither
            // command type is supported.
            throw new InvalidOperationException("The ConvertAttribute converter on storage level can only run on storages which support either IConvertAttributeCommand or ISearchArgs");
        }

        /// <summary>
        /// This converter moves the values of the source attribute to the target attribute
        /// on the given entity.
        /// 
        /// The method will return true if the operation completes entirely, and false
        /// if unable to execute or completed unsuccesfully (e.g. the target was not found).
        /// </summary>
        /// <param name="entity">The entity to convert</param>
        /// <param name="options">Conversion options</param>
        /// <returns>True if succesful, false otherwise</returns>
        public override bool Run(IEntity entity, ConverterOptions options)
        {
            if (!string.IsNullOrWhiteSpace(this.EntityType) && !this.EntityType.Equals(StorageUtility.GetEntityType(entity).Name))
            {
                return false;
            }

            if (!string.IsNullOrWhiteSpace(this.EntityTypeString) && !this.EntityTypeString.Equals(entity.Type))
            {
                return false;
            }

            if (this.ItemKindSpecified && entity is IItem item)
            {
                if (!this.ItemKind.Equals(item.Kind))
                {
                    return false;
                }
            }

            // Every value of From is moved, including one per culture. Each value is written to To
            // under its own culture, and the source attribute is then deleted.
            IEnumerable<IAttribute> attribs = entity.GetAttributes(StorageUtility.YieldThis(this.From).ToArray());
            if (attribs.IsEmpty())
            {
                return false;
            }

            foreach (IAttribute attrib in attribs)
            {
                StorageUtility.SetAttributeValue(entity, this.To, attrib.Culture, attrib.Value);
                entity.Storage.Delete(attrib.PrimaryKey);
            }
            return true;
        }


        private bool HandleManualSearchAndExecution(IStorage storage, ConverterOptions options)
        {
            var searchArgs = new EntityQuery(
                StorageUtility.YieldThis(MethodHelper.GetEntityTypeFromName(this.EntityType)),
                this.ItemKindN.HasValue ? StorageUtility.YieldThis(this.ItemKindN.Value) : null,
                StorageUtility.YieldThis(this.EntityTypeString),
                StorageUtility.YieldThis(this.From),
                null,
                null,
                null,
                null,
                LastVersionStrategy.DetectFromRole,
                string.IsNullOrEmpty(this.EntityType)
                    ? SearchArgsFilterMode.Ignore
                    : SearchArgsFilterMode.Include,
                this.ItemKindSpecified
                    ? SearchArgsFilterMode.Include
                    : SearchArgsFilterMode.Ignore,
                string.IsNullOrEmpty(this.EntityTypeString)
                    ? SearchArgsFilterMode.Ignore
                    : SearchArgsFilterMode.Include,
                SearchArgsFilterMode.Include,
                SearchArgsFilterMode.Ignore,
                SearchArgsFilterMode.Ignore,
                true,
                PermissionType.None);

            // The search result is passed to the collection-level Run from the base class. An
            // empty result depends on how that base handles it.
            return storage.Execute(searchArgs) && searchArgs.SearchResult != null && this.Run(searchArgs.SearchResult, options);
        }
        #endregion
    }
}
