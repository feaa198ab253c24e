/*
 * Base contract for the services here: a service name and an integer sequence.
 */
namespace Evvitor.Base.Framework.Services
{
	public interface IService
	{
		int Sequence { get; }

		string ServiceName { get; }
	}
}
