/*
 * Lets an object write itself to a string and restore its own state from one.
 */
namespace Evvitor.Base.Framework.Serialization
{
	public interface ISerializationBehaviour
	{
		void Deserialize(string serializedValue);

		string Serialize();
	}
}
