/*
 * Holds one attribute in serialized form: its API name as Key, its data type, and one value per
 * culture. The constructor that takes values copies them into a new list, so later changes to the
 * caller's list do not reach it.
 */
using System.Collections.Generic;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.Method;

namespace Evvitor.Base.Framework.Serialization.ProxyBaseSerialization.Models
{
	public class ElementAttribute
	{
		public List<ElementAttributeValue> Values { get; } = new List<ElementAttributeValue>();

		public ElementAttribute()
		{
		}

		public ElementAttribute(ApiProperty apiProperty)
		{
			Key = apiProperty.ApiName;
			Type = apiProperty.AttributeType.DataType;
		}

		public ElementAttribute(ApiProperty apiProperty, IList<ElementAttributeValue> values)
			: this(apiProperty)
		{
			Values = new List<ElementAttributeValue>(values);
		}

		public string Key { get; set; }

		public AttributeDataType Type { get; set; }
	}
}
