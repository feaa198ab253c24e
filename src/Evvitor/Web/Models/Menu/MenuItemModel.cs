/*
 * Adapts one menu entry for views from one of two sources: a legacy IMenuItem, or a navigation
 * Item together with the controller context, filter set and platform context needed to resolve it.
 * Each constructor fills only one source. Almost every property checks the legacy Item first, then
 * the navigation item, and falls back to an empty string, false or an empty list. Nothing is
 * cached: every read recomputes its value, so Children builds a fresh list of child models on each
 * access, and those children carry the same controller context, filters and context down the tree.
 */
using Evvitor.Base.Framework;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Navigation;
using Evvitor.Base.Framework.Services.ContextService;
using Evvitor.Web.Helpers;
using Evvitor.Web.Interfaces;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Web;
using System.Web.Mvc;

namespace Evvitor.Web.Models.Menu
{
    public class MenuItemModel
    {
        private readonly IContext _context;

        private readonly ControllerContext _controllerContext;

        /// <summary>
        /// Filter keys passed to GetFilteredChildren and Navigation.GetMenuItems. The navigation
        /// constructor never leaves this null, and every child model built from this one shares the
        /// same set instance by reference.
        /// </summary>
        private readonly HashSet<string> _filters;

        private readonly Item _navigationMemberItem;

        /// <summary>
        /// Legacy mode sets only Item, so the navigation-only fields stay null and navigation-only
        /// properties such as ActionKey or UseEvvitorStyles yield an empty string or false.
        /// </summary>
        public MenuItemModel(IMenuItem item)
        {
            Item = item;
        }

        /// <summary>
        /// Navigation mode turns a null filter set into an empty one so child lookups always
        /// receive a set. Title, Description and ToolTip read context.Storage, so they need a
        /// non-null context.
        /// </summary>
        public MenuItemModel(ControllerContext controllerContext, Item item, HashSet<string> filters, IContext context)
        {
            _navigationMemberItem = item;
            _filters = filters ?? new HashSet<string>();
            _controllerContext = controllerContext;
            _context = context;
        }

        /// <summary>
        /// Both sources hold a key rather than display text, and the key is localized before it is
        /// returned.
        /// </summary>
        public string AccessKey
        {
            get
            {
                if (Item != null)
                {
                    return Item.AccessKey.Localize();
                }

                if (_navigationMemberItem != null)
                {
                    return _navigationMemberItem.AccessKey.Localize();
                }

                return string.Empty;
            }
        }

        /// <summary>
        /// Only navigation items carry an action implementation, taken from their
        /// ActionImplementation setting; legacy items always give an empty string.
        /// </summary>
        public string ActionImplementation
        {
            get
            {
                if (Item != null)
                {
                    return string.Empty;
                }

                if (_navigationMemberItem != null)
                {
                    return _navigationMemberItem.GetSetting("ActionImplementation");
                }

                return string.Empty;
            }
        }

        public string ActionKey
        {
            get
            {
                if (Item != null)
                {
                    return string.Empty;
                }

                if (_navigationMemberItem != null)
                {
                    return _navigationMemberItem.GetSetting("ActionKey");
                }

                return string.Empty;
            }
        }

        public string CanExecuteScript
        {
            get
            {
                if (Item != null)
                {
                    return Item.CanExecuteScript;
                }

                if (_navigationMemberItem != null)
                {
                    return _navigationMemberItem.GetSetting("CanExecuteScript");
                }

                return string.Empty;
            }
        }

        /// <summary>
        /// Legacy children are wrapped one by one as legacy models. Navigation children are first
        /// filtered with the shared filter set, then passed with the parent's location through
        /// Navigation.GetMenuItems, and each result is wrapped in a new navigation-mode model.
        /// </summary>
        public IEnumerable<MenuItemModel> Children
        {
            get
            {
                if (Item != null)
                {
                    return Item.Children.CheckNull().Select(i => new MenuItemModel(i)).ToList();
                }

                if (_navigationMemberItem != null)
                {
                    return Navigation.GetMenuItems(_navigationMemberItem
                        .GetFilteredChildren(_context, _filters)
                        , _navigationMemberItem.Location, _filters, _context)
                        .Select(i => new MenuItemModel(_controllerContext, i, _filters, _context))
                        .ToList();
                }

                return Enumerable.Empty<MenuItemModel>().ToList();
            }
        }

        public string ConfirmScript
        {
            get
            {
                if (Item != null)
                {
                    return Item.ConfirmScript;
                }

                if (_navigationMemberItem != null)
                {
                    return _navigationMemberItem.GetSetting("ConfirmScript");
                }

                return string.Empty;
            }
        }

        public string Description
        {
            get
            {
                if (Item != null)
                {
                    return Item.DescriptionKey.Localize();
                }

                if (_navigationMemberItem != null)
                {
                    return _navigationMemberItem.GetLocalizedDescription(_context.Storage);
                }

                return string.Empty;
            }
        }

        /// <summary>
        /// A non-dialog entry gives "None" and a legacy dialog gives "Default". A navigation dialog
        /// gives its DialogKind setting, or "Default" when only DialogType is set; for example
        /// DialogType="Modal" with no DialogKind yields "Default".
        /// </summary>
        public string DialogKind
        {
            get
            {
                if (IsDialog)
                {
                    if (Item != null && !string.IsNullOrWhiteSpace(Item.DialogCssClass))
                    {
                        return "Default";
                    }

                    if (_navigationMemberItem != null && (!string.IsNullOrWhiteSpace(
                            _navigationMemberItem.GetSetting("DialogType")) || !string.IsNullOrWhiteSpace(
                            _navigationMemberItem.GetSetting("DialogKind"))))
                    {
                        var dialogKind =
                            _navigationMemberItem.GetSetting("DialogKind");

                        return !string.IsNullOrWhiteSpace(dialogKind) ? dialogKind : "Default";
                    }
                }
                else
                {
                    return "None";
                }

                return "None";
            }
        }

        /// <summary>
        /// Legacy items never report a selection filter; a navigation item reports one exactly when
        /// its SelectionItemFilter is non-null.
        /// </summary>
        public bool HasSelectionItemFilter
        {
            get
            {
                if (Item != null)
                {
                    return false;
                }

                return _navigationMemberItem?.SelectionItemFilter != null;
            }
        }

        /// <summary>
        /// Legacy ids are formatted with the "N" format string; navigation items use their
        /// CompoundId as it is.
        /// </summary>
        public string IdString
        {
            get
            {
                if (Item != null)
                {
                    return Item.Id.ToString("N");
                }

                if (_navigationMemberItem != null)
                {
                    return _navigationMemberItem.CompoundId;
                }

                return string.Empty;
            }
        }

        /// <summary>
        /// A legacy item is a dialog when DialogCssClass is non-blank. A navigation item is a
        /// dialog when either its DialogType or its DialogKind setting is non-blank, so either
        /// setting alone is enough.
        /// </summary>
        public bool IsDialog
        {
            get
            {
                if (Item != null)
                {
                    return !string.IsNullOrWhiteSpace(Item.DialogCssClass);
                }

                return _navigationMemberItem != null && (!string.IsNullOrWhiteSpace(
                    _navigationMemberItem.GetSetting("DialogType")) || !string.IsNullOrWhiteSpace(
                    _navigationMemberItem.GetSetting("DialogKind")));
            }
        }

        // Legacy Support
        public IMenuItem Item { get; }

        public Item NavigationMemberItem => _navigationMemberItem;

        public string Title
        {
            get
            {
                if (Item != null)
                {
                    return Item.TitleKey.Localize();
                }

                if (_navigationMemberItem != null)
                {
                    return _navigationMemberItem.GetLocalizedDisplayName(_context.Storage);
                }

                return string.Empty;
            }
        }

        /// <summary>
        /// In legacy mode the tooltip is the same localized description text that Description
        /// returns.
        /// </summary>
        public string ToolTip
        {
            get
            {
                if (Item != null)
                {
                    return Item.DescriptionKey.Localize();
                }

                if (_navigationMemberItem != null)
                {
                    return _navigationMemberItem.GetLocalizedToolTip(_context.Storage);
                }

                return string.Empty;
            }
        }

        /// <summary>
        /// A legacy item with no UrlFormat gives an empty string. A navigation item is resolved by
        /// MenuHelpers.ResolveNavigationCommand, with null as the second argument.
        /// </summary>
        public string Url
        {
            get
            {
                if (Item != null)
                {
                    if (Item.UrlFormat == null)
                    {
                        return string.Empty;
                    }

                    return Item.UrlFormat.ToString();
                }

                if (_navigationMemberItem != null)
                {
                    return MenuHelpers.ResolveNavigationCommand(_navigationMemberItem, null, _context);
                }

                return string.Empty;
            }
        }

        /// <summary>
        /// Only navigation items can opt in: the UseEvvitorStyles setting must parse as boolean
        /// true, such as "true" or "True". A missing, blank or unparsable value gives false.
        /// </summary>
        public bool UseEvvitorStyles
        {
            get
            {
                if (_navigationMemberItem == null)
                {
                    return false;
                }

                const string key = "UseEvvitorStyles";

                var value = _navigationMemberItem.GetSetting(key);

                return bool.TryParse(value, out var b) && b;
            }
        }
    }
}
