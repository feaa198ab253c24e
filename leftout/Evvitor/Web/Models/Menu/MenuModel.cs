/*
 * Builds the data a menu view renders. It keeps the caller's menu items, roles, context, filters
 * and view context, and filters the navigation items through a privacy setting loaded from storage
 * under a fixed origin key. Every non-blank InitializeScript of the menu items is joined into one
 * jQuery document-ready block, each script ending in a semicolon. ContainsSearchItem then walks
 * the stored navigation items and their filtered children, using the same Context and Filters, to
 * look for a search command.
 */
namespace Evvitor.Web.Models.Menu
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Text;
    using Evvitor.Base.Framework.FrameworkServices.Configuration.Navigation;
    using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
    using Evvitor.Base.Framework.FrameworkServices.Utilities;
    using Evvitor.Base.Framework.Services.ContextService;
    using Evvitor.Web.Interfaces;
    using Item = Base.Framework.FrameworkServices.Configuration.Navigation.Item;

    public class MenuModel
    {
        /// <summary>
        /// Boolean attribute read from the privacy settings object; true keeps every navigation
        /// item visible.
        /// </summary>
        private const string PRIVACY_SETTINGS_OBJECT_GLOBAL_FEEDBACK_ATTRIBUTE = "ATX_GLOBAL_FEEDBACK_ENABLED";

        /// <summary>
        /// Origin key under which the privacy settings object is loaded from storage.
        /// </summary>
        private const string PRIVACY_SETTINGS_OBJECT_ORIGINKEY = "5D23934F-E463-44A7-9EEA-4B10D58A368E";

        public MenuModel(System.Web.Mvc.ViewContext parentViewContext, IEnumerable<IMenuItem> items,
            IEnumerable<Role> currentUserRoles, IContext context, IEnumerable<Item> navigationItems = null, HashSet<string> filters = null)
        {
            this.Context = context;
            // Context has to be assigned before this call, because ApplyPrivacyFilter loads the
            // settings object through Context.Storage; swapping the two lines would make it read a
            // null Context.
            this.NavigationItems = this.ApplyPrivacyFilter(navigationItems);
            this.CurrentUserRoles = currentUserRoles;
            this.Items = items;
            this.ParentViewContext = parentViewContext;
            this.Filters = filters;

            // A script counts as terminated if its trimmed text ends in a semicolon. For example,
            // "init()" becomes "init();", while "init(); " is kept as given, trailing space
            // included.
            var scripts = items.Where(m => !string.IsNullOrWhiteSpace(m.InitializeScript)).Select(m =>
                m.InitializeScript.Trim().EndsWith(";") ? m.InitializeScript : m.InitializeScript + ";");

            // With no scripts, InitializeScript stays null, so the view gets no ready block at
            // all.
            if (scripts.IsNotEmpty())
            {
                var sb = new StringBuilder();

                sb.AppendLine("$(document).ready(function() {");
                foreach (var script in scripts)
                {
                    sb.AppendLine(script);
                }

                sb.AppendLine("});");
                this.InitializeScript = sb.ToString();
            }
        }

        public bool ContainsSearchItem
        {
            get
            {
                var result = false;
                if (NavigationItems.FirstOrDefault(n => n.Type == Base.Framework.Services.MenuItemType.SearchNavigationCommand) != null)
                {
                    return result;
                }

                // Scans the children of each top-level item, as filtered by Context and Filters,
                // and stops at the first search command. Only one level of children is checked.
                foreach (var item in NavigationItems)
                {
                    foreach (var navItem in item.GetFilteredChildren(this.Context, this.Filters))
                    {
                        if (navItem.Type == Base.Framework.Services.MenuItemType.SearchNavigationCommand)
                        {
                            result = true;
                            return result;
                        }
                    }
                }

                return result;
            }
        }

        public IContext Context { get; }

        public IEnumerable<Role> CurrentUserRoles { get; private set; }

        public HashSet<string> Filters { get; private set; }

        public string InitializeScript { get; private set; }

        public IEnumerable<IMenuItem> Items { get; private set; }

        public IEnumerable<Item> NavigationItems { get; private set; }

        public System.Web.Mvc.ViewContext ParentViewContext { get; private set; }

        /// <summary>
        /// Returns the items unchanged while global feedback is enabled, which is also the default
        /// when no settings object is found. Otherwise it drops each top-level item that has any
        /// non-blank Privacy setting and leaves children untouched. Null or empty input gives an
        /// empty sequence, so NavigationItems is never null.
        /// </summary>
        private IEnumerable<Item> ApplyPrivacyFilter(IEnumerable<Item> navigationItems)
        {
            if (navigationItems == null || navigationItems.IsEmpty())
            {
                return Enumerable.Empty<Item>();
            }

            var isFeedbackEnabled = true;

            var privacySettingsObject = StorageUtility.LoadByOriginKey<Base.Framework.IEntity>(Context.Storage, PRIVACY_SETTINGS_OBJECT_ORIGINKEY);

            if (privacySettingsObject != null)
            {
                isFeedbackEnabled = StorageUtility.GetAttributeValue<bool>(privacySettingsObject,
                    PRIVACY_SETTINGS_OBJECT_GLOBAL_FEEDBACK_ATTRIBUTE, System.Globalization.CultureInfo.InvariantCulture);
            }

            if (isFeedbackEnabled)
            {
                return navigationItems;
            }

            var privacyFiltered = new List<Item>();
            foreach (var item in navigationItems)
            {
                var privacySettingValue = item.GetSetting("Privacy", null);
                if (!string.IsNullOrWhiteSpace(privacySettingValue))
                {
                    continue;
                }

                privacyFiltered.Add(item);
            }

            return privacyFiltered;
        }
    }
}
