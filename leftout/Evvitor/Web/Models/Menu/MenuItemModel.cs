/*
 * Presents one menu entry to views from either of two sources: an IMenuItem, or a navigation Item
 * with its filters, controller context and context. Each property checks the IMenuItem first, then
 * the navigation item. If neither is set it falls back to an empty string, false, "None" or an
 * empty list. Navigation values mostly come from named settings read through GetSetting, with
 * display text localized by MenuHelpers. Children wraps child entries in new models of the same
 * kind, so a whole menu tree can be walked through this one type.
 */
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.Mvc;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Navigation;
using Evvitor.Base.Framework.Services.ContextService;
using Evvitor.Base.WebUtilities;
using Evvitor.Web.Helpers;
using Evvitor.Web.Interfaces;

namespace Evvitor.Web.Models.Menu
{
  public class MenuItemModel
  {
    private readonly IContext _context;
    private readonly ControllerContext _controllerContext;
    /// <summary>
    /// The navigation constructor replaces a missing set with an empty one, so it is never null
    /// there; the IMenuItem constructor leaves it null, and only navigation branches read it.
    /// </summary>
    private readonly HashSet<string> _filters;
    private readonly Item _navigationMemberItem;

    /// <summary>
    /// The navigation item stays null, so every property takes its IMenuItem branch.
    /// </summary>
    public MenuItemModel(IMenuItem item)
    {
      Item = item;
    }

    
    /// <summary>
    /// Item stays null here, so every property reads from the navigation item instead.
    /// </summary>
    public MenuItemModel(ControllerContext controllerContext, Item item, HashSet<string> filters, IContext context)
    {
      _navigationMemberItem = item;
      _filters = filters ?? new HashSet<string>();
      _controllerContext = controllerContext;
      _context = context;
    }

    public string AccessKey
    {
      get
      {
        if (Item != null) // IMenuItem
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
    /// Only navigation items carry this setting; an IMenuItem always yields an empty string.
    /// </summary>
    public string ActionImplementation
    {
      get
      {
        if (Item != null) // IMenuItem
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
				if (Item != null) // IMenuItem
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
				if (Item != null) // IMenuItem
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

    public IEnumerable<MenuItemModel> Children
    {
      get
      {
        if (Item != null) // IMenuItem
        {
          // Each child is wrapped in a new model and the result is materialized, so every read of
          // Children builds a fresh list.
          return LinqUtility.CheckNull(Item.Children).Select(i => new MenuItemModel(i)).ToList();
        }

        if (_navigationMemberItem != null)
        {
          // Children are filtered by the context and the shared filter set, then passed to
          // Navigation.GetMenuItems with the parent's location; each result keeps the same
          // controller context, filters and context, so grandchildren resolve the same way.
          return
            Navigation.GetMenuItems(_navigationMemberItem.GetFilteredChildren(_context, _filters), _navigationMemberItem.Location, _filters, _context).Select(
              i => new MenuItemModel(_controllerContext, i, _filters, _context)).ToList();
        }

        return Enumerable.Empty<MenuItemModel>().ToList();
      }
    }

    public string ConfirmScript
    {
      get
      {
        if (Item != null) // IMenuItem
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
        if (Item != null) // IMenuItem
        {
          return Item.DescriptionKey.Localize();
        }

        if (_navigationMemberItem != null)
        {
          return MenuHelpers.GetLocalizedDescription(_navigationMemberItem);
        }

        return string.Empty;
      }
    }

    /// <summary>
    /// Gives "None" unless IsDialog is true. A dialog IMenuItem always gives "Default". A
    /// navigation item returns its DialogKind setting when set, otherwise "Default"; for example
    /// DialogType "Modal" with no DialogKind gives "Default".
    /// </summary>
    public string DialogKind
    {
      get
      {
        if (IsDialog)
        {
          if (Item != null && !string.IsNullOrWhiteSpace(Item.DialogCssClass)) // IMenuItem
          {
            return "Default";
          }

          if (_navigationMemberItem != null && (!string.IsNullOrWhiteSpace(_navigationMemberItem.GetSetting("DialogType")) || !string.IsNullOrWhiteSpace(_navigationMemberItem.GetSetting("DialogKind"))))
          {
            string dialogType = _navigationMemberItem.GetSetting("DialogKind");
		        if (!string.IsNullOrWhiteSpace(dialogType))
		        {
			        return dialogType;
		        }

		        return "Default";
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
    /// Item does not have the SelectionItemFilter when it is an IMenuItem
    /// </summary>
    public bool HasSelectionItemFilter
    {
      get
      {
        if (Item != null) // IMenuItem
        {
          return false;
        }

        if (_navigationMemberItem != null)
        {
          return _navigationMemberItem.SelectionItemFilter != null;
        }

        return false;
      }
    }

    public string IdString
    {
      get
      {
        if (Item != null) // IMenuItem
        {
          // The "N" format writes the Guid as 32 hex digits without hyphens; navigation items use
          // their CompoundId instead.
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
    /// Gets IMenuItem
    /// </summary>
    public IMenuItem Item { get; }

    /// <summary>
    /// An IMenuItem is a dialog when its dialog CSS class is non-blank; a navigation item is one
    /// when either its DialogType or DialogKind setting is non-blank.
    /// </summary>
    public bool IsDialog
    {
      get
      {
        if (Item != null) // IMenuItem
        {
          return !string.IsNullOrWhiteSpace(Item.DialogCssClass);
        }

        if (_navigationMemberItem != null)
        {
          return !string.IsNullOrWhiteSpace(_navigationMemberItem.GetSetting("DialogType")) || !string.IsNullOrWhiteSpace(_navigationMemberItem.GetSetting("DialogKind"));
        }

        return false;
      }
    }

    /// <summary>
    /// Gets the navigation member item
    /// </summary>
    public Item NavigationMemberItem
    {
      get { return _navigationMemberItem; }
    }

    public string Title
    {
      get
      {
        if (Item != null) // IMenuItem
        {
          return Item.TitleKey.Localize();
        }

        if (_navigationMemberItem != null)
        {
          return MenuHelpers.GetLocalizedDisplayName(_navigationMemberItem);
        }

        return string.Empty;
      }
    }

    public string ToolTip
    {
      get
      {
        if (Item != null) // IMenuItem
        {
          // Reuses DescriptionKey, so for an IMenuItem the tool tip matches Description.
          return Item.DescriptionKey.Localize();
        }

        if (_navigationMemberItem != null)
        {
          return MenuHelpers.GetLocalizedToolTip(_navigationMemberItem);
        }

        return string.Empty;
      }
    }

		public string Url
		{
			get
			{
				if (Item != null) // IMenuItem
				{
					// A missing format yields an empty URL rather than a null one.
					if (Item.UrlFormat == null)
					{
						return string.Empty;
					}

					return Item.UrlFormat.ToString();
				}

				if (_navigationMemberItem != null)
				{
					// Navigation URLs are resolved by MenuHelpers, with null passed as the second
					// argument.
					return MenuHelpers.ResolveNavigationCommand(_navigationMemberItem, null, _context);
				}

				return string.Empty;
			}
		}

    public bool UseEvvitorStyles
    {
	    get
	    {
		    if (_navigationMemberItem != null)
		    {
			    // Only navigation items can opt in; a missing or unparsable setting such as "yes"
			    // gives false, and "True" or "true" gives true.
			    return bool.TryParse(_navigationMemberItem.GetSetting("UseEvvitorStyles"), out bool useEvvitorStyles) && useEvvitorStyles;
		    }

		    return false;
	    }
    }
  }
}
