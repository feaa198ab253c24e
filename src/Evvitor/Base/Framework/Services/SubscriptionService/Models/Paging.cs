namespace Evvitor.Base.Framework.Services.SubscriptionService.Models
{
    /// <summary>
    /// No range is enforced here. A zero or negative PageSize or Page is accepted as given.
    /// </summary>
    public record Paging
    {
        #region Properties (2) 

        /// <summary>
        /// Gets or sets the size of the page.
        /// </summary>
        public int PageSize { get; set; }

        /// <summary>
        /// Gets or sets the page.
        /// </summary>
        public int Page { get; set; }

        #endregion Properties 
    }
}
