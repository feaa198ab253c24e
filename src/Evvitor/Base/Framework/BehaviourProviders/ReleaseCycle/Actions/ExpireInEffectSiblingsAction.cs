/*
 * Makes the entity the current editor and viewer version of its version-holding container, then
 * moves older in-effect siblings to the expired state. Siblings are the other version entities of
 * the same container as seen in the editor role. A sibling is expired when its valid-from date is
 * on or before the entity's own. Diagrams and items take separate paths: an item must be under
 * release management, and for items every task of each sibling is also set to done. Each expiry
 * runs a transition whose target is the expired state, as the system user.
 */
using Evvitor.Base.Framework.Exceptions;
using Evvitor.Base.Framework.BusinessObjects;
using Evvitor.Base.Framework.FrameworkServices.BusinessObjects;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Services;
using Evvitor.Base.Framework.FrameworkServices.Storage.ApplicationLayer;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Services;
using Evvitor.Base.Framework.Services.ContextService;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Evvitor.Base.Framework.Storage;

namespace Evvitor.Base.Framework.BehaviourProviders.ReleaseCycle.Actions
{
    public class ExpireInEffectSiblingsAction : WorkflowActionBase
    {
        #region IWorkflowAction implementation

        public override bool Execute(IContext context, IEntity entity, IEntity parentEntity, IUser user, ReleaseCycleTransition transition)
        {
            // A null context, entity or user raises ParameterException rather than returning
            // false.
            if (context == null) throw new ParameterException("context", nameof(Execute));
            if (entity == null) throw new ParameterException("entity", nameof(Execute));
            if (user == null) throw new ParameterException("user", nameof(Execute));

            var storage = context.Storage;
            var releaseBehaviour = context.Behaviours.ReleaseBehaviour;
            var taskBehaviour = context.Behaviours.TaskBehaviour;

            // This may be null when the behaviour returns no containers. Every later use is
            // null-guarded, so the action then still returns true without touching siblings.
            var versionHoldingContainer = releaseBehaviour.GetContainers(entity)?.VersionHoldingContainer;

            void SetCurrentVersionKeyOnContainers(string versionKey)
            {
                versionHoldingContainer?.SetAttributeValue("application/x-attribute.editor-current-version-key", CultureInfo.InvariantCulture, versionKey);
                versionHoldingContainer?.SetAttributeValue("application/x-attribute.viewer-current-version-key", CultureInfo.InvariantCulture, versionKey);
            }

            void SetTasksToDone(IEntity siblingEntity)
            {
                foreach (var task in taskBehaviour.GetTasks(siblingEntity))
                {
                    taskBehaviour.SetStateDone(task);
                }
            }

            // This runs for every entity type, before the diagram/item split, so the entity's
            // OriginKey becomes the current version key even when no sibling is expired.
            SetCurrentVersionKeyOnContainers(entity.OriginKey);

            if (entity is IDiagram diagramEntity)
            {
                if (versionHoldingContainer != null)
                {
                    // Except removes the entity itself from the version list, so it is never
                    // compared with its own valid-from date or expired by this action.
                    var siblingEntities = releaseBehaviour.GetVersionEntities(versionHoldingContainer, Role.Editor,
                        user).Except(diagramEntity.YieldThis());

                    ExecuteInternal(entity, siblingEntities, storage, releaseBehaviour);
                }
            }
            else if (entity is IItem itemEntity)
            {
                // Items not under release management skip sibling handling entirely, but the
                // action still returns true.
                if (releaseBehaviour.IsUnderReleaseManagement(entity))
                {
                    var siblingEntities = versionHoldingContainer != null
                        ? releaseBehaviour.GetVersionEntities(versionHoldingContainer, Role.Editor, user)
                            .Except(itemEntity.YieldThis())
                        : Enumerable.Empty<IEntity>();

                    // The Except query is deferred. It is enumerated separately by this emptiness
                    // check, by ExecuteInternal and by the task loop.
                    if (siblingEntities.IsNotEmpty())
                    {
                        ExecuteInternal(entity, siblingEntities, storage, releaseBehaviour);

                        // Tasks are closed on every sibling, including those that ExecuteInternal
                        // left unexpired because their valid-from is missing or later than the
                        // entity's.
                        foreach (var siblingEntity in siblingEntities)
                        {
                            SetTasksToDone(siblingEntity);
                        }
                    }
                }
            }

            return true;
        }

        private void ExecuteInternal(IEntity baseEntity, IEnumerable<IEntity> siblingEntities, ApplicationLayerStorage storage, ReleaseCycleBehaviourBase releaseBehaviour)
        {
            // Falls back to the attribute type AT_VALID_FROM when the behaviour is null or its
            // AttributeValidFrom is null.
            var validFromAttriuteType = releaseBehaviour?.AttributeValidFrom ?? "AT_VALID_FROM";
            // The base date is read as a non-nullable DateTime, whereas siblings are read as
            // DateTime? so that a missing sibling value can be told apart.
            DateTime validFromBase = baseEntity.GetAttributeValue<DateTime>(validFromAttriuteType, CultureInfo.InvariantCulture);

            var siblingEntitiesWithoutValidFrom = siblingEntities.Where(e => !e.GetAttributeValue<DateTime?>(validFromAttriuteType, CultureInfo.InvariantCulture).HasValue);

            // Siblings without a value were removed above. For example, with the base valid from
            // day 10, siblings valid from day 5 or day 10 are expired and one valid from day 12
            // stays.
            var siblingEntitiesToBeExpired = siblingEntities.Except(siblingEntitiesWithoutValidFrom).Where(e =>
            {
                return e.GetAttributeValue<DateTime?>(validFromAttriuteType, CultureInfo.InvariantCulture)?.CompareTo(validFromBase) <= 0;
            });
            
            foreach (var entityToBeExpired in siblingEntitiesToBeExpired)
            {
                // Takes the first transition offered to the system user in the default execution
                // mode whose target is the expired state. If there is none, the null-conditional
                // skips that sibling without error.
                releaseBehaviour.GetUserTransitions(entityToBeExpired, storage.GetSystemUser(), new[] { default(ReleaseCycleTransitionExecutionMode) })
                    .FirstOrDefault(t => t.TargetState == releaseBehaviour.StateExpired)?
                    .Execute(releaseBehaviour, entityToBeExpired, storage.GetSystemUser());
            }
        }

        #endregion
    }
}
