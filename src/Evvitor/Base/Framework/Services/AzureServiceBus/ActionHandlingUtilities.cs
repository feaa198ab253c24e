/*
 * Turns feedback-action messages from a service bus into stored action items in tenant storages,
 * and pushes new actions onto the bus. HandleActionMessage parses and checks the JSON payload. It
 * then finds the tenant storages whose item origin key matches the payload's product instance id,
 * and calls CreateOrUpdateAction for each tenant that has the cloud-services feature.
 * CreateOrUpdateAction loads or creates the item by payload id inside a transaction. UpdateFrom
 * dispatches to UpdateFeedbackAction, which maps title, users, dates, related entity, selection
 * values and description; once the transaction commits, a newly created item triggers emails.
 * PushNewAction builds a payload from a dialog proxy and hands it to a registered service.
 */
using Newtonsoft.Json;
using Evvitor.Base.Framework.BusinessObjects;
using Evvitor.Base.Framework.Exceptions;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Services;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Services.ContextService;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;

namespace Evvitor.Base.Framework.Services.AzureServiceBus
{
    public static class ActionHandlingUtilities
    {
        const string ACTION_TYPE_ATTRIBUTE_TYPE = "ATX_FEEDBACK_ACTION_TYPE";

        const string ASSIGNEDTO_ATTRIBUTE_TYPE = "ATX_ASSIGNED_TO";

        const string ASSOCIATE_TO_ELEMENT_ATTRIBUTE_TYPE = "ATX_ASSOCIATE_TO_ELEMENT";

        const string DESC_ATTRIBUTE_TYPE = "ATX_FEEDBACK_ACTION_DESC";

        const string DESIRED_DATE_ATTRIBUTE_TYPE = "ATX_DESIRED_FEEDBACK_DATE";

        /// <summary>
        /// Item type that AddRelated requires, and that UpdateFeedbackAction assigns to items that
        /// have no type yet.
        /// </summary>
        const string FEEDBACK_ACTION_ITEM_TYPE = "OTX_FEEDBACK_ACTION";

        const string NAME_ATTRIBUTE_TYPE = "ATX_FEEDBACK_NAME";

        const string PARTICIPANTS_ATTRIBUTE_TYPE = "ATX_PARTICIPANTS";

        const string PROFILE_EMAIL_ATTRIBUTE_TYPE = "ATX_PROFILE_EMAIL";

        const string RELATED_ENTITY_ATTRIBUTE_TYPE = "ATX_RELATED_ENTITY";

        const string SENTBY_ATTRIBUTE_TYPE = "ATX_FEEDBACK_SENT_BY";

        const string SENT_ON_ATTRIBUTE_TYPE = "ATX_FEEDBACK_SENT_ON";

        const string URGENCY_ATTRIBUTE_TYPE = "ATX_FEEDBACK_URGENCY";

        /// <summary>
        /// Links an action item to a related entity. It stores the entity's origin key and sets the
        /// associate flag, then connects the item to a container. A null actionItem fails the type
        /// check and throws; a null related returns only after that check, leaving the item
        /// untouched.
        /// </summary>
        public static void AddRelated(this IItem actionItem, IContext context, IEntity related)
        {
            if (actionItem?.Type != FEEDBACK_ACTION_ITEM_TYPE)
            {
                throw new InvalidOperationException("Action Item must be of type'OTX_FEEDBACK_ACTION'");
            }

            if (related == null)
            {
                return;
            }

            RelatedEntitiesContext.SetOriginKeys(actionItem, RELATED_ENTITY_ATTRIBUTE_TYPE, related.OriginKey);
            StorageUtility.SetAttributeValue(actionItem, ASSOCIATE_TO_ELEMENT_ATTRIBUTE_TYPE, CultureInfo.InvariantCulture, true);

            // The container is the release behaviour's element container, else the proxy's mapped
            // item, else the entity itself when it is an IItem; if all three are null, only the
            // attributes are set and no connection is made.
            var associatedToItem = context.Behaviours.ReleaseBehaviour.GetElementContainer(related) ?? ProxyBase.Get(context, related).GetMappedItem() ?? related as IItem;
            if (associatedToItem != null)
            {
                StorageUtility.Connect(associatedToItem, actionItem);
            }
        }

        /// <summary>
        /// Every outcome is a no-retry state. Parse failures and invalid payloads give
        /// DataInvalid_NoRetry, and any later exception gives OtherError_NoRetry through the outer
        /// catch.
        /// </summary>
        public static MessageHandlerState HandleActionMessage(string messageBody)
        {
            try
            {
                ActionPayload payload = null;

                try
                {
                    payload = JsonConvert.DeserializeObject<ActionPayload>(messageBody);
                }
                catch (Exception ex)
                {
                    ex.LogException();
                    return MessageHandlerState.DataInvalid_NoRetry;
                }

                // Checks for null as well as running IsValid, because deserialization can succeed
                // without producing an object.
                if (payload is null || !IsValid(payload))
                {
                    FrameworkServices.ExternalServices.SystemEventLog.LogError(0, "{class}.{method}: Message for action {originKey} has invalid payload.", nameof(ActionHandlingUtilities), nameof(HandleActionMessage), payload?.Id ?? "(id unknown)");
                    return MessageHandlerState.DataInvalid_NoRetry;
                }

                // An empty result means no storage reachable from this process holds the tenant,
                // so the message is reported as not addressed here rather than as an error.
                var tenantContexts = FindTenantContext(payload.Context.ProductInstanceId);
                if (tenantContexts.IsEmpty())
                {
                    FrameworkServices.ExternalServices.SystemEventLog.LogVerbose(0, "{class}.{method}: Message for action {originKey} not processed, as not target storage was found (other subscription will take care.)", nameof(ActionHandlingUtilities), nameof(HandleActionMessage), payload.Id);
                    return MessageHandlerState.Ignored_NotAddressee;
                }
                if (tenantContexts.Count > 1)
                {
                    FrameworkServices.ExternalServices.SystemEventLog.LogVerbose(0, "{class}.{method}: Message for action {originKey} more then one tenant was found (both will take care.)", nameof(ActionHandlingUtilities), nameof(HandleActionMessage), payload.Id);
                }

                // An exception in one tenant leaves the loop through the outer catch, so tenants
                // after it are not processed. When every tenant is skipped for the missing
                // feature, the result is still Processed_Successfully.
                foreach (var tenantContext in tenantContexts)
                {
                    if (!tenantContext.ActivatedFeatures.Contains("FeedbackManagementUseCloudServices"))
                    {
                        FrameworkServices.ExternalServices.SystemEventLog.LogVerbose(0, "{class}.{method}: Message for action {originKey} not processed in {storageId} ({tenant}): Necessary feature not activated.)", nameof(ActionHandlingUtilities), nameof(HandleActionMessage), payload.Id, tenantContext.StorageId, tenantContext.GetContextTenant());
                        continue;
                    }

                    // The bool result is not examined; a tenant counts as processed once this
                    // returns without throwing.
                    CreateOrUpdateAction(payload, tenantContext);

                    FrameworkServices.ExternalServices.SystemEventLog.LogVerbose(0, "{class}.{method}: Message for action {originKey} successfully processed in {storageId} ({tenant}).", nameof(ActionHandlingUtilities), nameof(HandleActionMessage), payload.Id, tenantContext.StorageId, tenantContext.GetContextTenant());
                }

                return MessageHandlerState.Processed_Successfully;
            }
            catch (Exception ex)
            {
                ex.LogException();
                return MessageHandlerState.OtherError_NoRetry;
            }
        }

        /// <summary>
        /// Only token and dialogProxy are checked here; relatedProxy is passed on unchecked. The
        /// bus service is resolved on each call, and throws when none is registered.
        /// </summary>
        public static async Task<OperationResult> PushNewAction(ContextToken token, ProxyBase dialogProxy, ProxyBase relatedProxy)
        {
            if (token is null)
            {
                throw new ParameterException(nameof(token), nameof(PushNewAction));
            }
            if (dialogProxy == null)
            {
                throw new ParameterException(nameof(dialogProxy), nameof(PushNewAction));
            }

            var serviceBus = ServiceLocator.Current.GetService<IActionServiceBusService>();
            if (serviceBus is null)
            {
                throw new InvalidOperationException("No service bus Service registered to push data.");
            }

            var payload = ActionPayload.FromDialogProxy(token, dialogProxy, relatedProxy);
            var result = await serviceBus.SendActionCreateOrUpdate(payload);

            return result;
        }

        /// <summary>
        /// Searches the storage collections flagged ATX_STORAGE_CREATED under the sys-admin
        /// context. In each one it loads an item whose origin key equals tenantId and adds that
        /// item's storage context. The same key in two collections therefore yields two contexts.
        /// </summary>
        private static List<IStorageContext> FindTenantContext(string tenantId)
        {
            var contextService = ServiceLocator.Current.GetService<IContextService>();
            var sysAdminContext = contextService.SysAdminContext;

            var tenants = new List<IStorageContext>();

            var query = sysAdminContext.Storage.UseViewArgs().WithTypeStrings("OTX_STORAGE_COLLECTION").
                Filter(new ViewAttributeFilter("ATX_STORAGE_CREATED", true)).Execute();

            foreach (var storageCollection in query)
            {
                var storageCollectionContext = sysAdminContext.GetStorageCollectionContext(storageCollection);

                var tenant = storageCollectionContext.Storage.LoadByOriginKey<IItem>(tenantId);
                if (tenant != null)
                {
                    var tenantContext = storageCollectionContext.GetStorageContext(tenant);
                    if (tenantContext != null)
                    {
                        tenants.Add(tenantContext);
                    }
                }
            }

            return tenants;
        }

        private static IEnumerable<IUser> GetUsersFromPayloadEntry(IContext context, IEnumerable<string> givenUsersIdentifier, out IEnumerable<string> notFoundUserIdentifier)
        {
            var notFound = new List<string>();
            // The out parameter is bound before the loop, so callers always get a list, empty when
            // everything resolved.
            notFoundUserIdentifier = notFound;

            var users = new List<IUser>();
            foreach (var currentUser in givenUsersIdentifier.CheckNull())
            {
                if (string.IsNullOrWhiteSpace(currentUser))
                {
                    continue;
                }

                var user = StorageUtility.LoadByOriginKey<IUser>(context.Storage, currentUser);
                if (user is null)
                {
                    // The email lookup uses the trimmed identifier, but an unresolved entry is
                    // recorded in its original untrimmed form.
                    user = context.Storage.UseFindArgs().AppendEntityType<IUser>().WithPermissionType(PermissionType.None)
                        .Filter(new ViewAttributeFilter(PROFILE_EMAIL_ATTRIBUTE_TYPE, currentUser.Trim()))
                        .Execute().OfType<IUser>().FirstOrDefault();
                }

                if (user is null)
                {
                    notFound.Add(currentUser);
                }
                else
                {
                    users.Add(user);
                }
            }

            return users;
        }

        /// <summary>
        /// Notifies the assignee through a direct send and each participant through a queued
        /// message. The sender is excluded in both cases, so nobody is notified about an action
        /// they sent.
        /// </summary>
        private static async Task SendEmailsForNewFeedbackAction(IContext tenantContext, IItem actionItem, CultureInfo cultureInfo)
        {
            var emailBehaviour = tenantContext.Behaviours.EmailBehaviour;
            var actionProxy = ProxyBase.Get(tenantContext, actionItem);
            var sendingTasks = new List<Task>();

            var assignedTo = StorageUtility.LoadByOriginKey<IUser>(tenantContext.Storage, RelatedEntitiesContext.GetOriginKey(actionItem, ASSIGNEDTO_ATTRIBUTE_TYPE));
            var sentBy = StorageUtility.LoadByOriginKey<IUser>(tenantContext.Storage, RelatedEntitiesContext.GetOriginKey(actionItem, SENTBY_ATTRIBUTE_TYPE));

            // With no resolved assignee, the send still happens with a null origin key; it is
            // skipped only when the assignee is the sender.
            if (assignedTo is null || assignedTo.OriginKey != sentBy?.OriginKey)
            {
                emailBehaviour.PrepareAndSendFeedbackEmail(actionProxy, assignedTo?.OriginKey, null, true, null, cultureInfo);
            }
            foreach (var originKey in RelatedEntitiesContext.GetOriginKeys(actionItem, PARTICIPANTS_ATTRIBUTE_TYPE))
            {
                var participant = StorageUtility.LoadByOriginKey<IUser>(tenantContext.Storage, originKey);
                // Participant keys that no longer load a user are skipped silently.
                if (participant is null || participant.OriginKey == sentBy?.OriginKey)
                {
                    continue;
                }

                // Queue sends run concurrently and are awaited together below; the assignee send
                // above is not part of this set.
                sendingTasks.Add(emailBehaviour.SendQueueMessageToUsersAsync(actionProxy, participant, cultureInfo));
            }

            await Task.WhenAll(sendingTasks);
        }

        /// <summary>
        /// Prepends an HTML table naming the sender, assignee and participants that could not be
        /// matched to users. Each row is labelled with the attribute's localized display name, so
        /// the raw identifiers are kept in the description. If all of them resolved, the payload
        /// description is stored unchanged.
        /// </summary>
        private static void SetDesciption(IContext context, IItem actionItem, ActionPayload payload, string notFoundSentBy, string notFoundAssignedTo, IEnumerable<string> notFoundParticipants)
        {
            var templateString = "<table>@SentByRow@AssignedToRow@ParticipantRows</table>";
            bool needsToAdd = false;

            if (!string.IsNullOrEmpty(notFoundSentBy))
            {
                var rowTemplate = "<tr><td>@SentByTitel</td><td>@SentBy</td></tr>";
                var localizedAttributeName = MethodHelper.GetAttributeType(context.Method, SENTBY_ATTRIBUTE_TYPE).GetLocalizedDisplayName(context.Storage, context.DefaultDataCulture);
                // The title placeholder must be replaced first, because "@SentBy" is a prefix of
                // "@SentByTitel" and would otherwise corrupt it. Only the identifier is
                // HTML-encoded.
                rowTemplate = rowTemplate.Replace("@SentByTitel", localizedAttributeName).Replace("@SentBy", WebUtility.HtmlEncode(notFoundSentBy));
                templateString = templateString.Replace("@SentByRow", rowTemplate);
                needsToAdd = true;
            }
            if (!string.IsNullOrEmpty(notFoundAssignedTo))
            {
                var rowTemplate = "<tr><td>@AssignedToTitle</td><td>@AssignedTo</td></tr>";
                var localizedAttributeName = MethodHelper.GetAttributeType(context.Method, ASSIGNEDTO_ATTRIBUTE_TYPE).GetLocalizedDisplayName(context.Storage, context.DefaultDataCulture);
                // Same ordering reason as the sender row: "@AssignedTo" is a prefix of
                // "@AssignedToTitle".
                rowTemplate = rowTemplate.Replace("@AssignedToTitle", localizedAttributeName).Replace("@AssignedTo", WebUtility.HtmlEncode(notFoundAssignedTo));
                templateString = templateString.Replace("@AssignedToRow", rowTemplate);
                needsToAdd = true;
            }
            // Participants are listed four per row, and only the first row carries the title. With
            // six names, pass 0 writes the title and names 1–4, pass 1 writes an empty cell and
            // names 5–6, and pass 2 finds nothing and stops.
            if (notFoundParticipants.Any())
            {
                var sb = new StringBuilder();
                int take = 4;
                int takeIteration = 0;

                while (true)
                {
                    var notFoundParticipantsToAdd = notFoundParticipants.Skip(take * takeIteration).Take(take);
                    if (notFoundParticipantsToAdd.IsEmpty())
                    {
                        break;
                    }
                    if (takeIteration > 0)
                    {
                        sb.AppendLine("<tr><td></td><td>" + string.Join(", ", notFoundParticipantsToAdd.Select(p => WebUtility.HtmlEncode(p))) + "</td></tr>");
                    }
                    else
                    {
                        // notFoundParticipants.Take(take) is the same chunk as
                        // notFoundParticipantsToAdd on the first pass.
                        sb.AppendLine("<tr><td>@ParticipantsTitle</td><td>" + string.Join(", ", notFoundParticipants.Take(take).Select(p => WebUtility.HtmlEncode(p))) + "</td></tr>");
                    }

                    takeIteration++;
                }

                var localizedAttributeName = MethodHelper.GetAttributeType(context.Method, PARTICIPANTS_ATTRIBUTE_TYPE).GetLocalizedDisplayName(context.Storage, context.DefaultDataCulture);
                var participantsRow = sb.ToString().Replace("@ParticipantsTitle", localizedAttributeName);
                templateString = templateString.Replace("@ParticipantRows", participantsRow);
                needsToAdd = true;
            }

            string content = payload.Description;
            if (needsToAdd)
            {
                // Clears the placeholders of sections that had nothing missing. This is only
                // needed when some row was added, because otherwise the template is discarded.
                templateString = templateString.Replace("@SentByRow", string.Empty).Replace("@AssignedToRow", string.Empty).Replace("@ParticipantRows", string.Empty);
                content = templateString + content;
            }

            StorageUtility.SetAttributeValue(actionItem, DESC_ATTRIBUTE_TYPE, CultureInfo.InvariantCulture, content);
        }

        /// <summary>
        /// Maps payload fields onto the item and always returns true. Title, due date, related
        /// entity, severity and subtype are written only when present. Sender, sent-on date,
        /// assignee, participants and description are written on every call, so a missing or
        /// unmatched user clears the stored reference.
        /// </summary>
        private static bool UpdateFeedbackAction(IItem actionItem, ActionPayload payload, IContext context)
        {
            // An existing type is kept. AddRelated below throws if that type is not the feedback
            // action type.
            if (string.IsNullOrEmpty(actionItem.Type))
            {
                actionItem.Type = FEEDBACK_ACTION_ITEM_TYPE;
            }

            if (!string.IsNullOrEmpty(payload.Title))
            {
                StorageUtility.SetAttributeValue(actionItem, NAME_ATTRIBUTE_TYPE, CultureInfo.InvariantCulture, payload.Title);
            }

            IUser sentByUser;
            IEnumerable<string> notFoundSentByUser;
            // The single sender is wrapped as a one-element sequence, so the not-found list holds
            // at most that one identifier.
            sentByUser = GetUsersFromPayloadEntry(context, payload.SentBy.YieldThis(), out notFoundSentByUser).FirstOrDefault();

            RelatedEntitiesContext.SetOriginKeys(actionItem, SENTBY_ATTRIBUTE_TYPE, sentByUser?.OriginKey);
            StorageUtility.SetAttributeValue(actionItem, SENT_ON_ATTRIBUTE_TYPE, CultureInfo.InvariantCulture, payload.SentOn);

            IUser assignedToUser;
            IEnumerable<string> notFoundAssignedUser;
            assignedToUser = GetUsersFromPayloadEntry(context, payload.AssignedTo.YieldThis(), out notFoundAssignedUser).FirstOrDefault();

            RelatedEntitiesContext.SetOriginKeys(actionItem, ASSIGNEDTO_ATTRIBUTE_TYPE, assignedToUser?.OriginKey);

            IEnumerable<IUser> participants;
            IEnumerable<string> notFoundUserIdentifier;
            participants = GetUsersFromPayloadEntry(context, payload.Participants, out notFoundUserIdentifier);
            RelatedEntitiesContext.SetOriginKeys(actionItem, PARTICIPANTS_ATTRIBUTE_TYPE, participants?.Select(p => p.OriginKey));

            if (payload.DueDate.HasValue)
            {
                // Only the date part is stored, so a due date of 2021-03-05T17:30 becomes midnight
                // of that day.
                StorageUtility.SetAttributeValue(actionItem, DESIRED_DATE_ATTRIBUTE_TYPE, CultureInfo.InvariantCulture, payload.DueDate.Value.Date);
            }

            // A version id is preferred over the plain id. If the key loads nothing, AddRelated
            // receives null and returns after its type check.
            var relatedId = payload.RelatedTo?.VersionId ?? payload.RelatedTo?.Id;
            if (!string.IsNullOrEmpty(relatedId))
            {
                var relatedTarget = StorageUtility.LoadByOriginKey<IEntity>(context.Storage, relatedId);

                AddRelated(actionItem, context, relatedTarget);
            }

            if (!string.IsNullOrEmpty(payload.Severity))
            {
                // Severity and subtype arrive as API names and are mapped to selection value keys;
                // an unknown name leaves the stored value as it was.
                var urgencyApiName = AttributeSelectionFilterUtility.GetSelectionValueKeyFromApiName(context, URGENCY_ATTRIBUTE_TYPE, payload.Severity);
                if (urgencyApiName != null)
                {
                    StorageUtility.SetAttributeValue(actionItem, URGENCY_ATTRIBUTE_TYPE, CultureInfo.InvariantCulture, urgencyApiName);
                }
            }

            if (!string.IsNullOrEmpty(payload.SubType))
            {
                var actionTypeApiName = AttributeSelectionFilterUtility.GetSelectionValueKeyFromApiName(context, ACTION_TYPE_ATTRIBUTE_TYPE, payload.SubType);
                if (actionTypeApiName != null)
                {
                    StorageUtility.SetAttributeValue(actionItem, ACTION_TYPE_ATTRIBUTE_TYPE, CultureInfo.InvariantCulture, actionTypeApiName);
                }
            }

            // Runs after the user lookups because it needs their not-found lists.
            SetDesciption(context, actionItem, payload, notFoundSentByUser.FirstOrDefault(), notFoundAssignedUser.FirstOrDefault(), notFoundUserIdentifier);

            return true;
        }

        /// <summary>
        /// Creates or updates the action item whose origin key is the payload id, so a repeated
        /// message updates the same item instead of duplicating it. The storage changes are
        /// committed before any email is sent.
        /// </summary>
        internal static bool CreateOrUpdateAction(this ActionPayload payload, IContext tenantContext)
        {
            if (payload is null)
            {
                throw new ParameterException(nameof(payload), nameof(CreateOrUpdateAction));
            }
            if (tenantContext is null)
            {
                throw new ParameterException(nameof(tenantContext), nameof(CreateOrUpdateAction));
            }

            using (var ts = new TransactionScope(tenantContext.Storage))
            {
                var isNew = false;
                var item = tenantContext.Storage.LoadByOriginKey<IItem>(payload.Id);
                if (item is null)
                {
                    // A new transient item takes the payload id as its origin key; isNew drives
                    // the email and deletion steps after the commit.
                    item = tenantContext.Storage.CreateTransientItem(ItemKind.OBJ);
                    item.OriginKey = payload.Id;
                    isNew = true;
                }

                var updated = UpdateFrom(item, payload, tenantContext);
                // An existing item that was not updated returns before Commit, so the scope is
                // disposed uncommitted.
                if (!updated && !isNew)
                {
                    return false;
                }

                ts.Commit();

                if (isNew)
                {
                    if (updated)
                    {
                        // Blocks until all notification sends finish. CultureInfo.GetCultureInfo
                        // throws for a null or unknown payload culture, and this happens after the
                        // commit has already been made.
                        SendEmailsForNewFeedbackAction(tenantContext, item, CultureInfo.GetCultureInfo(payload.Culture)).Wait();
                    }
                    else
                    {
                        // A new item that UpdateFrom left unchanged is removed again after the
                        // commit.
                        tenantContext.Storage.Delete(item.PrimaryKey);
                    }
                }

                return updated;
            }
        }

        /// <summary>
        /// Checks only the fields message handling depends on: context, event, sender and title
        /// must be present, and the type must be exactly "feedback" (case-sensitive). Id, assignee
        /// and participants are not checked.
        /// </summary>
        internal static bool IsValid(this ActionPayload payload)
        {
            if (payload is null)
            {
                return false;
            }
            if (payload.Context is null)
            {
                return false;
            }
            if (string.IsNullOrEmpty(payload.Event))
            {
                return false;
            }
            if (string.IsNullOrEmpty(payload.SentBy))
            {
                return false;
            }
            if (string.IsNullOrEmpty(payload.Title))
            {
                return false;
            }
            if (payload.Type != "feedback")
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Dispatches on payload type. Any type other than "feedback" throws, which
        /// HandleActionMessage can only reach if IsValid is bypassed.
        /// </summary>
        internal static bool UpdateFrom(this IItem actionItem, ActionPayload payload, IContext context)
        {
            switch (payload.Type)
            {
                case "feedback":
                    return UpdateFeedbackAction(actionItem, payload, context);
                default: throw new InvalidOperationException("Invalid action type " + payload.Type + " at processing message payload.");
            }
        }
    }
}
