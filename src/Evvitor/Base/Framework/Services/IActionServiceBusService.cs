using System.Threading.Tasks;
using Evvitor.Base.Framework.Services.AzureServiceBus;
using FS = Evvitor.Base.Framework.FrameworkServices.Configuration;

namespace Evvitor.Base.Framework.Services
{
    /// <summary>
    /// Sends action create or update messages over the service bus.
    /// </summary>
    public interface IActionServiceBusService : IService
	{
		/// <summary>
		/// Publishes an action on the servicebus
		/// </summary>
		/// <param name="payload">object to read</param>
		/// <returns>A task to indicate async request</returns>
		Task<FS.OperationResult> SendActionCreateOrUpdate(ActionPayload payload);
	}
}
