/*
 * Defines string names for feature flags, plus helpers that treat a dictionary entry implementing
 * IFeatured as present only when its FeatureId is blank or listed in the context's
 * ActivatedFeatures. ContainsKey delegates to TryGetValue, and Values applies the same test to a
 * whole value collection, so the three agree on what is visible. RunConverter picks an attribute
 * of a feature item by flag state, reads a converter key from it, loads that converter from
 * context storage and runs it with a task event log bound to the item.
 */
using Serilog;
using Evvitor.Base.Framework.BusinessObjects;
using Evvitor.Base.Framework.FrameworkServices.Configuration.StorageConverter;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.BusinessObjects;
using Evvitor.Base.Framework.Services.ContextService;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Evvitor.Base.Framework
{
    /// <summary>
    /// Feature flag names, plus lookups that hide entries whose feature is not active in the
    /// context.
    /// </summary>
    public static class Features
    {
        /// <summary>
        /// Only the string values can be matched against a FeatureId at run time. Constant names
        /// and values do not always line up, so search by value when tracing a flag.
        /// </summary>
        public const string ADDITIONAL_RELATIONSHIPS_FOR_DOCUMENTS_FEATURE
            = "AdditionalRelationshipsForDocumentsFeature";

        public const string ADD_FEATURE_FLAG_STEREOTYPE_TO_INPUTS_OUTPUTS_FEATURE
            = "AddFeatureFlagStereotypeToInputsOutputsFeature";

        public const string ARCHITECTURAL_PERMISSIONS_FEATURE
            = "ArchitecturalPermissionsFeature";

        /// <summary>
        /// The name has no _FEATURE suffix, but the value ends in "Feature".
        /// </summary>
        public const string AZURE_POOLS = "AzurePoolsFeature";

        public const string BEST_PRACTICE_TASK_FEATURE
            = "BestPracticeTaskFeature";

        /// <summary>
        /// Unlike most values here, this one has no "Feature" suffix.
        /// </summary>
        public const string BPMN_ICONS_FEATURE
            = "BPMNIcons";

        public const string BPMN_LAYOUT_FEATURE = "BpmnLayoutFeature";

        public const string BPMN_POOLS_FEATURE = "BpmnPoolsFeature";

        public const string CHANGED_EVALUATION_GROUPS_FOR_PROCESSES
            = "ChangedEvaluationGroupsForProcesses";

        /// <summary>
        /// The value names documents, which the constant name leaves out.
        /// </summary>
        public const string CLASSIFICATION_FEATURE
            = "ClassificationOfDocuments";

        public const string COMPARISON_FEATURE = "ComparisonFeature";

        public const string CONFIG_CUSTOMIZATION_CONSOLIDATION_FEATURE
            = "ConfigCustomizationConsolidationFeature";

        public const string COPYING_OF_VERSIONS
            = "CopyingOfVersions";

        public const string CUSTOM_VIEWS_FOR_TABLE_WIDGET_FEATURE
            = "CustomViewsForTableWidgetFeature";

        public const string DIAGRAM_ATTACHMENT_MINI_SYMBOLS
            = "DiagramAttachmentMiniSymbols";

        public const string DIGITAL_DOC_FEATURE = "DigitalDocumentFeature";

        public const string EDIT_ATTRIBUTES_COMMENT_FEATURE
            = "EditAttributesCommentFeature";

        public const string ENABLE_DIRECT_LOADING_OF_RELATIONS_IN_REPORTING_API
            = "EnableDirectLoadingOfRelationsInReportingApi";

        public const string EXCLUSIVE_CHECKOUT_FEATURE
            = "ExclusiveCheckoutFeature";

        public const string EXPANDED_DETAILED_LAYOUT
            = "ExpandedDetailedLayoutFeature";

        public const string EXTEND_FILTER_BAR_FEATURE
            = "ExtendFilterBarFeature";

        public const string FACET_PERMISSIONS_FEATURE
            = "FacetPermissionsFeature";

        public const string FAVORITE_GROUP_MANAGEMENT_SHARING
            = "FavoriteGroupManagementSharing";

        public const string FEEDBACK_MANAGEMENT_USE_CLOUD_SERVICES_FEATURE
            = "FeedbackManagementUseCloudServices";

        public const string GDPR_ENHANCEMENTS
            = "GdprEnhancements";

        /// <summary>
        /// The value abbreviates the name as "GlobalRespRole", so a search for "Responsible" will
        /// not find it.
        /// </summary>
        public const string GLOBAL_RESPONSIBLE_ROLE_FOR_SUBPROCESSES_FEATURE
            = "GlobalRespRoleForSubProcessesFeature";

        public const string GLOSSARY_FEATURE = "GlossaryFeature";

        /// <summary>
        /// The GRAPHIC_SERVICE_ prefix is only in the constant name, not in the value.
        /// </summary>
        public const string GRAPHIC_SERVICE_EXTERNAL_LAYOUTING_FEATURE =
            "ExternalLayoutingFeature";

        public const string GRAPHIC_SERVICE_EXTERNAL_LAYOUTS_DISPLAY_FEATURE =
            "ExternalLayoutsDisplayFeature";

        public const string GROUPBY_STEREOTYPE_FOR_SCOPE_FILTERS
            = "GroupByStereotypeForScopeFiltersFeature";

        public const string HIDE_SECONDARY_SYSTEMS_FEATURE = "HideSecondarySystemsFeature";

        public const string HIERARCHICAL_SYSTEMS_FEATURE = "HierarchicalSystemsFeature";

        public const string HIERARCHICAL_TAGS_FEATURE = "HierarchicalTagsFeature";

        /// <summary>
        /// The value adds "InFlatList", which the constant name omits. KPI_MANAGEMENT_FEATURE does
        /// the same.
        /// </summary>
        public const string INPUT_OUTPUT_MANAGEMENT_FEATURE
            = "InputOutputManagementInFlatListFeature";

        public const string IT_SWIMLANE_FEATURE = "ITSwimlaneFeature";

        public const string KPI_INPUTS_OUTPUTS_TO_PLACE_HOLDERS_FEATURE
            = "KpiAndInputsOutputsToInterfacePlaceholdersFeature";

        public const string KPI_MANAGEMENT_FEATURE
            = "KPIManagementInFlatListFeature";

        public const string LIST_VIEW_DOCUMENTS_FEATURE
            = "ListViewDocumentsFeature";

        public const string MASS_EDIT_FEATURE = "MassEditFeature";

        public const string MEASURE_STATUS_FEATURE = "MeasureStatusFeature";

        public const string MOVE_COPY_SHAPES
            = "MoveCopyShapesFeature";

        public const string MULTISELECT_LIST_FEATURE = "MultiselectListFeature";

        public const string PERMISSIONS_MAINTENANCE_EXTENSION =
            "PermissionsMaintenanceExtensionFeature";

        public const string PROCESS_ASSIGNMENT_TO_DOCUMENT_FEATURE
            = "ProcessAssignmentToDocumentFeature";

        public const string PROJECT_PROCESS_ANALYSIS_FEATURE
            = "ProjectProcessAnalysisFeature";

        public const string RACI_INSTEAD_OF_RASCI_FEATURE
            = "RACIInsteadOfRASCIFeature";

        public const string REASON_FOR_REVISION_TO_NEWS_LISTS_FEATURE
            = "ReasonForRevisionToNewsListsFeature";

        public const string REQUEST_MANAGEMENT_MIGRATE_TO_ACTION_CENTER
            = "RequestManagementMigrateToActionCenter";

        public const string REQUIREMENTS_TO_MP_FEATURE
            = "RequirementsToMPFeature";

        public const string SCOPE_FILTERS_FOR_TASKS_AND_PROCESS_STEP_APP_REQ_CONNECTIONS
            = "ScopeFiltersForTasksAndProcessStepAppReqConnections";

        public const string SHOW_ID_INLISTVIEW_FEATURE
            = "ShowIdInListViewFeature";

        public const string SHOW_UNIQUE_ID_INLISTVIEW_FEATURE
            = "ShowUniqueIdInListViewFeature";

        public const string SUBSCRIPTION_FOR_CATEGORY_FEATURE
            = "SubscriptionForCategoryFeature";

        public const string SUBSCRIPTION_SERVICE_FEATURE
            = "SubscriptionServiceFeature";

        public const string EVVITOR_FOR_FREE_FEATURE
            = "EvvitorForFreeFeature";

        public const string TECHNICAL_IDS_FEATURE
            = "TechnicalIdsFeature";

        /// <summary>
        /// True only when the key exists and its feature is unset or activated.
        /// </summary>
        public static bool ContainsKey<TKey, TValue>(
            this IDictionary<TKey, TValue> source, IContext context, TKey key)
            where TValue : IFeatured
        {
            // Passing a discard keeps the visibility rule in TryGetValue alone. Because this
            // overload also takes a context, dict.ContainsKey(context, key) binds here, while
            // dict.ContainsKey(key) still calls the dictionary's own unfiltered method.
            return TryGetValue(source, context, key, out _);
        }

        /// <summary>
        /// The member name becomes part of the converter attribute name, so renaming a member
        /// changes which attribute is read.
        /// </summary>
        public enum FlagState
        {
            /// <summary>
            /// The member name is interpolated into the attribute name, so this member reads the
            /// converter key stored for activation.
            /// </summary>
            Activated,

            /// <summary>
            /// This member reads a separate attribute, so a feature can have a converter for one
            /// direction, both or neither.
            /// </summary>
            Disabled
        }

        /// <summary>
        /// Extension on IContext. It returns silently when the attribute is blank or the converter
        /// is missing, so callers get no sign of whether anything ran.
        /// </summary>
        public static void RunConverter(this IContext context, IItem featureItem, FlagState state)
        {
            // For example, Activated gives
            // "application/x-attribute.feature-flag-converter.Activated".
            string featureCtx = $"application/x-attribute.feature-flag-converter.{state}";
            // The attribute value is used as the storage origin key of the converter, not as the
            // converter itself.
            string originKeyToConverter = featureItem.GetAttributeValue<string>(featureCtx);

            // A feature with no converter configured for this state does nothing.
            if (string.IsNullOrWhiteSpace(originKeyToConverter))
                return;

            // The same context.Storage used for this lookup is later handed to Run, so the
            // converter works on the store it was loaded from.
            Converter converter = context.Storage.GetObject<Converter>(originKeyToConverter);
            // A key that names no stored Converter ends the call quietly, the same as a blank key.
            if (converter == null)
                return;

            // The proxy for the feature item is what the event log is built on, which ties the
            // converter's log output to that item.
            var proxy = ProxyBase.Get(context, featureItem);
            // A fresh log is created on each call, so separate runs do not share one log instance.
            var eventLog = new TaskEventLog(proxy);

            // The converter's progress is logged against the feature item through the task event
            // log.
            converter.Run(context.Storage, new ConverterOptions(eventLog));
        }

        /// <summary>
        /// A blank FeatureId means the entry is always available. Otherwise it is only available
        /// when its feature is in ActivatedFeatures.
        /// </summary>
        public static bool TryGetValue<TKey, TValue>(
            this IDictionary<TKey, TValue> source, IContext context, TKey key, out TValue value)
            where TValue : IFeatured
        {
            // For a missing key, the dictionary's own TryGetValue has already set value to default
            // before this returns false.
            if (!source.TryGetValue(key, out value))
            {
                return false;
            }

            // Whitespace-only ids count as blank, so an entry with FeatureId " " is always
            // returned.
            if (string.IsNullOrWhiteSpace(value.FeatureId))
            {
                return true;
            }

            // The answer depends on the context, not only on the dictionary. For example, an entry
            // with FeatureId "GlossaryFeature" is returned only in a context whose
            // ActivatedFeatures contains that id.
            if (context.ActivatedFeatures.Contains(value.FeatureId))
            {
                return true;
            }

            // An entry that exists but is gated is reset to default and reported as absent, so
            // callers cannot tell it apart from a missing key.
            value = default;
            // This is the only path that returns false for a key the dictionary actually holds.
            return false;
        }

        /// <summary>
        /// This is not an extension method, so it has to be called as Features.Values(source,
        /// context). It filters the same way as TryGetValue.
        /// </summary>
        public static IEnumerable<TValue> Values<TKey, TValue>(
            IDictionary<TKey, TValue> source, IContext context) where TValue : IFeatured
        {
            // CheckNull is applied to the value collection, not to the dictionary itself.
            return source.Values.CheckNull().Where(x =>
                string.IsNullOrWhiteSpace(x.FeatureId) || context.ActivatedFeatures.Contains(x.FeatureId));
        }

        /// <summary>
        /// Attribute and selection-value type keys for the feature activation state.
        /// </summary>
        public static class Attributes
        {
            /// <summary>
            /// Together with FEATURE_DISABLED_SELECTION_VALUE, this gives the two activation states
            /// named here, mirroring the two FlagState members. No code in this class converts
            /// between the selection values and FlagState.
            /// </summary>
            public const string FEATURE_ACTIVATED_SELECTION_VALUE
               = "AVTX_FEATURE_ACTIVATION_ACTIVATED";

            /// <summary>
            /// The attribute type under which the activated or disabled selection value is held.
            /// </summary>
            public const string FEATURE_ACTIVATION_ATTRIBUTE_TYPE
                = "ATX_FEATURE_ACTIVATION";

            /// <summary>
            /// The counterpart of FEATURE_ACTIVATED_SELECTION_VALUE. Both share the prefix of the
            /// activation attribute type name.
            /// </summary>
            public const string FEATURE_DISABLED_SELECTION_VALUE
                = "AVTX_FEATURE_ACTIVATION_DISABLED";
        }
    }
}
