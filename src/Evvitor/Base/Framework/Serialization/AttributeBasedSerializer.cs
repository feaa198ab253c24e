/*
 * Picks one serializer per type and forwards each call to it. GetSerializer tries the filters
 * added through RegisterSerializer first, then the first attribute declared directly on the type
 * that is itself an ISerializer, and last a fallback created once from TFallbackSerializer.
 * Deserialize chooses by the requested type. Serialize chooses by the object's runtime type, so
 * Serialize<object> with a Foo instance still uses Foo's attribute. A null object goes to the
 * fallback.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Evvitor.Base.Framework.Serialization
{
	#pragma warning disable CS8603
	#pragma warning disable CS8620

	public class AttributeBasedSerializer<TFallbackSerializer> : ISerializer
		where TFallbackSerializer : class, ISerializer, new()
	{
		private List<Tuple<Func<Type, bool>, ISerializer>> customSerializers;
		private ISerializer defaultSerializer;

		public AttributeBasedSerializer()
		{
			this.defaultSerializer = new TFallbackSerializer();
			this.customSerializers = new List<Tuple<Func<Type, bool>, ISerializer>>();
		}

		public object Deserialize(string value, Type valueType)
		{
			return this.GetSerializer(valueType).Deserialize(value, valueType);
		}

		public T Deserialize<T>(string value)
		{
			return this.GetSerializer(typeof(T)).Deserialize<T>(value);
		}

		public void RegisterSerializer(Func<Type, bool> typeFilter, ISerializer customSerializer)
		{
			if (typeFilter == null)
				throw new ArgumentNullException("typeFilter");

			if (customSerializer == null)
				throw new ArgumentNullException("customSerializer");

			this.customSerializers.Add(
				new Tuple<Func<Type, bool>, ISerializer>(
					typeFilter,
					customSerializer));
		}

		public string Serialize(object obj)
		{
			return this.GetSerializer((obj == null) ? null : obj.GetType()).Serialize(obj);
		}

		public string Serialize<T>(T obj)
		{
			return this.GetSerializer((obj == null) ? null : obj.GetType()).Serialize<T>(obj);
		}

		private ISerializer GetSerializer(Type type)
		{
			if (type == null)
				return this.defaultSerializer;

			// Filters run in registration order and the first match wins, so an earlier filter
			// shadows later ones and any serializer attribute on the type.
			foreach (var ts in this.customSerializers)
				if (ts.Item1(type))
					return ts.Item2;

			// Passing false skips attributes inherited from base classes, so a derived class needs
			// its own serializer attribute.
			ISerializer result = (from a in type.GetCustomAttributes(false).Where(a => a is ISerializer).Cast<ISerializer>() select a).FirstOrDefault<ISerializer>();

			if (result != null)
				return result;
			else
				return this.defaultSerializer;
		}
	}
}
