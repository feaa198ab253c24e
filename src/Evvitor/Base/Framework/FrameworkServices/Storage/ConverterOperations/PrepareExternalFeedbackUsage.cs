/*
 * Finds old feedback items through the Grid view of the Feedbacks facet, using a privileged master
 * token, and only those in one of six listed states. Each found item is rebuilt as a new feedback
 * action item: its state and type are mapped and its description gets the reference text. Its
 * non-application attributes are copied, and its creation data, related entity and participants
 * are carried over. The old item is then detached and deleted. The method returns false only when
 * the new type is not a release-cycle element type.
 */
using System;
using System.Collections.Generic;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Configuration.StorageConverter;
using Evvitor.Base.Framework.FrameworkServices.Services;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Services;
using Evvitor.Base.Framework.Services.AzureServiceBus;
using Evvitor.Base.Framework.Services.ContextService;
using System.Globalization;
using System.Linq;
using FeedbackBehaviour = Evvitor.Base.Framework.FrameworkServices.Services.FeedbackBehaviour;
using Evvitor.Base.Framework.Storage;

namespace Evvitor.Base.Framework.FrameworkServices.Storage.ConverterOperations;

/// <summary>
/// Migrate feedback usage from OTX_FEEDBACK to OTX_FEEDBACK_ACTION
/// There for:
/// - state needs to be converted
/// - copy attributes and iterate references
/// - delete the feedbacks afterwards
/// </summary>
public class PrepareExternalFeedbackUsage : CustomStorageOperationBase
{
    private const string NEW_FEEDBACK_ACTION_TYPE = "OTX_FEEDBACK_ACTION";
    private const string OLD_FEEDBACK_ACTION_TYPE = "OTX_FEEDBACK";
    private const string OLD_FEEDBACK_STATE_ATTRIBUTE_TYPE = "ATX_FEEDBACK_STATE";

    private readonly IContext _context;
    private readonly string[] _feedbackStates =
    [
        "AVTX_FEEDBACK_CREATED",
        "AVTX_FEEDBACK_UNASSIGNED",
        "AVTX_FEEDBACK_ASSIGNED_TO_QM",
        "AVTX_FEEDBACK_ASSIGNED_TO_RESP",
        "AVTX_FEEDBACK_APPROVED",
        "AVTX_FEEDBACK_DECLINED",
    ];

    public PrepareExternalFeedbackUsage(IContext context)
    {
        _context = context;
    }

    public override bool Run(IStorage storage, ConverterOptions options)
    {
        // The indexers throw if the Feedbacks facet or its Grid view is not configured.
        var oldFeedbackFacet = _context.Rules.Facets["Feedbacks"];
        var feedbackView = oldFeedbackFacet.Type.FacetViews["Grid"];
        // Only feedbacks whose state equals one of the six listed values match; feedbacks in any
        // other state are left unchanged.
        var exclusiveFilter = new Or(_feedbackStates.Select(s => new ViewAttributeFilter(OLD_FEEDBACK_STATE_ATTRIBUTE_TYPE, s, ViewAttributeFilter.ViewAttributeFilterOperator.Equals)));
        var ctx = ContextToken.CreatePrivilegedMasterContextToken(_context, oldFeedbackFacet.Type.Name, feedbackView.Key);
        var repoFeedbacks = _context.Storage.FindEntities(feedbackView.OrderBy, -1, typeof(IItem).YieldThis(), OLD_FEEDBACK_ACTION_TYPE.YieldThis(),
            exclusiveFilter, null, null, ItemKind.OBJ.YieldThis(), ctx, LastVersionStrategy.DetectFromRole, PermissionType.OpenElement);

        var feedbackBehaviour = _context.Behaviours.FeedbackBehaviour;
        var releaseBehaviour = _context.Behaviours.ReleaseBehaviour;
        // The query above has already run at this point, but when this type is missing nothing is
        // migrated and false is returned.
        var newFeedbackActionType = releaseBehaviour.GetReleaseCycleElementType(NEW_FEEDBACK_ACTION_TYPE);
        if (newFeedbackActionType == null)
        {
            return false;
        }

        foreach (var oldFeedback in repoFeedbacks)
        {
            var newFeedbackItem = storage.CreateTransientItem(ItemKind.OBJ);
            newFeedbackItem.Type = NEW_FEEDBACK_ACTION_TYPE;

            // Attribute-Mapping
            var createOnValue = oldFeedback.GetAttributeValue("ATX_CRT_ON", CultureInfo.InvariantCulture);
            // The creation date and creator are read from the old item here and written to
            // ATX_FEEDBACK_SENT_ON and ATX_FEEDBACK_SENT_BY after the attribute copy.
            var createByValue = oldFeedback.GetOriginKey("AT_CRT_BY", CultureInfo.InvariantCulture);
            var oldState = oldFeedback.GetAttributeValue<string>(OLD_FEEDBACK_STATE_ATTRIBUTE_TYPE, CultureInfo.InvariantCulture);

            // Convert state
            SetNewFeedbackState(oldState, newFeedbackItem);

            var type = oldFeedback.GetAttributeValue<string>("ATX_FEEDBACK_TYPE", CultureInfo.InvariantCulture);
            // Only AVTX_FEEDBACK_TYPE_OTHER is renamed; any other value, including null, is
            // carried over as it is.
            var newType = "AVTX_FEEDBACK_TYPE_OTHER".Equals(type) ? "AVTX_FEEDBACK_TYPE_IDEA_HINT" : type;

            newFeedbackItem.SetAttributeValue("ATX_FEEDBACK_ACTION_TYPE", CultureInfo.InvariantCulture, newType);
            newFeedbackItem.SetAttributeValue("ATX_FEEDBACK_ACTION_DESC", CultureInfo.InvariantCulture, GetFeedbackDescription(oldFeedback));

            newFeedbackItem.Storage.CopyAttributes(newFeedbackItem.Storage, oldFeedback, newFeedbackItem, false, 
                new StorageCopyOptions(ctx.User)
                {
                    BeforeCopyAttribute = attr => !attr.Type.IsApplicationAttribute()
                });

            newFeedbackItem.SetAttributeValue("ATX_FEEDBACK_SENT_ON", CultureInfo.InvariantCulture, createOnValue);
            newFeedbackItem.SetOriginKeys("ATX_FEEDBACK_SENT_BY", createByValue.YieldThis(), null);

            var relatedEntity = feedbackBehaviour.GetRelatedEntityFromFeedback(_context, oldFeedback);
            if (relatedEntity != null)
            {
                newFeedbackItem.AddRelated(_context, relatedEntity);
            }

            var participantsMap = feedbackBehaviour.GetParticipants(_context, oldFeedback);
            var participants = new List<string>();
            foreach (var participantEntry in participantsMap)
            {
                // Participants under ATX_ASSIGNED_TO keep that attribute type on the new item;
                // every other role is merged into ATX_PARTICIPANTS.
                if (participantEntry.Key == "ATX_ASSIGNED_TO")
                {
                    newFeedbackItem.SetOriginKeys(participantEntry.Key, participantEntry.Value);
                }
                else
                {
                    participants.AddRange(participantEntry.Value);
                }
            }

            // ToHashSet removes duplicates, so a user listed under two roles appears only once.
            newFeedbackItem.SetOriginKeys("ATX_PARTICIPANTS", participants.ToHashSet());

            // The old feedback is detached from its entity before it is deleted.
            feedbackBehaviour.DetachFeedbackFromEntity(_context, oldFeedback as IItem, feedbackBehaviour);
            newFeedbackItem.SetAttributeValue("application/x-attribute.is-not-deletable", CultureInfo.InvariantCulture, true);
            storage.Delete(oldFeedback.PrimaryKey);
        }
        return true;
    }

    private string GetFeedbackDescription(IEntity oldFeedback)
    {
        // SingleOrDefault throws if ATX_FEEDBACK_REF_TO has more than one value across the data
        // cultures.
        var attribute = oldFeedback.GetAttributes("ATX_FEEDBACK_REF_TO".YieldThis(), _context.Storage.GetDataCultures()).SingleOrDefault();

        var feedbackDescriptionValue = oldFeedback.GetAttributeValue<string>("ATX_FEEDBACK_DESC", CultureInfo.InvariantCulture);
        if (attribute != null)
        {
            // The reference text goes right after the first "?>". If there is none, the text is
            // inserted at the start.
            feedbackDescriptionValue ??= string.Empty;
            var markerIndex = feedbackDescriptionValue.IndexOf("?>", StringComparison.Ordinal);
            // Example: "<?xml v?><p>T</p>" with the reference "R" becomes "<?xml
            // v?><p>R</p></br><p>T</p>". Without a reference attribute, the description is
            // returned unchanged, even if it is null.
            feedbackDescriptionValue = feedbackDescriptionValue.Insert(markerIndex < 0 ? 0 : markerIndex + 2, $@"<p>{attribute.Value}</p></br>");
        }
        return feedbackDescriptionValue;
    }

    /// <summary>
    /// CREATED maps to NEW and DECLINED maps to CLOSED; UNASSIGNED, both ASSIGNED states, APPROVED
    /// and any other value, including null, become IN_PROGRESS.
    /// </summary>
    private void SetNewFeedbackState(string oldState, IItem newFeedbackItem)
    {
        var state = oldState switch
        {
            "AVTX_FEEDBACK_CREATED" => "AVTX_FEEDBACK_NEW",
            "AVTX_FEEDBACK_DECLINED" => "AVTX_FEEDBACK_CLOSED",
            _ => "AVTX_FEEDBACK_IN_PROGRESS"
        };

        newFeedbackItem.SetAttributeValue("ATX_FEEDBACK_ACTION_STATE", CultureInfo.InvariantCulture, state);
    }
}
