/*
 * Defines the string keys under which application attributes are stored, and keeps a table that
 * maps many of those keys to their metadata: value type, copy mode and data kind. The static
 * constructor fills a thread-safe dictionary once and exposes it as a read-only view.
 * GetApplicationAttributeType reads that view and, for a few key families that end in a variable
 * suffix, stores entries on first lookup. Later lookups of the same string then hit the
 * exact-match path. The remaining members are helpers for other code: they delete attributes by
 * key prefix inside one transaction, build and parse dynamic and "is-set" key strings, and choose
 * which release-cycle version key to read from a role and a strategy.
 */
using Evvitor.Base.Framework.Configuration;
using Evvitor.Base.Framework.Exceptions;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Method;
using Evvitor.Base.Framework.Security.Connections;
using Evvitor.Base.Framework.Utilities;
using System;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;

namespace Evvitor.Base.Framework.Storage
{
    /// <summary>
    /// Contains framework specific attribute types.
    /// </summary>
    public static class StorageAttributes
    {
        #region Constants and Fields

        /// <summary>
        /// Constants can refer to APPLICATION_ATTRIBUTE_PREFIX before it is declared because
        /// constant strings are resolved at compile time, so declaration order here has no effect.
        /// This key expands to "application/x-attribute.ai-proposal-relation-type", and the static
        /// constructor registers it with a string value type.
        /// </summary>
        public const string AI_PROPOSAL_RELATION_TYPE = APPLICATION_ATTRIBUTE_PREFIX + "ai-proposal-relation-type";
        public const string AI_PROPOSAL_RELATIONS = APPLICATION_ATTRIBUTE_PREFIX + "ai-proposal-relations";
        public const string AI_ELEMENT_PROPOSALS = APPLICATION_ATTRIBUTE_PREFIX + "ai-element-proposals";
        public const string AI_PROPOSAL_CANDIDATE = APPLICATION_ATTRIBUTE_PREFIX + "ai-proposal-candidate";

        /// <summary>
        /// Registered as a DateTime-valued attribute, like the last export and import dates further
        /// down.
        /// </summary>
        public const string ACTIVITY_BASED_COSTING_LAST_CHANGED = APPLICATION_ATTRIBUTE_PREFIX + "activity-based-costing-last-changed";
        /// <summary>
        /// Both perma-link keys are registered as Related data with CopyOnlyInOtherStorage, the
        /// same copy mode as ORIGINKEY.
        /// </summary>
        public const string DEFAULT_PERMA_LINK = APPLICATION_ATTRIBUTE_PREFIX + "default-perma-link";
        public const string ALL_PERMA_LINKS = APPLICATION_ATTRIBUTE_PREFIX + "all-perma-links";
        /// <summary>
        /// Expands to "application/x-attribute.". Both DeleteAll methods reject any prefix that
        /// does not start with this string, so only keys derived from it can be removed in bulk.
        /// </summary>
        public const string APPLICATION_ATTRIBUTE_PREFIX = APPLICATION_PREFIX + "x-attribute.";
        /// <summary>
        /// The only entry in the table whose value type is string[]. It is registered with the
        /// MultiSelectionValue data type.
        /// </summary>
        public const string AVAILABLE_CONTENT_FLAGS = APPLICATION_ATTRIBUTE_PREFIX + "available-content-flags";
        public const string APPLICATION_USE_EVVITOR_STYLES = APPLICATION_ATTRIBUTE_PREFIX + "use-evvitor-styles";

        /// <summary>
        /// Root of nearly every key in this class. IsApplicationAttribute tests only this prefix,
        /// so it returns true both for the "x-attribute." keys and for the keys built on this
        /// prefix directly. DYNAMIC_ATTRIBUTE_PREFIX and ROOT_ELEMENT_SUFFIX are the only string
        /// constants here that do not start with it.
        /// </summary>
        public const string APPLICATION_PREFIX = "application/";

        /// <summary>
        /// Built on APPLICATION_PREFIX without the "x-attribute." segment, so it reads
        /// "application/x-automation-parent-id". The prefix check in both DeleteAll methods rejects
        /// it, and it cannot be removed in bulk that way.
        /// </summary>
        public const string AUTOMATION_PARENT_ID = APPLICATION_PREFIX + "x-automation-parent-id";
        /// <summary>
        /// "application/x-property." is a sibling of the attribute prefix rather than part of it.
        /// GetApplicationAttributeTypeOfProperty builds keys from it, and NAME_PROPERTY is the one
        /// property key registered in the table.
        /// </summary>
        public const string APPLICATION_PROPERTY_PREFIX = APPLICATION_PREFIX + "x-property.";
        public const string AUTOMATION_EXTERNAL_SYSTEM = APPLICATION_PREFIX + "x-automation-external-system-id";
        public const string BASE_CONTEXT_KEY = APPLICATION_ATTRIBUTE_PREFIX + "base-context-key";

        public const string BASE_FACET_TYPE_NAME = APPLICATION_ATTRIBUTE_PREFIX + "base-facet-type-name";

        public const string BASE_FACET_VIEW_KEY = APPLICATION_ATTRIBUTE_PREFIX + "base-facet-view-key";

        public const string BASE_KEY = APPLICATION_ATTRIBUTE_PREFIX + "base-key";

        /// <summary>
        /// Not registered in the static constructor, so GetApplicationAttributeType returns null
        /// for this key.
        /// </summary>
        public const string SHAPE_ITEM_ORIGIN_KEYS = APPLICATION_ATTRIBUTE_PREFIX + "shape-item-origin-keys";

        /// <summary>
        /// This key is a string prefix of BASE_SELECTION_KEYS ("…base-selection-key" versus
        /// "…base-selection-keys"). Passing it as the prefix to a DeleteAll method therefore
        /// removes both attributes unless excludePrefix keeps the plural one.
        /// </summary>
        public const string BASE_SELECTION_KEY = APPLICATION_ATTRIBUTE_PREFIX + "base-selection-key";

        public const string BASE_SELECTION_KEYS = APPLICATION_ATTRIBUTE_PREFIX + "base-selection-keys";

        public const string ORIGIN_KEYS = APPLICATION_ATTRIBUTE_PREFIX + "origin-keys";

        public const string BASE_VERSION_KEY = APPLICATION_ATTRIBUTE_PREFIX + "base-version-key";

        /// <summary>
        /// Reads "application/cached-query-result", with no "x-" segment and no attribute prefix.
        /// It is still registered in the table and counts as an application attribute.
        /// </summary>
        public const string CACHED_QUERY_RESULT = APPLICATION_PREFIX + "cached-query-result";

        /// <summary>
        /// The three comparison-view keys are registered as plain string values.
        /// </summary>
        public const string COMPARISON_VIEW_ADDED = APPLICATION_ATTRIBUTE_PREFIX + "comparison-view-added";

        public const string COMPARISON_VIEW_MODIFIED = APPLICATION_ATTRIBUTE_PREFIX + "comparison-view-modified";

        public const string COMPARISON_VIEW_REMOVED = APPLICATION_ATTRIBUTE_PREFIX + "comparison-view-removed";

        /// <summary>
        /// In the table the connection request keys carry the ConnectionRequest and
        /// ConnectionRespond value types, the token keys carry ContextToken, and the accepted and
        /// declined flags carry bool.
        /// </summary>
        public const string CONNECTION_MASTER_ENTITY = APPLICATION_ATTRIBUTE_PREFIX + "connection-master-entity";

        public const string CONNECTION_REQUEST_ACCEPTED = APPLICATION_ATTRIBUTE_PREFIX + "connection-request-accepted";

        public const string CONNECTION_REQUEST_DECLINED = APPLICATION_ATTRIBUTE_PREFIX + "connection-request-declined";

        public const string CONNECTION_REQUEST_REQUEST = APPLICATION_ATTRIBUTE_PREFIX + "connection-request-request";

        public const string CONNECTION_REQUEST_RESPONSE = APPLICATION_ATTRIBUTE_PREFIX + "connection-request-response";

        public const string CONNECTION_SOURCE_TOKEN = APPLICATION_ATTRIBUTE_PREFIX + "connection-source-token";

        public const string CONNECTION_TARGET_TOKEN = APPLICATION_ATTRIBUTE_PREFIX + "connection-target-token";

        /// <summary>
        /// Ends with a period so that a suffix can be appended. Keys built from it are not in the
        /// table, and GetApplicationAttributeType returns null for them.
        /// </summary>
        public const string IS_INTENTIONALLY_EMPTY_PREFIX = APPLICATION_ATTRIBUTE_PREFIX + "is-intentionally-empty.";

        /// <summary>
        /// Registered with the LinkedEntity data type and a string value type.
        /// </summary>
        public const string COPYSOURCEATTRIBUTE = APPLICATION_ATTRIBUTE_PREFIX + "copy-source";

        /// <summary>
        /// The only registration that uses AttributeCopyMode.CopyInOtherStorageAndToNewVersion.
        /// </summary>
        public const string CREATION_ID = APPLICATION_ATTRIBUTE_PREFIX + "creation-id";
        /// <summary>
        /// Has no "application/" root, so IsApplicationAttribute returns false for dynamic keys and
        /// the DeleteAll methods refuse this prefix. GetDynamicAttributeTypeName appends an item's
        /// origin key to it, and ItemOriginKeyFromDynamicAttributeType strips it off again.
        /// </summary>
        public const string DYNAMIC_ATTRIBUTE_PREFIX = "ATC_";

        public const string EDITOR_CURRENT_VERSION_KEY = APPLICATION_ATTRIBUTE_PREFIX + "editor-current-version-key";

        /// <summary>
        /// Registered twice in the static constructor: first as LinkedEntity with isCopyable, later
        /// as Related with AttributeCopyMode.Allways. For a key that already exists, the update
        /// delegate passed to AddOrUpdate returns its second argument.
        /// </summary>
        public const string PERMISSION_GROUPS = APPLICATION_ATTRIBUTE_PREFIX + "permission-groups";

        public const string PERMISSION_INHERIT_FROM_PARENT = APPLICATION_ATTRIBUTE_PREFIX + "permission-inherit-from-parent";

        public const string PERMISSION_INHERITANCE = APPLICATION_ATTRIBUTE_PREFIX + "permission-inheritance";

        public const string PERMISSION_MODE = APPLICATION_ATTRIBUTE_PREFIX + "permission-mode";

        public const string PERMISSION_FOR_OTHER_USER = APPLICATION_ATTRIBUTE_PREFIX + "permission-for-other-user";

        public const string PERMISSION_CONTROLS = APPLICATION_ATTRIBUTE_PREFIX + "permission-controls";

        /// <summary>
        /// Ends with a period so that a suffix can be appended. GetApplicationAttributeType has no
        /// branch for this family, so keys built from it resolve to null.
        /// </summary>
        public const string FACET_ADDITIONAL_VALUE_PREFIX = APPLICATION_ATTRIBUTE_PREFIX + "additional-value.";

        /// <summary>
        /// The legacy key "…rendered-png.Fixed" and its replacement "…rendered-png.related.Fixed"
        /// differ only by the "related." segment. Neither string is a prefix of the other.
        /// </summary>
        [Obsolete("Use new related files attribute FIXED_DIAGRAM_PNG_RELATED")]
        public const string LEGACY_FIXED_DIAGRAM_PNG = APPLICATION_ATTRIBUTE_PREFIX + "rendered-png.Fixed";
        public const string FIXED_DIAGRAM_PNG_RELATED = APPLICATION_ATTRIBUTE_PREFIX + "rendered-png.related.Fixed";

        [Obsolete("Use new related files attribute FIXED_DIAGRAM_SVG_RELATED")]
        public const string LEGACY_FIXED_DIAGRAM_SVG = APPLICATION_ATTRIBUTE_PREFIX + "rendered-svg.Fixed";
        public const string FIXED_DIAGRAM_SVG_RELATED = APPLICATION_ATTRIBUTE_PREFIX + "rendered-svg.related.Fixed";

        /// <summary>
        /// Every root key, including this one, ends with ROOT_ELEMENT_SUFFIX. This one and
        /// STANDARD_ROOT are not registered in the table, while the IT, organization, process and
        /// requirement roots are.
        /// </summary>
        public const string GUIDELINE_ROOT = APPLICATION_PREFIX + "x-knowledgestructurearchitecture-root-element";

        public const string STANDARD_ROOT = APPLICATION_PREFIX + "x-knowledgestructurstandardearchitecture-root-element";

        public const string IGNORE_RELEASE_HOOKS = APPLICATION_ATTRIBUTE_PREFIX + "ignore-release-hooks";

        public const string IS_CHILD_READONLY_COLLECTION_ON_ASSIGNMENT = APPLICATION_ATTRIBUTE_PREFIX + "is-child-readonly-collection-on-assignment";

        public const string IS_CHILD_READONLY_ON_ASSIGNMENT = APPLICATION_ATTRIBUTE_PREFIX + "is-child-readonly-on-assignment";

        public const string IS_EXPANDED = APPLICATION_ATTRIBUTE_PREFIX + "is-expanded";

        /// <summary>
        /// Internal, but its entry is in the public table, so code in other assemblies can look it
        /// up by its literal string.
        /// </summary>
        internal const string IS_EXTERNAL_VIEWER_SEARCH = APPLICATION_ATTRIBUTE_PREFIX + "is-external-viewer-search";

        public const string IS_HIDDEN_ELEMENT = APPLICATION_ATTRIBUTE_PREFIX + "is-hidden-element";

        public const string IS_IMPORT_TARGET = APPLICATION_ATTRIBUTE_PREFIX + "is-import-target";

        public const string IS_INACTIVE = APPLICATION_ATTRIBUTE_PREFIX + "is-inactive";

        public const string IS_IN_CREATION = APPLICATION_ATTRIBUTE_PREFIX + "is-in-creation";

        public const string IS_MASTER_VARIANT = APPLICATION_ATTRIBUTE_PREFIX + "is-master-variant";

        public const string IS_NOT_DELETABLE = APPLICATION_ATTRIBUTE_PREFIX + "is-not-deletable";

        public const string IS_ADMINISTRATIVE_FEATURE_FLAG = APPLICATION_ATTRIBUTE_PREFIX + "is-administrative-feature-flag";

        public const string IS_NOT_PUBLISHABLE = APPLICATION_ATTRIBUTE_PREFIX + "is-not-publishable";

        public const string ITARCHITECTURE_ROOT = APPLICATION_PREFIX + "x-itarchitecture-root-element";
        /// <summary>
        /// The three AML keys are registered with string values, even the one named as a number.
        /// </summary>
        public const string MIME_ATTR_AML_SYMBOL_GUID = APPLICATION_ATTRIBUTE_PREFIX + "aml.symbol-guid";

        public const string MIME_ATTR_AML_SYMBOL_NUM = APPLICATION_ATTRIBUTE_PREFIX + "aml.symbol-num";

        public const string MIME_ATTR_AML_TYPE_GUID = APPLICATION_ATTRIBUTE_PREFIX + "aml.type-guid";

        public const string MIME_ATTR_ITEM_CUSTOM_TYPE = APPLICATION_ATTRIBUTE_PREFIX + "item-custom-type";

        public const string MIME_ATTR_LANE_CUSTOM_TYPE = APPLICATION_ATTRIBUTE_PREFIX + "lane-custom-type";

        /// <summary>
        /// The export and import date keys are registered with DateTime values.
        /// </summary>
        public const string MIME_ATTR_LAST_EXPORT_DATE = APPLICATION_ATTRIBUTE_PREFIX + "last-export-date";

        public const string MIME_ATTR_LAST_IMPORT_DATE = APPLICATION_ATTRIBUTE_PREFIX + "last-import-date";

        public const string MODELLING_CANDIDATES = APPLICATION_ATTRIBUTE_PREFIX + "modelling-candidates";

        /// <summary>
        /// Ends with "-" rather than ".", and it is a string prefix of the three keys that follow.
        /// A DeleteAll call with this prefix removes the key, deleted-control and initialized
        /// attributes together.
        /// </summary>
        public const string EDIT_PERMISSION_DIALOG_PREFIX = APPLICATION_ATTRIBUTE_PREFIX + "edit-permission-dialog-";

        public const string EDIT_PERMISSION_DIALOG_KEY = APPLICATION_ATTRIBUTE_PREFIX + "edit-permission-dialog-key";

        public const string EDIT_PERMISSION_DIALOG_DELETED_CONTROL = APPLICATION_ATTRIBUTE_PREFIX + "edit-permission-dialog-deleted-control";

        public const string EDIT_PERMISSION_DIALOG_INITIALIZED = APPLICATION_ATTRIBUTE_PREFIX + "edit-permission-dialog-initialized";

        /// <summary>
        /// MODELLING_CANDIDATES is a string prefix of this key and of the goto, source and target
        /// keys. A DeleteAll call with that prefix removes all five. None of the five is in the
        /// table.
        /// </summary>
        public const string MODELLING_CANDIDATES_CONNECTION = APPLICATION_ATTRIBUTE_PREFIX + "modelling-candidates.connection";

        public const string MODELLING_CANDIDATES_GOTO = APPLICATION_ATTRIBUTE_PREFIX + "modelling-candidates.goto";

        public const string MODELLING_CANDIDATES_SOURCE = APPLICATION_ATTRIBUTE_PREFIX + "modelling-candidates.source";

        public const string MODELLING_CANDIDATES_TARGET = APPLICATION_ATTRIBUTE_PREFIX + "modelling-candidates.target";

        /// <summary>
        /// Root key registered as a string attribute, ending with ROOT_ELEMENT_SUFFIX like the
        /// others.
        /// </summary>
        public const string ORGANIZATION_ROOT = APPLICATION_PREFIX + "x-organizational-root-element";

        public const string ORIGINAL_ASSIGNED_TO = APPLICATION_ATTRIBUTE_PREFIX + "original-assigned-to";

        public const string STATE_HINT = APPLICATION_ATTRIBUTE_PREFIX + "state-hint";

        public const string CHANGED_RELATED_STATE = APPLICATION_ATTRIBUTE_PREFIX + "changed-related-state";

        /// <summary>
        /// Differs from ORIGIN_KEYS ("originkey" versus "origin-keys"), so neither is a prefix of
        /// the other. This one is copyable with CopyOnlyInOtherStorage, while ORIGIN_KEYS is
        /// copyable with the default copy mode.
        /// </summary>
        public const string ORIGINKEY = APPLICATION_ATTRIBUTE_PREFIX + "originkey";

        public const string PLUGIN_OPERATION_IN_PROGRESS = APPLICATION_ATTRIBUTE_PREFIX + "plugin-operation-in-progress";

        /// <summary>
        /// "application/x-process-root-element" sits outside the attribute prefix. It is registered
        /// as a string attribute.
        /// </summary>
        public const string PROCESS_HOUSE = APPLICATION_PREFIX + "x-process-root-element";

        public const string READONLY_COLLECTION_CONTEXT = APPLICATION_ATTRIBUTE_PREFIX + "readonly-collection-context";

        public const string READONLY_CONTEXT = APPLICATION_ATTRIBUTE_PREFIX + "readonly-context";

        public const string REJECT_SIBLING_TASKS = APPLICATION_ATTRIBUTE_PREFIX + "delete-sibling-tasks";

        /// <summary>
        /// "application/x-attribute.release-cycle." passes the DeleteAll prefix check, so a single
        /// call can remove every release-cycle key that an entity carries.
        /// </summary>
        public const string RELEASECYCLE_ATTRIBUTE_PREFIX = APPLICATION_ATTRIBUTE_PREFIX + "release-cycle.";

        public const string RELEASECYCLE_BASE_SHAPE_KEY = RELEASECYCLE_ATTRIBUTE_PREFIX + "base-shape-key";

        public const string RELEASECYCLE_DIAGRAM_LAYER_ID = RELEASECYCLE_ATTRIBUTE_PREFIX + "diagram-layer-id";


        /// <summary>
        /// Registered with CopyOnlyInOtherStorage, like RELEASECYCLE_VERSION_CONTAINER_ORIGINKEY.
        /// </summary>
        public const string RELEASECYCLE_ELEMENT_CONTAINER_ORIGINKEY = RELEASECYCLE_ATTRIBUTE_PREFIX + "element-container-originkey";

        public const string RELEASECYCLE_IS_ELEMENT_LOCALIZED = RELEASECYCLE_ATTRIBUTE_PREFIX + "is-element-localized";

        public const string RELEASECYCLE_IS_FLOW_LOCALIZED = RELEASECYCLE_ATTRIBUTE_PREFIX + "is-flow-localized";

        public const string RELEASECYCLE_IS_PASSIVE_ACTION = RELEASECYCLE_ATTRIBUTE_PREFIX + "is-passive-action";

        public const string RELEASECYCLE_CLOSE_OPEN_TASKS_MODE = RELEASECYCLE_ATTRIBUTE_PREFIX + "close-open-tasks-mode";

        /// <summary>
        /// GetReleaseCycleLatestVersionOriginKeyAttribute chooses among this key and the next two
        /// according to the strategy and role it is given.
        /// </summary>
        public const string RELEASECYCLE_VERSION_ORIGINKEY_LAST_IN_PROCESS_OR_RELEASED = RELEASECYCLE_ATTRIBUTE_PREFIX
                                                                                         + "version-originkey-last-in-process-or-released";

        public const string RELEASECYCLE_VERSION_ORIGINKEY_RELEASED_OR_LAST_IN_PROCESS = RELEASECYCLE_ATTRIBUTE_PREFIX
                                                                                         + "version-originkey-released-or-last-in-process";

        /// <summary>
        /// "…version-originkey-released" is a string prefix of
        /// "…version-originkey-released-or-last-in-process". A DeleteAll call with this key as its
        /// prefix removes both unless excludePrefix names the longer one.
        /// </summary>
        public const string RELEASECYCLE_VERSION_ORIGINKEY_RELEASED = RELEASECYCLE_ATTRIBUTE_PREFIX + "version-originkey-released";

        public const string RELEASECYCLE_MAIL_TYPE = RELEASECYCLE_ATTRIBUTE_PREFIX + "mail-type";

        /// <summary>
        /// GetApplicationAttributeType matches this key by prefix. For example,
        /// "…release-cycle.max-major-version.x" returns this shared entry, and no per-key entry is
        /// stored.
        /// </summary>
        public const string RELEASECYCLE_MAX_MAJOR_VERSION = RELEASECYCLE_ATTRIBUTE_PREFIX + "max-major-version";

        /// <summary>
        /// Matched by prefix in the same way as the major-version key, and registered as an int
        /// with 0 and Int32.MaxValue passed after the null argument.
        /// </summary>
        public const string RELEASECYCLE_MAX_MINOR_VERSION = RELEASECYCLE_ATTRIBUTE_PREFIX + "max-minor-version";

        public const string RELEASECYCLE_ON_APPROVED_MAIL_TYPE = RELEASECYCLE_ATTRIBUTE_PREFIX + "on-approved-mail-type";

        public const string RELEASECYCLE_ON_APPROVED_TASK_TYPE = RELEASECYCLE_ATTRIBUTE_PREFIX + "on-approved-task-type";

        public const string RELEASECYCLE_ON_REJECTED_MAIL_TYPE = RELEASECYCLE_ATTRIBUTE_PREFIX + "on-rejected-mail-type";

        public const string RELEASECYCLE_ON_REJECTED_TASK_TYPE = RELEASECYCLE_ATTRIBUTE_PREFIX + "on-rejected-task-type";

        public const string RELEASECYCLE_TASK_NOTIFIED = RELEASECYCLE_ATTRIBUTE_PREFIX + "task-notified";

        public const string RELEASECYCLE_TASK_TYPE = RELEASECYCLE_ATTRIBUTE_PREFIX + "task-type";

        public const string RELEASECYCLE_TRANSITION_KEY = RELEASECYCLE_ATTRIBUTE_PREFIX + "transition-key";

        public const string RELEASECYCLE_VERSION_CONTAINER_ORIGINKEY = RELEASECYCLE_ATTRIBUTE_PREFIX + "version-container-originkey";

        /// <summary>
        /// This key, TRANSITION_FAILED, MASTER_VERSION_CONTAINER_ORIGINKEY, DIAGRAM_LAYER_ID and
        /// TASK_NOTIFIED are not in the table, so GetApplicationAttributeType returns null for
        /// them.
        /// </summary>
        public const string RELEASECYCLE_AUTO_TRANSITION_JOB_ID = RELEASECYCLE_ATTRIBUTE_PREFIX + "auto-transition-job-id";

        public const string RELEASECYCLE_TRANSITION_FAILED = RELEASECYCLE_ATTRIBUTE_PREFIX + "transition-failed";

        public const string RELEASECYCLE_MASTER_VERSION_CONTAINER_ORIGINKEY = RELEASECYCLE_ATTRIBUTE_PREFIX + "master-version-container-originkey";

        public const string RENDERED_DIAGRAM_OPTIONS = APPLICATION_ATTRIBUTE_PREFIX + "rendered-diagram-options";

        public const string WEB_HOOK_IDS = APPLICATION_ATTRIBUTE_PREFIX + "web-hook-ids";

        public const string REQARCHITECTURE_ROOT = APPLICATION_PREFIX + "x-reqarchitecture-root-element";

        /// <summary>
        /// The only key in the table without the "application/" root, so IsApplicationAttribute
        /// returns false for it.
        /// </summary>
        public const string ROOT_ELEMENT_SUFFIX = "-root-element";

        /// <summary>
        /// The legacy key ends in "editor-xml" and the related key ends in "related.editor-xml";
        /// neither string is a prefix of the other.
        /// </summary>
        [Obsolete("Use new related files attribute SAVED_DIAGRAM_EDITOR_XML_RELATED")]
        public const string LEGACY_SAVED_DIAGRAM_EDITOR_XML = APPLICATION_ATTRIBUTE_PREFIX + "editor-xml";
        //From Version 18.13 onwards our editor xml is stored in related files. This string is used as prefix because we have to support legacy documents
        public const string SAVED_DIAGRAM_EDITOR_XML_RELATED = APPLICATION_ATTRIBUTE_PREFIX + "related.editor-xml";

        /// <summary>
        /// Every key built from SAVED_DIAGRAM_PNG_RELATED_PREFIX also starts with this shorter
        /// legacy prefix. Prefix matching on the legacy string therefore catches both the legacy
        /// keys and the related keys.
        /// </summary>
        [Obsolete("Use new related files attribute prefix SAVED_DIAGRAM_PNG_RELATED_PREFIX")]
        public const string LEGACY_SAVED_DIAGRAM_PNG_PREFIX = APPLICATION_ATTRIBUTE_PREFIX + "rendered-png.";

        /// <summary>
        /// GetApplicationAttributeType has no branch for this prefix. Apart from
        /// FIXED_DIAGRAM_PNG_RELATED, which is registered exactly, PNG related keys resolve to
        /// null.
        /// </summary>
        public const string SAVED_DIAGRAM_PNG_RELATED_PREFIX = APPLICATION_ATTRIBUTE_PREFIX + "rendered-png.related.";

        public const string STEREOTYPE_NOT_SELECTABLE_IN_UI = APPLICATION_ATTRIBUTE_PREFIX + "is-not-selectable-by-ui";

        /// <summary>
        /// These feature-flag keys are not registered. The two prefix forms end with a period so
        /// that a suffix can be appended.
        /// </summary>
        public const string FEATURE_FLAG_CONVERTER_PREFIX = APPLICATION_ATTRIBUTE_PREFIX + "feature-flag-converter.";

        public const string FEATURE_FLAG_SYNC_ON_STORAGE_CREATION = APPLICATION_ATTRIBUTE_PREFIX + "feature-flag-sync-on-storage-creation";

        public const string FEATURE_FLAG_FEATURE_ACTIVATED_BEFORE_PREFIX = APPLICATION_ATTRIBUTE_PREFIX + "feature-flag-activated-before.";


        /// <summary>
        /// Every SVG related key also starts with this legacy prefix, because "…rendered-svg." is a
        /// prefix of "…rendered-svg.related.".
        /// </summary>
        [Obsolete("Use new related files attribute prefix SAVED_DIAGRAM_SVG_RELATED_PREFIX")]
        public const string LEGACY_SAVED_DIAGRAM_SVG_PREFIX = APPLICATION_ATTRIBUTE_PREFIX + "rendered-svg.";

        /// <summary>
        /// FIXED_DIAGRAM_SVG_RELATED also starts with this prefix, so GetApplicationAttributeType
        /// excludes it explicitly in the related-prefix branch and handles it in the branch that
        /// follows.
        /// </summary>
        public const string SAVED_DIAGRAM_SVG_RELATED_PREFIX = APPLICATION_ATTRIBUTE_PREFIX + "rendered-svg.related.";

        /// <summary>
        /// Keys of the form "…hash.&lt;suffix&gt;" are registered on their first lookup, with
        /// CopyOnlyInOtherStorage and a string value type.
        /// </summary>
        public const string SAVED_DIAGRAM_HASH_PREFIX = APPLICATION_ATTRIBUTE_PREFIX + "hash.";

        /// <summary>
        /// Keys of the form "…laneorder.&lt;suffix&gt;" are registered on their first lookup, with
        /// AttributeCopyMode.Allways.
        /// </summary>
        public const string SAVED_DIAGRAM_LANE_ORDER_PREFIX = APPLICATION_ATTRIBUTE_PREFIX + "laneorder.";

        /// <summary>
        /// One of three int registrations that pass 0 and Int32.MaxValue after the null argument.
        /// It sits outside the attribute prefix.
        /// </summary>
        public const string SEQUENCENUMBER = APPLICATION_PREFIX + "x-sequencenumber";

        /// <summary>
        /// Ends with "-" so that an identifier can be appended. It is not in the table.
        /// </summary>
        public const string STORAGE_IN_POOL_PREFIX = APPLICATION_ATTRIBUTE_PREFIX + "used-by-storage-";

        /// <summary>
        /// A fixed identifier under APPLICATION_PREFIX. IsApplicationAttribute returns true for it,
        /// but it has no entry in the table.
        /// </summary>
        public const string StorageInfoIdentifier = APPLICATION_PREFIX + "x-storageinfo-d6b5d8c566c14f99b793247b8ffaa0a6";

        public const string SYSTEM_TEMPLATE_FILENAME = APPLICATION_ATTRIBUTE_PREFIX + "system-template-filename";

        /// <summary>
        /// TASKBEHAVIOUR_USERATTRIBUTE is the only key built from this prefix that is registered.
        /// </summary>
        public const string TASKBEHAVIOUR_ATTRIBUTE_PREFIX = APPLICATION_ATTRIBUTE_PREFIX + "task-behaviour.";

        public const string TASKBEHAVIOUR_USERATTRIBUTE = TASKBEHAVIOUR_ATTRIBUTE_PREFIX + "user-attribute";

        public const string TIMESTAMP = APPLICATION_PREFIX + "x-timestamp";

        public const string VARIANT_SOURCE = APPLICATION_ATTRIBUTE_PREFIX + "variant-source";

        public const string VERSION_PREDECESSOR = APPLICATION_ATTRIBUTE_PREFIX + "version-predecessor";

        public const string VIEWER_CURRENT_VERSION_KEY = APPLICATION_ATTRIBUTE_PREFIX + "viewer-current-version-key";

        public const string VIEW_CATEGORY = APPLICATION_PREFIX + "x-process-view-category";

        public const string EXTERNAL_SYSTEM_KEY = APPLICATION_ATTRIBUTE_PREFIX + "external-system-key";

        /// <summary>
        /// Registered with isCopyable set, like IS_HIDDEN_ELEMENT and ORIGIN_KEYS.
        /// </summary>
        public const string TENANT_KEY = APPLICATION_ATTRIBUTE_PREFIX + "tenant-key";

        /// <summary>
        /// Registered with a string value type, not bool, so a lookup reports string for this key.
        /// </summary>
        public const string ISUNMODIFIEDCOPY = APPLICATION_ATTRIBUTE_PREFIX + "is-unmodified-copy";

        public const string WEBHOOK_EXPAND_CHILDREN = APPLICATION_ATTRIBUTE_PREFIX + "webhook-expand-children";

        public const string WEBHOOK_EXPAND_CONTENT = APPLICATION_ATTRIBUTE_PREFIX + "webhook-expand-content";

        public const string WEBHOOK_EXPAND_RELATED = APPLICATION_ATTRIBUTE_PREFIX + "webhook-expand-related";

        public const string WEBHOOK_INCLUDE_IS_ROOT_NODE = APPLICATION_ATTRIBUTE_PREFIX + "webhook-include-is-root-node";

        /// <summary>
        /// Not in the table, so GetApplicationAttributeType returns null for it.
        /// </summary>
        public const string LAST_FAILED_PERMISSION_CALCULATION_TIMESTAMP = APPLICATION_ATTRIBUTE_PREFIX + "last-failed-permission-calculation-timestamp";

        public const string USER_PERMISSION_STRING = APPLICATION_ATTRIBUTE_PREFIX + "user-permission-string";

        public const string VALIDATION_RULE_RESULT = APPLICATION_ATTRIBUTE_PREFIX + "validation-rule-result";

        /// <summary>
        /// Registered as an int with 0 and Int32.MaxValue passed after the null argument.
        /// </summary>
        public const string OAUTH_USERS_LIMIT = APPLICATION_ATTRIBUTE_PREFIX + "oauth-users-limit";

        /// <summary>
        /// Equals GetApplicationAttributeTypeOfProperty("Name"), which yields
        /// "application/x-property.Name". It is registered as a string attribute.
        /// </summary>
        public const string NAME_PROPERTY = APPLICATION_PROPERTY_PREFIX + "Name";

        public const string GROUP_TRANSFERRED_TO_SUBSCRIPTION_SERVICE = APPLICATION_ATTRIBUTE_PREFIX + "group-transferred-to-subscription-service";

        /// <summary>
        /// A read-only view over _wrappedDict rather than a copy, because ReadOnlyDictionary wraps
        /// the dictionary it is given. Entries that GetApplicationAttributeType adds to
        /// _wrappedDict later appear through this view as well.
        /// </summary>
        public static readonly ReadOnlyDictionary<string, ApplicationAttributeType> ApplicationAttributeTypeMappings;

        /// <summary>
        /// Backing store for the table. Its initializer runs before the static constructor body, so
        /// the dictionary exists by the time the first registration is made. Lookups for the hash,
        /// lane-order and SVG related families add to it after startup.
        /// </summary>
        static ThreadsafeDictionary<string, ApplicationAttributeType> _wrappedDict = new ThreadsafeDictionary<string, ApplicationAttributeType>();

        #endregion

        #region Constructors and Destructors

        /// <summary>
        /// Runs once, before the first access to a static field or method of this class. Reading a
        /// const such as TENANT_KEY does not trigger it, because constants are inlined at the use
        /// site.
        /// </summary>
        static StorageAttributes()
        {
            // Each call passes an update delegate that returns its second argument. Registration
            // order matters only for the keys that are added twice.
            _wrappedDict.AddOrUpdate(AI_PROPOSAL_RELATION_TYPE, new ApplicationAttributeType(AI_PROPOSAL_RELATION_TYPE, typeof(string), null), (_, v) => v);
            _wrappedDict.AddOrUpdate(AI_PROPOSAL_RELATIONS, new ApplicationAttributeType(AI_PROPOSAL_RELATIONS, typeof(string), null), (_, v) => v);
            _wrappedDict.AddOrUpdate(AI_ELEMENT_PROPOSALS, new ApplicationAttributeType(AI_ELEMENT_PROPOSALS, typeof(string), null), (_, v) => v);
            _wrappedDict.AddOrUpdate(AI_PROPOSAL_CANDIDATE, new ApplicationAttributeType(AI_PROPOSAL_CANDIDATE, typeof(string), null), (_, v) => v);
            // The two enum-typed context keys pass Enum.GetValues as the third argument. All other
            // registrations pass null there.
            _wrappedDict.AddOrUpdate(READONLY_CONTEXT, new ApplicationAttributeType(READONLY_CONTEXT, typeof(ReadOnlyContext), Enum.GetValues(typeof(ReadOnlyContext))), (_, v) => v);
            _wrappedDict.AddOrUpdate(IS_NOT_DELETABLE, new ApplicationAttributeType(IS_NOT_DELETABLE, typeof(bool), null), (_, v) => v);
            _wrappedDict.AddOrUpdate(READONLY_COLLECTION_CONTEXT, new ApplicationAttributeType(READONLY_COLLECTION_CONTEXT, typeof(ReadOnlyCollectionContext), Enum.GetValues(typeof(ReadOnlyCollectionContext))), (_, v) => v);
            // The int registrations pass 0 and Int32.MaxValue after the null argument.
            _wrappedDict.AddOrUpdate(SEQUENCENUMBER, new ApplicationAttributeType(SEQUENCENUMBER, typeof(int), null, 0, Int32.MaxValue), (_, v) => v);
            _wrappedDict.AddOrUpdate(IS_CHILD_READONLY_ON_ASSIGNMENT, new ApplicationAttributeType(IS_CHILD_READONLY_ON_ASSIGNMENT, typeof(bool), null), (_, v) => v);
            _wrappedDict.AddOrUpdate(IS_CHILD_READONLY_COLLECTION_ON_ASSIGNMENT, new ApplicationAttributeType(IS_CHILD_READONLY_COLLECTION_ON_ASSIGNMENT, typeof(bool), null), (_, v) => v);
            _wrappedDict.AddOrUpdate(IS_IMPORT_TARGET, new ApplicationAttributeType(IS_IMPORT_TARGET, typeof(bool), null), (_, v) => v);
            _wrappedDict.AddOrUpdate(IS_NOT_PUBLISHABLE, new ApplicationAttributeType(IS_NOT_PUBLISHABLE, typeof(bool), null), (_, v) => v);
            _wrappedDict.AddOrUpdate(VERSION_PREDECESSOR, new ApplicationAttributeType(VERSION_PREDECESSOR, typeof(string), null), (_, v) => v);
            _wrappedDict.AddOrUpdate(VARIANT_SOURCE, new ApplicationAttributeType(VARIANT_SOURCE, typeof(string), null), (_, v) => v);
            // Registered with LinkedEntity and no copy settings.
            _wrappedDict.AddOrUpdate(COPYSOURCEATTRIBUTE, new ApplicationAttributeType(COPYSOURCEATTRIBUTE, typeof(string), null, dataType: AttributeDataType.LinkedEntity), (_, v) => v);
            _wrappedDict.AddOrUpdate(ISUNMODIFIEDCOPY, new ApplicationAttributeType(ISUNMODIFIEDCOPY, typeof(string), null), (_, v) => v);
            _wrappedDict.AddOrUpdate(COMPARISON_VIEW_ADDED, new ApplicationAttributeType(COMPARISON_VIEW_ADDED, typeof(string), null), (_, v) => v);
            _wrappedDict.AddOrUpdate(COMPARISON_VIEW_MODIFIED, new ApplicationAttributeType(COMPARISON_VIEW_MODIFIED, typeof(string), null), (_, v) => v);
            _wrappedDict.AddOrUpdate(COMPARISON_VIEW_REMOVED, new ApplicationAttributeType(COMPARISON_VIEW_REMOVED, typeof(string), null), (_, v) => v);
            _wrappedDict.AddOrUpdate(MIME_ATTR_ITEM_CUSTOM_TYPE, new ApplicationAttributeType(MIME_ATTR_ITEM_CUSTOM_TYPE, typeof(string), null), (_, v) => v);
            _wrappedDict.AddOrUpdate(MIME_ATTR_LANE_CUSTOM_TYPE, new ApplicationAttributeType(MIME_ATTR_LANE_CUSTOM_TYPE, typeof(string), null), (_, v) => v);
            _wrappedDict.AddOrUpdate(MIME_ATTR_LAST_EXPORT_DATE, new ApplicationAttributeType(MIME_ATTR_LAST_EXPORT_DATE, typeof(DateTime), null), (_, v) => v);
            _wrappedDict.AddOrUpdate(MIME_ATTR_LAST_IMPORT_DATE, new ApplicationAttributeType(MIME_ATTR_LAST_IMPORT_DATE, typeof(DateTime), null), (_, v) => v);
            _wrappedDict.AddOrUpdate(IS_INACTIVE, new ApplicationAttributeType(IS_INACTIVE, typeof(bool), null), (_, v) => v);
            _wrappedDict.AddOrUpdate(RELEASECYCLE_MAX_MAJOR_VERSION, new ApplicationAttributeType(RELEASECYCLE_MAX_MAJOR_VERSION, typeof(int), null, 0, Int32.MaxValue), (_, v) => v);
            _wrappedDict.AddOrUpdate(RELEASECYCLE_MAX_MINOR_VERSION, new ApplicationAttributeType(RELEASECYCLE_MAX_MINOR_VERSION, typeof(int), null, 0, Int32.MaxValue), (_, v) => v);
            _wrappedDict.AddOrUpdate(ACTIVITY_BASED_COSTING_LAST_CHANGED, new ApplicationAttributeType(ACTIVITY_BASED_COSTING_LAST_CHANGED, typeof(DateTime), null), (_, v) => v);
            //Automation
            _wrappedDict.AddOrUpdate(AUTOMATION_PARENT_ID, new ApplicationAttributeType(AUTOMATION_PARENT_ID, typeof(string), null), (_, v) => v);
            _wrappedDict.AddOrUpdate(AUTOMATION_EXTERNAL_SYSTEM, new ApplicationAttributeType(AUTOMATION_EXTERNAL_SYSTEM, typeof(string), null), (_, v) => v);
            _wrappedDict.AddOrUpdate(BASE_FACET_VIEW_KEY, new ApplicationAttributeType(BASE_FACET_VIEW_KEY, typeof(string), null), (_, v) => v);
            _wrappedDict.AddOrUpdate(BASE_FACET_TYPE_NAME, new ApplicationAttributeType(BASE_FACET_TYPE_NAME, typeof(string), null), (_, v) => v);
            _wrappedDict.AddOrUpdate(BASE_CONTEXT_KEY, new ApplicationAttributeType(BASE_CONTEXT_KEY, typeof(string), null), (_, v) => v);
            _wrappedDict.AddOrUpdate(BASE_KEY, new ApplicationAttributeType(BASE_KEY, typeof(string), null), (_, v) => v);
            _wrappedDict.AddOrUpdate(BASE_SELECTION_KEY, new ApplicationAttributeType(BASE_SELECTION_KEY, typeof(string), null), (_, v) => v);
            _wrappedDict.AddOrUpdate(BASE_SELECTION_KEYS, new ApplicationAttributeType(BASE_SELECTION_KEYS, typeof(string), null), (_, v) => v);
            _wrappedDict.AddOrUpdate(BASE_VERSION_KEY, new ApplicationAttributeType(BASE_VERSION_KEY, typeof(string), null), (_, v) => v);
            _wrappedDict.AddOrUpdate(CACHED_QUERY_RESULT, new ApplicationAttributeType(CACHED_QUERY_RESULT, typeof(string), null), (_, v) => v);
            _wrappedDict.AddOrUpdate(CONNECTION_MASTER_ENTITY, new ApplicationAttributeType(CONNECTION_MASTER_ENTITY, typeof(string), null), (_, v) => v);
            _wrappedDict.AddOrUpdate(CONNECTION_REQUEST_ACCEPTED, new ApplicationAttributeType(CONNECTION_REQUEST_ACCEPTED, typeof(bool), null), (_, v) => v);
            _wrappedDict.AddOrUpdate(CONNECTION_REQUEST_DECLINED, new ApplicationAttributeType(CONNECTION_REQUEST_DECLINED, typeof(bool), null), (_, v) => v);
            // Connection request and response keys are registered with their own value types
            // rather than string.
            _wrappedDict.AddOrUpdate(CONNECTION_REQUEST_REQUEST, new ApplicationAttributeType(CONNECTION_REQUEST_REQUEST, typeof(ConnectionRequest), null), (_, v) => v);
            _wrappedDict.AddOrUpdate(CONNECTION_REQUEST_RESPONSE, new ApplicationAttributeType(CONNECTION_REQUEST_RESPONSE, typeof(ConnectionRespond), null), (_, v) => v);
            _wrappedDict.AddOrUpdate(CONNECTION_SOURCE_TOKEN, new ApplicationAttributeType(CONNECTION_SOURCE_TOKEN, typeof(ContextToken), null), (_, v) => v);
            _wrappedDict.AddOrUpdate(CONNECTION_TARGET_TOKEN, new ApplicationAttributeType(CONNECTION_TARGET_TOKEN, typeof(ContextToken), null), (_, v) => v);
            _wrappedDict.AddOrUpdate(EDITOR_CURRENT_VERSION_KEY, new ApplicationAttributeType(EDITOR_CURRENT_VERSION_KEY, typeof(string), null), (_, v) => v);
            // The first of two registrations for PERMISSION_GROUPS; the second comes further down
            // with Related data and AttributeCopyMode.Allways.
            _wrappedDict.AddOrUpdate(PERMISSION_GROUPS, new ApplicationAttributeType(PERMISSION_GROUPS, typeof(string), null, dataType: AttributeDataType.LinkedEntity, isCopyable: true), (_, v) => v);
            // Registered here as bool and again further down as string with the Boolean data type.
            // PERMISSION_INHERITANCE is likewise registered twice.
            _wrappedDict.AddOrUpdate(PERMISSION_INHERIT_FROM_PARENT, new ApplicationAttributeType(PERMISSION_INHERIT_FROM_PARENT, typeof(bool), null), (_, v) => v);
            _wrappedDict.AddOrUpdate(PERMISSION_INHERITANCE, new ApplicationAttributeType(PERMISSION_INHERITANCE, typeof(string), null), (_, v) => v);
            _wrappedDict.AddOrUpdate(IS_EXPANDED, new ApplicationAttributeType(IS_EXPANDED, typeof(bool), null), (_, v) => v);
            // Copyable flag with the default copy mode.
            _wrappedDict.AddOrUpdate(IS_HIDDEN_ELEMENT, new ApplicationAttributeType(IS_HIDDEN_ELEMENT, typeof(bool), null, isCopyable: true), (_, v) => v);
            _wrappedDict.AddOrUpdate(IS_IN_CREATION, new ApplicationAttributeType(IS_IN_CREATION, typeof(bool), null), (_, v) => v);
            _wrappedDict.AddOrUpdate(IS_MASTER_VARIANT, new ApplicationAttributeType(IS_MASTER_VARIANT, typeof(bool), null), (_, v) => v);
            //Architecture Roots
            _wrappedDict.AddOrUpdate(ITARCHITECTURE_ROOT, new ApplicationAttributeType(ITARCHITECTURE_ROOT, typeof(string), null), (_, v) => v);
            _wrappedDict.AddOrUpdate(MIME_ATTR_AML_SYMBOL_GUID, new ApplicationAttributeType(MIME_ATTR_AML_SYMBOL_GUID, typeof(string), null), (_, v) => v);
            _wrappedDict.AddOrUpdate(MIME_ATTR_AML_SYMBOL_NUM, new ApplicationAttributeType(MIME_ATTR_AML_SYMBOL_NUM, typeof(string), null), (_, v) => v);
            _wrappedDict.AddOrUpdate(MIME_ATTR_AML_TYPE_GUID, new ApplicationAttributeType(MIME_ATTR_AML_TYPE_GUID, typeof(string), null), (_, v) => v);
            _wrappedDict.AddOrUpdate(NAME_PROPERTY, new ApplicationAttributeType(NAME_PROPERTY, typeof(string), null), (_, v) => v);
            _wrappedDict.AddOrUpdate(ORGANIZATION_ROOT, new ApplicationAttributeType(ORGANIZATION_ROOT, typeof(string), null), (_, v) => v);
            _wrappedDict.AddOrUpdate(ORIGINAL_ASSIGNED_TO, new ApplicationAttributeType(ORIGINAL_ASSIGNED_TO, typeof(string), null), (_, v) => v);
            _wrappedDict.AddOrUpdate(STATE_HINT, new ApplicationAttributeType(STATE_HINT, typeof(string), null), (_, v) => v);
            // Copyable, with copying limited by CopyOnlyInOtherStorage.
            _wrappedDict.AddOrUpdate(ORIGINKEY, new ApplicationAttributeType(ORIGINKEY, typeof(string), null, isCopyable: true, copyFlag: AttributeCopyMode.CopyOnlyInOtherStorage), (_, v) => v);
            _wrappedDict.AddOrUpdate(ORIGIN_KEYS, new ApplicationAttributeType(ORIGIN_KEYS, typeof(string), null, isCopyable: true), (_, v) => v);
            _wrappedDict.AddOrUpdate(PLUGIN_OPERATION_IN_PROGRESS, new ApplicationAttributeType(PLUGIN_OPERATION_IN_PROGRESS, typeof(bool), null), (_, v) => v);
            _wrappedDict.AddOrUpdate(PROCESS_HOUSE, new ApplicationAttributeType(PROCESS_HOUSE, typeof(string), null), (_, v) => v);
            _wrappedDict.AddOrUpdate(REJECT_SIBLING_TASKS, new ApplicationAttributeType(REJECT_SIBLING_TASKS, typeof(bool), null), (_, v) => v);
            _wrappedDict.AddOrUpdate(RELEASECYCLE_BASE_SHAPE_KEY, new ApplicationAttributeType(RELEASECYCLE_BASE_SHAPE_KEY, typeof(string), null), (_, v) => v);
            _wrappedDict.AddOrUpdate(RELEASECYCLE_ELEMENT_CONTAINER_ORIGINKEY, new ApplicationAttributeType(RELEASECYCLE_ELEMENT_CONTAINER_ORIGINKEY, typeof(string), null, copyFlag: AttributeCopyMode.CopyOnlyInOtherStorage), (_, v) => v);
            _wrappedDict.AddOrUpdate(RELEASECYCLE_IS_ELEMENT_LOCALIZED, new ApplicationAttributeType(RELEASECYCLE_IS_ELEMENT_LOCALIZED, typeof(bool), null), (_, v) => v);
            _wrappedDict.AddOrUpdate(RELEASECYCLE_IS_FLOW_LOCALIZED, new ApplicationAttributeType(RELEASECYCLE_IS_FLOW_LOCALIZED, typeof(bool), null), (_, v) => v);
            _wrappedDict.AddOrUpdate(RELEASECYCLE_IS_PASSIVE_ACTION, new ApplicationAttributeType(RELEASECYCLE_IS_PASSIVE_ACTION, typeof(bool), null), (_, v) => v);
            // Enum-typed, with AttributeCopyMode.Allways, and null passed as the third argument
            // instead of the enum's values.
            _wrappedDict.AddOrUpdate(RELEASECYCLE_CLOSE_OPEN_TASKS_MODE, new ApplicationAttributeType(RELEASECYCLE_CLOSE_OPEN_TASKS_MODE, typeof(CloseOpenTasksMode), null, copyFlag: AttributeCopyMode.Allways), (_, v) => v);
            _wrappedDict.AddOrUpdate(RELEASECYCLE_VERSION_ORIGINKEY_LAST_IN_PROCESS_OR_RELEASED, new ApplicationAttributeType(RELEASECYCLE_VERSION_ORIGINKEY_LAST_IN_PROCESS_OR_RELEASED, typeof(string), null), (_, v) => v);
            _wrappedDict.AddOrUpdate(RELEASECYCLE_VERSION_ORIGINKEY_RELEASED_OR_LAST_IN_PROCESS, new ApplicationAttributeType(RELEASECYCLE_VERSION_ORIGINKEY_RELEASED_OR_LAST_IN_PROCESS, typeof(string), null), (_, v) => v);
            _wrappedDict.AddOrUpdate(RELEASECYCLE_VERSION_ORIGINKEY_RELEASED, new ApplicationAttributeType(RELEASECYCLE_VERSION_ORIGINKEY_RELEASED, typeof(string), null), (_, v) => v);
            _wrappedDict.AddOrUpdate(RELEASECYCLE_MAIL_TYPE, new ApplicationAttributeType(RELEASECYCLE_MAIL_TYPE, typeof(string), null), (_, v) => v);
            _wrappedDict.AddOrUpdate(RELEASECYCLE_ON_APPROVED_MAIL_TYPE, new ApplicationAttributeType(RELEASECYCLE_ON_APPROVED_MAIL_TYPE, typeof(string), null), (_, v) => v);
            _wrappedDict.AddOrUpdate(RELEASECYCLE_ON_APPROVED_TASK_TYPE, new ApplicationAttributeType(RELEASECYCLE_ON_APPROVED_TASK_TYPE, typeof(string), null), (_, v) => v);
            _wrappedDict.AddOrUpdate(RELEASECYCLE_ON_REJECTED_MAIL_TYPE, new ApplicationAttributeType(RELEASECYCLE_ON_REJECTED_MAIL_TYPE, typeof(string), null), (_, v) => v);
            _wrappedDict.AddOrUpdate(RELEASECYCLE_ON_REJECTED_TASK_TYPE, new ApplicationAttributeType(RELEASECYCLE_ON_REJECTED_TASK_TYPE, typeof(string), null), (_, v) => v);
            _wrappedDict.AddOrUpdate(RELEASECYCLE_TASK_TYPE, new ApplicationAttributeType(RELEASECYCLE_TASK_TYPE, typeof(string), null), (_, v) => v);
            _wrappedDict.AddOrUpdate(RELEASECYCLE_TRANSITION_KEY, new ApplicationAttributeType(RELEASECYCLE_TRANSITION_KEY, typeof(string), null), (_, v) => v);
            _wrappedDict.AddOrUpdate(RELEASECYCLE_VERSION_CONTAINER_ORIGINKEY, new ApplicationAttributeType(RELEASECYCLE_VERSION_CONTAINER_ORIGINKEY, typeof(string), null, copyFlag: AttributeCopyMode.CopyOnlyInOtherStorage), (_, v) => v);
            _wrappedDict.AddOrUpdate(RENDERED_DIAGRAM_OPTIONS, new ApplicationAttributeType(RENDERED_DIAGRAM_OPTIONS, typeof(string), null), (_, v) => v);
            _wrappedDict.AddOrUpdate(REQARCHITECTURE_ROOT, new ApplicationAttributeType(REQARCHITECTURE_ROOT, typeof(string), null), (_, v) => v);
            // Registers the bare suffix string "-root-element" as a key of its own.
            _wrappedDict.AddOrUpdate(ROOT_ELEMENT_SUFFIX, new ApplicationAttributeType(ROOT_ELEMENT_SUFFIX, typeof(string), null), (_, v) => v);
            // The related editor XML key and FIXED_DIAGRAM_PNG_RELATED are registered as Related
            // data with AttributeCopyMode.Allways.
            _wrappedDict.AddOrUpdate(SAVED_DIAGRAM_EDITOR_XML_RELATED, new ApplicationAttributeType(SAVED_DIAGRAM_EDITOR_XML_RELATED, typeof(string), null, copyFlag: AttributeCopyMode.Allways, dataType: AttributeDataType.Related), (_, v) => v);
            _wrappedDict.AddOrUpdate(FIXED_DIAGRAM_PNG_RELATED, new ApplicationAttributeType(FIXED_DIAGRAM_PNG_RELATED, typeof(string), null, copyFlag: AttributeCopyMode.Allways, dataType: AttributeDataType.Related), (_, v) => v);
            _wrappedDict.AddOrUpdate(SYSTEM_TEMPLATE_FILENAME, new ApplicationAttributeType(SYSTEM_TEMPLATE_FILENAME, typeof(string), null), (_, v) => v);
            _wrappedDict.AddOrUpdate(TASKBEHAVIOUR_USERATTRIBUTE, new ApplicationAttributeType(TASKBEHAVIOUR_USERATTRIBUTE, typeof(string), null), (_, v) => v);
            _wrappedDict.AddOrUpdate(VIEWER_CURRENT_VERSION_KEY, new ApplicationAttributeType(VIEWER_CURRENT_VERSION_KEY, typeof(string), null), (_, v) => v);
            _wrappedDict.AddOrUpdate(WEB_HOOK_IDS, new ApplicationAttributeType(WEB_HOOK_IDS, typeof(string), null), (_, v) => v);
            _wrappedDict.AddOrUpdate(EXTERNAL_SYSTEM_KEY, new ApplicationAttributeType(EXTERNAL_SYSTEM_KEY, typeof(string), null), (_, v) => v);
            _wrappedDict.AddOrUpdate(TENANT_KEY, new ApplicationAttributeType(TENANT_KEY, typeof(string), null, isCopyable: true), (_, v) => v);
            _wrappedDict.AddOrUpdate(APPLICATION_USE_EVVITOR_STYLES, new ApplicationAttributeType(APPLICATION_USE_EVVITOR_STYLES, typeof(bool), null), (_, v) => v);
            _wrappedDict.AddOrUpdate(USER_PERMISSION_STRING, new ApplicationAttributeType(USER_PERMISSION_STRING, typeof(string), null), (_, v) => v);
            // Stored with the OperationResultType value type.
            _wrappedDict.AddOrUpdate(VALIDATION_RULE_RESULT, new ApplicationAttributeType(VALIDATION_RULE_RESULT, typeof(OperationResultType), null), (_, v) => v);
            _wrappedDict.AddOrUpdate(CREATION_ID, new ApplicationAttributeType(CREATION_ID, typeof(string), null, copyFlag: AttributeCopyMode.CopyInOtherStorageAndToNewVersion), (_, v) => v);
            // From here to PERMISSION_CONTROLS every entry uses AttributeCopyMode.Allways. Three
            // of these keys were registered earlier in this constructor, and AddOrUpdate runs
            // again for them here.
            _wrappedDict.AddOrUpdate(PERMISSION_MODE, new ApplicationAttributeType(PERMISSION_MODE, typeof(string), null, copyFlag: AttributeCopyMode.Allways, dataType: AttributeDataType.SelectionValue), (_, v) => v);
            _wrappedDict.AddOrUpdate(PERMISSION_FOR_OTHER_USER, new ApplicationAttributeType(PERMISSION_FOR_OTHER_USER, typeof(string), null, copyFlag: AttributeCopyMode.Allways, dataType: AttributeDataType.Related), (_, v) => v);
            _wrappedDict.AddOrUpdate(PERMISSION_INHERIT_FROM_PARENT, new ApplicationAttributeType(PERMISSION_INHERIT_FROM_PARENT, typeof(string), null, copyFlag: AttributeCopyMode.Allways, dataType: AttributeDataType.Boolean), (_, v) => v);
            _wrappedDict.AddOrUpdate(PERMISSION_INHERITANCE, new ApplicationAttributeType(PERMISSION_INHERITANCE, typeof(string), null, copyFlag: AttributeCopyMode.Allways, dataType: AttributeDataType.SelectionValue), (_, v) => v);
            _wrappedDict.AddOrUpdate(PERMISSION_GROUPS, new ApplicationAttributeType(PERMISSION_GROUPS, typeof(string), null, copyFlag: AttributeCopyMode.Allways, dataType: AttributeDataType.Related), (_, v) => v);
            _wrappedDict.AddOrUpdate(PERMISSION_CONTROLS, new ApplicationAttributeType(PERMISSION_CONTROLS, typeof(string), null, copyFlag: AttributeCopyMode.Allways, dataType: AttributeDataType.Related), (_, v) => v);
            _wrappedDict.AddOrUpdate(IS_ADMINISTRATIVE_FEATURE_FLAG, new ApplicationAttributeType(IS_ADMINISTRATIVE_FEATURE_FLAG, typeof(bool), null, copyFlag: AttributeCopyMode.Allways), (_, v) => v);
            _wrappedDict.AddOrUpdate(STEREOTYPE_NOT_SELECTABLE_IN_UI, new ApplicationAttributeType(STEREOTYPE_NOT_SELECTABLE_IN_UI, typeof(bool), null, copyFlag: AttributeCopyMode.Allways, dataType: AttributeDataType.Boolean), (_, v) => v);
            _wrappedDict.AddOrUpdate(OAUTH_USERS_LIMIT, new ApplicationAttributeType(OAUTH_USERS_LIMIT, typeof(int), null, 0, Int32.MaxValue), (_, v) => v);
            _wrappedDict.AddOrUpdate(EDIT_PERMISSION_DIALOG_KEY, new ApplicationAttributeType(EDIT_PERMISSION_DIALOG_KEY, typeof(string), null), (_, v) => v);
            _wrappedDict.AddOrUpdate(EDIT_PERMISSION_DIALOG_DELETED_CONTROL, new ApplicationAttributeType(EDIT_PERMISSION_DIALOG_DELETED_CONTROL, typeof(bool), null, dataType: AttributeDataType.Boolean), (_, v) => v);
            _wrappedDict.AddOrUpdate(EDIT_PERMISSION_DIALOG_INITIALIZED, new ApplicationAttributeType(EDIT_PERMISSION_DIALOG_INITIALIZED, typeof(bool), null, dataType: AttributeDataType.Boolean), (_, v) => v);
            // Both perma-link keys are registered as Related data that is copied only into another
            // storage.
            _wrappedDict.AddOrUpdate(DEFAULT_PERMA_LINK, new ApplicationAttributeType(DEFAULT_PERMA_LINK, typeof(string), null, dataType: AttributeDataType.Related, copyFlag: AttributeCopyMode.CopyOnlyInOtherStorage), (_, v) => v);
            _wrappedDict.AddOrUpdate(ALL_PERMA_LINKS, new ApplicationAttributeType(ALL_PERMA_LINKS, typeof(string), null, dataType: AttributeDataType.Related, copyFlag: AttributeCopyMode.CopyOnlyInOtherStorage), (_, v) => v);
            // The internal viewer-search key is registered like the public ones, with the Boolean
            // data type.
            _wrappedDict.AddOrUpdate(IS_EXTERNAL_VIEWER_SEARCH, new ApplicationAttributeType(IS_EXTERNAL_VIEWER_SEARCH, typeof(bool), null, dataType: AttributeDataType.Boolean), (_, v) => v);
            _wrappedDict.AddOrUpdate(AVAILABLE_CONTENT_FLAGS, new ApplicationAttributeType(AVAILABLE_CONTENT_FLAGS, typeof(string[]), null, dataType: AttributeDataType.MultiSelectionValue), (_, v) => v);
            _wrappedDict.AddOrUpdate(GROUP_TRANSFERRED_TO_SUBSCRIPTION_SERVICE, new ApplicationAttributeType(GROUP_TRANSFERRED_TO_SUBSCRIPTION_SERVICE, typeof(bool), null, dataType: AttributeDataType.Boolean), (_, v) => v);
            
            // Assigned last, after every registration, so the view is never published half-filled
            // from this constructor.
            ApplicationAttributeTypeMappings = new ReadOnlyDictionary<string, ApplicationAttributeType>(_wrappedDict);
        }

        #endregion

        #region Public methods

        /// <summary>
        /// Deletes every application attribute of the given <see cref="IEntity"/>, which starts with given prefix.
        /// </summary>
        /// <param name="entity">The IEntitiy to delete the applications attributes from.</param>
        /// <param name="prefix">The prefix as string.</param>
        /// <param name="excludePrefix">No attribute should be deleted if it starts with the given <paramref name="excludePrefix"/>.</param>
        /// <exception cref="ParameterException">Invalid parameter for entity</exception>
        /// <remarks>The allowed prefix must be a prefix of an application attribute.
        /// Use one of the consts in <see cref="StorageAttributes"/> as prefix without the ending point.</remarks>
        public static void DeleteAllApplicationsAttributeWithPrefix(this IEntity entity, string prefix, string excludePrefix = null)
        {
            // A null entity raises a ParameterException that names the argument and this method.
            if (entity == null)
            {
                throw new ParameterException("entity", "DeleteAllApplicationsAttributeWithPrefix");
            }

            // The prefix must not be null. It must start with "application/x-attribute.":
            // RELEASECYCLE_ATTRIBUTE_PREFIX passes this check, while SEQUENCENUMBER or
            // DYNAMIC_ATTRIBUTE_PREFIX raise InvalidOperationException.
            if (!prefix.StartsWith(APPLICATION_ATTRIBUTE_PREFIX))
            {
                throw new InvalidOperationException("DeleteAllApplicationsAttributeWithPrefix: " + prefix + " is not prefix of application attributes");
            }

            // All deletions share one TransactionScope on the entity's storage. Commit runs only
            // after the loop finishes; an exception inside the loop leaves the scope without
            // Commit.
            using (var transaction = new TransactionScope(entity.Storage))
            {
                foreach (var attribute in entity.GetAttributes())
                {
                    // With the release-cycle prefix and excludePrefix "…release-cycle.task", the
                    // attribute "…release-cycle.mail-type" is deleted and
                    // "…release-cycle.task-type" is kept. A null or empty excludePrefix excludes
                    // nothing.
                    if (attribute.Type.StartsWith(prefix) && (string.IsNullOrEmpty(excludePrefix) || !attribute.Type.StartsWith(excludePrefix)))
                    {
                        // Deletes by primary key through the entity's storage, not through the
                        // entity.
                        entity.Storage.Delete(attribute.PrimaryKey);
                    }
                }

                transaction.Commit();
            }
        }

        /// <summary>
        /// Deletes every application attribute of the given <see cref="IDiagram"/>, which starts with given prefix.
        /// </summary>
        /// <param name="diagram">The diagram hold the application attributes</param>
        /// <param name="prefix">The prefix as string.</param>
        /// <param name="excludePrefix">No attribute should be deleted if it starts with the given <paramref name="excludePrefix"/>.</param>
        /// <exception cref="ParameterException">Invalid parameter for diagram</exception>
        /// <remarks>The allowed prefix must be a prefix of an application attribute.
        /// Use one of the consts in <see cref="StorageAttributes"/> as prefix without the ending point.</remarks>
        public static void DeleteAllDiagramAttributeWithPrefix(this IDiagram diagram, string prefix, string excludePrefix = null)
        {
            // A null diagram raises a ParameterException that names the argument and this method.
            if (diagram == null)
            {
                throw new ParameterException("diagram", "DeleteAllDiagramAttributeWithPrefix");
            }

            // Same prefix rule as DeleteAllApplicationsAttributeWithPrefix. A null prefix fails at
            // StartsWith before any check runs.
            if (!prefix.StartsWith(APPLICATION_ATTRIBUTE_PREFIX))
            {
                throw new InvalidOperationException("DeleteAllApplicationsAttributeWithPrefix: " + prefix + " is not prefix of application attributes");
            }

            // The work runs in one TransactionScope on the diagram's storage and commits only
            // after every match has been handled.
            using (var transaction = new TransactionScope(diagram.Storage))
            {
                // ToList takes a snapshot first, so the loop does not walk the diagram's attribute
                // collection while the calls in its body change that collection.
                foreach (var attribute in diagram.GetAttributes().ToList())
                {
                    if (attribute.Type.StartsWith(prefix) && (string.IsNullOrEmpty(excludePrefix) || !attribute.Type.StartsWith(excludePrefix)))
                    {
                        // Instead of deleting by primary key, each match is passed to
                        // SetStringToFileRelatedAttribute with its own type and culture, a null
                        // value and "svg".
                        diagram.SetStringToFileRelatedAttribute(attribute.Type, attribute.Culture, null, "svg");
                    }
                }

                transaction.Commit();
            }
        }

        /// <summary>
        /// Get a well known/registered Application Attribute
        /// </summary>
        /// <param name="type">Application Attribute type string</param>
        /// <returns>Application Attribute instance or null if the type was not found</returns>
        public static ApplicationAttributeType GetApplicationAttributeType(string type)
        {
            // Null and empty type strings return null without touching the table.
            if (string.IsNullOrEmpty(type))
            {
                return null;
            }

            // Exact keys are checked first, and these include entries added by the prefix branches
            // below. A second lookup of "…hash.a" therefore returns the entry stored by the first
            // one.
            if (ApplicationAttributeTypeMappings.ContainsKey(type) == true)
            {
                return ApplicationAttributeTypeMappings[type];
            }

            // Any key that starts with the max-major-version key maps to the shared registration,
            // and nothing new is stored. The minor-version branch below works the same way.
            if (type.StartsWith(RELEASECYCLE_MAX_MAJOR_VERSION, StringComparison.Ordinal))
            {
                return ApplicationAttributeTypeMappings[RELEASECYCLE_MAX_MAJOR_VERSION];
            }

            if (type.StartsWith(RELEASECYCLE_MAX_MINOR_VERSION, StringComparison.Ordinal))
            {
                return ApplicationAttributeTypeMappings[RELEASECYCLE_MAX_MINOR_VERSION];
            }

            // Stores an entry keyed by the full type string through GetOrAdd. The table therefore
            // grows by one entry for each distinct hash key that is looked up.
            if (type.StartsWith(SAVED_DIAGRAM_HASH_PREFIX, StringComparison.Ordinal))
            {
                return _wrappedDict.GetOrAdd(type, new ApplicationAttributeType(type, typeof(string), null, copyFlag: AttributeCopyMode.CopyOnlyInOtherStorage));
            }

            // Lane-order keys receive AttributeCopyMode.Allways, while hash keys receive
            // CopyOnlyInOtherStorage.
            if (type.StartsWith(SAVED_DIAGRAM_LANE_ORDER_PREFIX, StringComparison.Ordinal))
            {
                return _wrappedDict.GetOrAdd(type, new ApplicationAttributeType(type, typeof(string), null, copyFlag: AttributeCopyMode.Allways));
            }

            // Because FIXED_DIAGRAM_SVG_RELATED starts with SAVED_DIAGRAM_SVG_RELATED_PREFIX, it
            // has to be excluded here; it is then caught by the branch below. Both branches build
            // entries with the same settings.
            if (type.StartsWith(SAVED_DIAGRAM_SVG_RELATED_PREFIX, StringComparison.Ordinal) && !type.StartsWith(FIXED_DIAGRAM_SVG_RELATED, StringComparison.Ordinal))
            {
                return _wrappedDict.GetOrAdd(type, new ApplicationAttributeType(type, typeof(string), null, copyFlag: AttributeCopyMode.CopyOnlyInOtherStorage, dataType: AttributeDataType.Related));
            }

            if (type.StartsWith(FIXED_DIAGRAM_SVG_RELATED, StringComparison.Ordinal))
            {
                return _wrappedDict.GetOrAdd(type, new ApplicationAttributeType(type, typeof(string), null, copyFlag: AttributeCopyMode.CopyOnlyInOtherStorage, dataType: AttributeDataType.Related));
            }

            // Returned for keys outside every known family, including legacy prefixes and PNG
            // related prefixes.
            return null;
        }

        /// <summary>
        /// Get a well-known attribute type for a given property name
        /// </summary>
        /// <param name="propertyName">Name of the FO property e.g. "Name"</param>
        /// <returns>A string that contains the well-know application attribute type of the given property</returns>
        public static string GetApplicationAttributeTypeOfProperty(string propertyName)
        {
            // No check is made on the name: "Name" yields NAME_PROPERTY, and null yields the bare
            // "application/x-property." prefix.
            return APPLICATION_PROPERTY_PREFIX + propertyName;
        }

        /// <summary>
        /// Gets the dynamic attribute type name from an item origin key
        /// </summary>
        /// <param name="dynAttrItem">The dynamic attribute's item</param>
        /// <returns>A specially prefixed o-key which is need to store and fetch dynamic attributes</returns>
        public static string GetDynamicAttributeTypeName(IItem dynAttrItem)
        {
            // An item whose origin key is "k1" yields "ATC_k1". The item must not be null.
            return DYNAMIC_ATTRIBUTE_PREFIX + dynAttrItem.OriginKey;
        }

        /// <summary>
        /// Maps a strategy to one of three version origin-key attributes. For the two detect
        /// strategies it decides by role: any role other than Unknown or Viewer gets the in-process
        /// variant. A value outside the handled cases raises ArgumentOutOfRangeException.
        /// </summary>
        public static string GetReleaseCycleLatestVersionOriginKeyAttribute(Role role, LastVersionStrategy strategy = LastVersionStrategy.DetectFromRole)
        {
            //If LastVersionStrategy is undefined:
            switch (strategy)
            {
                // A role other than Unknown or Viewer gets "last in process or released"; Unknown
                // and Viewer get "released" only.
                case LastVersionStrategy.DetectFromRole:
                    //Use whatever matches the current user's role:
                    return role != Role.Unknown && role != Role.Viewer
                        ? RELEASECYCLE_VERSION_ORIGINKEY_LAST_IN_PROCESS_OR_RELEASED
                        : RELEASECYCLE_VERSION_ORIGINKEY_RELEASED;

                case LastVersionStrategy.Released:
                    return RELEASECYCLE_VERSION_ORIGINKEY_RELEASED;

                case LastVersionStrategy.LastInProcessOrReleased:
                    return RELEASECYCLE_VERSION_ORIGINKEY_LAST_IN_PROCESS_OR_RELEASED;

                case LastVersionStrategy.ReleasedOrLastInProcess:
                    return RELEASECYCLE_VERSION_ORIGINKEY_RELEASED_OR_LAST_IN_PROCESS;

                // Works like DetectFromRole, but for roles other than Unknown and Viewer it picks
                // "released or last in process", which puts the released version first.
                case LastVersionStrategy.RelatedDetectFromRole:
                    //Use whatever matches the current user's role:
                    return role != Role.Unknown && role != Role.Viewer
                        ? RELEASECYCLE_VERSION_ORIGINKEY_RELEASED_OR_LAST_IN_PROCESS
                        : RELEASECYCLE_VERSION_ORIGINKEY_RELEASED;

                default:
                    throw new ArgumentOutOfRangeException("strategy");
            }
        }

        /// <summary>
        /// Resolves the two detect strategies to a concrete strategy, using the same role test as
        /// the method above. Passing the result back into
        /// GetReleaseCycleLatestVersionOriginKeyAttribute gives the same key as passing the
        /// original strategy. Any other value, including one with no named case, is returned
        /// unchanged.
        /// </summary>
        public static LastVersionStrategy GetDetectedLastVersionStrategy(Role role, LastVersionStrategy strategy = LastVersionStrategy.DetectFromRole)
        {
            //If LastVersionStrategy is undefined:
            switch (strategy)
            {
                case LastVersionStrategy.DetectFromRole:
                    //Use whatever matches the current user's role:
                    return role != Role.Unknown && role != Role.Viewer
                        ? LastVersionStrategy.LastInProcessOrReleased
                        : LastVersionStrategy.Released;

                case LastVersionStrategy.RelatedDetectFromRole:
                    //Use whatever matches the current user's role:
                    return role != Role.Unknown && role != Role.Viewer
                        ? LastVersionStrategy.ReleasedOrLastInProcess
                        : LastVersionStrategy.Released;
            }

            // Unlike GetReleaseCycleLatestVersionOriginKeyAttribute, this method does not throw
            // for unknown values; it hands them back as they are.
            return strategy;
        }

        /// <summary>
        /// checks if the type is an applicationatttribute.
        /// </summary>
        /// <param name="type">A type string e.g. an attribute type</param>
        /// <returns>True if the type is an application attribute.</returns>
        public static bool IsApplicationAttribute(this string type)
        {
            // Tests only "application/", so keys such as TIMESTAMP, which sit outside the
            // "x-attribute." prefix, also count. Dynamic "ATC_" keys do not, and a null string
            // fails at StartsWith.
            return type.StartsWith(APPLICATION_PREFIX);
        }

        /// <summary>
        /// Checks if a type is a dynamic attribute type
        /// </summary>
        /// <param name="type">Type name of the attribute in question</param>
        /// <returns>True, if the type begins with the preset prefix assigned to dynamic attributes</returns>
        public static bool IsDynamicAttribute(string type)
        {
            // A null type fails at StartsWith, so callers must pass a non-null string.
            return type.StartsWith(DYNAMIC_ATTRIBUTE_PREFIX);
        }

        /// <summary>
        /// Returns the item o-key from a dynamic attribute type name
        /// </summary>
        /// <param name="type">The type name of the dynamic attribute</param>
        /// <returns>The item's o-key</returns>
        /// <remarks>Returns null for non-dynamic attribute types as there is no o-key embedded</remarks>
        public static string ItemOriginKeyFromDynamicAttributeType(string type)
        {
            if (!StorageAttributes.IsDynamicAttribute(type))
            {
                return null;
            }

            // Removes the four characters of "ATC_", so "ATC_k1" gives "k1" and "ATC_" alone gives
            // an empty string.
            return type.Substring(DYNAMIC_ATTRIBUTE_PREFIX.Length);
        }

        public static string GetIsSetAttribute<T>(this T valueProvider, string type, CultureInfo culture)
            where T : IAttributeValueProvider
        {
            // Uses the runtime type name of the provider, not the name of T. For a provider class
            // Foo with type "bar" and a null culture, the key is
            // "application/x-attribute.Foo.bar.127.is-set", because the invariant culture's LCID
            // is 127. For en-US the LCID part is 1033.
            return $"{StorageAttributes.APPLICATION_ATTRIBUTE_PREFIX}{valueProvider.GetType().Name}.{type}.{(culture ?? CultureInfo.InvariantCulture).LCID}.is-set";
        }

        #endregion
    }
}
