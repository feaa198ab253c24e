/*
 * Contract for a model that describes its breadcrumb. It gives the navigation points plus flags
 * for display order, the back button and favorite creation.
 */
using System.Collections.Generic;
using static Evvitor.Base.WebUtilities.WebApplication;
namespace Evvitor.Web.Interfaces {
    public interface IBreadcrumb {
        List<NavigationPoint> BreadcrumbItems { get; }
        bool ConsiderFavoriteCreation { get; }
        bool FlipDisplayOrder { get; }
        bool HasBreadcrumb { get; }
        bool ShowBackwardButton { get; }
    }
}
