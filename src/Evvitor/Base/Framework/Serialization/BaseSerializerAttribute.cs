/*
 * Makes an attribute usable as an ISerializer by forwarding all four calls to whatever serializer
 * a subclass returns from GetSerializer.
 */
using System;

namespace Evvitor.Base.Framework.Serialization
{
	public abstract class BaseSerializerAttribute : Attribute, ISerializer
	{
		public object Deserialize(string value, Type valueType)
		{
			return this.GetSerializer().Deserialize(value, valueType);
		}

		public T Deserialize<T>(string value)
		{
			return this.GetSerializer().Deserialize<T>(value);
		}

		public string Serialize(object obj)
		{
			return this.GetSerializer().Serialize(obj);
		}

		public string Serialize<T>(T obj)
		{
			return this.GetSerializer().Serialize<T>(obj);
		}

		protected abstract ISerializer GetSerializer();
	}
}
