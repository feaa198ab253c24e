/*
 * Finds a version of an entity through the context's release behaviour and formats it with a
 * configurable FormatString, which defaults to [AT_NAME]. TryGetReleasedEntitiesOnly decides which
 * version is sought. When it is off, the last version entity for the current role and user is
 * tried first, with the last of the variant's version entities as fallback. When it is on, the
 * released, in-process or expired version under the facet's default view is tried, with
 * GetVersionEntity as fallback. A missing release behaviour, or null at every stage, gives null.
 */
namespace Evvitor.Base.Framework.Method.ValueProviders
{
	using System;
	using System.Collections.Generic;
	using System.Globalization;
	using System.Linq;
	using Evvitor.Base.Framework;
	using Evvitor.Base.Framework.Configuration;
	using Evvitor.Base.Framework.Exceptions;
	using Evvitor.Base.Framework.FrameworkServices.BusinessObjects;
	using Evvitor.Base.Framework.FrameworkServices.Configuration;
	using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
	using Evvitor.Base.Framework.FrameworkServices.Services;
	using Evvitor.Base.Framework.FrameworkServices.Utilities;
	using Evvitor.Base.Framework.Services;
	using Evvitor.Base.Framework.Services.ContextService;
	using Evvitor.Base.Framework.Storage;

	/// <summary>
	/// Represents how to determine the process name.
	/// </summary>
	public class ReleasedProcessName : IAttributeValueProvider
	{
		private readonly string _formatString;
		private readonly bool _tryGetReleasedEntitiesOnly;
		/// <summary>
		/// Not readonly, because GetValue can replace a FixedContextService captured at
		/// construction with whatever the service locator returns at call time.
		/// </summary>
		private IContextService _contextService;

		/// <summary>
		/// Initializes a new instance of the <see cref="ReleasedProcessName"/> class.
		/// </summary>
		/// <param name="settings">The settings of the framework service.</param>
		public ReleasedProcessName(ProviderSetting<IAttributeValueProvider> settings)
		{
			this._contextService = ServiceLocator.Current.GetService<IContextService>();
			if (settings == null)
			{
				return;
			}

			this._formatString = settings.TryGetValue(@"FormatString", out KeyValueSetting keyValueSetting) && !string.IsNullOrWhiteSpace(keyValueSetting.Value) ? keyValueSetting.Value : @"[AT_NAME]";
			// Only a value that ValueToNullableBool reads as true turns the flag on; a missing,
			// blank or unreadable value leaves it false.
			this._tryGetReleasedEntitiesOnly = settings.TryGetValue(@"TryGetReleasedEntitiesOnly", out keyValueSetting) && !string.IsNullOrWhiteSpace(keyValueSetting.Value) && keyValueSetting.ValueToNullableBool() == true;
		}

		/// <inheritdoc />
		public bool CanWrite(IContext context, IEntity entity, CultureInfo culture, string type)
			=> false;

		/// <inheritdoc />
		public object GetValue(IContext context, IEntity entity, CultureInfo culture, string type)
		{
			// Resolving again on each call while the held service is a FixedContextService lets a
			// context service registered later take effect; CurrentRole is read from this field
			// below.
			if (this._contextService is FixedContextService)
			{
				this._contextService = ServiceLocator.Current.GetService<IContextService>();
			}

			var releaseBehaviour = context.Behaviours?.ReleaseBehaviour;
			if (releaseBehaviour == null)
			{
				return null;
			}

			var releasedEntity = this._tryGetReleasedEntitiesOnly ? null : releaseBehaviour.GetLastVersionEntity(entity, this._contextService.CurrentRole, context.Storage.CurrentUserEntity, LastVersionStrategy.DetectFromRole, false);
			if (releasedEntity == null)
			{
				if (this._tryGetReleasedEntitiesOnly)
				{
					var facet = context.Rules.DetermineFacet(entity);
					// A token can only be built when the entity's facet has a default view;
					// otherwise the facet-based lookup is skipped and GetVersionEntity is tried
					// directly.
					var facetToken = facet?.DefaultFacetView != null ? new ContextToken(context, this._contextService.CurrentRole, context.Storage.CurrentUserEntity, facet, facet.DefaultFacetView) : null;
					if (facetToken != null)
					{
						releasedEntity = releaseBehaviour.GetReleasedOrInProcessOrExpiredVersionEntity(facetToken, entity);
					}

					if (releasedEntity == null)
					{
						releasedEntity = releaseBehaviour.GetVersionEntity(entity, this._contextService.CurrentRole, context.Storage.CurrentUserEntity);
					}
				}
				else
				{
					var entities = releaseBehaviour.GetVersionEntities(entity, this._contextService.CurrentRole, context.Storage.CurrentUserEntity, releaseBehaviour.GetVariant(entity));
					// LastOrDefault takes the final entity in the order GetVersionEntities returns
					// them and gives null for an empty sequence.
					releasedEntity = entities.LastOrDefault();
				}
			}

			if (releasedEntity == null)
			{
				return null;
			}

			return FormatUtility.Format(releasedEntity, this._formatString, context, culture);
		}

		/// <inheritdoc />
		public bool IsEmpty(IContext context, IEntity entity, CultureInfo culture, string type)
		{
			if (!MethodHelper.TryGetAttributeType(context.Method, type, out IAttributeType attributeType))
			{
				return this.GetValue(context, entity, culture, type) == null;
			}

			return AttributeUtility.IsEmpty(attributeType, this.GetValue(context, entity, culture, type));
		}

		/// <inheritdoc/>
		public IEnumerable<IStorable> SetValue(IContext context, IEntity entity, CultureInfo culture, string type, object value)
		{
			throw new NotSupportedException();
		}
	}
}
