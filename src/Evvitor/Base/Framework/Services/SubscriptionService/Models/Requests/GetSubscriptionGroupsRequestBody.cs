namespace Evvitor.Base.Framework.Services.SubscriptionService.Models.Requests
{
    /// <summary>
    /// Paging and SubscriptionGroupFilter default to null. Equality compares them as records, so
    /// their own member comparisons apply.
    /// </summary>
    public record GetSubscriptionGroupsRequestBody
    {
        #region Properties (3) 

        /// <summary>
        /// Gets or sets the name of the culture.
        /// </summary>
        public string CultureName { get; set; }

        /// <summary>
        /// Gets or sets the paging.
        /// </summary>
        public Paging Paging { get; set; }

        /// <summary>
        /// Gets or sets the subscription group filter.
        /// </summary>
        public SubscriptionGroupFilter SubscriptionGroupFilter { get; set; }

        #endregion Properties 
    }
}
