/*
 * Refit client for the operations service. Interop tokens are created by sending client
 * credentials as headers. The remaining calls read products, product instances, servers and users,
 * and each passes a caller-supplied Authorization value.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Refit;
using Evvitor.Base.Framework.Services.OperationsService.Models;

namespace Evvitor.Api.Clients.OperationsService
{
    public interface IOperationsServiceApi
    {
        /// <summary>
        /// Both overloads post to the same token endpoint. This one also sends the access-grants
        /// query value, and the other leaves it out.
        /// </summary>
        [Post("/interop/tokens")]
        Task<ApiResponse<string>> CreateInteropTokenAsync([Header("client-id")] string clientId, [Header("client-secret")] string clientSecret, [Query] [AliasAs("target-audience")] string targetAudience, [Query] [AliasAs("access-grants")] string accessGrants);

        [Post("/interop/tokens")]
        Task<ApiResponse<string>> CreateInteropTokenAsync([Header("client-id")] string clientId, [Header("client-secret")] string clientSecret, [Query] [AliasAs("target-audience")] string targetAudience);

        /// <summary>
        /// The token string becomes the Authorization header unchanged, so any scheme prefix must
        /// already be part of it.
        /// </summary>
        [Get("/instances/{id}")]
        Task<ApiResponse<ProductInstanceDto>> GetProductInstance(string id, [Header("Authorization")] string token);

        [Get("/instances")]
        Task<ApiResponse<IEnumerable<ProductInstanceDto>>> GetProductInstances([Query] string company, [Header("Authorization")] string token);

        [Get("/products")]
        Task<ApiResponse<IEnumerable<ProductDto>>> GetProducts([Header("Authorization")] string token);

        /// <summary>
        /// Sent as a POST, with serverProduct as a query parameter.
        /// </summary>
        [Post("/instances/{id}/servers")]
        Task<ApiResponse<IEnumerable<ProductInstanceDto>>> GetServers(string id, [Query] string serverProduct, [Header("Authorization")] string token);

        [Get("/v2/users/{userId}")]
        Task<ApiResponse<UserDto>> GetUser(string userId, [Header("Authorization")] string token);
    }
}
