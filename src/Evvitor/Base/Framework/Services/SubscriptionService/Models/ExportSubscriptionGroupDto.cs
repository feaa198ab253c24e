using System.Collections.Immutable;

namespace Evvitor.Base.Framework.Services.SubscriptionService.Models
{
    /// <summary>
    /// A subscription group handed to the subscription service for import, with its owners,
    /// subscribed element ids and the users it is shared with.
    /// </summary>
    public record ExportSubscriptionGroupDto
    {
        #region Properties (5) 

        /// <summary>
        /// Gets or sets the identifier.
        /// </summary>
        public string Id { get; set; }

        /// <summary>
        /// Gets or sets the owner ids.
        /// </summary>
        public ImmutableList<string> OwnerIds { get; set; }

        /// <summary>
        /// Gets or sets the subscription ids.
        /// </summary>
        public ImmutableList<string> SubscriptionIds { get; set; }

        /// <summary>
        /// Gets or sets the titles by culture name.
        /// </summary>
        public ImmutableDictionary<string, string> Titles { get; set; }

        /// <summary>
        /// Gets or sets the ids of the users the group is shared with.
        /// </summary>
        public ImmutableList<string> UserIds { get; set; }

        #endregion Properties 
    }
}
