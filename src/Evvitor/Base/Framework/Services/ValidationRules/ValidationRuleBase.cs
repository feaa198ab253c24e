using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Evvitor.Base.Framework.BusinessObjects;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Method;
using Evvitor.Base.Framework.Services.ContextService;
using Evvitor.Base.Framework.Utilities;

namespace Evvitor.Base.Framework.Services.ValidationRules
{
	/// <summary>
	/// Base implementation of a validation rule.
	/// </summary>
	public abstract class ValidationRuleBase : IValidationRule, ILocalizedDisplayName
	{
		#region Fields

		/// <summary>
		/// Selection values from the configuration item map to result severities; see
		/// GetUnvalidatedResult for the default.
		/// </summary>
		private static readonly Dictionary<string, OperationResultType> SELECTION_TO_RESULT_TYPE_MAPPING = new Dictionary<string, OperationResultType>
		{
			{ "AVTX_RESULT_TYPE_WARNING", OperationResultType.Warning },
			{ "AVTX_RESULT_TYPE_ERROR", OperationResultType.Error }
		};
		#endregion Fields

		#region Properties

		/// <inheritdoc />
		public abstract string ConfigurationEntityType { get; }

		/// <inheritdoc />
		public abstract IEnumerable<OperationDataResult<IValidationRule>> Validate(IContext context, IUser user, ProxyBase proxy, IItem configurationItem);

		/// <inheritdoc />
		public string TextKey => "Validation." + GetType().Name;

		#endregion Properties

		#region Methods

		/// <summary>
		/// Gets the configured shape ref types.
		/// </summary>
		/// <param name="configurationItem">Configuration item.</param>
		/// <returns>The <see cref="ShapeRefType"/> from the configured attribute. Null if not set.</returns>
		protected static ShapeRefType[] GetShapeRefTypes(IItem configurationItem)
		{
			// The attribute may hold one value or several, as enum values or as strings, so each
			// form is normalised to an array.
			var shapeRefTypes = configurationItem.GetAttributeValue("ATX_VALID_FOR_SHAPE_REF_TYPES", CultureInfo.InvariantCulture);
			var shapeRefTypeArray = shapeRefTypes as ShapeRefType[];
			if (shapeRefTypeArray == null)
			{
				if (shapeRefTypes is ShapeRefType shapeRefType)
				{
					shapeRefTypeArray = new[] { shapeRefType };
				}
				else if (shapeRefTypes is string[] shapeRefTypeStrings)
				{
					// Enum.Parse is case-sensitive here and throws on a name that is not a
					// ShapeRefType member.
					shapeRefTypeArray = shapeRefTypeStrings.Select(s => (ShapeRefType)Enum.Parse(typeof(ShapeRefType), s)).ToArray();
				}
				else if (shapeRefTypes is string shapeRefTypeString)
				{
					shapeRefTypeArray = ((ShapeRefType)Enum.Parse(typeof(ShapeRefType), shapeRefTypeString)).YieldThis().ToArray();
				}
				else
				{
					// Any other type, including an unset attribute, yields null, which callers
					// treat as not configured.
					shapeRefTypeArray = null;
				}
			}

			return shapeRefTypeArray;
		}

		/// <summary>
		/// Gets the validated proxy if the configuration item contains information to determine a specific proxy.
		/// </summary>
		/// <param name="proxy">The current proxy.</param>
		/// <param name="configurationItem">Configuration item.</param>
		/// <param name="validatedProxy">Found proxy corresponding to the specified criteria.</param>
		/// <returns>True if no criterias are set or a proxy matching the criterias is found.</returns>
		protected static bool ValidateConfigurationItem(ProxyBase proxy, IItem configurationItem, out ProxyBase validatedProxy)
		{
			var proxyEntity = proxy.PrimaryEntity;
			// A dialog proxy is resolved to its base entity so facet and element type are checked
			// on the real element.
			var isDialogProxy = proxyEntity is IItem item && item.Kind == ItemKind.DialogProxy;

			// A dialog proxy is validated against its base entity.
			validatedProxy = isDialogProxy
				? ProxyBase.Get(proxy.Context, StorageBaseEntityUtility.GetBaseEntities(proxyEntity, new[] { "application/x-attribute.base-key", "application/x-attribute.base-context-key" }) ?? proxyEntity)
				: proxy;

			// validatedProxy is assigned before this check because an out parameter must be set on
			// every return path.
			if (configurationItem == null) return false;

			var facetType = configurationItem.GetAttributeValue<string>("ATX_VALID_FOR_FACET", CultureInfo.InvariantCulture);
			// An empty facet setting means the rule applies to every facet; the name comparison is
			// exact and case-sensitive.
			if (!string.IsNullOrEmpty(facetType) && !facetType.Equals(validatedProxy.FacetType.Name)) return false;
			
			var elementType = configurationItem.GetAttributeValue<string>("ATX_VALID_FOR_ELEMENT_TYPE", CultureInfo.InvariantCulture);
			// Same rule for element type: empty matches all, otherwise the names must be equal.
			if (!string.IsNullOrEmpty(elementType) && !elementType.Equals(validatedProxy.ElementType.Name)) return false;

			return true;
		}

		/// <summary>
		/// Create a <see cref="OperationDataResult{TData}"/> instance with the correct result type based on the configuration item.
		/// </summary>
		/// <param name="configurationItem">The configuration item.</param>
		/// <param name="message">The message to display.</param>
		/// <returns>A validation result.</returns>
		protected OperationDataResult<IValidationRule> GetUnvalidatedResult(IItem configurationItem, string message)
		{
			var resultTypeValue = configurationItem.GetAttributeValue<string>("ATX_RESULT_TYPE", CultureInfo.InvariantCulture);
			var operationResult = new OperationDataResult<IValidationRule>(this, 
				SELECTION_TO_RESULT_TYPE_MAPPING.GetValue(resultTypeValue ?? "AVTX_RESULT_TYPE_ERROR"), message);
			return operationResult;
		}

		#endregion Methods
	}
}
