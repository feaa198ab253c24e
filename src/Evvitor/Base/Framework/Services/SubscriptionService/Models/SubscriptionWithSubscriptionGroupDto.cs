using System.Collections.Immutable;

namespace Evvitor.Base.Framework.Services.SubscriptionService.Models
{
    /// <summary>
    /// The subscription of one element with the ids of the subscription groups that contain it.
    /// </summary>
    public record SubscriptionWithSubscriptionGroupDto
    {
        #region Properties (1) 

        /// <summary>
        /// Gets or sets the subscription group ids.
        /// </summary>
        public ImmutableList<string> Values { get; set; }

        #endregion Properties 
    }
}
