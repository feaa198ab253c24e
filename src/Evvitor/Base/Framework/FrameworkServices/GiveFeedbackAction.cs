/*
 * Decides whether feedback can be given on a selected element and, once the user has filled in a
 * feedback item in a dialog, finishes that item. CanExecute and Execute both read the feedback and
 * release behaviours from the selection's context. For elements under release management they
 * share one rule: item types that the method allows to connect to the feedback item type are used
 * as they are, while other items that are not version entities are swapped for their last visible
 * version for the token's role and user. CanExecute also checks a feature flag and the enabled
 * flag in the stored feedback settings. Execute validates the new item, links it to the source
 * when asked, clears its in-creation attribute and runs auto transitions.
 */
using Evvitor.Base.Framework.BusinessObjects;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Method;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Services;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Services;
using Evvitor.Base.Framework.Services.ContextService;
using Evvitor.Base.Framework.Storage;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Evvitor.Base.Framework.FrameworkServices
{
    public class GiveFeedbackAction : IViewContentAction, ILongRunningAction
    {
        private readonly IContextService _contextService;
        /// <summary>
        /// Name of the task behaviour's description attribute, or the literal "AT_DESC" when the
        /// context has no task behaviour.
        /// </summary>
        private readonly string _feedbackText;

        public GiveFeedbackAction()
        {
            // The current context and its Behaviours are used without null checks, so a current
            // context must exist when the action is constructed.
            _contextService = ServiceLocator.Current.GetService<IContextService>();
            IContext context = _contextService.Current;

            TaskBehaviourBase taskBehaviour = context.Behaviours.TaskBehaviour;
            _feedbackText = taskBehaviour?.AttributeDescription ?? "AT_DESC";
        }

        /// <summary>
        /// Returns the value true only from the three success exits below. A false value comes with
        /// Success when there is nothing to act on (no selection, no source entity, feedback
        /// switched off). It comes with Error when the configuration or release data needed to
        /// decide is missing.
        /// </summary>
        public OperationDataResult<bool> CanExecute(FacetViewSelection selection)
        {
            if (selection == null)
            {
                return new OperationDataResult<bool>(false, OperationResultType.Success);
            }

            // When the feature named FeedbackManagementUseCloudServices is active for the context,
            // the action is reported as disabled with an Error result before any entity is loaded.
            if (selection.Token.Context.ActivatedFeatures.Contains("FeedbackManagementUseCloudServices"))
            {
                return new OperationDataResult<bool>(false, OperationResultType.Error, Resources.OpResult_FeatureDisabled);
            }

            IEntity sourceEntity = selection?.FacetView.DataSource.GetProxy(selection.Token, selection.ContextKey)?.PrimaryEntity;

            if (sourceEntity == null)
            {
                return new OperationDataResult<bool>(false, OperationResultType.Success);
            }

            FeedbackBehaviour feedbackBehaviour = selection.Token.Context.Behaviours.FeedbackBehaviour;

            if (feedbackBehaviour == null)
            {
                return new OperationDataResult<bool>(false, OperationResultType.Error, Resources.OpResult_ExceptionOccured);
            }
            ReleaseCycleBehaviourBase releaseBehaviour = selection.Token.Context.Behaviours.ReleaseBehaviour;

            if (releaseBehaviour == null)
            {
                return new OperationDataResult<bool>(false, OperationResultType.Error, Resources.OpResult_ExceptionOccured);
            }

            bool feedbackEnabled = true;

            // The feedback settings are a separate entity found by the behaviour's setting key.
            // Without it the enabled flag cannot be read, so the result is an Error rather than a
            // plain false.
            IEntity settings = sourceEntity.Storage.LoadByOriginKey<IEntity>(feedbackBehaviour.SettingKey);
            if (settings == null)
                return new OperationDataResult<bool>(false, OperationResultType.Error, Resources.OpResult_ExceptionOccured);

            feedbackEnabled = settings.GetAttributeValue<bool>(feedbackBehaviour.AttributeEnabled, System.Globalization.CultureInfo.InvariantCulture);

            if (!feedbackEnabled)
            {
                return new OperationDataResult<bool>(false, OperationResultType.Success, Resources.OpResult_FeatureDisabled);
            }

            // Elements outside release management need no version lookup and fall through to the
            // final true.
            if (releaseBehaviour.IsUnderReleaseManagement(sourceEntity))
            {
                ReleaseCycleElementType _releaseCycleElementType = releaseBehaviour.GetReleaseCycleElementType(sourceEntity);

                if (_releaseCycleElementType == null)
                {
                    return new OperationDataResult<bool>(false, OperationResultType.Error);
                }

                // Item types that the current method allows to connect to the feedback item type.
                // An item of one of these types can take feedback directly.
                IEnumerable<string> possibleConnectableItemTypes = MethodHelper.GetPossibleConnectableItemTypes(
                    sourceEntity.Storage.GetFromApplicationLayerStorage(als => als.Context.Method),
                    feedbackBehaviour.ItemType);

                IItem extractedItem = StorageUtility.GetItemOfEntity(sourceEntity);

                if (extractedItem == null)
                {
                    return new OperationDataResult<bool>(false, OperationResultType.Error);
                }

                if (possibleConnectableItemTypes.Contains(extractedItem.Type))
                {
                    return new OperationDataResult<bool>(true, OperationResultType.Success);
                }

                // Any other item that is not itself a version entity is replaced by its last
                // version, found from the token's role with invisible entities left out. If this
                // user has no such version, feedback is refused.
                if (!_releaseCycleElementType.IsVersionEntity(extractedItem))
                {
                    sourceEntity = releaseBehaviour.GetLastVersionEntity(extractedItem,
                                                          selection.Token.Role,
                                                          selection.Token.User,
                                                          LastVersionStrategy.DetectFromRole,
                                                          returnInvisibleEntity: false);
                }

                if (sourceEntity == null)
                {
                    return new OperationDataResult<bool>(false, OperationResultType.Error);
                }

                return new OperationDataResult<bool>(true, OperationResultType.Success);
            }

            return new OperationDataResult<bool>(true, OperationResultType.Success);
        }

        /// <summary>
        /// Finishes the feedback item taken from the first dialog selection. The source selection
        /// may be missing; the item is then still validated and finished, but it is not linked to a
        /// source and no auto transitions run.
        /// </summary>
        public OperationDataResult<ViewContentActionResult> Execute(FacetViewSelection selection, IEnumerable<FacetViewSelection> dialogResult)
        {
            bool noSource = false;

            if (selection == null)
            {
                noSource = true;
            }

            IEntity sourceEntity = selection?.FacetView.DataSource.GetProxy(selection.Token, selection.ContextKey)?.PrimaryEntity;

            if (sourceEntity == null)
            {
                noSource = true;
            }

            FacetViewSelection dialogFacetResult = dialogResult.FirstOrDefault();

            ProxyBase newElement = dialogFacetResult?.FacetView.DataSource.GetProxy(dialogFacetResult.Token, dialogFacetResult.ContextKey);

            // The dialog must yield a proxy whose primary entity is an item. An empty dialog
            // result also ends here, because FirstOrDefault returns null.
            if (newElement == null || newElement.PrimaryEntity is not IItem)
                return new OperationDataResult<ViewContentActionResult>(default, OperationResultType.Error);

            // Once this line is reached newElement is non-null, so dialogFacetResult is non-null
            // too, and its token is used when there is no selection.
            ReleaseCycleBehaviourBase releaseBehaviour = (selection?.Token ?? dialogFacetResult.Token).Context.Behaviours.ReleaseBehaviour;
            if (releaseBehaviour == null)
            {
                return new OperationDataResult<ViewContentActionResult>(default, OperationResultType.Error);
            }

            FeedbackBehaviour feedbackBehaviour = (selection?.Token ?? dialogFacetResult.Token).Context.Behaviours.FeedbackBehaviour;
            if (feedbackBehaviour == null)
            {
                return new OperationDataResult<ViewContentActionResult>(default, OperationResultType.Error);
            }

            // Missing required fields give a Warning, not an Error, and nothing has been changed
            // on the item at this point.
            if (!feedbackBehaviour.IsValidFeedback(newElement))
            {
                return new OperationDataResult<ViewContentActionResult>(default, OperationResultType.Warning, Resources.OpResult_ElementRequiredFieldsNotEntered);
            }

            // Linking happens only when there is a source entity, the new item's associate-element
            // attribute is true and the source is under release management. Otherwise the item is
            // finished without participants.
            if (!noSource &&
                newElement.PrimaryEntity.GetAttributeValue<bool>(feedbackBehaviour.AttributeAssociateElement) &&
                releaseBehaviour.IsUnderReleaseManagement(sourceEntity))
            {
                ReleaseCycleElementType _releaseCycleElementType = releaseBehaviour.GetReleaseCycleElementType(sourceEntity);

                if (_releaseCycleElementType == null)
                {
                    return new OperationDataResult<ViewContentActionResult>(default, OperationResultType.Error);
                }
                IItem extractedItem = StorageUtility.GetItemOfEntity(sourceEntity);
                if (extractedItem == null)
                {
                    return new OperationDataResult<ViewContentActionResult>(default, OperationResultType.Error);
                }

                IEnumerable<string> possibleConnectableItemTypes = MethodHelper.GetPossibleConnectableItemTypes(
                    sourceEntity.Storage.GetFromApplicationLayerStorage(als => als.Context.Method),
                    feedbackBehaviour.ItemType);

                // Unlike in CanExecute, connectable item types only skip the version lookup here.
                // SetParticipants still runs for them with the original source entity.
                if (!possibleConnectableItemTypes.Contains(extractedItem.Type))
                {
                    if (!_releaseCycleElementType.IsVersionEntity(extractedItem))
                    {
                        sourceEntity = releaseBehaviour.GetLastVersionEntity(extractedItem,
                                                              selection.Token.Role,
                                                              selection.Token.User,
                                                              LastVersionStrategy.DetectFromRole,
                                                              returnInvisibleEntity: false);
                    }

                    if (sourceEntity == null)
                    {
                        return new OperationDataResult<ViewContentActionResult>(default, OperationResultType.Error);
                    }
                }

                // selection is non-null here because noSource is false. The new item's mapped item
                // and the resolved source are passed to the feedback behaviour.
                feedbackBehaviour.SetParticipants(selection.Token.Context, newElement.GetMappedItem(), sourceEntity);
            }

            // Sets the in-creation attribute to null for every valid item, whether it was linked
            // or not, before the auto transitions run.
            newElement.PrimaryEntity.SetAttributeValue("application/x-attribute.is-in-creation", null);

            // Auto transitions use the source selection's release behaviour, so they are skipped
            // when there is no selection. The success result carries no data.
            selection?.Token.Context.Behaviours.ReleaseBehaviour.ExecuteAutoTransitions(newElement.PrimaryEntity);

            return new OperationDataResult<ViewContentActionResult>(null, OperationResultType.Success);
        }
    }
}
