/*
 * Refit client for the subscription service. Every call sends the company and tenant as the
 * company-id and tenant-id headers. The calls add, read, query or bulk-post subscription groups
 * keyed by element id.
 */
using System.Threading.Tasks;
using Refit;
using Evvitor.Base.Framework.Services.SubscriptionService.Models;
using Evvitor.Base.Framework.Services.SubscriptionService.Models.Requests;

namespace Evvitor.Api.Clients.SubscriptionService
{
    public interface ISubscriptionServiceApi
    {
        [Post("/subscriptions")]
        Task<ApiResponse<SubscriptionGroupDto>> AddSubscription([Header("company-id")] string companyId, [Header("tenant-id")] string tenantId, AddSubscriptionsRequestBody body);

        [Get("/subscriptionGroups/{elementId}")]
        Task<ApiResponse<SubscriptionGroupDto>> GetSubscriptionGroup([Header("company-id")] string companyId, [Header("tenant-id")] string tenantId, string elementId);

        /// <summary>
        /// The response is read only as object, so this post gives callers no typed result.
        /// </summary>
        [Post("/imports")]
        Task<ApiResponse<object>> ExportSubscriptionGroups([Header("company-id")] string companyId, [Header("tenant-id")] string tenantId, ExportSubscriptionGroupsRequestBody subscriptionGroups);

        [Post("/subscriptiongroups/query")]
        Task<ApiResponse<ValueCollection<SubscriptionGroupDto>>> GetSubscriptionGroups([Header("company-id")] string companyId, [Header("tenant-id")] string tenantId, GetSubscriptionGroupsRequestBody body);

        /// <summary>
        /// cultureName matches no placeholder in the route, so Refit sends it as a query parameter
        /// named cultureName.
        /// </summary>
        [Get("/subscriptions/{elementId}")]
        Task<ApiResponse<SubscriptionWithSubscriptionGroupDto>> GetSubscriptionGroupsByElementId([Header("company-id")] string companyId, [Header("tenant-id")] string tenantId, string cultureName, string elementId);
    }
}
