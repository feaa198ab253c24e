using System.Collections.Immutable;

namespace Evvitor.Base.Framework.Services.SubscriptionService.Models
{
    /// <summary>
    /// Record equality compares these lists by reference, so two filters with equal contents but
    /// separate list instances are not equal.
    /// </summary>
    public record SubscriptionGroupFilter
    {
        #region Constructors (2) 

        /// <summary>
        /// Initializes a new instance of the <see cref="SubscriptionGroupFilter"/> class.
        /// </summary>
        public SubscriptionGroupFilter()
        {
            // InviteeIds starts null rather than empty, unlike Ownerships and Types, so readers
            // must null-check it.
            this.InviteeIds = null;
            this.Ownerships = ImmutableList.Create<SubscriptionGroupOwnership>();
            this.SearchText = null;
            this.Types = ImmutableList.Create<SubscriptionGroupType>();
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="SubscriptionGroupFilter"/> class.
        /// </summary>
        /// <param name="ownership">The ownership.</param>
        /// <param name="type">The type.</param>
        public SubscriptionGroupFilter(SubscriptionGroupOwnership ownership, SubscriptionGroupType type)
        {
            // Only Ownerships and Types are set here. InviteeIds and SearchText keep their null
            // default.
            this.Ownerships = ImmutableList.Create<SubscriptionGroupOwnership>(ownership);
            this.Types = ImmutableList.Create<SubscriptionGroupType>(type);
        }

        #endregion Constructors 

        #region Properties (4) 

        public ImmutableList<string> InviteeIds { get; set; }

        public ImmutableList<SubscriptionGroupOwnership> Ownerships { get; set; }

        public string SearchText { get; set; }

        public ImmutableList<SubscriptionGroupType> Types { get; set; }

        #endregion Properties 
    }
}
