using System.Collections.Immutable;

namespace Evvitor.Base.Framework.Services.SubscriptionService.Models.Requests
{
    /// <summary>
    /// The subscription groups handed to the subscription service's import in one request.
    /// </summary>
    public record ExportSubscriptionGroupsRequestBody
    {
        #region Properties (1) 

        /// <summary>
        /// Gets or sets the subscription groups.
        /// </summary>
        public ImmutableList<ExportSubscriptionGroupDto> SubscriptionGroups { get; set; }

        #endregion Properties 
    }
}
