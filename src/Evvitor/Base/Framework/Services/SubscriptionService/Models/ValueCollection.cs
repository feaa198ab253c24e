using System.Collections.Immutable;

namespace Evvitor.Base.Framework.Services.SubscriptionService.Models
{
    /// <summary>
    /// One page of values of a query together with the total count over all pages.
    /// </summary>
    public record ValueCollection<T>
    {
        #region Properties (2) 

        /// <summary>
        /// Gets or sets the total count of values over all pages.
        /// </summary>
        public int TotalCount { get; set; }

        /// <summary>
        /// Gets or sets the values of this page.
        /// </summary>
        public ImmutableList<T> Values { get; set; }

        #endregion Properties 
    }
}
