namespace Evvitor.Base.Framework.Services.SubscriptionService.Models
{
    /// <summary>
    /// Filters subscription groups by the current user's ownership.
    /// </summary>
    public enum SubscriptionGroupOwnership
    {
        None,

        Owned
    }
}
