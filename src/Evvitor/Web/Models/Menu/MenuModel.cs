/*
 * Gathers what a menu view needs: legacy menu items, navigation items filtered by a global privacy
 * flag, the user's roles, filters and one combined start-up script. It also offers helpers that
 * turn a single navigation Item into a facet label key, an icon URL, localized texts or a target
 * URL. The constructor does all preparation at once, and Context must be assigned before
 * ApplyPrivacyFilter runs because the filter loads settings from Context.Storage. URL helpers
 * resolve paths through ParentViewContext and return unresolved or empty values when there is
 * none. The localized-text and facet helpers read the application-wide storage context rather than
 * Context.
 */
using Evvitor.Base.Framework;
using Evvitor.Base.Framework.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Navigation;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Services;
using Evvitor.Base.Framework.Services.ContextService;
using Evvitor.Base.WebUtilities;
using Evvitor.Web.Interfaces;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Web;
using System.Web.Mvc;

namespace Evvitor.Web.Models.Menu
{
    public class MenuModel
    {
        /// <summary>
        /// Boolean attribute on the privacy settings entity; when it reads false, items with a
        /// Privacy setting are dropped from NavigationItems.
        /// </summary>
        private const string PRIVACY_SETTINGS_OBJECT_GLOBAL_FEEDBACK_ATTRIBUTE = "ATX_GLOBAL_FEEDBACK_ENABLED";
        /// <summary>
        /// Origin key used to load the privacy settings entity from storage.
        /// </summary>
        private const string PRIVACY_SETTINGS_OBJECT_ORIGINKEY = "5D23934F-E463-44A7-9EEA-4B10D58A368E";

        /// <summary>
        /// items must be non-null because its scripts are enumerated here. navigationItems and
        /// filters may be omitted, and a null navigationItems leaves NavigationItems empty.
        /// </summary>
        public MenuModel(ViewContext parentViewContext, IEnumerable<IMenuItem> items, IEnumerable<Role> currentUserRoles, IContext context, IEnumerable<Item> navigationItems = null, HashSet<string> filters = null)
        {
            // Assigned first because ApplyPrivacyFilter on the next line reads Context.Storage.
            Context = context;
            NavigationItems = ApplyPrivacyFilter(navigationItems);
            CurrentUserRoles = currentUserRoles;
            Items = items;
            ParentViewContext = parentViewContext;
            Filters = filters;

            // Blank scripts are skipped, and a semicolon is appended when the trimmed script lacks
            // one. For example "init()" becomes "init();", while "a(); " stays unchanged because
            // only the check trims. The query is lazy, so it runs again each time it is enumerated
            // below.
            IEnumerable<string> initializeScripts = items
                .Where(m => !string.IsNullOrWhiteSpace(m.InitializeScript))
                .Select(m => m.InitializeScript.Trim().EndsWith(";") ? m.InitializeScript : m.InitializeScript + ";");

            // With no scripts InitializeScript stays null. Otherwise each script goes on its own
            // line, in the order of items, inside one jQuery document-ready callback.
            if (initializeScripts.IsNotEmpty())
            {
                StringBuilder strBuilder = new StringBuilder();

                strBuilder.AppendLine("$(document).ready(function() {");

                foreach (string scriptString in initializeScripts)
                {
                    strBuilder.AppendLine(scriptString);
                }

                strBuilder.AppendLine("});");

                InitializeScript = strBuilder.ToString();
            }
        }

        /// <summary>
        /// Looks one level down: the child scan runs only when no top-level navigation item has the
        /// Search type, and it returns true at the first filtered child of that type.
        /// </summary>
        public bool ContainsSearchItem
        {
            get
            {
                var hasSearchApp = false;

                if (NavigationItems.FirstOrDefault(n => n.Type == Evvitor.Base.Framework.Services.MenuItemType.Search) == null)
                {
                    foreach (Item childItem in NavigationItems)
                    {
                        foreach (Item innerChildItem in childItem.GetFilteredChildren(Context, Filters))
                        {
                            if (innerChildItem.Type == Evvitor.Base.Framework.Services.MenuItemType.Search)
                            {
                                hasSearchApp = true;
                                return hasSearchApp;
                            }
                        }
                    }
                }

                return hasSearchApp;
            }
        }

        public IContext Context { get; }

        public IEnumerable<Role> CurrentUserRoles { get; private set; }

        public HashSet<string> Filters { get; private set; }

        public string InitializeScript { get; private set; }

        public IEnumerable<IMenuItem> Items { get; private set; }

        public IEnumerable<Item> NavigationItems { get; private set; }

        public ViewContext ParentViewContext { get; private set; }

        /// <summary>
        /// Null or empty input gives an empty sequence before any storage access. The input comes
        /// back unchanged when no privacy settings entity exists or its global flag is true. Only
        /// when the flag is false are top-level items with a non-blank Privacy setting removed;
        /// their children are not checked.
        /// </summary>
        private IEnumerable<Item> ApplyPrivacyFilter(IEnumerable<Item> navigationItems)
        {
            if (navigationItems == null || navigationItems.IsEmpty())
            {
                return Enumerable.Empty<Item>();
            }

            // Defaults to true, so a missing settings entity keeps every item.
            var globalSettings = true;
            
            IEntity privacySettings = Evvitor.Base.Framework.FrameworkServices.Utilities.StorageUtility.LoadByOriginKey<IEntity>(
                Context.Storage,
                PRIVACY_SETTINGS_OBJECT_ORIGINKEY);
            if (privacySettings != null)
            {
                globalSettings = StorageUtility.GetAttributeValue<bool>(
                    privacySettings,
                    PRIVACY_SETTINGS_OBJECT_GLOBAL_FEEDBACK_ATTRIBUTE,
                    CultureInfo.InvariantCulture);
            }
            if (globalSettings)
            {
                //the administrator has NOT disabled privacy related navigation items globaly
                return navigationItems;
            }

            //keep only items without a privacy setting
            List<Item> resultingList = new List<Item>();

            string privacySetting;

            // Example: items A (no Privacy), B (Privacy="x") and C (Privacy whitespace only) leave
            // A and C.
            foreach (var navigationItem in navigationItems)
            {
                privacySetting = navigationItem.GetSetting("Privacy");
                if (string.IsNullOrWhiteSpace(privacySetting))
                {
                    //the item does not contain the privacy setting => the item should be always displayed 
                    resultingList.Add(navigationItem);
                    continue;
                }
            }

            return resultingList;
        }

        /// <summary>
        /// Matches the item's setting named exactly "Facet" (case-sensitive) against facet type
        /// names in the application rule set's ordered list, taking the first match. Returns null
        /// when the item, its settings, the setting or a matching type is missing.
        /// </summary>
        public FacetType GetCurrentFacetType(Item item)
        {
            FacetType currentFacetType = null;
            if (item != null && item.Settings != null)
            {
                var facetSetting = item.Settings.FirstOrDefault(s => s.Name.Equals("Facet"));
                var facetSettingValue = facetSetting != null ? facetSetting.Value : string.Empty;
                if (!string.IsNullOrWhiteSpace(facetSettingValue))
                {
                    currentFacetType =
                        WebApplication.Current.StorageContext.RuleSet.OrderedFacetTypes.FirstOrDefault(
                            ft => ft.Name.Equals(facetSettingValue));
                }
            }

            return currentFacetType;
        }

        /// <summary>
        /// Picks the label key by precedence: the facet view's key, then the facet type's key, then
        /// the item's own TextKey when no facet type resolves. A null item gives an empty string,
        /// and a view is only looked up once a facet type is found.
        /// </summary>
        public string GetCurrentFacetTypeLocalizableKey(Item item, CultureVariant cultureVariant = CultureVariant.Standard)
        {
            string localizableKey = string.Empty;
            if (item != null)
            {
                FacetType currentFacetType = GetCurrentFacetType(item);
                var currentFacetView = GetCurrentFacetView(item, currentFacetType);
                if (currentFacetType != null)
                {
                    if (currentFacetView != null)
                    {
                        localizableKey = currentFacetView.GetLocalizableKey(cultureVariant);
                    }
                    else
                    {
                        localizableKey = currentFacetType.GetLocalizableKey(cultureVariant);
                    }
                }
                else
                {
                    localizableKey = item.TextKey;
                }
            }

            return localizableKey;
        }

        /// <summary>
        /// Uses the label key with the Standard variant, so the tooltip and the label share one
        /// localizable key.
        /// </summary>
        public string GetCurrentFacetTypeLocalizableTooltipKey(Item item)
        {
            string localizableKey = string.Empty;
            if (item != null)
            {
                localizableKey = GetCurrentFacetTypeLocalizableKey(item, CultureVariant.Standard);
            }

            return localizableKey;
        }

        /// <summary>
        /// Looks up the item's "FacetView" setting by key among the facet type's views; a missing
        /// setting or an unknown key leaves the result null.
        /// </summary>
        public FacetView GetCurrentFacetView(Item item, FacetType facetType)
        {
            FacetView currentFacetView = null;
            if (item != null && item.Settings != null && facetType != null)
            {
                var facetViewSetting = item.Settings.FirstOrDefault(s => s.Name.Equals("FacetView"));
                var facetViewSettingValue = facetViewSetting != null ? facetViewSetting.Value : string.Empty;
                if (!string.IsNullOrWhiteSpace(facetViewSettingValue))
                {
                    facetType.FacetViews.TryGetValue(facetViewSettingValue, out currentFacetView);
                }
            }

            return currentFacetView;
        }

        /// <summary>
        /// For text keys starting with "security::", the localized text itself is used as the icon
        /// path. Other items use an icon path built from CompoundId; the doubled braces make
        /// string.Format emit literal placeholders, so CompoundId "A1" gives
        /// "~/{storagecollection}/{tenant}/{data}/{lcid}/Menu/Icon/A1.png". Without a parent view
        /// context the result is empty.
        /// </summary>
        public string GetImageUrl(Item item)
        {
            string imageUrl = string.Empty;

            if (item != null)
            {
                var virtualImagePath = string.Empty;
                if (item.TextKey.StartsWith("security::"))
                {
                    virtualImagePath = item.TextKey.Localize();
                }
                else
                {
                    virtualImagePath =
                        string.Format(
                            "~/{{storagecollection}}/{{tenant}}/{{data}}/{{lcid}}/Menu/Icon/{0}.png",
                            item.CompoundId);
                }

                if (ParentViewContext != null)
                {
                    imageUrl = ParentViewContext.Url(virtualImagePath);
                }
            }

            return imageUrl;
        }

        /// <summary>
        /// A null item gives an empty string. The text comes from the application-wide storage
        /// rather than Context.Storage.
        /// </summary>
        public string GetLocalizedDescription(Item item)
        {
            if (item == null)
            {
                return string.Empty;
            }

            return item.GetLocalizedDescription(WebApplication.Current.StorageContext.Storage);
        }

        /// <summary>
        /// Same pattern as GetLocalizedDescription, applied to the display name.
        /// </summary>
        public string GetLocalizedDisplayName(Item item)
        {
            if (item == null)
            {
                return string.Empty;
            }

            return item.GetLocalizedDisplayName(WebApplication.Current.StorageContext.Storage);
        }

        /// <summary>
        /// Same pattern as GetLocalizedDescription, applied to the tooltip.
        /// </summary>
        public string GetLocalizedToolTip(Item item)
        {
            if (item == null)
            {
                return string.Empty;
            }

            return item.GetLocalizedToolTip(WebApplication.Current.StorageContext.Storage);
        }

        /// <summary>
        /// Builds the target URL from the item's location and command. Both locations handle the
        /// home, facet and facet-view commands. Only Details also maps Action,
        /// NavigateToInternalUrl and ExecuteUrl to the Url setting, and NavigateToWebPage and
        /// Plugin to the Url setting kept absolute. Any other location or command leaves the URL
        /// empty.
        /// </summary>
        public string ResolveNavigationCommand(Item item)
        {
            // Only the web page and plugin commands clear this flag. Every other result, an empty
            // one included, goes through ParentViewContext.Url when a parent view context exists.
            bool isRelative = true;
            string url = string.Empty;

            if (item != null)
            {
                switch (item.Location)
                {
                    case MenuItemLocation.Navigation:
                        switch (item.Command)
                        {
                            case NavigationCommand.None:
                                break;
                            case NavigationCommand.Empty:
                                break;
                            case NavigationCommand.NavigateToHome:
                                url = "~/{storagecollection}/{tenant}/{data}/{lcid}/Home/Index";
                                break;
                            // Facet pages use the Facet setting as the file name; for example
                            // Facet "Orders" gives ".../BasePlugin/Facet/Index/Orders.html".
                            case NavigationCommand.NavigateToFacet:
                                url = string.Format(
                                    "~/{{storagecollection}}/{{tenant}}/{{data}}/{{lcid}}/BasePlugin/Facet/Index/{0}.html",
                                    item.GetSetting("Facet"));
                                break;
                            // Facet views become a lower-cased client-side fragment; for example
                            // FacetView "MyView" gives "#/myview".
                            case NavigationCommand.NavigateToFacetView:
                                url = string.Format(
                                    "#/{0}",
                                    item.GetSetting("FacetView")).ToLowerInvariant();
                                break;
                        }

                        break;
                    case MenuItemLocation.Details:
                        switch (item.Command)
                        {
                            case NavigationCommand.None: break;
                            case NavigationCommand.Empty: break;
                            case NavigationCommand.NavigateToHome:
                                url = "~/{storagecollection}/{tenant}/{data}/{lcid}/Home/Index";
                                break;
                            case NavigationCommand.NavigateToFacet:
                                url = string.Format(
                                    "~/{{storagecollection}}/{{tenant}}/{{data}}/{{lcid}}/BasePlugin/Facet/Index/{0}.html",
                                    item.GetSetting("Facet"));
                                break;
                            case NavigationCommand.NavigateToFacetView:
                                url = string.Format(
                                    "#/{0}",
                                    item.GetSetting("FacetView")).ToLowerInvariant();
                                break;
                            case NavigationCommand.Action:
                            case NavigationCommand.NavigateToInternalUrl:
                            case NavigationCommand.ExecuteUrl:
                                url = item.GetSetting("Url");
                                break;

                            case NavigationCommand.NavigateToWebPage:
                            case NavigationCommand.Plugin:
                                url = item.GetSetting("Url");
                                isRelative = false;
                                break;
                        }

                        break;
                }
            }

            if (isRelative && ParentViewContext != null)
            {
                url = ParentViewContext.Url(url);
            }

            return url;
        }
    }
}
