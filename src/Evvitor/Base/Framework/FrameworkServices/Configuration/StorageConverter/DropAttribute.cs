/*
 * Removes attributes of one attribute type, either from a single entity or across a whole storage.
 * At storage level it first asks the storage which command types it supports. It prefers a native
 * drop-attribute command; failing that, it runs an entity query built from the same filters and
 * passes the query's result on to Run. Entity-level Run checks the entity type, type string and
 * item kind filters, then deletes each matching attribute, except calculated ones, which are
 * nulled or left alone.
 */
using System;
using System.Linq;
using System.Xml.Serialization;
using Evvitor.Base.Framework.FrameworkServices.Utilities;


namespace Evvitor.Base.Framework.FrameworkServices.Configuration.StorageConverter
{
    public class DropAttribute :
      ConverterEntry
    {
        #region Properties (4) 

        /// <summary>
        /// Name of the entity type. At storage level it is resolved through
        /// MethodHelper.GetEntityTypeFromName; at entity level it is compared with the runtime
        /// type's Name. Null or whitespace means no entity type filter.
        /// </summary>
        [XmlAttribute]
        public string EntityType { get; set; }

        /// <summary>
        /// Compared with IEntity.Type; null or whitespace disables this filter.
        /// </summary>
        [XmlAttribute]
        public string EntityTypeString { get; set; }

        /// <summary>
        /// Serialized view of ItemKindN; reading it while ItemKindN is null throws
        /// InvalidOperationException, so code checks ItemKindSpecified first.
        /// </summary>
        [XmlAttribute]
        public ItemKind ItemKind
        {
            get { return ItemKindN.Value; }
            set { ItemKindN = value; }
        }

        /// <summary>
        /// Optional item kind filter; null lets items of every kind pass.
        /// </summary>
        [XmlIgnore]
        public ItemKind? ItemKindN { get; set; }

        /// <summary>
        /// XmlSerializer writes the ItemKind attribute only when this returns true, so an unset
        /// kind is left out of the XML instead of failing on ItemKindN.Value.
        /// </summary>
        public bool ItemKindSpecified
        {
            get { return ItemKindN.HasValue; }
        }

        /// <summary>
        /// Attribute type to drop; entity-level Run does nothing when it is null or whitespace.
        /// </summary>
        [XmlAttribute]
        public string Type { get; set; }

        #endregion Properties 

        #region Methods (3) 

        // Public Methods (3) 

        /// <summary>
        /// Drops the given attributes
        /// </summary>
        /// <param name="storage"></param>
        /// <returns>true if attributes were dropped, false otherwise</returns>
        public override bool Run(IStorage storage, ConverterOptions options)
        {
            // The support query is executed first. If it fails, or lists neither
            // IDropAttributeCommand nor ISearchArgs, control falls through to the exception at the
            // end.
            FrameworkServices.Storage.EntityQuerySupport supportTest = new FrameworkServices.Storage.EntityQuerySupport();

            if (storage.Execute(supportTest))
            {
                //check if Delete is supported and use it if it is supported
                if (supportTest.SupportedCommandTypes.Contains(typeof(IDropAttributeCommand)))
                {
                    // The native command carries the same filters; it takes the nullable
                    // ItemKindN, so an unset kind is passed as null rather than read through the
                    // throwing ItemKind getter.
                    FrameworkServices.Storage.DropAttributeCommand command = new FrameworkServices.Storage.DropAttributeCommand(this.Type)
                    {
                        EntityType = FrameworkServices.Utilities.MethodHelper.GetEntityTypeFromName(this.EntityType),
                        EntityTypeString = this.EntityTypeString,
                        ItemKind = this.ItemKindN
                    };

                    // Success requires at least one changed entity, so a command that ran but
                    // matched nothing reports false.
                    return storage.Execute(command) && command.ChangedEntitiesCount > 0;
                }

                //if IDropAttributeCommand is not supported then check if ISearchArgs is supported
                else if (supportTest.SupportedCommandTypes.Contains(typeof(ISearchArgs)))
                {
                    // Fallback when the storage can search but has no drop command: find the
                    // matching entities and apply the entity-level logic to them.
                    return this.HandleManualSearchAndExecution(storage, options);
                }
            }

            // Reached both when the support query itself does not execute and when it lists
            // neither command type.
            throw new InvalidOperationException("The DropAttribute converter on storage level can only run on storages which support either IDropAttributeCommand or ISearchArgs");
        }

        /// <summary>
        /// Filters run first and any mismatch returns false before attributes are loaded. Example:
        /// EntityType "Diagram" on an entity whose runtime type Name is "Item" returns false at
        /// once.
        /// </summary>
        public override bool Run(IEntity entity, ConverterOptions options)
        {
            if (string.IsNullOrWhiteSpace(this.Type))
            {
                return false;
            }

            if (!string.IsNullOrWhiteSpace(this.EntityType))
            {
                if (!this.EntityType.Equals(entity.GetEntityType().Name))
                {
                    return false;
                }
            }

            if (!string.IsNullOrWhiteSpace(this.EntityTypeString))
            {
                if (!this.EntityTypeString.Equals(entity.Type))
                {
                    return false;
                }
            }

            // The kind filter only applies to IItem entities; a non-item entity passes even when a
            // kind is configured.
            if (this.ItemKindSpecified)
            {
                if (entity is IItem item)
                {
                    if (!this.ItemKind.Equals(item.Kind))
                    {
                        return false;
                    }
                }
            }

            // Yield: string items are returned
           var attributes = entity.GetAttributes(this.Type.YieldThis().ToArray()).ToList();
            // No attribute of Type on this entity means nothing to drop, so false.
            if (attributes.IsEmpty())
            {
                return false;
            }

            // A proxy is unwrapped to its origin attribute only for the calculated-attribute test;
            // the value write and the delete still use the proxy's own Value and PrimaryKey.
            foreach (var attribute in attributes)
            {
                // Calculated attributes must not be deleted, but nulled
                // We cannot use TryGetOriginAttribute, because that must be applied to an attribute the dynamic attribute proxy does not provide
                if (((attribute as FrameworkServices.Storage.ApplicationLayer.AttributeProxy)?.OriginAttribute ?? attribute) is FrameworkServices.Storage.ApplicationLayer.CalculatedAttribute calculatedAttribute)
                {
                    // If this is a calculated attribute, we assume it is read-only and there is nothing else to do.
                    // However very rarely calculated attributes are also manually editable and in that case they will be nulled.
                    if (calculatedAttribute.CanWrite)
                    {
                        // A writable calculated attribute is cleared rather than deleted; a
                        // read-only one is left untouched.
                        attribute.Value = null;
                    }
                }
                else
                {
                    // Ordinary attributes are removed from the entity's storage by primary key.
                    entity.Storage.Delete(attribute.PrimaryKey);
                }
            }

            // True once matching attributes were found, even if all were read-only calculated ones
            // and nothing changed.
            return true;
        }
        #region Private Methods 

        /// <summary>
        /// Builds an EntityQuery whose filter modes mirror the entity-level checks: each filter is
        /// Include only when its property is set, otherwise Ignore.
        /// </summary>
        private bool HandleManualSearchAndExecution(IStorage storage, ConverterOptions options)
        {
            // Resolved even when EntityType is empty; entityTypeFilterMode below is then Ignore.
            var entityType = FrameworkServices.Utilities.MethodHelper.GetEntityTypeFromName(this.EntityType).YieldThis();
            var lookupData = new FrameworkServices.Storage.EntityQuery(entityTypeFilter: entityType,
                itemKindFilter: this.ItemKindN?.YieldThis(),
                // entityTypeStrings:
                this.EntityTypeString.YieldThis(),
                attributeTypeStringFilter: this.Type.YieldThis(),
                cultureFilter: null, searchPattern: null,
                lastVersionStrategy: Evvitor.Base.Framework.Storage.LastVersionStrategy.DetectFromRole,
                entityTypeFilterMode: (String.IsNullOrEmpty(this.EntityType) ? SearchArgsFilterMode.Ignore : SearchArgsFilterMode.Include),
                itemKindFilterMode: (ItemKindSpecified ? SearchArgsFilterMode.Include : SearchArgsFilterMode.Ignore),
                typeStringFilterMode: (String.IsNullOrEmpty(this.EntityTypeString) ? SearchArgsFilterMode.Ignore : SearchArgsFilterMode.Include),
                cultureFilterMode: SearchArgsFilterMode.Include,
                searchPatternMode: SearchArgsFilterMode.Ignore,
                permissionType: PermissionType.None);

            // A failed execution or a null SearchResult yields false without running anything;
            // otherwise Run on the search result decides.
            return storage.Execute(lookupData) && (lookupData.SearchResult != null) && this.Run(lookupData.SearchResult, options);
        }
        #endregion Private Methods 
        #endregion Methods 
    }
}
