/*
 * Refit client that posts a caller-built StringContent body and returns the raw response content,
 * leaving parsing to the caller.
 */
using System.Net.Http;
using System.Threading.Tasks;
using Refit;

namespace Evvitor.Api.Clients.GraphicService
{
    public interface IGraphicServiceApi
    {
        [Post("/api/calculatelayout/flow")]
        Task<ApiResponse<HttpContent>> GetCalculatedLayout([Body] StringContent requestJson);
    }
}
