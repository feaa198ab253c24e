using System.Collections.Generic;
using Evvitor.Base.Framework.Services.ContextService;
using Evvitor.Base.Framework.Services.OperationsService.Models;

namespace Evvitor.Base.Framework.Services.OperationsService
{
	/// <summary>
	/// The operations service knows the product instances: the servers a client instance uses per
	/// server product, the products, the company of an instance, and it hands out interop tokens.
	/// </summary>
	public interface IOperationsService
	{
		string GetCompanyId(IContext context, string productInstanceId);

		IEnumerable<ProductDto> GetProducts();

		IEnumerable<ProductInstanceDto> GetServers(string clientProductInstanceId, string serverProductId);

		bool TryGetInteropTokenWithAuthToken(out string token, string audience);
	}
}
