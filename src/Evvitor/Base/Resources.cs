/*
 * Exposes named texts and binary blobs stored as embedded resources of this assembly, each as a
 * static read-only property that asks one shared ResourceManager for a fixed key. The manager is
 * created lazily on the first read of ResourceManager and kept in a static field. Every string and
 * byte-array property goes through that getter, so the first property read of any kind triggers
 * creation. One static Culture value is passed to every lookup; while it is null, lookups follow
 * the calling thread's CurrentUICulture. String properties return GetString results directly,
 * byte-array properties cast the result of GetObject, and no property keeps its own copy of a
 * value.
 */
namespace Evvitor.Base {
    using System;
    
    
    /// <summary>
    ///   A strongly-typed resource class, for looking up localized strings, etc.
    ///   The texts of the framework, read by name from Resources.resx (embedded as
    ///   "Evvitor.Base.Resources.resources").
    /// </summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    public class Resources {
        
        /// <summary>
        /// Holds the single manager once ResourceManager has been read. It starts null and nothing
        /// in this class sets it back to null, so after the first read the same instance serves
        /// every later lookup.
        /// </summary>
        private static global::System.Resources.ResourceManager resourceMan;
        
        /// <summary>
        /// Culture argument handed to every GetString and GetObject call in the class. It starts
        /// null, and a null culture makes ResourceManager use the current thread's CurrentUICulture
        /// at the moment of each call. Two threads with different UI cultures can therefore read
        /// different texts from the same property at the same time.
        /// </summary>
        private static global::System.Globalization.CultureInfo resourceCulture;
        
        /// <summary>
        /// All members are static and there is no instance field, so an instance would carry no
        /// state. Internal access keeps construction inside this assembly while the static
        /// properties stay public.
        /// </summary>
        internal Resources() {
        }
        
        /// <summary>
        ///   Returns the cached ResourceManager instance used by this class.
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        public static global::System.Resources.ResourceManager ResourceManager {
            // Lazy creation: nothing is loaded until some property first needs a lookup, so merely
            // referencing the type does no resource work.
            get {
                // ReferenceEquals tests the field against null without going through any equality
                // operator. The test and the assignment below are not under a lock, so two threads
                // making the first read at the same time can each build a manager; the field keeps
                // whichever one was stored last.
                if (object.ReferenceEquals(resourceMan, null)) {
                    // The base name must equal the root of the embedded resource name. The
                    // assembly argument is the one holding this class, and satellite assemblies
                    // for other cultures are probed relative to it. For a UI culture of de-DE the
                    // manager tries de-DE, then de, then the neutral resources, and takes the
                    // first set that contains the key.
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("Evvitor.Base.Resources", typeof(Resources).Assembly);
                    // The field is written in one assignment, only after the constructor has
                    // returned into the local.
                    resourceMan = temp;
                }
                // Returns the field rather than the local, so the first call and every later call
                // hand out whatever is stored there.
                return resourceMan;
            }
        }
        
        /// <summary>
        ///   Overrides the current thread's CurrentUICulture property for all
        ///   resource lookups using this strongly typed resource class.
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        public static global::System.Globalization.CultureInfo Culture {
            // Null until a caller assigns a culture.
            get {
                return resourceCulture;
            }
            // The value is static, so assigning it changes lookups for every thread and every
            // property from then on, not just for the caller. Assigning null restores the
            // per-thread CurrentUICulture behaviour. The value is stored without any check.
            set {
                resourceCulture = value;
            }
        }
        
        /// <summary>
        /// Like every string property below, this runs a fresh GetString on each read instead of
        /// keeping the text, so a change to Culture or to the thread's UI culture shows on the next
        /// read. The result is null when no culture in the fallback chain has the key. GetString
        /// throws InvalidOperationException if the stored entry is not a string, and
        /// MissingManifestResourceException if no usable resources are found at all.
        /// </summary>
        public static string AND {
            get {
                // The key literal, not the property name, decides what is looked up. Renaming the
                // property leaves the lookup unchanged. Editing the literal without editing the
                // resource entry makes the property return null.
                return ResourceManager.GetString("AND", resourceCulture);
            }
        }
        
        /// <summary>
        /// ResourceManager compares keys case-sensitively unless its IgnoreCase is set, and nothing
        /// here sets it. This key and the one above are therefore distinct entries, and a change in
        /// letter case alone would miss the stored value.
        /// </summary>
        public static string Add {
            get {
                return ResourceManager.GetString("Add", resourceCulture);
            }
        }
        
        /// <summary>
        /// The property does no formatting, so whatever the stored text contains reaches the caller
        /// unchanged.
        /// </summary>
        public static string ApprovedFromUsersConstraint_Message_RelevantUsersExisting {
            get {
                return ResourceManager.GetString("ApprovedFromUsersConstraint_Message_RelevantUsersExisting", resourceCulture);
            }
        }
        
        /// <summary>
        /// Each AttachmentDialog entry is looked up on its own. A missing one yields null for that
        /// property alone, while its neighbours still resolve.
        /// </summary>
        public static string AttachmentDialogClickHere {
            get {
                return ResourceManager.GetString("AttachmentDialogClickHere", resourceCulture);
            }
        }
        
        public static string AttachmentDialogDropHere {
            get {
                return ResourceManager.GetString("AttachmentDialogDropHere", resourceCulture);
            }
        }
        
        public static string AttachmentDialogLinkTitle {
            get {
                return ResourceManager.GetString("AttachmentDialogLinkTitle", resourceCulture);
            }
        }
        
        public static string AttachmentDialogLinkUrl {
            get {
                return ResourceManager.GetString("AttachmentDialogLinkUrl", resourceCulture);
            }
        }
        
        public static string AttachmentDialogOr {
            get {
                return ResourceManager.GetString("AttachmentDialogOr", resourceCulture);
            }
        }
        
        /// <summary>
        /// The CodeSnippet entries differ only by their suffix. No property chooses among them, so
        /// picking the variant is left to whoever reads them.
        /// </summary>
        public static string Automation_CodeSnippet_Angular {
            get {
                return ResourceManager.GetString("Automation_CodeSnippet_Angular", resourceCulture);
            }
        }
        
        public static string Automation_CodeSnippet_CSharp {
            get {
                return ResourceManager.GetString("Automation_CodeSnippet_CSharp", resourceCulture);
            }
        }
        
        public static string Automation_CodeSnippet_JQuery {
            get {
                return ResourceManager.GetString("Automation_CodeSnippet_JQuery", resourceCulture);
            }
        }
        
        public static string Automation_CodeSnippet_PowerAutomate {
            get {
                return ResourceManager.GetString("Automation_CodeSnippet_PowerAutomate", resourceCulture);
            }
        }
        
        public static string Automation_CodeSnippet_Powershell {
            get {
                return ResourceManager.GetString("Automation_CodeSnippet_Powershell", resourceCulture);
            }
        }
        
        public static string Automation_Validation_Security_Message {
            get {
                return ResourceManager.GetString("Automation_Validation_Security_Message", resourceCulture);
            }
        }
        
        public static string CanApproveConstraint_Message_InvalidApproversExisting {
            get {
                return ResourceManager.GetString("CanApproveConstraint_Message_InvalidApproversExisting", resourceCulture);
            }
        }
        
        public static string CanApproveConstraint_Message_NotAllUsersAllowedForApproval {
            get {
                return ResourceManager.GetString("CanApproveConstraint_Message_NotAllUsersAllowedForApproval", resourceCulture);
            }
        }
        
        public static string CannotLinkToSelectionNothingSelected {
            get {
                return ResourceManager.GetString("CannotLinkToSelectionNothingSelected", resourceCulture);
            }
        }
        
        public static string CannotLinkToVersionElementNotVersioned {
            get {
                return ResourceManager.GetString("CannotLinkToVersionElementNotVersioned", resourceCulture);
            }
        }
        
        /// <summary>
        /// The four ChangeTypeValueProvider keys are read one by one, and the class does not tie
        /// them to any enumeration or order. Adding a further case needs both a new resource entry
        /// and a new property.
        /// </summary>
        public static string ChangeTypeValueProvider_Expired {
            get {
                return ResourceManager.GetString("ChangeTypeValueProvider_Expired", resourceCulture);
            }
        }
        
        public static string ChangeTypeValueProvider_New {
            get {
                return ResourceManager.GetString("ChangeTypeValueProvider_New", resourceCulture);
            }
        }
        
        public static string ChangeTypeValueProvider_Revised {
            get {
                return ResourceManager.GetString("ChangeTypeValueProvider_Revised", resourceCulture);
            }
        }
        
        public static string ChangeTypeValueProvider_Unspecified {
            get {
                return ResourceManager.GetString("ChangeTypeValueProvider_Unspecified", resourceCulture);
            }
        }
        
        public static string ConfigurationWasChanged {
            get {
                return ResourceManager.GetString("ConfigurationWasChanged", resourceCulture);
            }
        }
        
        public static string ConverterFinished {
            get {
                return ResourceManager.GetString("ConverterFinished", resourceCulture);
            }
        }
        
        public static string ConverterFinishedWithoutChanges {
            get {
                return ResourceManager.GetString("ConverterFinishedWithoutChanges", resourceCulture);
            }
        }
        
        public static string DateTimeAttributePastWarning {
            get {
                return ResourceManager.GetString("DateTimeAttributePastWarning", resourceCulture);
            }
        }
        
        public static string DynamicAttributeView {
            get {
                return ResourceManager.GetString("DynamicAttributeView", resourceCulture);
            }
        }
        
        public static string EditReleasedPassiveWarning {
            get {
                return ResourceManager.GetString("EditReleasedPassiveWarning", resourceCulture);
            }
        }
        
        public static string EmailsForInvitationsEmpty {
            get {
                return ResourceManager.GetString("EmailsForInvitationsEmpty", resourceCulture);
            }
        }
        
        /// <summary>
        /// The Error_ prefix is only part of the key string. These entries sit in the same resource
        /// set as the informational ones and are looked up the same way.
        /// </summary>
        public static string Error_CannotCopyStorage {
            get {
                return ResourceManager.GetString("Error_CannotCopyStorage", resourceCulture);
            }
        }
        
        public static string Error_CannotLoadExportStorage {
            get {
                return ResourceManager.GetString("Error_CannotLoadExportStorage", resourceCulture);
            }
        }
        
        public static string Error_CannotLoadMappingConfigFile {
            get {
                return ResourceManager.GetString("Error_CannotLoadMappingConfigFile", resourceCulture);
            }
        }
        
        public static string Error_ConfigurationNotMatching {
            get {
                return ResourceManager.GetString("Error_ConfigurationNotMatching", resourceCulture);
            }
        }
        
        public static string Error_NoImportFilePath {
            get {
                return ResourceManager.GetString("Error_NoImportFilePath", resourceCulture);
            }
        }
        
        public static string Error_NoTargetFilePath {
            get {
                return ResourceManager.GetString("Error_NoTargetFilePath", resourceCulture);
            }
        }
        
        /// <summary>
        /// Returned as one string, however long the stored text is. The property neither parses nor
        /// checks it.
        /// </summary>
        public static string EvvitorXsltPreparation {
            get {
                return ResourceManager.GetString("EvvitorXsltPreparation", resourceCulture);
            }
        }
        
        public static string EvvitorXsltScripts {
            get {
                return ResourceManager.GetString("EvvitorXsltScripts", resourceCulture);
            }
        }
        
        public static string ExistingInvitation {
            get {
                return ResourceManager.GetString("ExistingInvitation", resourceCulture);
            }
        }
        
        public static string ExistingUser {
            get {
                return ResourceManager.GetString("ExistingUser", resourceCulture);
            }
        }
        
        public static string FeedbackApprovedInfo {
            get {
                return ResourceManager.GetString("FeedbackApprovedInfo", resourceCulture);
            }
        }
        
        public static string FeedbackAssignedToQMInfo {
            get {
                return ResourceManager.GetString("FeedbackAssignedToQMInfo", resourceCulture);
            }
        }
        
        public static string FeedbackAssignedToRespInfo {
            get {
                return ResourceManager.GetString("FeedbackAssignedToRespInfo", resourceCulture);
            }
        }
        
        public static string FinishedPermissionCalculation {
            get {
                return ResourceManager.GetString("FinishedPermissionCalculation", resourceCulture);
            }
        }
        
        public static string FinishedVariantCalculation {
            get {
                return ResourceManager.GetString("FinishedVariantCalculation", resourceCulture);
            }
        }
        
        /// <summary>
        /// A long key is matched as a whole, with no prefix or partial matching. The literal must
        /// reproduce the stored name exactly.
        /// </summary>
        public static string FreezableElementsNeedToBeReleasedConstraint_Message_UnreleasedConnectedElementsExisting {
            get {
                return ResourceManager.GetString("FreezableElementsNeedToBeReleasedConstraint_Message_UnreleasedConnectedElementsExisting", resourceCulture);
            }
        }
        
        public static string General {
            get {
                return ResourceManager.GetString("General", resourceCulture);
            }
        }
        
        public static string GeneralCategoryPath {
            get {
                return ResourceManager.GetString("GeneralCategoryPath", resourceCulture);
            }
        }
        
        public static string HasNonReleasedMessage {
            get {
                return ResourceManager.GetString("HasNonReleasedMessage", resourceCulture);
            }
        }
        
        public static string ImportAborted {
            get {
                return ResourceManager.GetString("ImportAborted", resourceCulture);
            }
        }
        
        public static string ImportFileNotFound {
            get {
                return ResourceManager.GetString("ImportFileNotFound", resourceCulture);
            }
        }
        
        public static string ImportSucceeded {
            get {
                return ResourceManager.GetString("ImportSucceeded", resourceCulture);
            }
        }
        
        /// <summary>
        /// Each Info_ entry is a separate lookup under the shared culture. If the culture changes
        /// between reading this label and, say, Info_Time, one output can mix languages.
        /// </summary>
        public static string Info_Date {
            get {
                return ResourceManager.GetString("Info_Date", resourceCulture);
            }
        }
        
        public static string Info_ExportAborted {
            get {
                return ResourceManager.GetString("Info_ExportAborted", resourceCulture);
            }
        }
        
        public static string Info_ExportEnded {
            get {
                return ResourceManager.GetString("Info_ExportEnded", resourceCulture);
            }
        }
        
        public static string Info_ExportEntity {
            get {
                return ResourceManager.GetString("Info_ExportEntity", resourceCulture);
            }
        }
        
        public static string Info_GeneralInformation {
            get {
                return ResourceManager.GetString("Info_GeneralInformation", resourceCulture);
            }
        }
        
        public static string Info_ImportAborted {
            get {
                return ResourceManager.GetString("Info_ImportAborted", resourceCulture);
            }
        }
        
        public static string Info_ImportFailed {
            get {
                return ResourceManager.GetString("Info_ImportFailed", resourceCulture);
            }
        }
        
        public static string Info_ImportSuccess {
            get {
                return ResourceManager.GetString("Info_ImportSuccess", resourceCulture);
            }
        }
        
        public static string Info_MassDataImport {
            get {
                return ResourceManager.GetString("Info_MassDataImport", resourceCulture);
            }
        }
        
        public static string Info_NewObject {
            get {
                return ResourceManager.GetString("Info_NewObject", resourceCulture);
            }
        }
        
        public static string Info_NewVersion {
            get {
                return ResourceManager.GetString("Info_NewVersion", resourceCulture);
            }
        }
        
        public static string Info_NoNewObjects {
            get {
                return ResourceManager.GetString("Info_NoNewObjects", resourceCulture);
            }
        }
        
        public static string Info_NoNewVersion {
            get {
                return ResourceManager.GetString("Info_NoNewVersion", resourceCulture);
            }
        }
        
        public static string Info_NoOldObsoleteObjectsNoLongerInUse {
            get {
                return ResourceManager.GetString("Info_NoOldObsoleteObjectsNoLongerInUse", resourceCulture);
            }
        }
        
        public static string Info_NoOldObsoleteObjectsStillInUse {
            get {
                return ResourceManager.GetString("Info_NoOldObsoleteObjectsStillInUse", resourceCulture);
            }
        }
        
        /// <summary>
        /// The literal is matched character for character. This key resolves only against an entry
        /// spelled exactly as written here, and it has nothing to do with the Info_UpdatedObjects
        /// key further down.
        /// </summary>
        public static string Info_NoUpdatadObjects {
            get {
                return ResourceManager.GetString("Info_NoUpdatadObjects", resourceCulture);
            }
        }
        
        public static string Info_NotExportEntity {
            get {
                return ResourceManager.GetString("Info_NotExportEntity", resourceCulture);
            }
        }
        
        public static string Info_NumberOfEntitiesToUpdateAttributes {
            get {
                return ResourceManager.GetString("Info_NumberOfEntitiesToUpdateAttributes", resourceCulture);
            }
        }
        
        public static string Info_ObjectsInformation {
            get {
                return ResourceManager.GetString("Info_ObjectsInformation", resourceCulture);
            }
        }
        
        public static string Info_OldObsoleteObjectsNoLongerInUse {
            get {
                return ResourceManager.GetString("Info_OldObsoleteObjectsNoLongerInUse", resourceCulture);
            }
        }
        
        public static string Info_OldObsoleteObjectsStillInUse {
            get {
                return ResourceManager.GetString("Info_OldObsoleteObjectsStillInUse", resourceCulture);
            }
        }
        
        public static string Info_RepositoryImport {
            get {
                return ResourceManager.GetString("Info_RepositoryImport", resourceCulture);
            }
        }
        
        public static string Info_Storage {
            get {
                return ResourceManager.GetString("Info_Storage", resourceCulture);
            }
        }
        
        public static string Info_Time {
            get {
                return ResourceManager.GetString("Info_Time", resourceCulture);
            }
        }
        
        /// <summary>
        /// The Info_UpdateVariant entries share a prefix but are looked up one by one. Nothing
        /// groups or enumerates them, so code that wants all of them has to name each property.
        /// </summary>
        public static string Info_UpdateVariant_ChangedAttributes {
            get {
                return ResourceManager.GetString("Info_UpdateVariant_ChangedAttributes", resourceCulture);
            }
        }
        
        public static string Info_UpdateVariant_ChangedConnections {
            get {
                return ResourceManager.GetString("Info_UpdateVariant_ChangedConnections", resourceCulture);
            }
        }
        
        public static string Info_UpdateVariant_ChangedCorona {
            get {
                return ResourceManager.GetString("Info_UpdateVariant_ChangedCorona", resourceCulture);
            }
        }
        
        public static string Info_UpdateVariant_ChangedSorting {
            get {
                return ResourceManager.GetString("Info_UpdateVariant_ChangedSorting", resourceCulture);
            }
        }
        
        public static string Info_UpdateVariant_MissingShapes {
            get {
                return ResourceManager.GetString("Info_UpdateVariant_MissingShapes", resourceCulture);
            }
        }
        
        public static string Info_UpdateVariant_NewShapes {
            get {
                return ResourceManager.GetString("Info_UpdateVariant_NewShapes", resourceCulture);
            }
        }
        
        public static string Info_UpdateVariant_NoChanges {
            get {
                return ResourceManager.GetString("Info_UpdateVariant_NoChanges", resourceCulture);
            }
        }
        
        public static string Info_UpdateVariant_NoValidMaster {
            get {
                return ResourceManager.GetString("Info_UpdateVariant_NoValidMaster", resourceCulture);
            }
        }
        
        public static string Info_UpdateVariant_NotInProcess {
            get {
                return ResourceManager.GetString("Info_UpdateVariant_NotInProcess", resourceCulture);
            }
        }
        
        public static string Info_UpdateVariant_OldLocalizedShape {
            get {
                return ResourceManager.GetString("Info_UpdateVariant_OldLocalizedShape", resourceCulture);
            }
        }
        
        public static string Info_UpdateVariant_SelectedElementMaster {
            get {
                return ResourceManager.GetString("Info_UpdateVariant_SelectedElementMaster", resourceCulture);
            }
        }
        
        public static string Info_UpdatedObjects {
            get {
                return ResourceManager.GetString("Info_UpdatedObjects", resourceCulture);
            }
        }
        
        public static string Info_User {
            get {
                return ResourceManager.GetString("Info_User", resourceCulture);
            }
        }
        
        public static string InputFileName {
            get {
                return ResourceManager.GetString("InputFileName", resourceCulture);
            }
        }
        
        public static string InvalidEmailFormat {
            get {
                return ResourceManager.GetString("InvalidEmailFormat", resourceCulture);
            }
        }
        
        public static string IsObsoleteMessage {
            get {
                return ResourceManager.GetString("IsObsoleteMessage", resourceCulture);
            }
        }
        
        public static string ItemNotAvailable {
            get {
                return ResourceManager.GetString("ItemNotAvailable", resourceCulture);
            }
        }
        
        public static string KODynamicAttributeView {
            get {
                return ResourceManager.GetString("KODynamicAttributeView", resourceCulture);
            }
        }
        
        public static string LicenseHeader {
            get {
                return ResourceManager.GetString("LicenseHeader", resourceCulture);
            }
        }
        
        public static string LimitUsersHaveBeenReached {
            get {
                return ResourceManager.GetString("LimitUsersHaveBeenReached", resourceCulture);
            }
        }
        
        /// <summary>
        /// The Log_ entries are plain text lookups like the others. The property writes nothing to
        /// any log; it only returns the stored string, or null when the key is absent.
        /// </summary>
        public static string Log_DistributionExportFromPrimaryNotSuccessful {
            get {
                return ResourceManager.GetString("Log_DistributionExportFromPrimaryNotSuccessful", resourceCulture);
            }
        }
        
        public static string Log_DistributionImportFinished {
            get {
                return ResourceManager.GetString("Log_DistributionImportFinished", resourceCulture);
            }
        }
        
        public static string Log_DistributionImportNotSuccessful {
            get {
                return ResourceManager.GetString("Log_DistributionImportNotSuccessful", resourceCulture);
            }
        }
        
        public static string Log_DistributionMissingConnection {
            get {
                return ResourceManager.GetString("Log_DistributionMissingConnection", resourceCulture);
            }
        }
        
        public static string Log_DistributionPreparingData {
            get {
                return ResourceManager.GetString("Log_DistributionPreparingData", resourceCulture);
            }
        }
        
        public static string Log_DistributionStartImport {
            get {
                return ResourceManager.GetString("Log_DistributionStartImport", resourceCulture);
            }
        }
        
        public static string Log_DistributionStartingExportFromPrimary {
            get {
                return ResourceManager.GetString("Log_DistributionStartingExportFromPrimary", resourceCulture);
            }
        }
        
        public static string Log_DistributionTakingOwnership {
            get {
                return ResourceManager.GetString("Log_DistributionTakingOwnership", resourceCulture);
            }
        }
        
        public static string Log_EntityKeyAlreadyInUseEntitySkipped {
            get {
                return ResourceManager.GetString("Log_EntityKeyAlreadyInUseEntitySkipped", resourceCulture);
            }
        }
        
        public static string Log_MissingEntityWithAttributeValue {
            get {
                return ResourceManager.GetString("Log_MissingEntityWithAttributeValue", resourceCulture);
            }
        }
        
        public static string Log_MissingEntityWithOriginKey {
            get {
                return ResourceManager.GetString("Log_MissingEntityWithOriginKey", resourceCulture);
            }
        }
        
        public static string Log_Unauthorized {
            get {
                return ResourceManager.GetString("Log_Unauthorized", resourceCulture);
            }
        }
        
        public static string Log_XlsImportIntoWrongFacet {
            get {
                return ResourceManager.GetString("Log_XlsImportIntoWrongFacet", resourceCulture);
            }
        }
        
        /// <summary>
        /// First byte-array property. Binary entries go through GetObject, which returns object,
        /// and are then cast.
        /// </summary>
        public static byte[] LoginDefaultIcon {
            get {
                // GetObject receives the same culture argument as the string lookups. A satellite
                // assembly for the active culture can therefore supply different bytes for this
                // key than the neutral resources do.
                object obj = ResourceManager.GetObject("LoginDefaultIcon", resourceCulture);
                // When the entry is missing, GetObject returns null and the cast passes it through
                // as a null array without error. An entry of an incompatible type throws
                // InvalidCastException here, on every read.
                return ((byte[])(obj));
            }
        }
        
        /// <summary>
        /// The upper-case key is matched as written. Because lookups here are case-sensitive, a
        /// lower-case spelling would not find it.
        /// </summary>
        public static string MSG_NO_SHAPE_TYPE_FOUND {
            get {
                return ResourceManager.GetString("MSG_NO_SHAPE_TYPE_FOUND", resourceCulture);
            }
        }
        
        public static string MSG_UNKNOWN_SHAPE_TYPE {
            get {
                return ResourceManager.GetString("MSG_UNKNOWN_SHAPE_TYPE", resourceCulture);
            }
        }
        
        public static string MethodNotReadable {
            get {
                return ResourceManager.GetString("MethodNotReadable", resourceCulture);
            }
        }
        
        public static string MissingExportFileSetting {
            get {
                return ResourceManager.GetString("MissingExportFileSetting", resourceCulture);
            }
        }
        
        public static string MissingImportFileSetting {
            get {
                return ResourceManager.GetString("MissingImportFileSetting", resourceCulture);
            }
        }
        
        public static string MissingProperties {
            get {
                return ResourceManager.GetString("MissingProperties", resourceCulture);
            }
        }
        
        public static string MissingUserGroupName {
            get {
                return ResourceManager.GetString("MissingUserGroupName", resourceCulture);
            }
        }
        
        public static string MissingUserName {
            get {
                return ResourceManager.GetString("MissingUserName", resourceCulture);
            }
        }
        
        public static string Modelling_NoEditPermissions {
            get {
                return ResourceManager.GetString("Modelling_NoEditPermissions", resourceCulture);
            }
        }
        
        /// <summary>
        /// The underscores are literal characters of the key. They are not turned into spaces or
        /// otherwise changed before the lookup.
        /// </summary>
        public static string No_element_id_was_given_so_the_element_could_not_be_moved {
            get {
                return ResourceManager.GetString("No_element_id_was_given_so_the_element_could_not_be_moved", resourceCulture);
            }
        }
        
        public static string NotPossible {
            get {
                return ResourceManager.GetString("NotPossible", resourceCulture);
            }
        }
        
        /// <summary>
        /// Read separately from AND; the class never combines or relates the two entries.
        /// </summary>
        public static string OR {
            get {
                return ResourceManager.GetString("OR", resourceCulture);
            }
        }
        
        /// <summary>
        /// The OpResult_ properties return text only. They build no result object and signal
        /// nothing about success or failure themselves.
        /// </summary>
        public static string OpResult_ActionCouldNotBePerformed {
            get {
                return ResourceManager.GetString("OpResult_ActionCouldNotBePerformed", resourceCulture);
            }
        }
        
        public static string OpResult_ActionDefinitionMustNotBeNull {
            get {
                return ResourceManager.GetString("OpResult_ActionDefinitionMustNotBeNull", resourceCulture);
            }
        }
        
        public static string OpResult_AttributeTypeDoesNotExist {
            get {
                return ResourceManager.GetString("OpResult_AttributeTypeDoesNotExist", resourceCulture);
            }
        }
        
        public static string OpResult_AutomationFileInvalid {
            get {
                return ResourceManager.GetString("OpResult_AutomationFileInvalid", resourceCulture);
            }
        }
        
        public static string OpResult_AutomationStarted {
            get {
                return ResourceManager.GetString("OpResult_AutomationStarted", resourceCulture);
            }
        }
        
        public static string OpResult_CalculationInProgress {
            get {
                return ResourceManager.GetString("OpResult_CalculationInProgress", resourceCulture);
            }
        }
        
        public static string OpResult_ConnectShapeFailed {
            get {
                return ResourceManager.GetString("OpResult_ConnectShapeFailed", resourceCulture);
            }
        }
        
        public static string OpResult_ConnectShapeSucceeded {
            get {
                return ResourceManager.GetString("OpResult_ConnectShapeSucceeded", resourceCulture);
            }
        }
        
        public static string OpResult_ConnectionNotEstablished {
            get {
                return ResourceManager.GetString("OpResult_ConnectionNotEstablished", resourceCulture);
            }
        }
        
        public static string OpResult_CreateVariantSuccessfully {
            get {
                return ResourceManager.GetString("OpResult_CreateVariantSuccessfully", resourceCulture);
            }
        }
        
        public static string OpResult_CreationOfNewVariantAlreadyExecuted {
            get {
                return ResourceManager.GetString("OpResult_CreationOfNewVariantAlreadyExecuted", resourceCulture);
            }
        }
        
        public static string OpResult_CreationOfNewVersionAlreadyExecuted {
            get {
                return ResourceManager.GetString("OpResult_CreationOfNewVersionAlreadyExecuted", resourceCulture);
            }
        }
        
        public static string OpResult_DistributionIsRunning {
            get {
                return ResourceManager.GetString("OpResult_DistributionIsRunning", resourceCulture);
            }
        }
        
        public static string OpResult_DistributionNotStarted {
            get {
                return ResourceManager.GetString("OpResult_DistributionNotStarted", resourceCulture);
            }
        }
        
        public static string OpResult_DistributionStarted {
            get {
                return ResourceManager.GetString("OpResult_DistributionStarted", resourceCulture);
            }
        }
        
        public static string OpResult_ElementRequiredFieldsNotEntered {
            get {
                return ResourceManager.GetString("OpResult_ElementRequiredFieldsNotEntered", resourceCulture);
            }
        }
        
        public static string OpResult_ElementUnderExternalVersionManagement {
            get {
                return ResourceManager.GetString("OpResult_ElementUnderExternalVersionManagement", resourceCulture);
            }
        }
        
        public static string OpResult_ExceptionOccured {
            get {
                return ResourceManager.GetString("OpResult_ExceptionOccured", resourceCulture);
            }
        }
        
        /// <summary>
        /// This key and OpResult_ExceptionOccured above are separate. When one is missing, the
        /// lookup never falls back to the other; the property just yields null.
        /// </summary>
        public static string OpResult_ExceptionOfTypeOccured {
            get {
                return ResourceManager.GetString("OpResult_ExceptionOfTypeOccured", resourceCulture);
            }
        }
        
        public static string OpResult_ExistingRelatedEntity {
            get {
                return ResourceManager.GetString("OpResult_ExistingRelatedEntity", resourceCulture);
            }
        }
        
        public static string OpResult_ExportStarted {
            get {
                return ResourceManager.GetString("OpResult_ExportStarted", resourceCulture);
            }
        }
        
        public static string OpResult_FeatureDisabled {
            get {
                return ResourceManager.GetString("OpResult_FeatureDisabled", resourceCulture);
            }
        }
        
        public static string OpResult_ForbiddenFile {
            get {
                return ResourceManager.GetString("OpResult_ForbiddenFile", resourceCulture);
            }
        }
        
        public static string OpResult_ImportStarted {
            get {
                return ResourceManager.GetString("OpResult_ImportStarted", resourceCulture);
            }
        }
        
        public static string OpResult_InvalidOperation {
            get {
                return ResourceManager.GetString("OpResult_InvalidOperation", resourceCulture);
            }
        }
        
        public static string OpResult_MissingConverterFile {
            get {
                return ResourceManager.GetString("OpResult_MissingConverterFile", resourceCulture);
            }
        }
        
        public static string OpResult_MissingOrInvalidSelectionOrContainer {
            get {
                return ResourceManager.GetString("OpResult_MissingOrInvalidSelectionOrContainer", resourceCulture);
            }
        }
        
        public static string OpResult_NoAttributeForItemTypeFound {
            get {
                return ResourceManager.GetString("OpResult_NoAttributeForItemTypeFound", resourceCulture);
            }
        }
        
        /// <summary>
        /// The key literal is used exactly as spelled, so the resource entry must carry the same
        /// spelling for this property to return text.
        /// </summary>
        public static string OpResult_NoDesciptionGiven {
            get {
                return ResourceManager.GetString("OpResult_NoDesciptionGiven", resourceCulture);
            }
        }
        
        public static string OpResult_NoElementSelected {
            get {
                return ResourceManager.GetString("OpResult_NoElementSelected", resourceCulture);
            }
        }
        
        public static string OpResult_NoFacetSelected {
            get {
                return ResourceManager.GetString("OpResult_NoFacetSelected", resourceCulture);
            }
        }
        
        public static string OpResult_NoShapeToMoveOrCopyWarning {
            get {
                return ResourceManager.GetString("OpResult_NoShapeToMoveOrCopyWarning", resourceCulture);
            }
        }
        
        public static string OpResult_NoSwitchLaneOrderCandidatesTryRefresh {
            get {
                return ResourceManager.GetString("OpResult_NoSwitchLaneOrderCandidatesTryRefresh", resourceCulture);
            }
        }
        
        public static string OpResult_NotAuthorizedForMakingChanges {
            get {
                return ResourceManager.GetString("OpResult_NotAuthorizedForMakingChanges", resourceCulture);
            }
        }
        
        public static string OpResult_NotAuthorizedInTargetDiagramyWarning {
            get {
                return ResourceManager.GetString("OpResult_NotAuthorizedInTargetDiagramyWarning", resourceCulture);
            }
        }
        
        public static string OpResult_NumberOfShapesMaximumExceeded {
            get {
                return ResourceManager.GetString("OpResult_NumberOfShapesMaximumExceeded", resourceCulture);
            }
        }
        
        public static string OpResult_NumberOfShapesThresholdExceeded {
            get {
                return ResourceManager.GetString("OpResult_NumberOfShapesThresholdExceeded", resourceCulture);
            }
        }
        
        /// <summary>
        /// This key differs from the previous one only by the _Url suffix and is looked up on its
        /// own. A culture that supplies one but not the other falls back to the neutral text for
        /// the missing key alone.
        /// </summary>
        public static string OpResult_NumberOfShapesThresholdExceeded_Url {
            get {
                return ResourceManager.GetString("OpResult_NumberOfShapesThresholdExceeded_Url", resourceCulture);
            }
        }
        
        /// <summary>
        /// A missing entry here gives null, not an exception, so callers showing this text get
        /// nothing instead of an error.
        /// </summary>
        public static string OpResult_OperationNotSupported {
            get {
                return ResourceManager.GetString("OpResult_OperationNotSupported", resourceCulture);
            }
        }
        
        public static string OpResult_RelatedContextNotFound {
            get {
                return ResourceManager.GetString("OpResult_RelatedContextNotFound", resourceCulture);
            }
        }
        
        public static string OpResult_RelatedEntityMaximumReached {
            get {
                return ResourceManager.GetString("OpResult_RelatedEntityMaximumReached", resourceCulture);
            }
        }
        
        public static string OpResult_RelatedEntityNotFound {
            get {
                return ResourceManager.GetString("OpResult_RelatedEntityNotFound", resourceCulture);
            }
        }
        
        public static string OpResult_RelationNotFound {
            get {
                return ResourceManager.GetString("OpResult_RelationNotFound", resourceCulture);
            }
        }
        
        public static string OpResult_RemoveAllFailed {
            get {
                return ResourceManager.GetString("OpResult_RemoveAllFailed", resourceCulture);
            }
        }
        
        public static string OpResult_RemoveAllSucceeded {
            get {
                return ResourceManager.GetString("OpResult_RemoveAllSucceeded", resourceCulture);
            }
        }
        
        public static string OpResult_RemoveFailed {
            get {
                return ResourceManager.GetString("OpResult_RemoveFailed", resourceCulture);
            }
        }
        
        public static string OpResult_RemoveSucceeded {
            get {
                return ResourceManager.GetString("OpResult_RemoveSucceeded", resourceCulture);
            }
        }
        
        public static string OpResult_SaveSucceeded {
            get {
                return ResourceManager.GetString("OpResult_SaveSucceeded", resourceCulture);
            }
        }
        
        public static string OpResult_ShapeCannotBeAdded {
            get {
                return ResourceManager.GetString("OpResult_ShapeCannotBeAdded", resourceCulture);
            }
        }
        
        public static string OpResult_ShapeNotAllowedInTargetDiagramyWarning {
            get {
                return ResourceManager.GetString("OpResult_ShapeNotAllowedInTargetDiagramyWarning", resourceCulture);
            }
        }
        
        public static string OpResult_ShapesCopySuccessfully {
            get {
                return ResourceManager.GetString("OpResult_ShapesCopySuccessfully", resourceCulture);
            }
        }
        
        public static string OpResult_ShapesMoveSuccessfully {
            get {
                return ResourceManager.GetString("OpResult_ShapesMoveSuccessfully", resourceCulture);
            }
        }
        
        public static string OpResult_SomeElementsCouldNotBeUpdated {
            get {
                return ResourceManager.GetString("OpResult_SomeElementsCouldNotBeUpdated", resourceCulture);
            }
        }
        
        public static string OpResult_StateCouldNotChanged {
            get {
                return ResourceManager.GetString("OpResult_StateCouldNotChanged", resourceCulture);
            }
        }
        
        public static string OpResult_StateNotChanged {
            get {
                return ResourceManager.GetString("OpResult_StateNotChanged", resourceCulture);
            }
        }
        
        public static string OpResult_TheIdWasNotSpecifiedOrTheEntityWasNotFoundInStorage {
            get {
                return ResourceManager.GetString("OpResult_TheIdWasNotSpecifiedOrTheEntityWasNotFoundInStorage", resourceCulture);
            }
        }
        
        public static string OpResult_UpdateNoChanges {
            get {
                return ResourceManager.GetString("OpResult_UpdateNoChanges", resourceCulture);
            }
        }
        
        public static string OpResult_ValueCannotBeChanged {
            get {
                return ResourceManager.GetString("OpResult_ValueCannotBeChanged", resourceCulture);
            }
        }
        
        public static string OpResult_YouCanOnlyConnectExistingItems {
            get {
                return ResourceManager.GetString("OpResult_YouCanOnlyConnectExistingItems", resourceCulture);
            }
        }
        
        public static string OperationFailed {
            get {
                return ResourceManager.GetString("OperationFailed", resourceCulture);
            }
        }
        
        public static string OperationSuccessful {
            get {
                return ResourceManager.GetString("OperationSuccessful", resourceCulture);
            }
        }
        
        public static string OutputFileName {
            get {
                return ResourceManager.GetString("OutputFileName", resourceCulture);
            }
        }
        
        public static string PasswordChangeText {
            get {
                return ResourceManager.GetString("PasswordChangeText", resourceCulture);
            }
        }
        
        public static string PasswordInvalid {
            get {
                return ResourceManager.GetString("PasswordInvalid", resourceCulture);
            }
        }
        
        public static string PasswordInvalidFormat {
            get {
                return ResourceManager.GetString("PasswordInvalidFormat", resourceCulture);
            }
        }
        
        public static string PasswordMustMatchText {
            get {
                return ResourceManager.GetString("PasswordMustMatchText", resourceCulture);
            }
        }
        
        public static string PasswordRetypeText {
            get {
                return ResourceManager.GetString("PasswordRetypeText", resourceCulture);
            }
        }
        
        public static string PermaLinkUrlTitle {
            get {
                return ResourceManager.GetString("PermaLinkUrlTitle", resourceCulture);
            }
        }
        
        /// <summary>
        /// The ReportLogExtensionGetHtml_ texts come back exactly as stored. The property does no
        /// HTML encoding and adds no markup.
        /// </summary>
        public static string ReportLogExtensionGetHtml_Group {
            get {
                return ResourceManager.GetString("ReportLogExtensionGetHtml_Group", resourceCulture);
            }
        }
        
        public static string ReportLogExtensionGetHtml_Information {
            get {
                return ResourceManager.GetString("ReportLogExtensionGetHtml_Information", resourceCulture);
            }
        }
        
        public static string ReportLogExtensionGetHtml_Messages_Header {
            get {
                return ResourceManager.GetString("ReportLogExtensionGetHtml_Messages_Header", resourceCulture);
            }
        }
        
        public static string ReportLogExtensionGetHtml_Not_Successful {
            get {
                return ResourceManager.GetString("ReportLogExtensionGetHtml_Not_Successful", resourceCulture);
            }
        }
        
        public static string ReportLogExtensionGetHtml_Successful {
            get {
                return ResourceManager.GetString("ReportLogExtensionGetHtml_Successful", resourceCulture);
            }
        }
        
        public static string ReportLogExtensionGetHtml_Summary_Header {
            get {
                return ResourceManager.GetString("ReportLogExtensionGetHtml_Summary_Header", resourceCulture);
            }
        }
        
        public static string ReportLogExtensionGetHtml_Warning {
            get {
                return ResourceManager.GetString("ReportLogExtensionGetHtml_Warning", resourceCulture);
            }
        }
        
        public static string RequestsNeedToBeApprovedConstraint_Message_NonApprovedConnectedRequest {
            get {
                return ResourceManager.GetString("RequestsNeedToBeApprovedConstraint_Message_NonApprovedConnectedRequest", resourceCulture);
            }
        }
        
        public static string RssFeedView {
            get {
                return ResourceManager.GetString("RssFeedView", resourceCulture);
            }
        }
        
        /// <summary>
        /// Read through GetString, so the stored entry has to be a string resource. Stored as any
        /// other type, GetString would throw InvalidOperationException on each read.
        /// </summary>
        public static string SPFederationMetadata {
            get {
                return ResourceManager.GetString("SPFederationMetadata", resourceCulture);
            }
        }
        
        /// <summary>
        /// The SampleLorem entries differ only by the suffix after the underscore. That suffix is
        /// part of the key and selects nothing by itself; each property names exactly one stored
        /// entry.
        /// </summary>
        public static byte[] SampleLorem_bmp {
            get {
                // With Culture null, the thread's UI culture is used here as well, so these blobs
                // follow the same fallback chain as the texts.
                object obj = ResourceManager.GetObject("SampleLorem_bmp", resourceCulture);
                // Cast again on every read. A missing entry makes the property return null, so
                // callers that write the bytes out must handle null.
                return ((byte[])(obj));
            }
        }
        
        public static byte[] SampleLorem_doc {
            get {
                object obj = ResourceManager.GetObject("SampleLorem_doc", resourceCulture);
                return ((byte[])(obj));
            }
        }
        
        public static byte[] SampleLorem_docx {
            get {
                object obj = ResourceManager.GetObject("SampleLorem_docx", resourceCulture);
                return ((byte[])(obj));
            }
        }
        
        public static byte[] SampleLorem_dot {
            get {
                object obj = ResourceManager.GetObject("SampleLorem_dot", resourceCulture);
                return ((byte[])(obj));
            }
        }
        
        public static byte[] SampleLorem_dotx {
            get {
                object obj = ResourceManager.GetObject("SampleLorem_dotx", resourceCulture);
                return ((byte[])(obj));
            }
        }
        
        public static byte[] SampleLorem_gif {
            get {
                object obj = ResourceManager.GetObject("SampleLorem_gif", resourceCulture);
                return ((byte[])(obj));
            }
        }
        
        public static byte[] SampleLorem_jpg {
            get {
                object obj = ResourceManager.GetObject("SampleLorem_jpg", resourceCulture);
                return ((byte[])(obj));
            }
        }
        
        public static byte[] SampleLorem_pdf {
            get {
                object obj = ResourceManager.GetObject("SampleLorem_pdf", resourceCulture);
                return ((byte[])(obj));
            }
        }
        
        public static byte[] SampleLorem_png {
            get {
                object obj = ResourceManager.GetObject("SampleLorem_png", resourceCulture);
                return ((byte[])(obj));
            }
        }
        
        public static byte[] SampleLorem_ppt {
            get {
                object obj = ResourceManager.GetObject("SampleLorem_ppt", resourceCulture);
                return ((byte[])(obj));
            }
        }
        
        public static byte[] SampleLorem_pptx {
            get {
                object obj = ResourceManager.GetObject("SampleLorem_pptx", resourceCulture);
                return ((byte[])(obj));
            }
        }
        
        public static byte[] SampleLorem_rtf {
            get {
                object obj = ResourceManager.GetObject("SampleLorem_rtf", resourceCulture);
                return ((byte[])(obj));
            }
        }
        
        public static byte[] SampleLorem_xls {
            get {
                object obj = ResourceManager.GetObject("SampleLorem_xls", resourceCulture);
                return ((byte[])(obj));
            }
        }
        
        public static byte[] SampleLorem_xlsx {
            get {
                object obj = ResourceManager.GetObject("SampleLorem_xlsx", resourceCulture);
                return ((byte[])(obj));
            }
        }
        
        /// <summary>
        /// Same lookup and cast as the other SampleLorem properties. The bytes are returned as the
        /// manager supplies them, with no check of their format against the suffix in the key.
        /// </summary>
        public static byte[] SampleLorem_zip {
            get {
                object obj = ResourceManager.GetObject("SampleLorem_zip", resourceCulture);
                return ((byte[])(obj));
            }
        }
        
        /// <summary>
        /// Description and display-name texts are separate keys, so each setting needs two resource
        /// entries. The class does not derive one from the other.
        /// </summary>
        public static string Setting_ImportFilePathDescription {
            get {
                return ResourceManager.GetString("Setting_ImportFilePathDescription", resourceCulture);
            }
        }
        
        public static string Setting_ImportFilePathDisplayName {
            get {
                return ResourceManager.GetString("Setting_ImportFilePathDisplayName", resourceCulture);
            }
        }
        
        public static string Setting_IncludeInterfacesDepthDescription {
            get {
                return ResourceManager.GetString("Setting_IncludeInterfacesDepthDescription", resourceCulture);
            }
        }
        
        public static string Setting_IncludeInterfacesDepthDisplayName {
            get {
                return ResourceManager.GetString("Setting_IncludeInterfacesDepthDisplayName", resourceCulture);
            }
        }
        
        public static string Setting_MappingFilePathDescription {
            get {
                return ResourceManager.GetString("Setting_MappingFilePathDescription", resourceCulture);
            }
        }
        
        public static string Setting_MappingFilePathDisplayName {
            get {
                return ResourceManager.GetString("Setting_MappingFilePathDisplayName", resourceCulture);
            }
        }
        
        public static string Setting_TargetFilePathDescription {
            get {
                return ResourceManager.GetString("Setting_TargetFilePathDescription", resourceCulture);
            }
        }
        
        public static string Setting_TargetFilePathDisplayName {
            get {
                return ResourceManager.GetString("Setting_TargetFilePathDisplayName", resourceCulture);
            }
        }
        
        /// <summary>
        /// Settings_ and Setting_ are different prefixes and so different keys. The lookup does not
        /// normalise them into one another.
        /// </summary>
        public static string Settings_ExpandSelectionName {
            get {
                return ResourceManager.GetString("Settings_ExpandSelectionName", resourceCulture);
            }
        }
        
        /// <summary>
        /// This key and GeneralCategoryPath are separate entries, and a missing one does not fall
        /// back to the other.
        /// </summary>
        public static string Settings_GeneralCategoryPath {
            get {
                return ResourceManager.GetString("Settings_GeneralCategoryPath", resourceCulture);
            }
        }
        
        public static string Settings_IgnoreIsExportDisabled {
            get {
                return ResourceManager.GetString("Settings_IgnoreIsExportDisabled", resourceCulture);
            }
        }
        
        public static string Settings_SelectedFacetView {
            get {
                return ResourceManager.GetString("Settings_SelectedFacetView", resourceCulture);
            }
        }
        
        public static string Settings_TransformationFileName {
            get {
                return ResourceManager.GetString("Settings_TransformationFileName", resourceCulture);
            }
        }
        
        public static string Settings_UseSelectedFacetViewPropertiesName {
            get {
                return ResourceManager.GetString("Settings_UseSelectedFacetViewPropertiesName", resourceCulture);
            }
        }
        
        public static string StartingPermissionCalculation {
            get {
                return ResourceManager.GetString("StartingPermissionCalculation", resourceCulture);
            }
        }
        
        public static string StartingVariantCalculation {
            get {
                return ResourceManager.GetString("StartingVariantCalculation", resourceCulture);
            }
        }
        
        /// <summary>
        /// The Storage texts are static strings and take no storage name or state. Any detail about
        /// the storage in question has to be combined with them by the caller.
        /// </summary>
        public static string StorageCannotBeDeleted {
            get {
                return ResourceManager.GetString("StorageCannotBeDeleted", resourceCulture);
            }
        }
        
        public static string StorageCollectionCouldNotBeCreated {
            get {
                return ResourceManager.GetString("StorageCollectionCouldNotBeCreated", resourceCulture);
            }
        }
        
        public static string StorageCollectionWasCreated {
            get {
                return ResourceManager.GetString("StorageCollectionWasCreated", resourceCulture);
            }
        }
        
        public static string StorageCouldNotBeCreated {
            get {
                return ResourceManager.GetString("StorageCouldNotBeCreated", resourceCulture);
            }
        }
        
        public static string StorageWasCreated {
            get {
                return ResourceManager.GetString("StorageWasCreated", resourceCulture);
            }
        }
        
        public static string StorageWasDeleted {
            get {
                return ResourceManager.GetString("StorageWasDeleted", resourceCulture);
            }
        }
        
        /// <summary>
        /// A culture that lacks a Tableheader_ key still gets text through fallback, as long as the
        /// neutral resources contain it. Only when no set in the chain has the key does the
        /// property return null.
        /// </summary>
        public static string Tableheader_AuthorEMail {
            get {
                return ResourceManager.GetString("Tableheader_AuthorEMail", resourceCulture);
            }
        }
        
        public static string Tableheader_ObjectName {
            get {
                return ResourceManager.GetString("Tableheader_ObjectName", resourceCulture);
            }
        }
        
        public static string Tableheader_ObjectStatus {
            get {
                return ResourceManager.GetString("Tableheader_ObjectStatus", resourceCulture);
            }
        }
        
        public static string Tableheader_ObjectType {
            get {
                return ResourceManager.GetString("Tableheader_ObjectType", resourceCulture);
            }
        }
        
        public static string Tableheader_OldObjectName {
            get {
                return ResourceManager.GetString("Tableheader_OldObjectName", resourceCulture);
            }
        }
        
        public static string Tableheader_Responsible {
            get {
                return ResourceManager.GetString("Tableheader_Responsible", resourceCulture);
            }
        }
        
        public static string Tableheader_UsingProcess {
            get {
                return ResourceManager.GetString("Tableheader_UsingProcess", resourceCulture);
            }
        }
        
        /// <summary>
        /// The 0 is part of the key literal. The property applies no formatting, so the returned
        /// text is exactly what is stored.
        /// </summary>
        public static string The_file_service_with_key_0_could_not_be_found {
            get {
                return ResourceManager.GetString("The_file_service_with_key_0_could_not_be_found", resourceCulture);
            }
        }
        
        public static string The_file_with_key_0_could_not_be_found_in_the_file_service {
            get {
                return ResourceManager.GetString("The_file_with_key_0_could_not_be_found_in_the_file_service", resourceCulture);
            }
        }
        
        public static string The_storage_collection_cannot_be_deleted {
            get {
                return ResourceManager.GetString("The_storage_collection_cannot_be_deleted", resourceCulture);
            }
        }
        
        public static string The_storage_collection_was_deleted {
            get {
                return ResourceManager.GetString("The_storage_collection_was_deleted", resourceCulture);
            }
        }
        
        public static string There_was_an_error_on_moving_element {
            get {
                return ResourceManager.GetString("There_was_an_error_on_moving_element", resourceCulture);
            }
        }
        
        public static string TransformationFileNotFound {
            get {
                return ResourceManager.GetString("TransformationFileNotFound", resourceCulture);
            }
        }
        
        public static string UI_Label_FurtherInformation {
            get {
                return ResourceManager.GetString("UI_Label_FurtherInformation", resourceCulture);
            }
        }
        
        public static string UI_Label_UserFiltersButton_Empty {
            get {
                return ResourceManager.GetString("UI_Label_UserFiltersButton_Empty", resourceCulture);
            }
        }
        
        public static string UI_Toolbar_Generate {
            get {
                return ResourceManager.GetString("UI_Toolbar_Generate", resourceCulture);
            }
        }
        
        /// <summary>
        /// UnAuthorized and Log_Unauthorized are distinct keys that differ in prefix and letter
        /// case. Neither lookup reaches the other's entry.
        /// </summary>
        public static string UnAuthorized {
            get {
                return ResourceManager.GetString("UnAuthorized", resourceCulture);
            }
        }
        
        public static string UnexpectedError {
            get {
                return ResourceManager.GetString("UnexpectedError", resourceCulture);
            }
        }
        
        /// <summary>
        /// Like the other constraint messages, this is fetched on demand. Reading it does not
        /// evaluate any constraint.
        /// </summary>
        public static string UserApproveConstraint_Message_NotAllUsersCanApprove {
            get {
                return ResourceManager.GetString("UserApproveConstraint_Message_NotAllUsersCanApprove", resourceCulture);
            }
        }
        
        public static string UserConstraint_Message_UsersNotMatching {
            get {
                return ResourceManager.GetString("UserConstraint_Message_UsersNotMatching", resourceCulture);
            }
        }
        
        public static string ValidateAttributesConstraint_Message {
            get {
                return ResourceManager.GetString("ValidateAttributesConstraint_Message", resourceCulture);
            }
        }
        
        public static string ValidateContextsConstraint_Message {
            get {
                return ResourceManager.GetString("ValidateContextsConstraint_Message", resourceCulture);
            }
        }
        
        public static string WatermarkNewCoronaObject {
            get {
                return ResourceManager.GetString("WatermarkNewCoronaObject", resourceCulture);
            }
        }
        
        /// <summary>
        /// All the font blobs are byte arrays, including the svg variant, because each goes through
        /// GetObject and a byte[] cast. Turning them into text is up to the caller.
        /// </summary>
        public static byte[] fontawesome_webfont_eot {
            get {
                // Passes the culture like every other lookup, so a satellite assembly could
                // provide its own copy of this blob. Without one, the neutral entry is used.
                object obj = ResourceManager.GetObject("fontawesome_webfont_eot", resourceCulture);
                return ((byte[])(obj));
            }
        }
        
        public static byte[] fontawesome_webfont_svg {
            get {
                object obj = ResourceManager.GetObject("fontawesome_webfont_svg", resourceCulture);
                return ((byte[])(obj));
            }
        }
        
        public static byte[] fontawesome_webfont_ttf {
            get {
                object obj = ResourceManager.GetObject("fontawesome_webfont_ttf", resourceCulture);
                return ((byte[])(obj));
            }
        }
        
        public static byte[] fontawesome_webfont_woff {
            get {
                object obj = ResourceManager.GetObject("fontawesome_webfont_woff", resourceCulture);
                return ((byte[])(obj));
            }
        }
        
        public static byte[] fontawesome_webfont_woff2 {
            get {
                object obj = ResourceManager.GetObject("fontawesome_webfont_woff2", resourceCulture);
                return ((byte[])(obj));
            }
        }
        
        /// <summary>
        /// Same GetObject-and-cast path as the fontawesome entries. A glyphicons blob missing from
        /// the resources shows up as a null array, not an exception.
        /// </summary>
        public static byte[] glyphicons_halflings_regular_eot {
            get {
                object obj = ResourceManager.GetObject("glyphicons_halflings_regular_eot", resourceCulture);
                return ((byte[])(obj));
            }
        }
        
        public static byte[] glyphicons_halflings_regular_svg {
            get {
                object obj = ResourceManager.GetObject("glyphicons_halflings_regular_svg", resourceCulture);
                return ((byte[])(obj));
            }
        }
        
        public static byte[] glyphicons_halflings_regular_ttf {
            get {
                object obj = ResourceManager.GetObject("glyphicons_halflings_regular_ttf", resourceCulture);
                return ((byte[])(obj));
            }
        }
        
        public static byte[] glyphicons_halflings_regular_woff {
            get {
                object obj = ResourceManager.GetObject("glyphicons_halflings_regular_woff", resourceCulture);
                return ((byte[])(obj));
            }
        }
        
        public static byte[] glyphicons_halflings_regular_woff2 {
            get {
                object obj = ResourceManager.GetObject("glyphicons_halflings_regular_woff2", resourceCulture);
                return ((byte[])(obj));
            }
        }
        
        /// <summary>
        /// Unlike the blobs around it, this entry is read with GetString, so it comes back as text,
        /// or as null when absent.
        /// </summary>
        public static string grapheditor {
            get {
                return ResourceManager.GetString("grapheditor", resourceCulture);
            }
        }
        
        /// <summary>
        /// The _de suffix is only part of the key. The manager's culture fallback never redirects a
        /// grapheditor lookup to this entry, so choosing between the two properties is left to the
        /// caller.
        /// </summary>
        public static string grapheditor_de {
            get {
                return ResourceManager.GetString("grapheditor_de", resourceCulture);
            }
        }
        
        /// <summary>
        /// The ui_grid blobs follow the same cast path. An entry stored under a different type
        /// makes the cast throw instead of returning bytes.
        /// </summary>
        public static byte[] ui_grid_eot {
            get {
                object obj = ResourceManager.GetObject("ui_grid_eot", resourceCulture);
                return ((byte[])(obj));
            }
        }
        
        public static byte[] ui_grid_svg {
            get {
                object obj = ResourceManager.GetObject("ui_grid_svg", resourceCulture);
                return ((byte[])(obj));
            }
        }
        
        public static byte[] ui_grid_ttf {
            get {
                object obj = ResourceManager.GetObject("ui_grid_ttf", resourceCulture);
                return ((byte[])(obj));
            }
        }
        
        /// <summary>
        /// Like the other ui_grid blobs, this one is looked up and cast again on every read. A
        /// caller that reads it repeatedly repeats the lookup each time.
        /// </summary>
        public static byte[] ui_grid_woff {
            get {
                object obj = ResourceManager.GetObject("ui_grid_woff", resourceCulture);
                return ((byte[])(obj));
            }
        }
    }
}
