/*
 * Returns the origin key of an entity reached through a configured relation attribute, but only
 * when that entity can take part in a comparison of variants. GetValue checks its arguments, loads
 * the referenced entity and then filters it by layout configuration, by variant support and by the
 * comparison base that the release behaviour picks. IsEmpty checks only that the referenced entity
 * can be loaded. The value cannot be written.
 */
namespace Evvitor.Base.Framework.Method.ValueProviders
{
	using System;
	using System.Collections.Generic;
	using System.Globalization;

	using Evvitor.Base.Framework.Configuration;
	using Evvitor.Base.Framework.Exceptions;
	using Evvitor.Base.Framework.FrameworkServices.Configuration;
	using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
	using Evvitor.Base.Framework.FrameworkServices.Services;
	using Evvitor.Base.Framework.FrameworkServices.Utilities;
	using Evvitor.Base.Framework.Services;
	using Evvitor.Base.Framework.Services.ContextService;

	/// <summary>
	/// Provides a Relation to another Entity which is in a Comparison state.
	/// </summary>
	public class RelatedEntityComparisonValueProvider : IAttributeValueProvider
	{
		private readonly string _attributeType;

		/// <summary>
		/// Initializes a new instance of the <see cref="RelatedEntityComparisonValueProvider" /> class.
		/// </summary>
		/// <param name="settings">The settings.</param>
		public RelatedEntityComparisonValueProvider(ProviderSetting<IAttributeValueProvider> settings)
		{
			if (settings != null)
			{
				// A missing or blank AttributeType setting falls back to the base-key relation;
				// with null settings the field stays null.
				_attributeType = settings.TryGetValue("AttributeType", out var value) && !string.IsNullOrWhiteSpace(value.Value) ? value.Value : "application/x-attribute.base-key";
			}
		}

		/// <inheritdoc/>
		public bool CanWrite(IContext context, IEntity entity, CultureInfo culture, string type)
		{
			return false;
		}

		/// <inheritdoc/>
		public object GetValue(IContext context, IEntity entity, CultureInfo culture, string type)
		{
			if (context == null)
			{
				throw new ParameterException(nameof(context), nameof(this.GetValue));
			}

			if (entity == null)
			{
				throw new ParameterException(nameof(entity), nameof(this.GetValue));
			}

			if (culture == null)
			{
				throw new ParameterException(nameof(culture), nameof(this.GetValue));
			}

			if (string.IsNullOrWhiteSpace(type))
			{
				throw new ParameterException(nameof(type), nameof(this.GetValue));
			}

			var originKey = RelatedEntitiesContext.GetOriginKey(entity, _attributeType);
			if (originKey == null)
			{
				return null;
			}

			var referencedEntity = StorageUtility.LoadByOriginKey<IEntity>(context.Storage, originKey);
			var releaseBehaviour = context.Behaviours.ReleaseBehaviour;

			if (referencedEntity == null || referencedEntity.Storage == null || releaseBehaviour == null)
			{
				return null;
			}

			// Types that have a layout entry without a Comparison layout are excluded; types with
			// no layout entry at all pass on.
			if (context.LayoutConfig.Types.TryGetValue(referencedEntity?.Type, out var layoutType) && !layoutType.Layouts.ContainsKey("Comparison"))
			{
				return null;
			}

			// The release-cycle element type must explicitly support variants; an element type
			// that cannot be resolved also returns null.
			if (releaseBehaviour.GetReleaseCycleElementType(referencedEntity)?.SupportsVariants != true)
			{
				return null;
			}

			var contextService = ServiceLocator.Current.GetService<IContextService>();
			if (contextService == null)
			{
				return null;
			}

			// The token combines the current role and user with the Processes facet and its
			// Comparison view, and it is passed on to pick the comparison base.
			var contextToken = new ContextToken(context, contextService.CurrentRole, context.Storage.CurrentUserEntity, context.Facets["Processes"], context.Facets["Processes"].Type.FacetViews["Comparison"]);
			var comparisonBaseEntity = releaseBehaviour.GetComparisonBaseEntity(referencedEntity, contextToken);

			if (comparisonBaseEntity == null)
			{
				return null;
			}

			// When the comparison base is a different entity, the referenced key is returned
			// without further state checks.
			if (comparisonBaseEntity.OriginKey != referencedEntity.OriginKey)
			{
				return referencedEntity.OriginKey;
			}

			// When the base is the referenced entity itself, the key is returned only if that
			// entity is in a released state category or expired.
			return releaseBehaviour.IsInStateCategoryReleased(comparisonBaseEntity) || releaseBehaviour.IsInStateExpired(comparisonBaseEntity) ? referencedEntity.OriginKey : null;
		}

		/// <inheritdoc />
		public bool IsEmpty(IContext context, IEntity entity, CultureInfo culture, string type)
		{
			var originKey = RelatedEntitiesContext.GetOriginKey(entity, _attributeType);
			if (originKey == null)
			{
				return true;
			}

			var referencedEntity = StorageUtility.LoadByOriginKey<IEntity>(context.Storage, originKey);
			if (referencedEntity == null)
			{
				return true;
			}

			return false;
		}

		/// <inheritdoc />
		public IEnumerable<IStorable> SetValue(IContext context, IEntity entity, CultureInfo culture, string type, object value)
		{
			throw new NotSupportedException();
		}
	}
}
