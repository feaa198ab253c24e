using Evvitor.Base.Framework.Method;
using Evvitor.Base.Framework.Services.ContextService;
using System.Collections.Generic;
using System.Linq;

namespace Evvitor.Base.Framework.FrameworkServices.Utilities
{
	/// <summary>
	/// Helpers the selection filters and the action handling share for the selectable values of an
	/// attribute.
	/// </summary>
	public static class AttributeSelectionFilterUtility
	{
		/// <summary>
		/// Keeps the first selectable value of each key, in the given order.
		/// </summary>
		public static IEnumerable<ISelectableValue> GetAllUniqueSelectableValues(this IEnumerable<ISelectableValue> selectableValues)
		{
			return selectableValues.Where(v => v != null).GroupBy(v => v.Key).Select(g => g.First()).ToList();
		}

		/// <summary>
		/// Finds the key of the attribute type's selectable value whose API name is the given one
		/// (case-insensitive); null when the attribute type or the name is unknown.
		/// </summary>
		public static string GetSelectionValueKeyFromApiName(IContext context, string attributeType, string apiName)
		{
			if (apiName == null || !context.Method.AttributeTypes.TryGetValue(attributeType, out var type))
			{
				return null;
			}

			return type.AllSelectableValues.Values.GetDictionaryByCultureVariant(context.Storage).TryGetValue(apiName, out var value)
				? value.Key
				: null;
		}
	}
}
