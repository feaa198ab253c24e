namespace Evvitor.Base.Framework.Services.SubscriptionService.Models
{
    /// <summary>
    /// The kind of a subscription group.
    /// </summary>
    public enum SubscriptionGroupType
    {
        Normal,

        Temporary,

        Default
    }
}
