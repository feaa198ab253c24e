/*
 * Creates selection values from customization entities and merges duplicate ones. Configure
 * creates the value once for each listed attribute type, or once without a type, and then marks
 * the entity not deletable. CanConsolidateInternal requires the master to have an AT_ID.
 * ConsolidateInternal points stored attribute values from each slave's value name to the master's,
 * merges the slaves' attribute-type lists into the master, and deletes the merged slaves inside
 * one transaction.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Evvitor.Base.Framework.Method;
using Evvitor.Base.Framework.Services.ContextService;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Utilities;

namespace Evvitor.Base.Framework.Services.Customizations
{
    public class CreateSelectionValueCustomization : ConfigCustomizationBase
    {
        private const string TYPE = "OTX_CUSTOMIZATION_CREATE_SELECTIONVALUE";

        /// <summary>
        /// Depends on the single- and multi-selection attribute customization types that the
        /// created values belong to.
        /// </summary>
        public override HashSet<string> DependsOn { get; } = new HashSet<string>() { "OTX_CUSTOMIZATION_CREATE_ATTRIBUTE_SELECTIONVALUE", "OTX_CUSTOMIZATION_CREATE_ATTRIBUTE_MULTISELECTIONVALUE" };

        public override string ConfigurationEntityType
        {
            get
            {
                return TYPE;
            }
        }

        /// <summary>
        /// Replaces the slave value name with the master's in the entity's attributes of the given
        /// types, and returns at once when the entity type has none of them. A single string is
        /// replaced only on an exact, case-sensitive match. For an array, the element at the index
        /// found by TryGetIndex is replaced in a copy, and the copy is assigned back to Value.
        /// </summary>
        private static void ConvertEntity(IEntity entity, IEntityType entityType, string masterSelectionValueName, string slaveSelectionValueName, string[] slaveAttributeTypes)
        {
            var attributeTypes = entityType.AttributeTypes.TryGetValues(slaveAttributeTypes);

            if (attributeTypes.IsEmpty())
            {
                return;
            }

            foreach (var attribute in entity.GetAttributes(attributeTypes.Select(x => x.Key)))
            {
                if ((attribute.Value as string) is string value && value == slaveSelectionValueName)
                {
                    attribute.Value = masterSelectionValueName;

                    continue;
                }

                if ((attribute.Value as string[]) is string[] arrayValue && arrayValue.TryGetIndex(slaveSelectionValueName, out int index))
                {
                    var newValues = arrayValue.ToArray();
                    newValues[index] = masterSelectionValueName;
                    attribute.Value = newValues;

                    continue;
                }
            }
        }

        private static string[] GetAttributeTypes(IEntity entity)
        {
            // A missing attribute gives an empty array instead of null.
            return StorageUtility.GetAttributeValue<string[]>(entity, "ATX_VALID_FOR_ATTRIBUTE_TYPES", CultureInfo.InvariantCulture) ?? Array.Empty<string>();
        }

        /// <summary>
        /// An AT_ID of " color " gives AVTX_CUSTOM_COLOR, and a blank or missing AT_ID gives null.
        /// </summary>
        private static string GetSelectionValueName(IEntity entity)
        {
            string identifier;

            if (string.IsNullOrWhiteSpace(identifier = StorageUtility.GetAttributeValue<string>(entity, "AT_ID", CultureInfo.InvariantCulture)?.Trim()))
            {
                return null;
            }

            return "AVTX_CUSTOM_" + identifier.ToUpper();
        }

        public override bool Configure(IContext context, IEntity entity)
        {
            try
            {
                if (context == null || entity == null || !StringComparer.OrdinalIgnoreCase.Equals(ConfigurationEntityType, entity.Type))
                {
                    return false;
                }

                string identifier = StorageUtility.GetAttributeValue<string>(entity, "AT_ID", CultureInfo.InvariantCulture)?.Trim();

                string[] validForAttributeTypes = StorageUtility.GetAttributeValue<string[]>(entity, "ATX_VALID_FOR_ATTRIBUTE_TYPES", CultureInfo.InvariantCulture);

                // Values are created per attribute type only when the list is non-empty and the
                // enabled flag is set; otherwise a single value is created without an attribute
                // type.
                bool hasAttributeTypeValidation = validForAttributeTypes.IsNotEmpty() && StorageUtility.GetAttributeValue<bool>(entity, "ATX_SELECTIONVALUE_CUSTOMIZATION_ENABLED", CultureInfo.InvariantCulture);

                if (hasAttributeTypeValidation)
                {
                    foreach (var validForAttributeType in validForAttributeTypes)
                    {
                        CustomizationUtility.CreateSelectionValue(this, context, validForAttributeType, identifier, CustomizationUtility.GetNames(this, entity), CustomizationUtility.GetDescriptions(this, entity), "custom" + identifier.ToPascalCase());
                    }
                }
                else
                {
                    CustomizationUtility.CreateSelectionValue(this, context, identifier, CustomizationUtility.GetNames(this, entity), CustomizationUtility.GetDescriptions(this, entity), "custom" + identifier.ToPascalCase());
                }

                // Marks the entity as not deletable once its value has been created.
                StorageUtility.SetAttributeValue(entity, "application/x-attribute.is-not-deletable", CultureInfo.InvariantCulture, true);

                return true;
            }
            catch (Exception ex)
            {
                LoggingUtility.LogException(ex);

                return false;
            }
        }

        public override IEnumerable<IEntity> GetOrdered(IContext context, IEnumerable<IEntity> entities)
        {
            // Orders by AT_ID with the default string comparer, and entities without an AT_ID sort
            // first.
            return entities.OrderBy(e => StorageUtility.GetAttributeValue<string>(e, "AT_ID", CultureInfo.InvariantCulture));
        }

        protected override bool CanConsolidateInternal(IContext context, IEntity master)
        {
            return !string.IsNullOrWhiteSpace(GetSelectionValueName(master));
        }

        /// <summary>
        /// Fails, with removed set to default, when there are no slaves or any slave has another
        /// type. A slave is skipped and kept when it has no value name, no attribute types, or any
        /// attribute type that is unknown or not invariant-culture. Every other slave is converted
        /// and then deleted.
        /// </summary>
        protected override bool ConsolidateInternal(IContext context, IEntity master, IEnumerable<IEntity> slaves, out IEnumerable<string> removed)
        {
            if (slaves.IsEmpty() || slaves.Any(x => !StringComparer.OrdinalIgnoreCase.Equals(x.Type, ConfigurationEntityType)))
            {
                removed = default;

                return false;
            }

            // The master's attribute types are merged with a case-insensitive comparer, so types
            // that differ only in case count once.
            HashSet<string> attributeTypes = new HashSet<string>(GetAttributeTypes(master), StringComparer.OrdinalIgnoreCase);

            using (var transaction = new TransactionScope(context.Storage))
            {
                List<IEntity> removals = new List<IEntity>();

                string masterSelectionValueName = GetSelectionValueName(master);

                foreach (var slave in slaves)
                {
                    string slaveSelectionValueName = GetSelectionValueName(slave);

                    if (string.IsNullOrWhiteSpace(slaveSelectionValueName))
                    {
                        continue;
                    }

                    string[] slaveAttributeTypes = GetAttributeTypes(slave);

                    if (slaveAttributeTypes.IsEmpty())
                    {
                        continue;
                    }

                    if (slaveAttributeTypes.Any(x => !context.Method.AttributeTypes.TryGetValue(x, out var attributeType) || !attributeType.IsInvariantCulture))
                    {
                        continue;
                    }

                    var entityTypes = slaveAttributeTypes.TryGetValues(context.Method.EntityTypesByAttributeType).SelectMany(x => x).ToList();
                    var typeKeys = entityTypes.Select(x => x.Key).ToHashSet();
                    var types = entityTypes.Select(x => x.StorableTypeName).Distinct().Select(x => MethodHelper.GetEntityTypeFromName(x)).ToHashSet();
                    // Finds stored entities whose types use one of the slave's attribute types and
                    // whose value in any of them contains the slave value name. Each entity is
                    // paired with its method entity type, and entities that have none are dropped.
                    var targets = context.Storage.UseFindArgs().WithTypeStrings(typeKeys).AppendEntityTypes(types).Filter(Or.Combine(slaveAttributeTypes.Select(x => new ViewAttributeFilter(x, slaveSelectionValueName, ViewAttributeFilter.ViewAttributeFilterOperator.Contains)))).Execute().Select(x => (x, context.Method.FindEntityType(x))).Where(x => x.Item2 != null).ToList();

                    // Conversion runs in parallel, one call per target entity.
                    ThreadManager.RunParallel(targets, x => ConvertEntity(x.Item1, x.Item2, masterSelectionValueName, slaveSelectionValueName, slaveAttributeTypes), name: nameof(ConsolidateInternal));

                    attributeTypes.UnionWith(slaveAttributeTypes);

                    removals.Add(slave);
                }

                // The master ends up with the union of its own attribute types and those of the
                // merged slaves.
                StorageUtility.SetAttributeValue(master, "ATX_VALID_FOR_ATTRIBUTE_TYPES", CultureInfo.InvariantCulture, attributeTypes.ToArray());

                removed = removals.Select(x => x.OriginKey);

                // Deletion and commit happen only after every slave has been processed, so all of
                // them share one transaction.
                context.Storage.Delete(removals);

                transaction.Commit();
            }

            return true;
        }
    }
}
