/*
 * Service that lists, for a context, the live data providers as ProductInstanceDto records.
 */
using System.Collections.Generic;
using Evvitor.Base.Framework.Services.ContextService;
using Evvitor.Base.Framework.Services.OperationsService.Models;

namespace Evvitor.Base.Framework.Services
{
	public interface ILiveDataService : IService
	{
		IEnumerable<ProductInstanceDto> GetLiveDataProviders(IContext context);
	}
}
