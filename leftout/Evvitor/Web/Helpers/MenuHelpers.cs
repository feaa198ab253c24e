/*
 * Static helpers that turn a navigation menu item into what a view renders: its client action,
 * target URL, icon URL, localized texts, related origin keys, and the facet type and view named in
 * its settings. The facet helpers build on each other. The localizable key first looks up the
 * facet type from the "Facet" setting, then the facet view from the "FacetView" setting within
 * that type. The tooltip key reuses the same chain with the tooltip culture variant.
 * Configuration, rule set and storage are read from WebApplication.Current.StorageContext on every
 * call, and URLs are passed through the parent view context when one is supplied.
 */
using Evvitor.Base.Framework;
using Evvitor.Base.Framework.BusinessObjects;
using Evvitor.Base.Framework.Configuration;
using Evvitor.Base.Framework.FrameworkServices;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Navigation;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Services.ContextService;
using Evvitor.Base.WebUtilities;
using Evvitor.Base.WebUtilities.Security;
using Evvitor.Web.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.Mvc;

namespace Evvitor.Web.Helpers
{
    public static class MenuHelpers
    {
        /// <summary>
        /// Collects the origin keys of the proxy's secondary entities, its primary entity, and its
        /// hierarchical shape (or its defining shape when there is none) into one comma-separated
        /// string. Union drops duplicates, so a key shared by two entities appears once. Returns
        /// null, not an empty string, when the item or its proxy is missing.
        /// </summary>
        public static string GetAllEntityOriginKeys(Item item)
        {

            if (item == null)
                return null;

            if (item.Proxy == null)
                return null;

            var entityKeys = item.Proxy.SecondaryEntities
                .Select(e => e.OriginKey)
                .Union(item.Proxy.PrimaryEntity.OriginKey.YieldThis());

            // The null-conditional chain yields null when neither shape exists or the shape has no
            // origin key; the next line replaces that null with an empty sequence.
            var shapeKeys = (item.Proxy.HierarchicalShape ?? item.Proxy.DefiningShape)?.OriginKey?.YieldThis();

            var allKeys = entityKeys.Union(shapeKeys ?? Enumerable.Empty<string>()).ExcludeNullValues();

            return string.Join(",", allKeys);
        }

        /// <summary>
        /// Open and Open3D share the client action "Navigate". Every other command is rendered by
        /// its enum name; for example, NavigationCommand.URL gives "URL".
        /// </summary>
        public static string GetClientAction(Item item)
        {
            switch (item.Command)
            {
                case NavigationCommand.Open3D:
                case NavigationCommand.Open:
                    return "Navigate";
                default:
                    return string.Format("{0}", item.Command);
            }

        }

        /// <summary>
        /// Gets the facet type specified for the provided navigation item.
        /// </summary>
        /// <param name="item">The navigation item to retrieve the facet type for.</param>
        /// <returns>The <see cref="FacetType"/> specified or null.</returns>
        public static FacetType GetCurrentFacetType(Item item)
        {
            FacetType facetType = null;
            
            // Setting names and facet type names are compared with string Equals, which is ordinal
            // and case-sensitive, so a setting named "facet" selects nothing. A missing or blank
            // "Facet" value returns null without touching the rule set.
            if (item?.Settings != null)
            {
                var facetTypeSetting = item.Settings.FirstOrDefault(s => s.Name.Equals("Facet"));
                var facetSettingValue = facetTypeSetting == null ? string.Empty : facetTypeSetting.Value;

                if (!string.IsNullOrWhiteSpace(facetSettingValue))
                {
                    // If several facet types share the name, the first one in OrderedFacetTypes is
                    // taken.
                    facetType = WebApplication.Current.StorageContext.RuleSet.OrderedFacetTypes.FirstOrDefault(ft => ft.Name.Equals(facetSettingValue));
                }
            }

            return facetType;
        }

        /// <summary>
        /// Returns the localizable key of the currently selected facet type for a navigation item.
        /// </summary>
        /// <param name="item">The navigation item to retrieve the localizable facet type key for.</param>
        /// <param name="cultureVariant">The culture variant to use for the localizable facet type key.</param>
        /// <returns>The <see cref="FacetType"/>'s <see cref="FacetView"/>'s localizable key if specified, else the localizable key of the current facet type if available, else 
        /// the menu items text key or an empty string.</returns>
        public static string GetCurrentFacetTypeLocalizableKey(Item item, CultureVariant cultureVariant = CultureVariant.Default)
        {
            string localizableKey = string.Empty;
            
            if (item != null)
            {
                var facetType = GetCurrentFacetType(item);
                // The view is looked up before the null check, but GetCurrentFacetView returns
                // null for a null facet type, so a view can only be found when a facet type was.
                var view = GetCurrentFacetView(item, facetType);

                if (facetType != null)
                {
                    if (view != null)
                    {
                        localizableKey = view.GetLocalizableKey(cultureVariant);
                    }
                    else
                    {
                        localizableKey = facetType.GetLocalizableKey(cultureVariant);
                    }
                }
                else
                {
                    // Without a facet type the item's own TextKey is returned regardless of
                    // cultureVariant.
                    localizableKey = item.TextKey;
                }

            }

            return localizableKey;
        }

        /// <summary>
        /// Returns the localizable tooltip key of the currently selected facet type for a navigation item.
        /// </summary>
        /// <param name="item">The navigation item to retrieve the localizable facet type tooltip key for.</param>
        /// <returns>The <see cref="FacetType"/>'s <see cref="FacetView"/>'s localizable tooltip key if specified, else the localizable tooltip key of the current facet type if available, else 
        /// the menu items text key or an empty string.
        /// </returns>
        public static string GetCurrentFacetTypeLocalizableTooltipKey(Item item)
        {
            string localizableKey = string.Empty;

            if (item != null)
            {
                // Because the fallback ignores the culture variant, an item with no facet type
                // gets its plain TextKey here, not a tooltip-specific key.
                localizableKey = GetCurrentFacetTypeLocalizableKey(item, CultureVariant.ToolTip);
            }

            return localizableKey;
        }

        /// <summary>
        /// Returns the currently selected <see cref="FacetView"/> for a navigation item based on its <see cref="FacetType"/>.
        /// </summary>
        /// <param name="item">The navigation item to retrieve the currently selected <see cref="FacetView"/> for.</param>
        /// <param name="facetType">The <see cref="FacetType"/> to obtain the selected <see cref="FacetView"/> from.</param>
        /// <returns>The <see cref="FacetView"/> configured to be used or null of none was specified.</returns>
        public static FacetView GetCurrentFacetView(Item item, FacetType facetType)
        {
            FacetView view = null;

            if(item?.Settings != null && facetType != null)
            {
                var viewSetting = item.Settings.FirstOrDefault(s => s.Name.Equals("FacetView"));
                var facetViewSettingValue = viewSetting == null ? string.Empty : viewSetting.Value;

                if (!string.IsNullOrWhiteSpace(facetViewSettingValue))
                {
                    // TryGetValue leaves view null when the configured name is not a key of
                    // FacetViews, so the caller then falls back to the facet type's own key.
                    facetType.FacetViews.TryGetValue(facetViewSettingValue, out view);
                }
            }

            return view;
        }

        /// <summary>
        /// Returns an empty sequence, never null, for a missing principal or a principal without a
        /// user entity.
        /// </summary>
        public static IEnumerable<Role> GetCurrentUserRoles(IEvvitorPrincipal user)
        {
            var userEntity = user?.User;
            if (userEntity == null) return Enumerable.Empty<Role>();

            return UserUtility.GetRoles(userEntity);
        }

        public static string GetImageUrl(Item item, ViewContext parentViewContext)
        {
            string imageUrl = string.Empty;

            if (item != null)
            {
                String path = string.Empty;

                // Text keys with the "security::" prefix get their image path from localizing that
                // key. All other items use a per-item menu icon path built from CompoundId; for
                // example, CompoundId 42 gives .../Menu/Icon/42.png, with the configuration's
                // CompilationId as a query value.
                if (item.TextKey.StartsWith("security::"))
                {
                    path = LocalizationHelpers.Localize(item.TextKey);
                }
                else
                {
                    path = $"~/{{storagecollection}}/{{tenant}}/{{data}}/{{lcid}}/Menu/Icon/{item.CompoundId}.png" +
                                  $"?compilationId={WebApplication.Current.StorageContext.Configuration.CompilationId}";
                }

                // Without a parent view context the path is discarded and an empty string is
                // returned.
                if (parentViewContext != null)
                {
                    imageUrl = parentViewContext.Url(path);
                }
            }

            return imageUrl;
        }

        public static string GetLocalizedDescription(Item item)
        {
            if (item == null)
                return string.Empty;

            return item.GetLocalizedDescription(WebApplication.Current.StorageContext.Storage);
        }

        public static string GetLocalizedDisplayName(Item item)
        {
            if (item == null)
                return string.Empty;

            return item.GetLocalizedDisplayName(WebApplication.Current.StorageContext.Storage);
        }

        public static string GetLocalizedToolTip(Item item)
        {
            if (item == null || item.TextKey == null)
                return string.Empty;

            // Keys with the "security::" or "context::" prefix are localized directly through
            // LocalizationHelpers. Other keys use the tooltip stored for the item. A null item or
            // a null text key yields an empty string.
            if (item.TextKey.StartsWith("security::") || item.TextKey.StartsWith("context::"))
            {
                return LocalizationHelpers.Localize(item.TextKey);
            }

            return item.GetLocalizedToolTip(WebApplication.Current.StorageContext.Storage);
        }

        /// <summary>
        /// Builds the navigation target of a menu item from its location and its command. Toolbar
        /// and Additional items map commands to fixed application routes or to the "Url" setting,
        /// while every other location formats the "Url" setting with the given context. The
        /// {storagecollection}, {tenant}, {data} and {lcid} segments stay as literal braced text,
        /// because the interpolated strings double their braces.
        /// </summary>
        public static string ResolveNavigationCommand(Item item, ViewContext parentViewContext, IContext context)
        {
            // Resolution through the view context is on whenever a context exists. Only
            // RelatedApplication and WorkListLink in the Additional location turn it off, which
            // keeps their "Url" setting exactly as configured.
            bool resolveMVCUrl = parentViewContext != null;

            string resolvedNavigation = string.Empty;

            if (item != null)
            {
                switch (item.Location)
                {
                    case MenuItemLocation.Toolbar:
                        switch (item.Command)
                        {
                            // None and NavigationLink leave the result empty; that empty string
                            // still goes through resolution below when a view context is given.
                            case NavigationCommand.None:
                            case NavigationCommand.NavigationLink:
                                break;
                            case NavigationCommand.Home:
                                resolvedNavigation = $"~/{{storagecollection}}/{{tenant}}/{{data}}/{{lcid}}/Home/Index";
                                break;
                            case NavigationCommand.Open:
                                // The view fragment is added only when a FacetView setting exists,
                                // and it is lowercased: Facet "Process" with FacetView "Table"
                                // gives .../Facet/Index/Process.html#/table.
                                resolvedNavigation = item.GetSetting("FacetView") != null
                                    ? $"~/{{storagecollection}}/{{tenant}}/{{data}}/{{lcid}}/BasePlugin/Facet/Index/{item.GetSetting("Facet")}.html#/{item.GetSetting("FacetView").ToLowerInvariant()}"
                                    : $"~/{{storagecollection}}/{{tenant}}/{{data}}/{{lcid}}/BasePlugin/Facet/Index/{item.GetSetting("Facet")}.html";
                                break;
                            case NavigationCommand.Open3D:
                                string openFacet = item.GetSetting("Facet");
                                string openView = item.GetSetting("FacetView");

                                // Both settings must be non-blank to get the full facet URL.
                                // Otherwise only a lowercased fragment is produced; for example, a
                                // missing FacetView gives "#/".
                                if (!string.IsNullOrWhiteSpace(openFacet) && !string.IsNullOrWhiteSpace(openView))
                                {
                                    resolvedNavigation = $"~/{{storagecollection}}/{{tenant}}/{{data}}/{{lcid}}/BasePlugin/Facet/Index/{openFacet}.html#/{openView.ToLowerInvariant()}";
                                }
                                else
                                {
                                    resolvedNavigation = $"#/{item.GetSetting("FacetView")}".ToLowerInvariant();
                                }

                                break;
                            case NavigationCommand.URL:
                                resolvedNavigation = item.GetSetting("Url");
                                break;
                        }

                        break;

                    case MenuItemLocation.Additional:
                        switch (item.Command)
                        {
                            case NavigationCommand.None:
                            case NavigationCommand.NavigationLink:
                            case NavigationCommand.ExternalReport:
                            case NavigationCommand.RelatedApplicationLink:
                                break;
                            case NavigationCommand.Home:
                                resolvedNavigation = $"~/{{storagecollection}}/{{tenant}}/{{data}}/{{lcid}}/Home/Index";
                                break;
                            case NavigationCommand.Open:
                                // In this location Open never carries a view fragment, whatever
                                // the FacetView setting holds.
                                resolvedNavigation = $"~/{{storagecollection}}/{{tenant}}/{{data}}/{{lcid}}/BasePlugin/Facet/Index/{item.GetSetting("Facet")}.html";
                                break;
                            case NavigationCommand.Open3D:
                                // Unlike the toolbar case, the view fragment is always added; a
                                // missing FacetView setting leaves it empty.
                                resolvedNavigation = $"~/{{storagecollection}}/{{tenant}}/{{data}}/{{lcid}}/BasePlugin/Facet/Index/{item.GetSetting("Facet")}.html#/{item.GetSetting("FacetView")?.ToLowerInvariant()}";
                                break;
                            // These four commands take the "Url" setting unchanged, and it is
                            // still resolved below when a view context exists.
                            case NavigationCommand.Freecall:
                            case NavigationCommand.OpenReport:
                            case NavigationCommand.OpenWebFrame:
                            case NavigationCommand.URL:
                                resolvedNavigation = item.GetSetting("Url");
                                break;
                            case NavigationCommand.RelatedApplication:
                            case NavigationCommand.WorkListLink:
                                resolvedNavigation = item.GetSetting("Url");
                                resolveMVCUrl = false;
                                break;
                        }

                        break;

                    default:
                        // Any location other than Toolbar or Additional formats the "Url" setting
                        // with the supplied context, whatever the command is.
                        resolvedNavigation = FormatUtility.Format(context, item.GetSetting("Url"));
                        break;
                }
            }

            // The last step passes every result, route templates and "Url" settings alike, to
            // parentViewContext.Url, unless resolution was switched off above.
            if (resolveMVCUrl && parentViewContext != null)
            {
                resolvedNavigation = parentViewContext.Url(resolvedNavigation);
            }

            return resolvedNavigation;
        }
    }
}
