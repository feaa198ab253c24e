/*
 * String-based serializer offering each direction with a runtime Type and as a generic method.
 */
using System;

namespace Evvitor.Base.Framework.Serialization
{
	public interface ISerializer
	{
		object Deserialize(string value, Type valueType);

		T Deserialize<T>(string value);

		string Serialize(object obj);

		string Serialize<T>(T obj);
	}
}
