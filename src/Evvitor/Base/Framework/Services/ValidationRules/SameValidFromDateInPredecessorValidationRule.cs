/*
 * Blocks a state change of a version-managed entity when a sibling version with a higher number
 * already has a ValidFrom date equal to or earlier than the current entity's. The check runs only
 * when web jobs settings are valid, the configuration item is accepted, the entity is under
 * version management and a last version is found. It is skipped when the current entity is that
 * last version. An empty list means the rule did not apply, one message means failure, and a
 * single message-less result means success.
 */
using System;
using System.Collections.Generic;
using Evvitor.Base.Framework.BusinessObjects;
using Evvitor.Base.Framework.FrameworkServices;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Services.ContextService;
using Evvitor.Base.Framework.Storage;
using Evvitor.Base.Framework.Utilities;

namespace Evvitor.Base.Framework.Services.ValidationRules
{
	/// <summary>
	/// Validates whether a predecessor with the same valid from date already exists.
	/// </summary>
	public class SameValidFromDateInPredecessorValidationRule : ValidationRuleBase
	{
		#region Fields

		private const string VALID_FROM_ATTRIBUTE = "AT_VALID_FROM";

		#endregion Fields

		#region Properties

		/// <summary>
		/// The configuration entity type the overriding rule handles.
		/// </summary>
		public override string ConfigurationEntityType => "OTX_VALIDATION_RULE_SAME_VALID_FROM_DATE";

		#endregion Properties

		#region Methods

		/// <inheritdoc />
		public override IEnumerable<OperationDataResult<IValidationRule>> Validate(IContext context, IUser user, ProxyBase proxy, IItem configurationItem)
		{
			var validationResults = new List<OperationDataResult<IValidationRule>>();
			string errorMessage = string.Empty;
			// Returning the empty list here, rather than a failure, keeps the rule silent when
			// ExternalSystemUtility reports no valid web jobs settings.
			if (!ExternalSystemUtility.HasValidWebJobsSettings(context))
			{
				return validationResults;
			}
			if (!ValidateConfigurationItem(proxy, configurationItem, out var validatedProxy))
			{
				return validationResults;
			}

			IEntity currentEntity = validatedProxy.PrimaryEntity;
			// A missing primary entity is the only precondition reported as a failure instead of
			// being skipped.
			if (currentEntity == null)
			{
				errorMessage = "The entity is null.";
				validationResults.Add(GetUnvalidatedResult(configurationItem, errorMessage));
				return validationResults;
			}
			ReleaseCycleBehaviourBase releaseBehaviour = context.Behaviours.ReleaseBehaviour;
			if (!releaseBehaviour.IsUnderVersionManagement(currentEntity))
			{
				return validationResults;
			}
			// The last version is looked up with the editor role and the storage system user; the
			// user passed to Validate is not used for this lookup.
			IEntity entityWithLastReleafVersion = releaseBehaviour.GetLastVersionEntity(currentEntity, Role.Editor, context.Storage.GetSystemUser(), LastVersionStrategy.DetectFromRole);
			if (entityWithLastReleafVersion == null)
			{
				return validationResults;
			}

			Version releaseVersion = releaseBehaviour.GetVersion(entityWithLastReleafVersion);
			Version nonReleaseVersion = releaseBehaviour.GetVersion(currentEntity);

			DateTime? validFromValue = currentEntity.GetAttributeValue<DateTime?>(VALID_FROM_ATTRIBUTE);

			// Version equality compares the version components, so a current entity that is the
			// last found version passes without the sibling scan.
			if (nonReleaseVersion == releaseVersion)
			{
				return validationResults;
			}

			IItem versionContainer = releaseBehaviour.GetVersionContainer(currentEntity);
			if (versionContainer == null)
			{
				// Without a version container, the element container is searched for sibling
				// versions instead.
				versionContainer = releaseBehaviour.GetElementContainer(currentEntity);
			}
			IEnumerable<IEntity> siblingEntities = releaseBehaviour.GetVersionEntities(versionContainer, Role.Editor, context.Storage.GetSystemUser());
			foreach (IEntity siblingEntity in siblingEntities)
			{
				Version siblingVersion = releaseBehaviour.GetVersion(siblingEntity);
				DateTime? siblingValidFromValue = siblingEntity.GetAttributeValue<DateTime?>(VALID_FROM_ATTRIBUTE);
				if (siblingVersion > nonReleaseVersion)
				{
					// Lifted comparisons on nullable dates are false when either side is null, so
					// undated entities never conflict. Example: current version 2.0 dated D fails
					// against a sibling 3.0 dated D or earlier, while a sibling 1.0 is ignored
					// whatever its date. The first conflict ends the scan.
					if (siblingValidFromValue <= validFromValue && validFromValue.HasValue && siblingValidFromValue.HasValue)
					{
						errorMessage = "The state cannot be changed, a sibling version with a higher version numbers exists, which has an overlapping ValidFrom date (equal or earlier).";
						validationResults.Add(GetUnvalidatedResult(configurationItem, errorMessage));
						return validationResults;
					}
				}
			}

			return new OperationDataResult<IValidationRule>(this).YieldThis();
		}

		#endregion Methods
	}
}
