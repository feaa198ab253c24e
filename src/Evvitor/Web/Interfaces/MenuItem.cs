/*
 * Describes one configurable menu entry of a plug-in. The constructor checks its three required
 * arguments, fills defaults for the URL format, filter tags and children, and stores the rest.
 * Most properties can only be set there, but ActionType, DataContext, Locations, Order, Sequence
 * and Type stay writable afterwards. Children and Plugin are left out of JSON and XML
 * serialization. The static CreateRouteFilter builds a predicate over a view context that is true
 * only when each property of a given object matches the current route value of the same name.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Web.Mvc;
using System.Xml.Serialization;

namespace Evvitor.Web.Interfaces
{
    public class MenuItem : IMenuItem
    {
        public MenuItem(PluginBase ownerplugin, Guid id, String titleKey, String descriptionKey
            , MenuItemType menuItemType = MenuItemType.Button
            , string cssClass = null, object urlFormat = null, string initializeScript = null
            , string canExecuteScript = null, string confirmScript = null
            , MenuItemActionType actionType = MenuItemActionType.Navigate, MenuItemLocations locations = MenuItemLocations.Toolbar
            , int order = 100, int tabOrder = 100
            , IEnumerable<String> filter = null, List<System.Type> displayOnlyForModelInterfaces = null
            , IEnumerable<IMenuItem> children = null, IEnumerable<string> viewModes = null
            , MenuItemDataContext dataContext = MenuItemDataContext.None 
            , string openDialogCssClass = ""
            , string languageKeyAccessKey = ""
            , string imageUrl = "")
        {
            // Empty keys are rejected like null ones, and both cases throw ArgumentNullException.
            if (String.IsNullOrEmpty(titleKey))
            {
                throw new ArgumentNullException("titleKey");
            }

            if (String.IsNullOrEmpty(descriptionKey))
            {
                throw new ArgumentNullException("descriptionKey");
            }

            // The checks run in the order titleKey, descriptionKey, ownerplugin, so when several
            // arguments are bad only the first is reported.
            if (ownerplugin == null)
            {
                throw new ArgumentNullException("ownerplugin");
            }

            Plugin = ownerplugin;
            Id = id;
            TitleKey = titleKey;
            DescriptionKey = descriptionKey;
            Type = menuItemType;
            DataContext = dataContext;
            CssClass = cssClass;

            if (urlFormat == null)
            {
                // This default target shares the {storagecollection}/{tenant}/{data}/{lcid}
                // placeholder prefix with the routes that PluginAreaRegistration maps.
                UrlFormat = "~/{storagecollection}/{tenant}/{data}/{lcid}/Home/Index.html";
            }
            else
            {
                // UrlFormat is typed as object, so a caller may pass something other than a
                // string, and it is stored without conversion.
                UrlFormat = urlFormat;
            }

            // Blank scripts leave the property null rather than holding whitespace, so consumers
            // can test for null alone.
            if (!String.IsNullOrWhiteSpace(initializeScript))
            {
                InitializeScript = initializeScript;
            }

            if (!String.IsNullOrWhiteSpace(canExecuteScript))
            {
                CanExecuteScript = canExecuteScript;
            }

            if (!String.IsNullOrWhiteSpace(confirmScript))
            {
                ConfirmScript = confirmScript;
            }

            ActionType = actionType;
            Locations = locations;
            // The arguments cross over here: order feeds Sequence and tabOrder feeds Order.
            Sequence = order;
            Order = tabOrder;
            // Null filter and children arguments become empty sequences, so these two properties
            // are never null. DisplayOnlyForModelInterfaces and Roles keep a null argument as
            // null.
            FilterTags = filter ?? Enumerable.Empty<string>();
            DisplayOnlyForModelInterfaces = displayOnlyForModelInterfaces;
            Children = children ?? Enumerable.Empty<IMenuItem>();
            // Roles is taken from the viewModes argument.
            Roles = viewModes;
            DialogCssClass = openDialogCssClass;
            AccessKey = languageKeyAccessKey;
            ImageUrl = imageUrl;
        }

        public string AccessKey
        {
            get;
            private set;
        }

        public MenuItemActionType ActionType
        {
            get;
            set;
        }

        public string CanExecuteScript
        {
            get;
            private set;
        }

        [JsonIgnore][XmlIgnore]
        public IEnumerable<IMenuItem> Children
        {
            get;
            private set;
        }

        public string ConfirmScript
        {
            get;
            private set;
        }

        public string CssClass
        {
            get;
            private set;
        }

        public MenuItemDataContext DataContext
        {
            get;
            set;
        }

        public string DescriptionKey
        {
            get;
            private set;
        }

        public string DialogCssClass
        {
            get;
            private set;
        }

        public List<Type> DisplayOnlyForModelInterfaces
        {
            get;
            private set;
        }

        public IEnumerable<string> FilterTags
        {
            get;
            private set;
        }

        public Guid Id
        {
            get;
            private set;
        }

        public string ImageUrl
        {
            get;
            private set;
        }

        public string InitializeScript
        {
            get;
            private set;
        }

        public MenuItemLocations Locations
        {
            get;
            set;
        }

        public int Order
        {
            get;
            set;
        }

        [JsonIgnore][XmlIgnore]
        public PluginBase Plugin
        {
            get;
            private set;
        }

        public IEnumerable<string> Roles
        {
            get;
            private set;
        }

        public int Sequence
        {
            get;
            set;
        }

        public string ServiceName
        {
            get
            {
                return "Menu Item Service";
            }
        }

        public string TitleKey
        {
            get;
            private set;
        }

        public MenuItemType Type
        {
            get;
            set;
        }

        public object UrlFormat
        {
            get;
            private set;
        }
        
        /// <summary>
        /// The returned function reads the properties of values through TypeDescriptor each time it
        /// runs. Example: new { controller = "Home" } passes for a route whose controller value is
        /// "home", and fails when the route has no controller key.
        /// </summary>
        public static Func<ViewContext, bool> CreateRouteFilter(object values)
        {
            return (ViewContext context) =>
            {
                // An object with no public properties leaves the loop empty, so the filter returns
                // true for every context.
                foreach (PropertyDescriptor propertyDescriptor in TypeDescriptor.GetProperties(values))
                {
                    // A null property value makes the filter false, even when the route also holds
                    // null.
                    var value = propertyDescriptor.GetValue(values);

                    // Falls back to a case-insensitive string comparison. That comparison applies
                    // only when both values are strings; otherwise a failed Equals check makes it
                    // false.
                    if (!context.RequestContext.RouteData.Values.ContainsKey(propertyDescriptor.Name)
                        || value == null
                        || (!value.Equals(context.RequestContext.RouteData.Values[propertyDescriptor.Name])
                            && !(value is string && String.Equals((string)value, context.RequestContext.RouteData.Values[propertyDescriptor.Name] as string, StringComparison.InvariantCultureIgnoreCase))))
                    {
                        return false;
                    }
                }

                return true;
            };
        }
    }
}
