/*
 * Applies the edits made in a dialog to an existing feedback action. CanExecute gates the action
 * on a feature flag, the selected object's type and edit permission. Execute runs that check again
 * and validates the dialog's proxy for mandatory fields. Inside one storage transaction it then
 * copies properties between that proxy and the original, appends an HTML history row, sends
 * notification mails, removes the dialog proxy and commits. The original assignee is read before
 * the copy, so the mailer can tell whether the assignment moved.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;
 
using Evvitor.Base.Framework.BusinessObjects;
using Evvitor.Base.Framework.FrameworkServices.BusinessObjects;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Method;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Localization;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Services.ContextService;
 
using static Evvitor.FormatUtility;
using static System.String;
 
namespace Evvitor.Base.Framework.FrameworkServices
{
    public class EditFeedbackActionAction : ValidatingViewContentActionBase, ILongRunningAction
    {
        /// <summary>
        /// Attribute and value type keys used below to read and write the feedback action's
        /// assignee, history, note, state and participants.
        /// </summary>
        private const string ASSIGNEDTO_ATTRIBUTE_TYPE = "ATX_ASSIGNED_TO";
        private const string FEEDBACK_ACTION_HISTORY_ATTRIBUTE_TYPE = "ATX_FEEDBACK_ACTION_HISTORY";
        private const string FEEDBACK_ACTION_NOTE_ATTRIBUTE_TYPE = "ATX_FEEDBACK_ACTION_NOTE";
        private const string FEEDBACK_ACTION_STATE = "ATX_FEEDBACK_ACTION_STATE";
        private const string FEEDBACK_STATE_CLOSED = "AVTX_FEEDBACK_CLOSED";
        private const string PARTICIPANTS_ATTRIBUTE_TYPE = "ATX_PARTICIPANTS";
 
        public override OperationDataResult<bool> CanExecute(FacetViewSelection selection)
        {
            if (selection == null)
            {
                // Without a selection there is nothing to edit
                return new OperationDataResult<bool>(false);
            }
 
            // Check for required feature if feedback management uses cloud services
            if (!selection.Token.Context.ActivatedFeatures.Contains("FeedbackManagementUseCloudServices"))
            {
                // A missing feature is reported as a warning rather than a plain false, so the
                // caller can show the localized reason.
                return new OperationDataResult<bool>(false, OperationResultType.Warning, Resources.OpResult_FeatureDisabled);
            }
 
            // Get actual data source
            var dataSource = selection?.FacetView.DataSource;
 
            // Get the selected proxy
            var proxy = dataSource.GetProxy(selection.Token, selection.ContextKey);
 
            if (proxy == null)
            {
                // We could not identify the selected object (Should not happen normally)
                return new OperationDataResult<bool>(false);
            }
 
            // If the selected proxy is not a feedback action we abort
            if ("OTX_FEEDBACK_ACTION" != proxy.PrimaryEntity.Type)
            {
                // Any other element type is rejected, so the rest of this class can assume
                // feedback action attributes exist on the proxy.
                return new OperationDataResult<bool>(false, OperationResultType.Warning, Resources.OpResult_ExceptionOfTypeOccured);
            }
 
            // Editing is refused only when the element type is restricted by permissions and the
            // user also lacks EditElement on this entity; an unrestricted type passes without the
            // second check.
            if (!PermissionHelper.IsNotRestrictedByPermissions(selection.Token, proxy.ElementType)
                && !PermissionHelper.IsPermitted(selection.Token, proxy.PrimaryEntity, PermissionType.EditElement))
            {
                return new OperationDataResult<bool>(false, OperationResultType.Warning, Resources.Modelling_NoEditPermissions);
            }
 
            return new OperationDataResult<bool>(true);
        }
 
        public override OperationDataResult<ViewContentActionResult> Execute(FacetViewSelection selection, IEnumerable<FacetViewSelection> dialogResult)
        {
            if (dialogResult == null)
            {
                // Each early failure returns an empty result with Error, so no facet view is
                // opened.
                return new OperationDataResult<ViewContentActionResult>(new ViewContentActionResult(), OperationResultType.Error);
            }
 
            // Recheck this action here
            if (!CanExecute(selection).Data)
            {
                return new OperationDataResult<ViewContentActionResult>(new ViewContentActionResult(), OperationResultType.Error);
            }
            // Only the first dialog selection is used; the dialog is expected to hand back the
            // proxy being edited.
            var dialogSelection = dialogResult.FirstOrDefault();
            if (dialogSelection == null)
            {
                return new OperationDataResult<ViewContentActionResult>(new ViewContentActionResult(), OperationResultType.Error);
            }
 
            var currentModifyingFeedbackAction = dialogSelection.FacetView.DataSource.GetProxy(dialogSelection);
            if (currentModifyingFeedbackAction == null)
            {
                return new OperationDataResult<ViewContentActionResult>(new ViewContentActionResult(), OperationResultType.Error);
            }
 
            // Abort if action was called without selection
            if (selection == null)
            {
                // Remove it from storage because its maybe newly created locally and not persisted!
                if (dialogSelection.FacetView.DataSource.CanRemove(dialogSelection.Token, currentModifyingFeedbackAction))
                {
                    dialogSelection.FacetView.DataSource.Remove(dialogSelection.Token, currentModifyingFeedbackAction);
                }
 
                return new OperationDataResult<ViewContentActionResult>(new ViewContentActionResult(), OperationResultType.Error);
            }
 
            // Token is for current (original) feedback action
            var token = ContextToken.CreateContextTokenWithExtendedFilters(dialogSelection.Token, currentModifyingFeedbackAction);
            // Property groups are keyed by GroupItem but compared by Key ignoring case, so lookups
            // from another facet view's properties match on key text alone.
            var properties = dialogSelection.FacetView.DataSource.GetProperties(token).ToDictionary(p => p.GroupItem,
                GenericEqualityComparer<GroupItem>.Create(g => g.Key, StringComparison.OrdinalIgnoreCase));
 
            if (!AllMandatoryFieldsFilled(currentModifyingFeedbackAction, token, properties))
            {
                // Missing mandatory values produce a Warning that is shown as a dialog. Nothing
                // has been written at this point, because the transaction has not started yet.
                return OperationResultUtility.SetOutput(OperationResultUtility.SetMessage(new OperationDataResult<ViewContentActionResult>(new ViewContentActionResult(),
                    OperationResultType.Warning), FrameworkServicesLocalizationUtility.GetLocalizedDisplayName(FrameworkServicesLocalizationUtility.AsLocalizable(MISSING_MANDATORY_HINT_TEXT_KEY),
                    currentModifyingFeedbackAction.Context.Storage)), OperationResultOutput.Dialog);
            }
 
            // The originating Feedback action data
            var sourceOfModifications = selection.FacetView.DataSource.GetProxy(selection);
 
            // Transaction ensure we have all the changes from any part of the process
            using (var transaction = new TransactionScope(selection.Token.Context.Storage))
            {
                // Privileged token for create history entry. It contains original feedback action (Detail) data
                var newToken = ContextToken.CreateContextTokenWithExtendedFilters(ContextToken.CreateFacetViewContextToken(
                    ContextToken.CreatePrivilegedContextToken(selection.Token), "Detail"), sourceOfModifications);
 
                // Privileged token for the modified feedback action
                var oldToken = ContextToken.CreatePrivilegedContextToken(token);
 
                // Only take the properties of the new token that are also present in the modification properties
                var newProperties = newToken.FacetView.DataSource.GetProperties(newToken).Where(
                    p => properties.ContainsKey(p.GroupItem)).ToDictionary(p => p.GroupItem,
                    GenericEqualityComparer<GroupItem>.Create(g => g.Key, StringComparison.OrdinalIgnoreCase));
                // The assignee is captured before CopyProperties runs, so SendFeedbackMailsToUsers
                // can compare it with the value read afterwards and mail both the old and the new
                // assignee.
                var oldassignedToOriginKey = RelatedEntitiesContext.GetOriginKeys(sourceOfModifications.PrimaryEntity, ASSIGNEDTO_ATTRIBUTE_TYPE).FirstOrDefault();
 
                // CopyProperties receives both proxies with their privileged tokens and property
                // maps, and reports each changed GroupItem with its current and previous value in
                // changedValues.
                var copyResult = CopyProperties(sourceOfModifications, newToken, newProperties, currentModifyingFeedbackAction, oldToken, properties, out var changedValues);
                if (copyResult.Type != OperationResultType.Success)
                {
                    // This return happens inside the using block, before transaction.Commit, so
                    // the copy's changes are not committed.
                    return new OperationDataResult<ViewContentActionResult>(new ViewContentActionResult(), copyResult.Type, copyResult.Message);
                }
 
                // generate history entry for the original feedback action from the modifications
                GenerateHistoryEntry(sourceOfModifications, currentModifyingFeedbackAction, oldToken, changedValues, selection.Token.User);
 
                // open the original facetview
                var nextSelection = StorageUtility.YieldThis(new FacetViewSelection(selection.Token, selection.ContextKey,
                        selection.FacetView.Type.HasFlag(FacetViewType.Related) ? selection.SelectionKey : default, selection.VariantKey,
                        selection.VersionKey));
 
                // The note is trimmed for the mails; GenerateHistoryEntry reads it again
                // untrimmed.
                var comment = StorageUtility.GetAttributeValue<string>(currentModifyingFeedbackAction.PrimaryEntity, FEEDBACK_ACTION_NOTE_ATTRIBUTE_TYPE)?.Trim();
 
                // The changed values are rekeyed by the GroupItem's Key string with the default
                // comparer, so the state lookup in SendFeedbackMailsToUsers is case-sensitive.
                SendFeedbackMailsToUsers(sourceOfModifications, oldassignedToOriginKey, comment, changedValues.ToDictionary(x => x.Key.Key, x => x.Value));
                // Remove the current created feedback from storage! Because its only for the actual modifications!
                if (dialogSelection.FacetView.DataSource.CanRemove(token, currentModifyingFeedbackAction))
                {
                    // The dialog proxy is removed after its values have been read for history and
                    // mails. It is removed within the same transaction, so it is dropped together
                    // with the committed changes.
                    dialogSelection.FacetView.DataSource.Remove(token, currentModifyingFeedbackAction);
                }
 
                transaction.Commit();
 
                // On success the result carries nextSelection, which reopens the original facet
                // view. The SelectionKey is kept only when that view has the Related flag.
                return new OperationDataResult<ViewContentActionResult>(new ViewContentActionResult(null, nextSelection), OperationResultType.Success);
            }
        }
 
        /// <summary>
        /// Resolves the culture for mails to a user. It starts from the context's default data
        /// culture and switches only when the user is linked to exactly one culture entity through
        /// ATX_HAS_CULTURE.
        /// </summary>
        internal CultureInfo GetCulture(IContext context, IEntity user)
        {
            var culture = context.DefaultDataCulture;
 
            if (user != null)
            {
                var facet = context.Rules.DetermineFacet(user);
                var relatedCultureProvider = new RelatedEntitiesContext
                {
                    RelationAttribute = "ATX_HAS_CULTURE"
                };
 
                // The lookup uses a privileged master token built from the user's own facet and
                // its default view, so it does not depend on the caller's view filters.
                var cultures = relatedCultureProvider.Get(ContextToken.CreatePrivilegedMasterContextToken(context,
                                                                    facet.Type.Name, facet.DefaultFacetView.Key),
                                                                ProxyBase.Get(context, user));
                // With zero or several linked cultures the default culture is kept. With one
                // linked culture whose entity is null, the default's LCID is reused, giving the
                // same culture.
                if (cultures.Count() == 1)
                {
                    var languageEntity = cultures.First().PrimaryEntity;
                    var lcid = languageEntity == null ? culture.LCID
                        : StorageUtility.GetAttributeValue<int>(languageEntity, "ATX_LCID");
                    // An LCID that names no culture makes GetCultureInfo throw
                    // CultureNotFoundException.
                    culture = CultureInfo.GetCultureInfo(lcid);
                }
            }
 
            return culture;
        }
 
        /// <summary>
        /// Appends one HTML table to the original's history attribute. The state and note are read
        /// from the edited proxy, and the changed fields come from changedValues. Without a note
        /// nothing is written, even if other values changed.
        /// </summary>
        private void GenerateHistoryEntry(ProxyBase feedbackActionProxy, ProxyBase editFeedbackActionProxy, ContextToken newToken, Dictionary<GroupItem,
            (object currentValue, object previousValue)> changedValues, IUser currentUser)
        {
            var dataCulture = ExternalServices.GetDefaultDataCulture(newToken.Context.Storage);
            var historyValue = StorageUtility.GetAttributeValue<string>(feedbackActionProxy.PrimaryEntity, FEEDBACK_ACTION_HISTORY_ATTRIBUTE_TYPE);
            var changeDate = DateTime.Now.ToString(dataCulture);
            // The state attribute type comes from the release cycle of the original element. The
            // state value itself is read from the edited proxy.
            var stateAttributeType = editFeedbackActionProxy.Context.Behaviours.ReleaseBehaviour.GetReleaseCycleElementType(feedbackActionProxy.PrimaryEntity).StateAttribute;
            var state = StorageUtility.GetAttributeValueForDisplay(editFeedbackActionProxy.PrimaryEntity, stateAttributeType, dataCulture);
            var comment = StorageUtility.GetAttributeValue<string>(editFeedbackActionProxy.PrimaryEntity, FEEDBACK_ACTION_NOTE_ATTRIBUTE_TYPE);
            if (IsNullOrEmpty(comment))
            {
                return;
            }
 
            // The formatted note is appended to the markup as FormatAttributeValue returns it,
            // without passing through HtmlText.
            comment = FormatUtility.FormatAttributeValue(editFeedbackActionProxy.PrimaryEntity, newToken.Context.Method,
                FEEDBACK_ACTION_NOTE_ATTRIBUTE_TYPE, comment, dataCulture);
 
            // Note and state changes are left out of the change list, because they already have
            // their own cells in the row.
            var changes = GetChangesFromChangedValues(feedbackActionProxy, editFeedbackActionProxy, newToken, dataCulture,
                changedValues.Where(kvp => !(kvp.Key.Key == FEEDBACK_ACTION_NOTE_ATTRIBUTE_TYPE || kvp.Key.Key == stateAttributeType))
                    .ToDictionary(k => k.Key, v => v.Value));
 
            // When the state is among the changed values, its span gets the class
            // FeedbackActionHistoryChanged. Otherwise the null value interpolates as an empty
            // class attribute.
            var additionalClasses = changedValues.Keys.Select(k => k.Key).Contains(stateAttributeType) ? "FeedbackActionHistoryChanged" : default;
 
            // make markup string
            var historyEntryString = new StringBuilder();
            // Layout: the first row holds the date, the state and the list of changes. The second
            // row spans all three columns and holds the acting user's name and the note.
            historyEntryString.Append("<table class=\"FeedbackActionHistory FeedbackActionHistoryFormat\">");
            historyEntryString.Append("<tbody class=\"FeedbackActionHistoryFormat\">");
            historyEntryString.Append("<tr class=\"FeedbackActionHistoryFormat\">");
            historyEntryString.Append($"<td class=\"FeedbackActionHistoryFirstColumn FeedbackActionHistoryFormat\">{HtmlText(changeDate)}</td>");
            historyEntryString.Append($"<td class=\"FeedbackActionHistorySecondColumn FeedbackActionHistoryFormat\"><span class=\"{additionalClasses}\">{HtmlText(state)}</span></td>");
            historyEntryString.Append("<td class=\"FeedbackActionHistoryFormat FeedbackActionHistoryThirdColumn\">");
 
            foreach (var change in changes)
            {
                var value = string.Empty;
                if (change is ExtendedRelatedContextChange extendedRelatedContextChange)
                {
                    var tableBuilder = new StringBuilder();
                    tableBuilder.Append("<ul>");
                    // The list shows unchanged plus added related entities. Removed ones are
                    // omitted, and Union drops tuples that are equal by origin key and title.
                    foreach (var entityKeyAndName in extendedRelatedContextChange.Unchanged.Union(extendedRelatedContextChange.Added))
                    {
                        tableBuilder.Append($"<li data-origin-key=\"{HtmlText(entityKeyAndName.Item1)}\">{HtmlText(entityKeyAndName.Item2)}</li>");
                    }
                    tableBuilder.Append("</ul>");
 
                    value = tableBuilder.ToString();
                }
                else if (change is AttributeValueChange attributeValueChange)
                {
                    // Only the new value is shown. Change types other than these two get an empty
                    // value after their title.
                    value = HtmlText(attributeValueChange.CurrentValue);
                }
 
                historyEntryString.Append($"<span class=\"FeedbackActionHistoryChangeTitle\">{HtmlText(change.Name)}:</span><span class=\"FeedbackActionHistoryChangeValue\">{value}</span>");
            }
 
            historyEntryString.Append("</td>");
            historyEntryString.Append("</tr>");
 
            historyEntryString.Append("<tr class=\"FeedbackActionHistoryFormat\">");
            historyEntryString.Append("<td colspan=\"3\" class=\"FeedbackActionHistoryFormat FeedbackActionHistorySecondRow\">");
            historyEntryString.Append($"<span class=\"FeedbackActionHistoryChangeTitle\" data-origin-key=\"{HtmlText(currentUser.OriginKey)}\">{HtmlText(StorageUtility.GetDisplayName(currentUser, dataCulture))}:</span>");
            historyEntryString.Append(comment);
            historyEntryString.Append("</td>");
            historyEntryString.Append("</tr>");
 
            historyEntryString.Append("</tbody>");
            historyEntryString.Append("</table>");
 
            var add = historyEntryString.ToString();
 
            // The new table is appended after the existing history, so the oldest entry stays
            // first. A null history simply yields the new entry alone.
            var historyValueEdit = $"{historyValue}{add}";
            StorageUtility.SetAttributeValue(feedbackActionProxy.PrimaryEntity, FEEDBACK_ACTION_HISTORY_ATTRIBUTE_TYPE, CultureInfo.InvariantCulture, historyValueEdit);
        }
 
        private static string HtmlText(object value)
        {
            // Null becomes an empty string before encoding, so callers can pass optional values
            // directly.
            return WebUtility.HtmlEncode(value?.ToString() ?? string.Empty);
        }
 
        /// <summary>
        /// Converts raw changed values into display changes in the given culture, one per entry, in
        /// the dictionary's enumeration order.
        /// </summary>
        private IEnumerable<Change> GetChangesFromChangedValues(ProxyBase oldProxy, ProxyBase newProxy, ContextToken newToken, CultureInfo culture,
            Dictionary<GroupItem, (object currentValue, object previousValue)> changedValues)
        {
            var changes = new List<Change>();
 
            foreach (var changedValuesKeyValPair in changedValues)
            {
                // The TryGetAttributeType result is not checked; if the key is not an attribute
                // type, Localize receives whatever value the out parameter holds.
                MethodHelper.TryGetAttributeType(newToken.Context.Method, changedValuesKeyValPair.Key.Key, out var attributeType);
                var proxyValuePrevious = FormatUtility.Localize(newProxy, attributeType, culture, changedValuesKeyValPair.Value.previousValue);
                var proxyValueCurrent = FormatUtility.Localize(newProxy, attributeType, culture, changedValuesKeyValPair.Value.currentValue);
 
                switch (changedValuesKeyValPair.Value.currentValue)
                {
                    // The branch is chosen by the current value only. If the current value is
                    // null, the change is an attribute change even when the previous value was a
                    // RelatedContext.
                    case Base.Framework.FrameworkServices.BusinessObjects.RelatedContext currentRelated:
                        // The previous value may be null or another type, for example when a
                        // relation is set for the first time. In that case it is passed as null.
                        FormatUtility.GetRelatedContextChanges(newToken, oldProxy, newProxy,
                            changedValuesKeyValPair.Value.previousValue as Base.Framework.FrameworkServices.BusinessObjects.RelatedContext, // can be null
                            currentRelated, out var previous, out var added, out var removed);
                        // Each related entity is paired with its origin key and configured title,
                        // and each list is sorted by title.
                        var change = new ExtendedRelatedContextChange
                        {
                            Name = FrameworkServicesLocalizationUtility.GetLocalizedDisplayName(changedValuesKeyValPair.Key, newToken.Context.Storage, culture),
                            Unchanged = previous.Select(i => Tuple.Create(i.OriginKey, currentRelated.Configuration.GetRelatedTitle(newToken, i))).OrderBy(i => i.Item2).ToList(),
                            Added = added.Select(i => Tuple.Create(i.OriginKey, currentRelated.Configuration.GetRelatedTitle(newToken, i))).OrderBy(i => i.Item2).ToList(),
                            Removed = removed.Select(i => Tuple.Create(i.OriginKey, currentRelated.Configuration.GetRelatedTitle(newToken, i))).OrderBy(i => i.Item2).ToList()
                        };
                        changes.Add(change);
                        break;
                    default:
                        var attribtueValueChange = new AttributeValueChange
                        {
                            Name = FrameworkServicesLocalizationUtility.GetLocalizedDisplayName(changedValuesKeyValPair.Key, newToken.Context.Storage, culture),
                            CurrentValue = proxyValueCurrent,
                            PreviousValue = proxyValuePrevious
                        };
                        changes.Add(attribtueValueChange);
                        break;
                }
            }
 
            return changes;
        }
 
        /// <summary>
        /// Sends notifications after an edit. The assignee is mailed on a change to the closed
        /// state, the sender always, both old and new assignees on reassignment, and each other
        /// participant through a queued message. Nothing is deduplicated across these groups, so
        /// one user can be notified more than once.
        /// </summary>
        private void SendFeedbackMailsToUsers(ProxyBase feedbackProxy, string oldassignedToOriginKey, string changeNote, Dictionary<string, (object newValue, object oldValue)> changedValues)
        {
            var currentUser = feedbackProxy.Context.Storage.CurrentUserEntity;
 
            // Get the participants and the assigned user
            var participants = RelatedEntitiesContext.GetOriginKeys(feedbackProxy.PrimaryEntity, PARTICIPANTS_ATTRIBUTE_TYPE).ToList();
            // This is read after the copy, so it is the new assignee. Compare it with
            // oldassignedToOriginKey, captured in Execute before the copy.
            var assignedToOriginKey = RelatedEntitiesContext.GetOriginKeys(feedbackProxy.PrimaryEntity, ASSIGNEDTO_ATTRIBUTE_TYPE).FirstOrDefault();
 
            // Closing is detected only when the state's new value is the exact string
            // FEEDBACK_STATE_CLOSED. A non-string value never matches.
            if (changedValues.TryGetValue(FEEDBACK_ACTION_STATE, out var stateChange) && stateChange.newValue as string == FEEDBACK_STATE_CLOSED)
            {
                // assigned user is notified that the item is closed
                feedbackProxy.Context.Behaviours.EmailBehaviour.PrepareAndSendFeedbackEmail(feedbackProxy, assignedToOriginKey, null, false, (changeNote));
            }
 
            // sent by user is notified in any case
            var sentByOriginKey = RelatedEntitiesContext.GetOriginKey(feedbackProxy.PrimaryEntity, "ATX_FEEDBACK_SENT_BY");
            // The sender is mailed whenever a sender is recorded, including when the sender is the
            // current user.
            if (!String.IsNullOrWhiteSpace(sentByOriginKey))
            {
                feedbackProxy.Context.Behaviours.EmailBehaviour.PrepareAndSendFeedbackEmail(feedbackProxy, sentByOriginKey, null, false, (changeNote));
            }
 
            // assigned user changed
            if (assignedToOriginKey != oldassignedToOriginKey)
            {
                // The current new assigned user is notified
                if (assignedToOriginKey != currentUser.OriginKey)
                {
                    // The acting user is not mailed about an assignment they made to themselves.
                    // The same rule applies to the previous assignee below.
                    feedbackProxy.Context.Behaviours.EmailBehaviour.PrepareAndSendFeedbackEmail(feedbackProxy, assignedToOriginKey, null, false, (changeNote));
                }
 
                // The previous assigned user is notified
                if (oldassignedToOriginKey != currentUser.OriginKey)
                {
                    feedbackProxy.Context.Behaviours.EmailBehaviour.PrepareAndSendFeedbackEmail(feedbackProxy, oldassignedToOriginKey, null, false, (changeNote));
                }
            }
 
            // all other participants are notified
            foreach (var participantUserOriginKey in participants.Where(u => u != currentUser.OriginKey))
            {
                // Participants are mailed in the culture their own profile resolves to through
                // GetCulture.
                var participant = StorageUtility.LoadByOriginKey<IUser>(feedbackProxy.Context.Storage, participantUserOriginKey);
                var culture = GetCulture(feedbackProxy.Context, participant);
                var email = participant == null ? null : StorageUtility.GetAttributeValue<string>(participant, "ATX_PROFILE_EMAIL", culture);
                // Participants without a loadable user or without an e-mail address are skipped
                // silently.
                if (participant != null && !IsNullOrEmpty(email))
                {
                    // The queued send is started with Task.Run and not awaited. It can therefore
                    // run before Execute commits the transaction, and its exceptions are not
                    // observed here.
                    Task.Run(() => feedbackProxy.Context.Behaviours.EmailBehaviour.SendQueueMessageToUsersAsync(feedbackProxy, participant, culture));
                }
            }
        }
    }
}
