using System.Collections.Immutable;

namespace Evvitor.Base.Framework.Services.SubscriptionService.Models
{
    /// <summary>
    /// A subscription group as the subscription service returns it. Titles are keyed by culture
    /// name; a culture can be missing.
    /// </summary>
    public record SubscriptionGroupDto
    {
        #region Properties (2) 

        /// <summary>
        /// Gets or sets the identifier.
        /// </summary>
        public string Id { get; set; }

        /// <summary>
        /// Gets or sets the titles by culture name.
        /// </summary>
        public ImmutableDictionary<string, string> Titles { get; set; }

        #endregion Properties 
    }
}
