/*
 * Expands a navigation item into one child per proxy that a configured facet view returns. The
 * constructor reads the facet, facet view, format strings, a grouping element type and an ordering
 * flag from the setting. Filter looks up that facet and view on the current context, fetches the
 * proxies, and formats each into a link item. When a grouping type is set and the view's only
 * top-level proxy is the structure's root element of that type, its children are listed instead,
 * hiding that root.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Evvitor.Base.Framework.Configuration;
using Evvitor.Base.Framework.FrameworkServices.BusinessObjects;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Services;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Serialization;
using Evvitor.Base.Framework.Services;
using Evvitor.Base.Framework.Services.ContextService;

namespace Evvitor.Base.Framework.FrameworkServices.Configuration.Navigation
{
    [NonSerializable]
    public class FacetViewItemsFilter : IItemFilter
    {
        private readonly IContext _context;
        private readonly IContextService _contextService;
        private readonly string _descFormat;
        private readonly string _facetName;
        private readonly string _facetViewName;
        private readonly string _groupingElementType;
        private readonly bool _orderByTitleFormat;
        private readonly string _titleFormat;
        private readonly string _urlFormat;

        public FacetViewItemsFilter(ItemFilterSetting settings)
        {
            _contextService = ServiceLocator.Current.GetService<IContextService>();
            _context = _contextService?.Current;
            // Without a context, settings or rule set, every configured field stays null or false.
            if (_context == null || settings == null || _context.RuleSet == null)
            {
                return;
            }

            _facetName = settings.TryGetValue("Facet", out var value) ? value.Value : null;
            _facetViewName = settings.TryGetValue("FacetView", out value) ? value.Value : null;
            _titleFormat = settings.TryGetValue("TitleFormat", out value) ? value.Value : null;
            _descFormat = settings.TryGetValue("DescriptionFormat", out value) ? value.Value : null;
            _urlFormat = settings.TryGetValue("UrlFormat", out value) ? value.Value : null;
            _groupingElementType = settings.TryGetValue("GroupingElementType", out value) ? value.Value : null;
            // Ordering stays off unless the value parses as a boolean true.
            if (settings.TryGetValue("OrderByTitleFormat", out value) &&
                bool.TryParse(value.Value, out var b))
            {
                _orderByTitleFormat = b;
            }
        }

        /// <summary>
        /// Subclasses can override these defaults to change the kind of item and command produced.
        /// </summary>
        protected virtual MenuItemType DefaultMenuItemType => MenuItemType.LinkTile;

        protected virtual NavigationCommand DefaultNavigationCommand => NavigationCommand.NavigateFromFilterItem;

        /// <summary>
        /// Requires a context from the constructor. If the facet or facet view is not found, the
        /// item's own ordered children are returned unchanged.
        /// </summary>
        public virtual IEnumerable<Item> Filter(Item item)
        {
            if (!_context.Facets.TryGetValue(_facetName, out Facet facet) ||
                !facet.Type.FacetViews.TryGetValue(_facetViewName, out var facetView))
            {
                return item.OrderedChildren;
            }

            var dataSource = facetView.DataSource;
            var contextToken = new ContextToken(_context, _contextService.CurrentRole,
                _context.Storage.CurrentUserEntity, facet, facetView);
            // A null parent asks the data source for top-level proxies.
            var proxies = dataSource.GetProxies(contextToken, null);

            // Grouping element logic
            // If we want to hide a typed root element item from the navigation plugin we look
            // for a typed root element item in the structure
            if (!string.IsNullOrWhiteSpace(_groupingElementType) &&
                facetView.IsHierarchical &&
                facetView.FacetType.OrderedHierarchicalElementRelationTypes.IsNotEmpty() &&
                facetView.Structure != null &&
                facetView.Structure.Nodes.IsNotEmpty() &&
                facetView.Structure.Nodes.First() is RootElementNode node &&
                proxies.Count() == 1 && proxies.First().OriginKey.Equals(node.EntityKey) &&
                proxies.First().ElementType.Name.Equals(_groupingElementType)) 
            {
                // Replaces the single root proxy with its children, so the root element itself
                // never appears as an item.
                proxies = dataSource.GetProxies(contextToken, proxies.First());
            }

            var items = proxies.Select(p =>
            {
                string description =
                    FormatUtility.Format(p, _descFormat, null);
                // The title, description (also used as the tooltip) and Url are each produced by
                // FormatUtility.Format from this proxy's format string. Each child takes the
                // parent's thumbnail and records the parent.
                var i = new Item
                {
                    DisplayName = FormatUtility.Format(p, _titleFormat, null),
                    Description = description,
                    ToolTip = description,
                    Key = p.Id,
                    Proxy = p,
                    Command = DefaultNavigationCommand,
                    Location = MenuItemLocation.Inherit,
                    Type = DefaultMenuItemType,
                    Thumbnail = item.Thumbnail,
                    Parent = item
                };
                i.Settings.Add(new KeyValueSetting
                {
                    Name = "Url",
                    Value = FormatUtility.Format(p, _urlFormat, null)
                });
                return i;
            });

            // The result remains a deferred query, so the proxies are formatted again on each
            // enumeration.
            if (_orderByTitleFormat)
                items = items.OrderBy(p => p.DisplayName);

            return items;
        }
    }
}
