/*
 * Static helpers that turn navigation items into the strings and lookups a menu view needs: joined
 * origin keys, client action names, facet type and facet view found from item settings,
 * localization keys, localized texts, icon URLs and target URLs for navigation commands. Facet
 * lookups read the item's "Facet" and "FacetView" settings, and GetCurrentFacetTypeLocalizableKey
 * chains the two. ResolveNavigationCommand picks between a command-based URL and a formatted Url
 * setting, then makes the result absolute through the view context. GetMenuItems is a settable
 * delegate through which menu items for a location are fetched.
 */
namespace Evvitor.Web.Helpers
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Web.Mvc;
    using Evvitor.Base.Framework;
    using Evvitor.Base.Framework.FrameworkServices;
    using Evvitor.Base.Framework.FrameworkServices.Configuration;
    using Evvitor.Base.Framework.FrameworkServices.Configuration.Navigation;
    using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
    using Evvitor.Base.Framework.FrameworkServices.Utilities;
    using Evvitor.Base.Framework.Services.ContextService;
    using Evvitor.Base.WebUtilities;
    using Evvitor.Base.WebUtilities.Security;
    using Evvitor.Web.Interfaces;

    public static class MenuHelpers
    {
        public delegate IEnumerable<IMenuItem> GetMenuItemsDelegate(ControllerContext context, MenuItemLocations location, Type modelType = null, IEnumerable<string> filterTags = null);

        /// <summary>
        /// Holds the function that supplies menu items for a location; it is null until something
        /// assigns it.
        /// </summary>
        public static GetMenuItemsDelegate GetMenuItems { get; set; }

        /// <summary>
        /// Joins the secondary entity keys, the primary entity key and the key of the hierarchical
        /// shape (or else the defining shape) with commas. Union drops repeats and null keys are
        /// excluded. For example, secondary "A" and "B", primary "A" and shape "S" give "A,B,S". A
        /// null item or proxy gives null.
        /// </summary>
        public static string GetAllEntityOriginKeys(Item item)
        {
            if (item == null)
            {
                return null;
            }

            if (item.Proxy == null)
            {
                return null;
            }

            var secondaryEntities = item.Proxy.SecondaryEntities.Select(e => e.OriginKey);
            var allEntities = secondaryEntities.Union(item.Proxy.PrimaryEntity.OriginKey.YieldThis());

            var shape = item.Proxy.HierarchicalShape ?? item.Proxy.DefiningShape;
            var shapeOriginKey = shape?.OriginKey;
            var shapeOriginKeys = shapeOriginKey == null ? Enumerable.Empty<string>() : shapeOriginKey.YieldThis();

            var entityOriginKeys = LinqUtility.ExcludeNullValues(allEntities.Union(shapeOriginKeys));

            return string.Join(",", entityOriginKeys);
        }

        /// <summary>
        /// Both facet commands map to "Navigate"; every other command is formatted as its own text.
        /// </summary>
        public static string GetClientAction(Item item)
        {
            switch (item.Command)
            {
                case NavigationCommand.NavigateToFacet:
                case NavigationCommand.NavigateToFacetView:
                    return "Navigate";
                default:
                    return "{0}".FormatWith(item.Command);
            }
        }

        /// <summary>
        /// Reads the "Facet" setting and looks up a facet type with exactly that name in the rule
        /// set's ordered facet types. It returns null for a missing item, missing settings, a blank
        /// setting or no match.
        /// </summary>
        public static FacetType GetCurrentFacetType(Item item)
        {
            if (item == null)
            {
                return null;
            }

            if (item.Settings == null)
            {
                return null;
            }

            FacetType facetType = null;
            var facetSetting = item.Settings.Find(s => s.Name.Equals("Facet"));
            var facetSettingValue = facetSetting?.Value ?? string.Empty;
            if (!string.IsNullOrWhiteSpace(facetSettingValue))
            {
                facetType = WebApplication.Current.StorageContext.RuleSet.OrderedFacetTypes.Find(ft => ft.Name.Equals(facetSettingValue));
            }

            return facetType;
        }

        /// <summary>
        /// Falls back step by step: an empty string for no item, the item's TextKey when no facet
        /// type is set, the facet view's key when a view is found, and otherwise the facet type's
        /// key.
        /// </summary>
        public static string GetCurrentFacetTypeLocalizableKey(Item item, CultureVariant cultureVariant = CultureVariant.Standard)
        {
            if (item == null)
            {
                return string.Empty;
            }

            var facetType = GetCurrentFacetType(item);

            if (facetType == null)
            {
                return item.TextKey;
            }

            var facetView = GetCurrentFacetView(item, facetType);

            if (facetView != null)
            {
                return FrameworkServicesLocalizationUtility.GetLocalizableKey(
                    facetView,
                    cultureVariant);
            }

            return FrameworkServicesLocalizationUtility.GetLocalizableKey(facetType, cultureVariant);
        }

        /// <summary>
        /// The "FacetView" setting is used as a key into the facet type's FacetViews; TryGetValue
        /// leaves null when no view has that key.
        /// </summary>
        public static FacetView GetCurrentFacetView(Item item, FacetType facetType)
        {
            if (item == null)
            {
                return null;
            }

            if (facetType == null)
            {
                return null;
            }

            if (item.Settings == null)
            {
                return null;
            }

            FacetView facetView = null;
            var facetViewSetting = item.Settings.Find(s => s.Name.Equals("FacetView"));
            var facetViewSettingValue = facetViewSetting?.Value ?? string.Empty;
            if (!string.IsNullOrWhiteSpace(facetViewSettingValue))
            {
                facetType.FacetViews.TryGetValue(facetViewSettingValue, out facetView);
            }

            return facetView;
        }

        /// <summary>
        /// A missing principal or user gives no roles rather than null.
        /// </summary>
        public static IEnumerable<Role> GetCurrentUserRoles(IEvvitorPrincipal user)
        {
            var currentUser = user?.User;

            if (currentUser == null)
            {
                return Enumerable.Empty<Role>();
            }

            return currentUser.GetRoles();
        }

        /// <summary>
        /// Text keys starting with "security::" are localized and the result is used as the image
        /// path. Other items get a menu icon path built from CompoundId. For example, CompoundId
        /// "X" with CompilationId 7 gives
        /// "~/{storagecollection}/{tenant}/{data}/{lcid}/Menu/Icon/X.png?compilationId=7", so the
        /// URL differs between compilations.
        /// </summary>
        public static string GetImageUrl(Item item, System.Web.Mvc.ViewContext parentViewContext)
        {
            string imageUrl = string.Empty;

            if (item == null || parentViewContext == null)
            {
                return imageUrl;
            }

            string relativeImageUrl;
            if (item.TextKey.StartsWith("security::"))
            {
                relativeImageUrl = System.Web.LocalizationHelpers.Localize(item.TextKey);
            }
            else
            {
                relativeImageUrl = string.Format("~/{{storagecollection}}/{{tenant}}/{{data}}/{{lcid}}/Menu/Icon/{0}.png?compilationId={1}",
                    item.CompoundId, Evvitor.Base.WebUtilities.WebApplication.Current.StorageContext.Configuration.CompilationId);
            }

            imageUrl = System.Web.LayoutHelpers.Url(parentViewContext, relativeImageUrl);
            return imageUrl;
        }

        /// <summary>
        /// A null item or a null localized text both give an empty string.
        /// </summary>
        public static string GetLocalizedDescription(Item item)
        {
            var localizedDescription = item?.GetLocalizedDescription(WebApplication.Current.StorageContext.Storage);
            if (localizedDescription == null)
            {
                localizedDescription = string.Empty;
            }

            return localizedDescription;
        }

        public static string GetLocalizedDisplayName(Item item)
        {
            var localizedDisplayName = item?.GetLocalizedDisplayName(WebApplication.Current.StorageContext.Storage);

            if (localizedDisplayName == null)
            {
                localizedDisplayName = string.Empty;
            }

            return localizedDisplayName;
        }

        /// <summary>
        /// A null item or TextKey gives the item's ToolTip, or an empty string. Keys prefixed
        /// "security::" or "context::" go through the web localization helper, and all other keys
        /// go through the item's own localized tooltip.
        /// </summary>
        public static string GetLocalizedToolTip(Item item)
        {
            if (item == null || item.TextKey == null)
            {
                return item?.ToolTip ?? string.Empty;
            }

            if (item.TextKey.StartsWith("security::") ||
                item.TextKey.StartsWith("context::"))
            {
                return System.Web.LocalizationHelpers.Localize(item.TextKey);
            }

            return item.GetLocalizedToolTip(WebApplication.Current.StorageContext.Storage);
        }

        /// <summary>
        /// Header and UserDialog items take their URL from the command switch in the other
        /// overload. Items in other locations take their "Url" setting formatted with the context.
        /// The result is made absolute only when a view context is given and the command is not
        /// SignOut or LogOn; a null item still yields the absolute form of an empty URL when a view
        /// context exists.
        /// </summary>
        public static string ResolveNavigationCommand(Item item, System.Web.Mvc.ViewContext parentViewContext, IContext context)
        {
            var shouldMakeAbsoluteUrl = parentViewContext != null;
            var url = string.Empty;
            if (item != null)
            {
                shouldMakeAbsoluteUrl &= !item.Command.In(
                    NavigationCommand.SignOut,
                    NavigationCommand.LogOn);

                url = item.Location == MenuItemLocation.Header || item.Location == MenuItemLocation.UserDialog ?
                    ResolveNavigationCommand(
                        item,
                        context) :
                    FormatUtility.Format(
                        context,
                        item.GetSetting("Url"));
            }

            if (shouldMakeAbsoluteUrl)
            {
                url = System.Web.LayoutHelpers.Url(parentViewContext, url);
            }

            return url;
        }

        /// <summary>
        /// Maps a command to a URL template. For example, NavigateToFacet with Facet "F" and
        /// FacetView "MainView" gives
        /// "~/{storagecollection}/{tenant}/{data}/{lcid}/BasePlugin/Facet/Index/F.html#/mainview".
        /// Commands without a case give an empty string.
        /// </summary>
        public static string ResolveNavigationCommand(NavigationMember item, IContext context)
        {
            if (item == null)
            {
                return string.Empty;
            }

            var url = string.Empty;

            switch (item.Command)
            {
                case NavigationCommand.NavigateToHome:
                    url = "~/{storagecollection}/{tenant}/{data}/{lcid}/Home/Index";
                    break;
                case NavigationCommand.NavigateToFacet:
                    url = item.GetSetting("FacetView") != null
                        ? string.Format("~/{{storagecollection}}/{{tenant}}/{{data}}/{{lcid}}/BasePlugin/Facet/Index/{0}.html#/{1}", item.GetSetting("Facet"),
                            item.GetSetting("FacetView").ToLowerInvariant())
                        : string.Format("~/{{storagecollection}}/{{tenant}}/{{data}}/{{lcid}}/BasePlugin/Facet/Index/{0}.html", item.GetSetting("Facet"));
                    break;
                // With both settings the full facet page URL is built. With only a view, the
                // result is "#/view", a hash route on the current page. With neither, the URL
                // stays empty.
                case NavigationCommand.NavigateToFacetView:

                    var facetName = item.GetSetting("Facet");
                    var facetView = item.GetSetting("FacetView");
                    if (!string.IsNullOrWhiteSpace(facetName) && !string.IsNullOrWhiteSpace(facetView))
                    {
                        url = string.Format("~/{{storagecollection}}/{{tenant}}/{{data}}/{{lcid}}/BasePlugin/Facet/Index/{0}.html#/{1}", facetName, facetView.ToLowerInvariant());
                    }
                    else if (!string.IsNullOrWhiteSpace(facetView))
                    {
                        url = string.Format("#/{0}", facetView.ToLowerInvariant());
                    }

                    break;
                // These commands use the Url setting exactly as stored; unlike the other
                // overload's non-header path, it is not passed through FormatUtility.
                case NavigationCommand.Governance:
                case NavigationCommand.Plan:
                case NavigationCommand.BulkOperation:
                case NavigationCommand.ClientScript:
                    url = item.GetSetting("Url");
                    break;
                case NavigationCommand.Dashboard:
                    url = item.GetSetting("Url");
                    break;
                case NavigationCommand.SignOut:
                case NavigationCommand.LogOn:
                    url = item.GetSetting("Url");
                    break;
                // Drop-down commands produce no URL, so their result is an empty string.
                case NavigationCommand.DropDown:
                    break;
                case NavigationCommand.DropDownMenu:
                    break;
                case NavigationCommand.Help:
                    // no functionality added, so we do nothing for now.
                    break;
                case NavigationCommand.UserProfile:
                    // no functionality added, so we do nothing for now.
                    break;
            }

            return url;
        }
    }
}
