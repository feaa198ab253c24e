/*
 * Builds a sorted, separator-joined list of display strings for the entities referenced by a
 * configured relation attribute. Keys are read from the entity, or, when it has none, from its
 * linked object item (for a diagram) or its first linked diagram (for an item); one stored value
 * can hold several keys split by "||". Each distinct key is resolved through storage by origin
 * key, loaded and formatted with FormatString. The constructor requires the RelationAttribute and
 * FormatString settings, while Separator is optional.
 */
namespace Evvitor.Base.Framework.Method.ValueProviders
{
	using System.Collections.Generic;
	using System.Globalization;
	using System.Linq;
	using Evvitor.Base.Framework;
	using Evvitor.Base.Framework.Configuration;
	using Evvitor.Base.Framework.Exceptions;
	using Evvitor.Base.Framework.FrameworkServices.Utilities;
	using Evvitor.Base.Framework.Services.ContextService;

	/// <summary>
	/// Represents how to determine the related entities.
	/// </summary>
	public class RelatedEntity : IAttributeValueProvider
	{
		/// <summary>
		/// Delimiter between several origin keys packed into one attribute value.
		/// </summary>
		private static readonly string[] SPLITTERARRAY = new string[] { @"||" };
		private readonly string _formatString;
		private readonly string _relationAttribute;
		private readonly string _separator;

		/// <summary>
		/// Initializes a new instance of the <see cref="RelatedEntity"/> class.
		/// </summary>
		/// <param name="settings">The settings of the framework service.</param>
		public RelatedEntity(Evvitor.Base.Framework.FrameworkServices.Configuration.ProviderSetting<IAttributeValueProvider> settings)
		{
			// A null settings object leaves all three fields null and skips the checks below.
			if (settings == null)
			{
				return;
			}

			this._relationAttribute = settings.TryGetValue(@"RelationAttribute", out KeyValueSetting keyValueSetting) ? keyValueSetting.Value : null;
			if (string.IsNullOrWhiteSpace(this._relationAttribute))
			{
				throw new ParameterException(nameof(this._relationAttribute), ".ctor");
			}

			this._formatString = settings.TryGetValue(@"FormatString", out keyValueSetting) ? keyValueSetting.Value : string.Empty;
			if (string.IsNullOrWhiteSpace(this._formatString))
			{
				throw new ParameterException(nameof(this._formatString), ".ctor");
			}

			// A missing Separator defaults to an empty string, and the results are then joined
			// with nothing between them.
			this._separator = settings.TryGetValue(@"Separator", out keyValueSetting) ? keyValueSetting.Value : string.Empty;
		}

		/// <inheritdoc />
		public bool CanWrite(IContext context, IEntity entity, CultureInfo culture, string type)
			=> false;

		/// <inheritdoc />
		public object GetValue(IContext context, IEntity entity, CultureInfo culture, string type)
		{
			if (entity == null)
			{
				return null;
			}

			var attributes = entity.GetAttributes(StorageUtility.YieldThis(this._relationAttribute), null);
			if (entity is IDiagram && attributes.IsEmpty())
			{
				attributes = ((IDiagram)entity).GetLinkedObjectItem().TryGet(d => d.GetAttributes(StorageUtility.YieldThis(this._relationAttribute), null), Enumerable.Empty<IAttribute>());
			}
			else if (entity is IItem && attributes.IsEmpty())
			{
				attributes = ((IItem)entity).GetLinkedDiagrams().FirstOrDefault().TryGet(d => d.GetAttributes(StorageUtility.YieldThis(this._relationAttribute), null), Enumerable.Empty<IAttribute>());
			}

			var attributeValues = new List<string>();
			foreach (IAttribute attribute in attributes)
			{
				// Interpolation turns a null value into an empty string, and RemoveEmptyEntries
				// drops empty pieces, so "A||||B" gives A and B.
				attributeValues.AddRange($@"{attribute.Value}".Split(SPLITTERARRAY, System.StringSplitOptions.RemoveEmptyEntries));
			}

			var relatedEntities = new List<string>();
			foreach (string attributeValue in attributeValues.Distinct())
			{
				// Keys that do not resolve to a primary key, or whose loaded object is not an
				// IEntity, are skipped without error.
				if (context.Storage.GetPrimaryKeyByOriginKey(attributeValue)?.Load() is IEntity relatedEntity)
				{
					relatedEntities.Add(FormatUtility.Format(relatedEntity, this._formatString, context, culture));
				}

				// Deduplicating after each addition keeps the list free of repeated text, since
				// two entities can format to the same string; sorting uses the default string
				// comparer.
				relatedEntities = relatedEntities.Distinct().OrderBy(x => x).ToList();
			}

			// Returns an empty string, not null, when nothing resolves, which matters for the null
			// check in IsEmpty.
			return string.Join(this._separator, relatedEntities);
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
			throw new System.NotSupportedException();
		}
	}
}
