/*
 * Normalises a diagram's stored DisplayFlags property by parsing its raw value into
 * DiagramDisplayFlags and writing it back, or clearing it when it parses to None.
 */
using System;
using System.Globalization;
using Evvitor.Base.Framework.FrameworkServices.Configuration.StorageConverter;
using Evvitor.Base.Framework.FrameworkServices.Utilities;

namespace Evvitor.Base.Framework.FrameworkServices.Storage.ConverterOperations
{
	/// <summary>
	/// Converts a stored integer value to a DiagramDisplayFlags value.
	/// </summary>
	public class ConvertDiagramDisplayFlags : CustomEntityOperationBase
	{
		/// <inheritdoc />
		public override bool Run(IEntity entity, ConverterOptions options)
		{
			if (!(entity is IDiagram))
			{
				return false;
			}

			var oldIntegerValue = StorageUtility.GetAttributeValue(entity, "application/x-property.DisplayFlags",
				CultureInfo.InvariantCulture);
			if (oldIntegerValue == null)
			{
				return false;
			}

			// Enum.TryParse with ignoreCase accepts any integer text as well as flag names, e.g.
			// "3" or "a, b", so only other text reaches the exception.
			var parsedEnum = Enum.TryParse(oldIntegerValue.ToString(), true,
				out DiagramDisplayFlags convertedEnum);
			if (!parsedEnum)
			{
                throw new InvalidOperationException(
					$"Cannot convert value {oldIntegerValue} to DiagramDisplayFlag (for diagram origin key {entity.OriginKey})");
			}

			// None is stored as null, which removes the value instead of storing zero.
			if (convertedEnum == DiagramDisplayFlags.None)
			{
				StorageUtility.SetAttributeValue(entity, "application/x-property.DisplayFlags", CultureInfo.InvariantCulture, null);
				return true;
			}

			// Enum.Equals is true only for a boxed value of the same enum type, so a stored plain
			// integer never matches and is rewritten as the enum.
			if (convertedEnum.Equals(oldIntegerValue))
			{
				return false;
			}

			StorageUtility.SetAttributeValue(entity, "application/x-property.DisplayFlags", CultureInfo.InvariantCulture,
				convertedEnum);
			return true;
		}
	}
}
