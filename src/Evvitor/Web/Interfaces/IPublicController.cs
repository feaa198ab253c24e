namespace Evvitor.Web.Interfaces
{
    /// <summary>
    /// Marks a controller whose actions are reached without a signed-in user; the authorize
    /// filters and providers leave such controllers to their own attributes.
    /// </summary>
    public interface IPublicController
    {
    }
}
