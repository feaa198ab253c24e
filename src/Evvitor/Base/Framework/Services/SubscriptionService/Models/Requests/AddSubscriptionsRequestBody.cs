using System.Collections.Generic;

namespace Evvitor.Base.Framework.Services.SubscriptionService.Models.Requests
{
    /// <summary>
    /// Subscribes each element id to each of the subscription groups.
    /// </summary>
    public record AddSubscriptionsRequestBody
    {
        #region Properties (2) 

        /// <summary>
        /// Gets or sets the element ids.
        /// </summary>
        public IEnumerable<string> ElementIds { get; set; }

        /// <summary>
        /// Gets or sets the subscription group ids.
        /// </summary>
        public IEnumerable<string> SubscriptionGroupIds { get; set; }

        #endregion Properties 
    }
}
