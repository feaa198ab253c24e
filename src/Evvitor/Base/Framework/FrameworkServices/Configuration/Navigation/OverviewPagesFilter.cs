/*
 * Lists overview pages from the configured facet view, hiding disabled ones. It then appends a
 * button for adding a new page, followed by the item's own configured children.
 */
using System.Collections.Generic;
using System.Linq;
using Evvitor.Base.Framework.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.Services;
using Evvitor.Base.Framework.Utilities;

namespace Evvitor.Base.Framework.FrameworkServices.Configuration.Navigation
{
    public class OverviewPagesFilter : FacetViewItemsFilter
    {
        public OverviewPagesFilter(ItemFilterSetting settings) : base(settings)
        {
        }

        public override IEnumerable<Item> Filter(Item item)
        {
            // The cast to bool? keeps pages whose ATX_OVERVIEW_PAGE_DISABLED attribute is missing,
            // non-boolean or false; only true hides a page.
            var pages = new List<Item>(base.Filter(item).Where(i => i.Proxy.GetAttributeValue("ATX_OVERVIEW_PAGE_DISABLED") as bool? != true)).ToList();

            // The add button carries an Administrator role filter and the OverviewPages and editor
            // filter keys.
            var createPageItem = new Item
            {
                Command = NavigationCommand.ClientScript,
                Key = "AddNewOverviewPage",
                Location = MenuItemLocation.Inherit,
                TextKey = "Navigation.AddNewOverviewPage",
                Type = MenuItemType.Button,
                RoleFilters = new SyncableLinkedList<RoleFilter>
                {
                    new RoleFilter
                    {
                        Role = Role.Administrator
                    }
                },
                Filters = new HashSet<Filter>
                {
                    new Filter
                    {
                        Key = "OverviewPages"
                    },
                    new Filter
                    {
                        Key = "editor"
                    }
                }
            };
            // With the ClientScript command, this Url value holds the script the button runs.
            createPageItem.Settings.Add(new KeyValueSetting
            {
                Name = "Url",
                Value = "PZ.Sy.BasePlugin.FacetApp.toggleInsertTextbox(this, 'OverviewPages', 'SingleColumnTree', 'OverviewPage', '88A9F32F-35CD-4B8B-9916-BF577E470755');"
            });
            pages.Add(createPageItem);
            pages.AddRange(item.OrderedChildren);

            return pages;
        }
    }
}
