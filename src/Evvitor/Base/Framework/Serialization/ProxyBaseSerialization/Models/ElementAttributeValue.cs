/*
 * Holds one attribute value together with the LCID of the culture it belongs to.
 */
namespace Evvitor.Base.Framework.Serialization.ProxyBaseSerialization.Models
{
	public class ElementAttributeValue
	{
		public int Lcid { get; set; }

		public object Value { get; set; }

		public ElementAttributeValue()
		{
		}
	}
}
