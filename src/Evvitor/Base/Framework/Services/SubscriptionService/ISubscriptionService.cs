/*
 * Declares the asynchronous calls for adding subscriptions, importing groups and reading groups
 * and subscriptions; each call takes the context first.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Evvitor.Base.Framework.Services.ContextService;
using Evvitor.Base.Framework.Services.SubscriptionService.Models;
using Evvitor.Base.Framework.Services.SubscriptionService.Models.Requests;

namespace Evvitor.Base.Framework.Services.SubscriptionService
{
	/// <summary>
	/// Subscriptions of elements to subscription groups, kept by the remote subscription service
	/// of the context's product instance.
	/// </summary>
	public interface ISubscriptionService
	{
		Task<bool> AddSubscription(IContext context, AddSubscriptionsRequestBody requestBody);

		Task<bool> ExportSubscriptionGroups(IContext context, IEnumerable<ExportSubscriptionGroupDto> subscriptionGroups);

		Task<SubscriptionGroupDto> GetSubscriptionGroup(IContext context, string subscriptionGroupId);

		/// <summary>
		/// Reads one page of groups; the result carries that page's values and the total count over
		/// all pages, which callers use to page through.
		/// </summary>
		Task<ValueCollection<SubscriptionGroupDto>> GetSubscriptionGroups(IContext context, GetSubscriptionGroupsRequestBody requestBody);

		/// <summary>
		/// Returns the ids of the groups that contain the given element, asked for with a culture
		/// name.
		/// </summary>
		Task<SubscriptionWithSubscriptionGroupDto> GetSubscriptionGroupsForSubscription(IContext context, string cultureName, string elementId);
	}
}
