/*
 * Hands serialization to types that implement ISerializationBehaviour. Serialize returns their own
 * text, and Deserialize creates an instance through Activator and lets it read the value.
 */
using System;

namespace Evvitor.Base.Framework.Serialization
{
	public class SerializationBehaviourSerializer : ISerializer
	{
		public static bool IsSerializable(Type valueType)
		{
			if (valueType == null)
				return false;

			return typeof(ISerializationBehaviour).IsAssignableFrom(valueType);
		}

		public object Deserialize(string value, Type valueType)
		{
			// valueType needs a constructor that Activator can call with no arguments; an instance
			// that does not implement the interface is returned untouched.
			object? result = Activator.CreateInstance(valueType);

			if (result is ISerializationBehaviour behaviour)
				behaviour.Deserialize(value);

			return result;
		}

		public T Deserialize<T>(string value)
		{
			return (T)this.Deserialize(value, typeof(T));
		}

		public string Serialize(object? obj)
		{
			if (obj == null)
				return null;

			if (obj is ISerializationBehaviour behaviour)
				return behaviour.Serialize();

			// Objects that do not implement the interface produce null, the same as a null object.
			return null;
		}

		public string Serialize<T>(T? obj)
		{
			if (obj == null)
				return null;

			if (obj is ISerializationBehaviour behaviour)
				return behaviour.Serialize();

			return null;
		}
	}
}
