/*
 * Groups the elements reached through one related property under that property's API name; the
 * two-argument constructor copies the given elements into a new list.
 */
using System.Collections.Generic;

namespace Evvitor.Base.Framework.Serialization.ProxyBaseSerialization.Models
{
	public class ElementRelated
	{
		public List<Element> Values { get; } = new List<Element>();

		public ElementRelated()
		{
		}

		public ElementRelated(string key)
		{
			Key = key;
		}

		public ElementRelated(string key, IList<Element> values)
			: this(key)
		{
			Values = new List<Element>(values);
		}

		public string Key { get; private set; }
	}
}
