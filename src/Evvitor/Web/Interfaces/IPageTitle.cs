/*
 * Contract for a model's page title, with flags for hiding it and for text that is already
 * localized.
 */
namespace Evvitor.Web.Interfaces {
    public interface IPageTitle {
        bool HidePageTitle { get; }
        bool IsAlreadyLocalized { get; }
        string PageTitle { get; }
    }
}
