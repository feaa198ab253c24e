namespace Evvitor.Base.Framework.Services.SubscriptionService.Models.Queries
{
    /// <summary>
    /// Neither identifier is checked here. Both default to null until assigned.
    /// </summary>
    public record SubscriptionQueryModelBase
    {
        #region Properties (2) 

        /// <summary>
        /// Gets or sets the company identifier.
        /// </summary>
        public string CompanyId { get; set; }

        /// <summary>
        /// Gets or sets the tenant identifier.
        /// </summary>
        public string TenantId { get; set; }

        #endregion Properties 
    }
}
