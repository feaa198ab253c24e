using System.Collections.Generic;

using Evvitor.Base.Framework.FrameworkServices.Configuration;

namespace Evvitor.Base.Framework.Services
{
	/// <summary>
	/// General service to send an OperationRequest and receive an OperationResult.
	/// </summary>
	public interface IServiceBusService : IService
	{
		/// <summary>
		/// Optional subject, session id and properties travel with the payload; null leaves each of
		/// them unset.
		/// </summary>
		OperationResult SendMessage<T>(T payload, 
									   string subject = null, 
									   string sessionId = null, 
									   Dictionary<string, object> applicationProperties = null);
	}
}
