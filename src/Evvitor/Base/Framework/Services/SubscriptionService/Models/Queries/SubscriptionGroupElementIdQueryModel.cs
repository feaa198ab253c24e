/*
 * Query model selecting one subscription group element by id and culture, inheriting company and
 * tenant identifiers from its base record.
 */
namespace Evvitor.Base.Framework.Services.SubscriptionService.Models.Queries
{
    public record SubscriptionGroupElementIdQueryModel : SubscriptionQueryModelBase
    {
        #region Properties (2)
        public string CultureName { get; set; }

        public string ElementId { get; set; }

        #endregion Properties 
    }
}
