/*
 * Implements the menu item interface for a separator. Only Id, Order, Sequence, Locations and the
 * CSS class come from the constructor, and every other member returns a fixed value, with Type set
 * to Separator and ActionType to None. TitleKey, DescriptionKey, the scripts, Roles, Children,
 * UrlFormat and DisplayOnlyForModelInterfaces are null. AccessKey, DialogCssClass and ImageUrl are
 * empty strings, and FilterTags is an empty sequence.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Evvitor.Web.Interfaces
{
    public class SeparatorItem : IMenuItem
    {
        private readonly string cssClass;

        /// <summary>
        /// Unlike MenuItem, order sets Order and sequence sets Sequence directly. Sequence defaults
        /// to 100, while order has no default.
        /// </summary>
        public SeparatorItem(Guid id, int order, MenuItemLocations locations = MenuItemLocations.Toolbar, string cssClass = "", int sequence = 100)
        {
            Id = id;
            Sequence = sequence;
            Order = order;
            Locations = locations;
            this.cssClass = cssClass;
        }

        public string AccessKey
        {
            get
            {
                return string.Empty;
            }
        }

        public MenuItemActionType ActionType
        {
            get
            {
                return MenuItemActionType.None;
            }
        }

        public string CanExecuteScript
        {
            get
            {
                return null;
            }
        }

        public IEnumerable<IMenuItem> Children
        {
            get
            {
                // MenuItem never returns null Children but a separator does, so code that walks
                // menu items through the interface cannot assume a non-null collection.
                return null;
            }
        }

        public string ConfirmScript
        {
            get
            {
                return null;
            }
        }

        public string CssClass
        {
            get
            {
                // The interpolation turns a null cssClass into an empty string, so CssClass is
                // never null.
                return $"{cssClass}";
            }
        }

        public MenuItemDataContext DataContext
        {
            get
            {
                return MenuItemDataContext.None;
            }
        }

        public string DescriptionKey
        {
            get
            {
                return null;
            }
        }

        public string DialogCssClass
        {
            get
            {
                return string.Empty;
            }
        }

        public List<Type> DisplayOnlyForModelInterfaces
        {
            get
            {
                return null;
            }
        }

        public IEnumerable<string> FilterTags
        {
            get
            {
                // Returns an empty sequence rather than null, matching MenuItem's default when no
                // filter tags are given.
                return Enumerable.Empty<string>();
            }
        }

        public Guid Id
        {
            get;
            private set;
        }

        public string ImageUrl
        {
            get {
                return string.Empty;
            }
        }

        public string InitializeScript
        {
            get
            {
                return null;
            }
        }

        /// <summary>
        /// Locations, Order and Sequence are read-only after construction, unlike MenuItem, where
        /// they have public setters.
        /// </summary>
        public MenuItemLocations Locations
        {
            get;
            private set;
        }

        public int Order
        {
            get;
            private set;
        }

        public IEnumerable<string> Roles
        {
            get
            {
                return null;
            }
        }

        public int Sequence
        {
            get;
            private set;
        }

        public string ServiceName
        {
            get
            {
                return "Separator menu item";
            }
        }

        public string TitleKey
        {
            get
            {
                return null;
            }
        }

        public MenuItemType Type
        {
            get
            {
                return MenuItemType.Separator;
            }
        }

        public object UrlFormat
        {
            get
            {
                return null;
            }
        }
    }
}
