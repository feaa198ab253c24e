using Evvitor.Base.Framework.Configuration;
using Evvitor.Base.Framework.FrameworkServices.BusinessObjects;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Services;
using Evvitor.Base.Framework.Services;
using Evvitor.Base.Framework.Services.ContextService;
using Evvitor.Base.Framework.Storage;

using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Evvitor.Base.Framework.FrameworkServices.Utilities;

namespace Evvitor.Base.Framework.Method.ValueProviders
{
	/// <summary>
	/// Represents a value provider that retrieves the corresponding variant name.
	/// </summary>
	public class ProcessVariantName : IAttributeValueProvider
	{
		/// <summary>
		/// Used when no FormatString setting is given, and for entities that are neither version
		/// containers nor versions outside viewer roles.
		/// </summary>
		private const string _formatStringFallback = "[AT_NAME]";
		private readonly string _formatString;
		private IContextService _contextService;

		/// <summary>
		/// Initializes a new instance of the <see cref="ProcessVariantName"/> class.
		/// </summary>
		public ProcessVariantName(ProviderSetting<IAttributeValueProvider> settings)
		{
			this._contextService = ServiceLocator.Current.GetService<IContextService>();
			// With null settings _formatString stays null, and GetValue then passes null as the
			// format for containers, versions and viewer roles.
			if (settings != null)
			{
				// read formatting preferences
				_formatString = settings.TryGetValue("FormatString", out KeyValueSetting formatSetting) && !string.IsNullOrWhiteSpace(formatSetting.Value) ? formatSetting.Value : _formatStringFallback;
			}
		}

		/// <inheritdoc />
		/// <returns>Always false, no writing operation supported.</returns>
		public bool CanWrite(IContext context, IEntity entity, CultureInfo culture, string type)
		{
			return false;
		}

		/// <inheritdoc />
		public object GetValue(IContext context, IEntity entity, CultureInfo culture, string type)
		{
			if (entity == null)
			{
				return null;
			}

			// if _contextService is FixedContextService, try to exchange it with the current context service (might have been changed)
			if (_contextService is FixedContextService)
			{
				_contextService = ServiceLocator.Current.GetService<IContextService>();
			}

			var userService = ServiceLocator.Current.GetService<IUserService>();
			// Without a release behaviour, a master variant or a release cycle type for the
			// entity, the result is null rather than an empty string.
			var releaseBehaviour = context.Behaviours?.ReleaseBehaviour;
			if (releaseBehaviour == null)
			{
				return null;
			}

			var master = VariantMetaData.GetMaster(context.Storage);
			if (master == null)
			{
				return null;
			}

			// get release cycle type and check whether entity is one of them
			var releaseCycleType = releaseBehaviour.GetReleaseCycleElementType(entity);
			if (releaseCycleType == null)
			{
				return null;
			}

			var entityType = entity.Type;
			// Access and Viewer roles always use the configured format, whatever the entity type.
			var forceVersionVariantName = CommonUtility.In(_contextService.CurrentRole, Role.Access, Role.Viewer);
			var isVariantContainer = entityType == releaseCycleType.VersionContainerType;
			var isVersion = entityType == releaseCycleType.VersionType;

			// try to get version entity via entity (can be version entity or not be an version entity)
			var versionEntityToCalcVariantName = releaseCycleType.IsVersionEntity(entity) ? entity : releaseBehaviour.GetLastVersionEntity(entity, _contextService.CurrentRole, userService.CurrentUserEntity, LastVersionStrategy.DetectFromRole, false);

			// If the current role sees no version, the Editor role is tried as a fallback.
			if (versionEntityToCalcVariantName == null)
			{
				versionEntityToCalcVariantName = releaseBehaviour.GetLastVersionEntity(entity, Role.Editor, userService.CurrentUserEntity, LastVersionStrategy.DetectFromRole, false);
			}

			// An empty string, unlike null, marks an entity that has a release cycle but no
			// version yet.
			if (versionEntityToCalcVariantName == null)
			{
				return string.Empty;
			}

			var variant = releaseBehaviour.GetVariantOrMaster(versionEntityToCalcVariantName);
			var variantName = versionEntityToCalcVariantName.Format(forceVersionVariantName || isVariantContainer || isVersion ? _formatString : _formatStringFallback, context, culture, variant, false);
			// Strips the "()" left when the format holds a bracketed part that resolves to
			// nothing, e.g. "Name ()" becomes "Name".
			return variantName?.Replace("()", string.Empty).Trim();
		}

		/// <inheritdoc />
		public bool IsEmpty(IContext context, IEntity entity, CultureInfo culture, string type)
		{
			if (!context.Method.TryGetAttributeType(type, out IAttributeType attributeType))
			{
				return GetValue(context, entity, culture, type) == null;
			}

			return attributeType.IsEmpty(GetValue(context, entity, culture, type));
		}

		/// <inheritdoc />
		/// <exception cref="NotSupportedException">This operation can't be performed</exception>
		public IEnumerable<IStorable> SetValue(IContext context, IEntity entity, CultureInfo culture, string type, object value)
		{
			throw new System.NotSupportedException();
		}
	}

	/// <summary>
	/// Represents a value provider that retrieves the corresponding released process.
	/// </summary>
	public class ReleasedProcessAttribute : IAttributeValueProvider
	{
		private readonly string _formatString;
		private readonly bool _tryGetReleasedEntitiesOnly;
		private IContextService _contextService;

		/// <summary>
		/// Initializes a new instance of the <see cref="ReleasedProcessAttribute"/> class.
		/// </summary>
		public ReleasedProcessAttribute(ProviderSetting<IAttributeValueProvider> settings)
		{
			this._contextService = ServiceLocator.Current.GetService<IContextService>();
			if (settings != null)
			{
				// read formatting preferences
				_formatString = settings.TryGetValue("FormatString", out KeyValueSetting formatSetting) && !string.IsNullOrWhiteSpace(formatSetting.Value) ? formatSetting.Value : "[AT_NAME]";
				// Only an explicit true enables it; a missing, blank or unparseable value keeps
				// the lookup role-based.
				_tryGetReleasedEntitiesOnly = settings.TryGetValue("TryGetReleasedEntitiesOnly", out KeyValueSetting relSetting) && !string.IsNullOrWhiteSpace(relSetting.Value) && relSetting.ValueToNullableBool() == true;
			}
		}

		/// <inheritdoc />
		/// <returns>Always false, no writing operation supported.</returns>
		public bool CanWrite(IContext context, IEntity entity, CultureInfo culture, string type)
		{
			return false;
		}

		/// <inheritdoc />
		/// <returns>The formatted name of the found version; otherwise null.</returns>
		public object GetValue(IContext context, IEntity entity, CultureInfo culture, string type)
		{
			// if _contextService is FixedContextService, try to exchange it with the current context service (might have been changed)
			if (_contextService is FixedContextService)
			{
				_contextService = ServiceLocator.Current.GetService<IContextService>();
			}

			var releaseBehaviour = context.Behaviours?.ReleaseBehaviour;
			if (releaseBehaviour == null)
			{
				return null;
			}

			// In released-only mode the role-based last version is skipped entirely.
			IEntity version = _tryGetReleasedEntitiesOnly ? null : releaseBehaviour.GetLastVersionEntity(entity, _contextService.CurrentRole, context.Storage.CurrentUserEntity, LastVersionStrategy.DetectFromRole, false);
			if (version == null)
			{
				if (_tryGetReleasedEntitiesOnly)
				{
					// detect a role-independent/no view context token that will be returned
					var facet = context.Rules.DetermineFacet(entity);
					// A token can only be built when the entity's facet has a default view;
					// otherwise the released lookup is skipped.
					var ctx = facet?.DefaultFacetView != null ? new FrameworkServices.Configuration.Rules.ContextToken(context, _contextService.CurrentRole, context.Storage.CurrentUserEntity, facet, facet.DefaultFacetView, default) : null;

					// try to return a released, in-process or expired version (or no version)
					version = ctx != null ? releaseBehaviour.GetReleasedOrInProcessOrExpiredVersionEntity(ctx, entity) : null;
					if (version == null)
					{
						// When nothing released, in process or expired is found, fall back to the
						// role-dependent version.
						version = releaseBehaviour.GetVersionEntity(entity, _contextService.CurrentRole, context.Storage.CurrentUserEntity);
					}
				}
				else
				{
					// Otherwise the last version of the entity's variant that the current role can
					// see is taken.
					var allVersions = releaseBehaviour.GetVersionEntities(entity, _contextService.CurrentRole, context.Storage.CurrentUserEntity, releaseBehaviour.GetVariant(entity), false);
					version = allVersions.LastOrDefault();
				}
			}

			if (version == null)
			{
				return null;
			}

			// Unlike ProcessVariantName, no variant is passed; with null settings the format is
			// null.
			return version.Format(_formatString, context, culture, null, true);
		}

		/// <inheritdoc />
		public bool IsEmpty(IContext context, IEntity entity, CultureInfo culture, string type)
		{
			if (!context.Method.TryGetAttributeType(type, out IAttributeType attributeType))
			{
				return GetValue(context, entity, culture, type) == null;
			}

			return attributeType.IsEmpty(GetValue(context, entity, culture, type));
		}

		/// <inheritdoc />
		/// <exception cref="NotSupportedException">This operation can't be performed</exception>
		public IEnumerable<IStorable> SetValue(IContext context, IEntity entity, CultureInfo culture, string type, object value)
		{
			throw new System.NotSupportedException();
		}
	}
}
