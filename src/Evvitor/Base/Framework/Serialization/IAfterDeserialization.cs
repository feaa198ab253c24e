/*
 * Holds a single parameterless callback meant to run after an object is deserialized.
 */
namespace Evvitor.Base.Framework.Serialization
{
	public interface IAfterDeserialization
	{
		void AfterDeserialization();
	}
}
