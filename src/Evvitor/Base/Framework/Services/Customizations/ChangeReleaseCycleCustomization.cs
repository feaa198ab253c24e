/*
 * Applies a stored release-cycle customization entity to the running context. It resolves the
 * element types the entity is valid for, adjusts the approver and quality-manager user-group
 * filters in view group definitions, and writes the entity's settings onto each matching release
 * cycle element type. Configure drives everything: it first works out which business element types
 * with a release cycle are claimed by no enabled customization, so that those are excluded for
 * approvers and included for quality managers. HandleApprovers and HandleQualityManagers follow
 * the same steps in order: check relevance, set dialog-proxy filters, replace the filters for each
 * configured type, then append filters for unclaimed types. All changes are made in place on the
 * context's group items and release cycle element types.
 */
namespace Evvitor.Base.Framework.Services.Customizations
{
    using Method;
    using Services.ContextService;
    using FrameworkServices.Configuration;
    using FrameworkServices.Configuration.Rules;
    using FrameworkServices.Utilities;
    using Storage;
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Linq;

    public class ChangeReleaseCycleCustomization : ConfigCustomizationBase
    {
        /// <summary>
        /// Boolean entity attribute, default false when read here; it decides whether approvers are
        /// changed and is also written to the release cycle element type under two value names.
        /// </summary>
        internal const string APPROVER_ADD_USERS_ATTRIBUTE = "ATX_RELEASE_CYCLE_ADD_APPROVER_USERS";

        internal const string APPROVER_ADD_USER_GROUPS_ATTRIBUTE = "ATX_RELEASE_CYCLE_ADD_APPROVER_USER_GROUPS";
        internal const string APPROVER_INCLUDE_GROUP_IN_APPROVALS = "ATX_RELEASE_CYCLE_INCLUDE_IN_APPROVALS"; 
        /// <summary>
        /// Key of the group item that HandleApprovers looks up in each group definition's Items.
        /// </summary>
        internal const string APPROVER_USER_GROUP_KEY = "AdditionalApprovers";

        /// <summary>
        /// The configuration entity type.
        /// </summary>
        internal const string CONFIG_ENTITY_TYPE = "OTX_CUSTOMIZATION_CHANGE_RELEASE_CYCLE";

        /// <summary>
        /// Boolean entity attribute, default true when read here, unlike the approver attributes.
        /// </summary>
        internal const string QUALITY_MANAGER_ADD_USERS_ATTRIBUTE = "ATX_RELEASE_CYCLE_ADD_QUALITY_MANAGER_USERS";

        internal const string QUALITY_MANAGER_ADD_USER_GROUPS_ATTRIBUTE = "ATX_RELEASE_CYCLE_ADD_QUALITY_MANAGER_USER_GROUPS";
        internal const string QUALITY_MANAGER_INCLUDE_GROUP_AS_QUALITY_MANAGER = "ATX_RELEASE_CYCLE_INCLUDE_AS_QUALITY_MANAGER";

        /// <summary>
        /// Key of the group item that HandleQualityManagers looks up in each group definition's
        /// Items.
        /// </summary>
        internal const string QUALITY_MANAGER_USER_GROUP_KEY = "QualityManager";

        /// <summary>
        /// Gets the name of the configuration entity.
        /// </summary>
        /// <value>
        /// The name of the configuration entity.
        /// </value>
        public override string ConfigurationEntityType => CONFIG_ENTITY_TYPE;

        /// <summary>
        /// Takes out of the release cycle's OrderedTransitions every transition whose key maps, in
        /// the release behaviour, to a manual move from AVT_IN_PROC to AVT_RELEASED. A null release
        /// cycle element type is ignored.
        /// </summary>
        private static void RemoveManualToReleasedTransitions(IContext context, ReleaseCycleElementType? rcet)
        {
            if (rcet == null)
            {
                return;
            }

            // Matching transitions are collected into a list first, so the query over Transitions
            // is complete before OrderedTransitions is changed.
            var itemsToRemove = rcet.Transitions
                .Where(kvp => context.Behaviours.ReleaseBehaviour.Transitions.TryGetValue(kvp.Key, out var transition)
                              && transition.SourceState == "AVT_IN_PROC"
                              && transition.TargetState == "AVT_RELEASED"
                              && transition.ExecutionMode == ReleaseCycleTransitionExecutionMode.Manual)
                .Select(kvp => kvp.Value)
                .ToList();

            foreach (var item in itemsToRemove)
            {
                rcet.OrderedTransitions.Remove(item);
            }
        }

        /// <summary>
        /// Configures the specified context.
        /// </summary>
        /// <param name="context">The context.</param>
        /// <param name="entity">The entity.</param>
        /// <returns>true, if the customization was applied, false otherwise.</returns>
        public override bool Configure(IContext context, IEntity entity)
        {
            try
            {
                // The entity type is compared case-insensitively; a null or foreign entity leaves
                // the context untouched and reports false.
                if (entity == null || !StringComparer.OrdinalIgnoreCase.Equals(CONFIG_ENTITY_TYPE, entity.Type))
                {
                    return false;
                }

                // Names that the rule set does not know are dropped, e.g. ["A", "X"] with only A
                // defined gives [A].
                var elementTypes = StorageUtility
                    .GetAttributeValue<string[]>(entity, "ATX_VALID_FOR_ELEMENT_TYPES", Array.Empty<string>(), CultureInfo.InvariantCulture)
                    .Select(t => context.RuleSet.ElementTypes.TryGetValue(t, out var localEt) ? localEt : null)
                    .ExcludeNullValues();

                // If no valid element type is left, nothing is configured.
                if (elementTypes.IsEmpty())
                {
                    return false;
                }

                // Finds the other enabled customizations of the same type among items and
                // diagrams; entities that share this entity's OriginKey are excluded, so this
                // customization does not count as its own competitor.
                var customizationEntities = StorageFindEntitiesUtility .FindEntities(context.Storage, StorageUtility.Yield(typeof(IItem), typeof(IDiagram)), null, StorageUtility.YieldThis(CONFIG_ENTITY_TYPE), null, null, null, null, null, null, LastVersionStrategy.DetectFromRole).Where(c =>
                     StorageUtility.GetAttributeValue<bool>(c, "ATX_CUSTOMIZATION_ENABLED", CultureInfo.InvariantCulture) && c.OriginKey != entity.OriginKey).ToList();

                // Element types already claimed by another enabled customization; this is used
                // only for membership tests below.
                var configuredElementTypesFromOtherCustomizations = customizationEntities
                    .SelectMany(c => StorageUtility.GetAttributeValue<string[]>(c, "ATX_VALID_FOR_ELEMENT_TYPES", Array.Empty<string>(), CultureInfo.InvariantCulture)
                        .Select(t => context.RuleSet.ElementTypes.TryGetValue(t, out var localEt) ? localEt : null)
                        .Distinct()
                        .ExcludeNullValues());
                
                var dialogProxyItemTypes = context.Method.ItemTypes.Where(it => it.Value.DefaultKind == ItemKind.DialogProxy)
                    .Select(it => it.Value);
                // Unclaimed element types: business facets that have a release cycle element type
                // and are configured neither here nor by another customization.
                var nonConfiguredElementTypes = context.RuleSet.OrderedElementTypes
                    .Where(et => !et.In(elementTypes) && !et.In(configuredElementTypesFromOtherCustomizations) 
                                                      && et.FacetType.Kind == FacetTypeKind.Business
                                                      && context.Behaviours.ReleaseBehaviour.GetReleaseCycleElementType(et.PrimaryMapping.EntityTypeString) != null);

                var validFromDaySpan = StorageUtility.GetAttributeValue<int>(entity, "ATX_CUSTOMIZATION_VALID_FROM_DAY_SPAN",
                    CultureInfo.InvariantCulture);
                var dontSetDefaultValidFrom = StorageUtility.GetAttributeValue<bool>(entity,
                    "ATX_CUSTOMIZATION_DONT_SET_DEFAULT_VALID_FROM", CultureInfo.InvariantCulture);

                var disableDirectRelease = StorageUtility.GetAttributeValue<bool>(entity, "ATX_CUSTOMIZATION_DISABLE_DIRECT_RELEASE",
                    CultureInfo.InvariantCulture);

                // Each of these group definitions is checked by both the approver and the
                // quality-manager handlers.
                var groupKeys = new HashSet<string> { "ChangeStateResponsibilities", "Responsibilities", "ResponsibilitiesViewer" };

                // Filters are adjusted before the release cycle values are written; both handlers
                // get the same element type and dialog-proxy inputs.
                HandleApprovers(entity, context, elementTypes, groupKeys, dialogProxyItemTypes, nonConfiguredElementTypes);
                HandleQualityManagers(entity, context, elementTypes, groupKeys, dialogProxyItemTypes, nonConfiguredElementTypes);

                foreach (var et in elementTypes)
                {
                    // Element types without a release cycle element type are skipped silently.
                    if (context.Behaviours.ReleaseBehaviour.TryGetReleaseCycleElementType(et.PrimaryMapping.EntityTypeString, out var rcet))
                    {
                        // Values are stored as strings; bools become "True" or "False", e.g. a day
                        // span of 14 becomes "14".
                        rcet.AddOrUpdateValue("ValidFromDaySpan", validFromDaySpan.ToString());
                        rcet.AddOrUpdateValue("DontSetDefaultValidFrom", dontSetDefaultValidFrom.ToString());

                        // The quality-manager defaults (true) and approver defaults (false) here
                        // match the defaults used in HandleQualityManagers and HandleApprovers.
                        rcet.AddOrUpdateValue("QualityManager.IncludeUsers",
                            StorageUtility.GetAttributeValue<bool>(entity, QUALITY_MANAGER_ADD_USERS_ATTRIBUTE, true,
                                CultureInfo.InvariantCulture).ToString());
                        rcet.AddOrUpdateValue("QualityManager.IncludeUserGroups",
                            StorageUtility.GetAttributeValue<bool>(entity, QUALITY_MANAGER_ADD_USER_GROUPS_ATTRIBUTE, true,
                                CultureInfo.InvariantCulture).ToString());

                        rcet.AddOrUpdateValue("AdditionalApprovers.IncludeUsers",
                            StorageUtility.GetAttributeValue<bool>(entity, APPROVER_ADD_USERS_ATTRIBUTE, false,
                                CultureInfo.InvariantCulture).ToString());
                        rcet.AddOrUpdateValue("AdditionalApprovers.IncludeUserGroups",
                            StorageUtility.GetAttributeValue<bool>(entity, APPROVER_ADD_USER_GROUPS_ATTRIBUTE, false,
                                CultureInfo.InvariantCulture).ToString());     
                        rcet.AddOrUpdateValue("AddApproverUsers",
                            StorageUtility.GetAttributeValue<bool>(entity, APPROVER_ADD_USERS_ATTRIBUTE, false,
                                CultureInfo.InvariantCulture).ToString());
                        rcet.AddOrUpdateValue("AddApproverUserGroups",
                            StorageUtility.GetAttributeValue<bool>(entity, APPROVER_ADD_USER_GROUPS_ATTRIBUTE, false,
                                CultureInfo.InvariantCulture).ToString());

                        // Direct release is disabled by removing the manual in-process-to-released
                        // transitions from each configured release cycle.
                        if (disableDirectRelease)
                        {
                            RemoveManualToReleasedTransitions(context, rcet);
                        }

                    }
                }

                return true;
            }
            catch (Exception exc)
            {
                // Any exception is logged and turned into a false result; changes made before the
                // failure stay in place.
                LoggingUtility.LogException(exc);
                return false;
            }
        }

        /// <summary>
        /// For each additional entity type that is a dialog-proxy item type, replaces any filter
        /// with its key by a single Any filter. If at least one was found, every other dialog-proxy
        /// item type gets an Exclude filter. The return value tells the callers whether
        /// DialogProxy-prefixed filters are needed.
        /// </summary>
        private bool ConfigureDialogProxyFilters(HashSet<IEntityType> additionalEntityTypes, GroupItem userGroup,
            IEnumerable<IItemType> dialogProxyItemTypes)
        {
            bool dialogProxyFound = false;
            foreach (var additionalEntityType in additionalEntityTypes)
            {
                if(additionalEntityType is IItemType { DefaultKind: ItemKind.DialogProxy } dialogProxyType)
                {
                    userGroup.Filters.RemoveWhere(f => IsFilterForType(f, additionalEntityType.Key));

                    userGroup.Filters.Add(new Filter
                    {
                        Key = additionalEntityType.Key,
                        Mode = FilterMode.Any
                    });
                    dialogProxyFound = true;
                }
            }

            if (dialogProxyFound)
            {
                foreach (var dialogProxyItemType in dialogProxyItemTypes)
                {
                    // Exclude filters are added only for dialog-proxy types not already given an
                    // Any filter above.
                    if (!additionalEntityTypes.Contains(dialogProxyItemType))
                    {
                        userGroup.Filters.Add(new Filter()
                        {
                            Key = dialogProxyItemType.Key,
                            Mode = FilterMode.Exclude
                        });
                    }
                }
            }
            return dialogProxyFound;
        }

        /// <summary>
        /// Gives each configured element type exactly one filter for its primary mapped entity type
        /// key, Include when includeFilter is true and Exclude otherwise, by removing filters with
        /// that key before adding. When dialog proxies were found, the same is done for the key
        /// prefixed with "DialogProxy.".
        /// </summary>
        private void EnsureFilterUniqueness(IContext context, GroupItem userGroup, IEnumerable<ElementType> elementTypes,
            bool dialogProxyFound, bool includeFilter)
        {
            foreach (var et in elementTypes)
            {
                var entityType = RuleSetHelper.GetPrimaryMappedEntityType(et, context);

                // Element types without a primary mapped entity type get no filter.
                if (entityType == null)
                {
                    continue;
                }

                if (dialogProxyFound)
                {
                    userGroup.Filters.RemoveWhere(f => IsFilterForType(f, $"DialogProxy.{entityType.Key}"));
                    userGroup.Filters.Add(new Filter()
                    {
                        Key = $"DialogProxy.{entityType.Key}",
                        Mode = includeFilter ? FilterMode.Include : FilterMode.Exclude
                    });
                }
             
                userGroup.Filters.RemoveWhere(f => IsFilterForType(f, entityType.Key));
                userGroup.Filters.Add(new Filter
                {
                    Key = entityType.Key,
                    Mode = includeFilter ? FilterMode.Include : FilterMode.Exclude
                });
            }
        }

        /// <summary>
        /// Approver filters include the configured types only if the entity adds approver users or
        /// user groups; otherwise they are excluded. Unclaimed element types are always excluded
        /// for approvers.
        /// </summary>
        private void HandleApprovers(IEntity entity, IContext context, IEnumerable<ElementType> elementTypes,
            HashSet<string> groupKeys, IEnumerable<IItemType> dialogProxyItemTypes,
            IEnumerable<ElementType> nonConfiguredElementTypes)
        {
            bool approverUserAddition = StorageUtility
                .GetAttributeValue<bool>(entity, APPROVER_ADD_USERS_ATTRIBUTE, false, CultureInfo.InvariantCulture);
            bool approverUserGroupAddition = StorageUtility
                .GetAttributeValue<bool>(entity, APPROVER_ADD_USER_GROUPS_ATTRIBUTE, false, CultureInfo.InvariantCulture);

            bool approverChange = approverUserAddition || approverUserGroupAddition;
            
            foreach (var groupKey in groupKeys)
            {
                if (context.Views.GroupDefinitions.TryGetValue(groupKey, out var groupDefinition) &&
                    groupDefinition.Items.TryGetValue(APPROVER_USER_GROUP_KEY, out var userGroup) &&
                    IsRelevantForElementType(context, groupDefinition, elementTypes, out var additionalEntityTypes))
                {
                    bool dialogProxyFound = ConfigureDialogProxyFilters(additionalEntityTypes, userGroup, dialogProxyItemTypes);

                    // Runs after ConfigureDialogProxyFilters because it needs its dialogProxyFound
                    // result to decide on DialogProxy-prefixed keys.
                    EnsureFilterUniqueness(context, userGroup, elementTypes, dialogProxyFound, approverChange);

                    HandleNonConfiguredElementTypes(userGroup, nonConfiguredElementTypes, dialogProxyFound, false);

                    if (approverChange)
                    {
                        // Show is called with the group's filters only when approvers are being
                        // added.
                        this.Show(userGroup.Filters, false);
                    }
                }
            }
        }

        /// <summary>
        /// Appends one filter per element type, keyed by its primary mapping type string, plus a
        /// DialogProxy-prefixed one when dialog proxies were found. Unlike EnsureFilterUniqueness
        /// it does not remove filters with the same key first.
        /// </summary>
        private void HandleNonConfiguredElementTypes(GroupItem userGroup,
            IEnumerable<ElementType> prohibitedElementTypes, bool dialogProxyFound, bool includeFilter)
        {
            foreach (var prohibitedElementType in prohibitedElementTypes.Select(pet => pet.PrimaryMapping.EntityTypeString))
            {
                if (dialogProxyFound)
                {
                    userGroup.Filters.Add(new Filter
                    {
                        Key = $"DialogProxy.{prohibitedElementType}",
                        Mode = includeFilter ? FilterMode.Include : FilterMode.Exclude
                    });
                }

                userGroup.Filters.Add(new Filter
                {
                    Key = prohibitedElementType,
                    Mode = includeFilter ? FilterMode.Include : FilterMode.Exclude
                });
            }
        }

        /// <summary>
        /// Same steps as HandleApprovers, but the addition flags default to true, unclaimed element
        /// types are included rather than excluded, and Show is not called.
        /// </summary>
        private void HandleQualityManagers(IEntity entity, IContext context, IEnumerable<ElementType> elementTypes,
            HashSet<string> groupKeys, IEnumerable<IItemType> dialogProxyItemTypes,
            IEnumerable<ElementType> nonConfiguredElementTypes)
        {
            bool qualityManagerUserAddition = StorageUtility
                .GetAttributeValue<bool>(entity, QUALITY_MANAGER_ADD_USERS_ATTRIBUTE, true, CultureInfo.InvariantCulture);
            bool qualityManagerUserGroupAddition = StorageUtility
                .GetAttributeValue<bool>(entity, QUALITY_MANAGER_ADD_USER_GROUPS_ATTRIBUTE, true, CultureInfo.InvariantCulture);

            bool qualityManagerChange = qualityManagerUserAddition || qualityManagerUserGroupAddition;

            foreach (var groupKey in groupKeys)
            {
                if (context.Views.GroupDefinitions.TryGetValue(groupKey, out var groupDefinition) &&
                    groupDefinition.Items.TryGetValue(QUALITY_MANAGER_USER_GROUP_KEY, out var userGroup) &&
                    IsRelevantForElementType(context, groupDefinition, elementTypes, out var additionalEntityTypes))
                {
                    bool dialogProxyFound = ConfigureDialogProxyFilters(additionalEntityTypes, userGroup, dialogProxyItemTypes);

                    EnsureFilterUniqueness(context, userGroup, elementTypes, dialogProxyFound,
                        qualityManagerChange);

                    HandleNonConfiguredElementTypes(userGroup, nonConfiguredElementTypes, dialogProxyFound, true);
                }
            }
        }

        private bool IsFilterForType(Filter filter, string entityType)
        {
            // Plain string equality, so the key match is ordinal and case-sensitive.
            return  filter.Key == entityType;
        }

        /// <summary>
        /// Decides whether a group definition applies to the given element types and, through the
        /// out set, gathers the entity types of content filters in views that reference the group.
        /// The set is always created, so callers get an empty set when false is returned early.
        /// </summary>
        private bool IsRelevantForElementType(IContext context, GroupDefinition groupDefinition,
            IEnumerable<ElementType> elementTypes, out HashSet<IEntityType> entityTypes)
        {
            entityTypes = new HashSet<IEntityType>();

            if (context == null)
            {
                return false;
            }

            if (elementTypes.IsEmpty())
            {
                return false;
            }

            // A match in the group definition's own filters returns true at once, leaving the out
            // set empty, so the caller then finds no dialog proxy.
            if (groupDefinition.Filters.IsNotEmpty() && groupDefinition.Filters.Any(f =>
                    f.Key.In(elementTypes.Select(e => e.Name)) || f.Key.In(elementTypes.SelectMany(e => e.Mappings.Keys))))
            {
                return true;
            }

            var elementTypeNames = elementTypes.Select(e => e.Name).ToList();
            var entityTypeKeys = elementTypes.SelectMany(e => e.Mappings.Keys);

            // Mapping keys are widened to their entity types' whole inheritance hierarchies;
            // unknown keys and a null Method are skipped.
            var expandedEntityTypes = entityTypeKeys
                .Select(m => context.Method?.FindEntityType(m)?.InheritanceHierarchy)
                .Where(h => h != null)
                .SelectMany(h => h)
                .ExcludeNullValues()
                .Distinct();

            var relevant = false;

            // All views are scanned even after a match, so that entity types from every
            // referencing content definition end up in the out set.
            foreach (var viewDefinition in context.Views.OrderedViewDefinitions)
            {
                foreach (var contentDefinition in viewDefinition.OrderedContentDefinitions)
                {
                    if (contentDefinition.GroupRefs.TryGetValue(groupDefinition.Key, out var groupRef))
                    {
                        // Entity types are collected whenever a content definition references the
                        // group, whether or not that reference makes the group relevant.
                        if (contentDefinition.ContentFilters.Any())
                        {
                            foreach (var filter in contentDefinition.ContentFilters.Select(f => context.RuleSet.GetElementType(f.Key))
                                         .ExcludeNullValues())
                            {
                                var primaryEntityType = RuleSetHelper.GetPrimaryMappedEntityType(filter, context);
                                if (primaryEntityType != null && context.Method.EntityTypesByTypeString.TryGetValue(
                                        primaryEntityType.Key, out var entityType))
                                {
                                    entityTypes.Add(entityType);
                                }
                            }
                        }

                        // A group reference with no filters makes the group relevant to every
                        // element type.
                        if (groupRef.Filters.IsEmpty())
                        {
                            relevant = true;
                        }

                        if (groupRef.Filters.Any(f =>
                                f.Key.In(elementTypeNames) || f.Key.In(expandedEntityTypes)))
                        {
                            relevant = true;
                        }
                    }
                }
            }

            return relevant;
        }
    }
}
