/*
 * Refit GET of the configuration for a tenant and server product, returning unparsed HttpContent
 * together with the response status.
 */
using System.Net.Http;
using System.Threading.Tasks;
using Refit;

namespace Evvitor.Api.Clients.LiveDataService
{
    public interface ILiveDataServiceApi
    {
        [Get("/api/configuration/{tenantId}/{serverProduct}")]
        Task<ApiResponse<HttpContent>> GetLiveDataProviders(string tenantId, string serverProduct);
    }
}
