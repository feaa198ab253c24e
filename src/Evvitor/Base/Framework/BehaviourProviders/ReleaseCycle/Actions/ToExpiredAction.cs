/*
 * Release-cycle action for the expired transition. It stamps the entity's valid-until attribute
 * with the current local time. If the entity has a version-holding container, it then moves that
 * container's editor and viewer current-version pointers away from this entity. The editor pointer
 * moves to another version that the release behaviour looks up, and the viewer pointer is cleared.
 * Once the arguments pass, it always returns true.
 */
using Evvitor.Base.Framework.Exceptions;
using Evvitor.Base.Framework.FrameworkServices.BusinessObjects;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Services;
using Evvitor.Base.Framework.Services.ContextService;
using System;
using System.Globalization;

namespace Evvitor.Base.Framework.BehaviourProviders.ReleaseCycle.Actions
{
    /// <summary>
    /// <see cref="WorkflowActionBase"/> for transition to expired state.
    /// </summary>
    public class ToExpiredAction : WorkflowActionBase
    {
        /// <inheritdoc />
        public override bool Execute(IContext context, IEntity entity, IEntity parentEntity, IUser user, ReleaseCycleTransition transition)
        {
            if (context == null)
            {
                throw new ParameterException(nameof(context), nameof(Execute));
            }

            if (entity == null)
            {
                throw new ParameterException(nameof(entity), nameof(Execute));
            }

            if (user == null)
            {
                throw new ParameterException(nameof(user), nameof(Execute));
            }

            var releaseCycleBehaviour = context.Behaviours.ReleaseBehaviour;

            // DateTime.Now is local time, so the stored value carries no UTC conversion.
            StorageUtility.TrySetAttributeValue(entity, releaseCycleBehaviour.AttributeValidUntil, DateTime.Now);

            var containers = releaseCycleBehaviour.GetContainers(entity);
            // Entities without a version-holding container only get the valid-until stamp.
            if (containers.VersionHoldingContainer != null)
            {
                var currentVersion = StorageUtility.GetAttributeValue<string>(containers.VersionHoldingContainer, "application/x-attribute.editor-current-version-key", CultureInfo.InvariantCulture);
                // The keys are compared ignoring case. The pointer moves only when it names this
                // entity, so expiring an older version leaves the current pointer untouched.
                if (StringComparer.OrdinalIgnoreCase.Equals(currentVersion, entity.OriginKey))
                {
                    var variant = releaseCycleBehaviour.GetVariantMetaData(context, entity);
                    // An in-process version is preferred. The fallback delegate asks for the
                    // released version instead, and either lookup may yield null.
                    var nextEntity = releaseCycleBehaviour.GetInProcessOrDefault(user, variant, entity, e => releaseCycleBehaviour.GetReleasedOrDefault(user, variant, e, null));

                    // With no successor, the pointer is set to an empty string rather than null.
                    StorageUtility.SetAttributeValue(
                        containers.VersionHoldingContainer,
                        "application/x-attribute.editor-current-version-key",
                        CultureInfo.InvariantCulture,
                        nextEntity?.OriginKey ?? string.Empty);
                }

                var viewerCurrentVersion = StorageUtility.GetAttributeValue<string>(containers.VersionHoldingContainer, "application/x-attribute.viewer-current-version-key", CultureInfo.InvariantCulture);
                if (StringComparer.OrdinalIgnoreCase.Equals(viewerCurrentVersion, entity.OriginKey))
                {
                    // The viewer pointer gets no successor and is simply emptied when it names
                    // this entity.
                    StorageUtility.SetAttributeValue(
                        containers.VersionHoldingContainer,
                        "application/x-attribute.viewer-current-version-key",
                        CultureInfo.InvariantCulture,
                        string.Empty);
                }
            }

            return true;
        }
    }
}
