/*
 * Turns one configured setting item into toolbar buttons for the current selection. Filter
 * resolves the item's SettingKey to a stored item, loads its proxy, then reads the child proxies
 * through that facet type's default atomic view under a new context token. It keeps only entries
 * with navigation enabled whose facet and element type restrictions match the selection. Each kept
 * entry becomes a hook-execution button or an open-dialog button, chosen by its primary entity
 * type name, and entries of any other type produce nothing. Because Filter is an iterator, none of
 * this loading runs until the result is enumerated.
 */
namespace Evvitor.Base.Framework.FrameworkServices.Configuration.Navigation {
    using Rules;
    using Storage;
    using BusinessObjects;
    using Framework.BusinessObjects;
    using Framework.Configuration;
    using Framework.Services;
    using Evvitor.Base.Framework.FrameworkServices.Utilities;
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Linq;
    
    public class ConfigNavigationSelectionItemFilter : ISelectionItemFilter {
        public IEnumerable<Item> Filter(Item item, FacetViewSelection selection) {
            // Copies the token, context key, variant key and route data and leaves the rest null;
            // it is used only to load the proxy of the element currently in context.
            var contextSelection = new FacetViewSelection(selection.Token, selection.ContextKey, null, selection.VariantKey, null, null, selection.RouteData);
            // Takes the first setting named SettingKey, ignoring case; when there is none, the key
            // passed to the load is null.
            var reference = selection.Token.Context.Storage.LoadByOriginKey<IItem>(item.Settings.FirstOrDefault(i => i.Name.Equals("SettingKey", StringComparison.OrdinalIgnoreCase))?.Value);

            // A missing stored item ends the sequence with no buttons.
            if (reference == null) yield break;

            var settingProxy = ProxyBase.Get(selection.Token.Context, reference);
            if (settingProxy == null) yield break;

            var currentProxy = selection.Token.FacetView.DataSource.GetProxy(contextSelection);

            // The new token targets the setting's facet type and its default atomic view, but
            // keeps the caller's role, user and cancellation token.
            var navigationContextToken = ContextToken.CreateContextToken(
                selection.Token.Context.Rules.Facets[settingProxy.FacetType.Name],
                selection.Token.Context,
                selection.Token.Role,
                selection.Token.User,
                settingProxy.FacetType.DefaultAtomicFacetView,
                selection.Token.CancellationToken);

            var proxies = settingProxy.FacetType.DefaultAtomicFacetView.DataSource.GetProxies(navigationContextToken, settingProxy);

            foreach (var proxy in proxies) {
                // An entry must have ATX_NAVIGATION_ENABLED set to true to become a button.
                var navigationEnabled = proxy.PrimaryEntity.GetAttributeValue<bool>("ATX_NAVIGATION_ENABLED", CultureInfo.InvariantCulture);

                if (!navigationEnabled) continue;

                var validForFacet = proxy.PrimaryEntity.GetAttributeValue<string>("ATX_VALID_FOR_FACET", CultureInfo.InvariantCulture);

                // An empty facet restriction matches every facet; otherwise the current facet type
                // name must match exactly, case included.
                if (!string.IsNullOrWhiteSpace(validForFacet) && !selection.Token.Facet.Type.Name.Equals(validForFacet)) continue;

                var validForType = proxy.PrimaryEntity.GetAttributeValue<string>("ATX_VALID_FOR_ELEMENT_TYPE", CultureInfo.InvariantCulture);

                if (!string.IsNullOrWhiteSpace(validForType)) {

                    // When the current element type is unknown, because there is no proxy or it
                    // has no element type, the type restriction is not applied and the entry is
                    // kept.
                    if (currentProxy?.ElementType != null && !currentProxy.ElementType.Name.Equals(validForType))  continue;

                }

                Item hookItem;
                // The hook type is tested first; an entry matching neither type is skipped
                // silently.
                if (TryGetApplicationHookItem(proxy, out hookItem)) {
                    yield return hookItem;
                }
                else {
                    Item dialogItem;
                    if (TryGetOpenDialogItem(proxy, selection, out dialogItem)) {
                        yield return dialogItem;
                    }
                }
            }
        }

        private bool TryGetApplicationHookItem(ProxyBase settingNav, out Item hookItem) {
            hookItem = null;

            // The type name is compared ignoring case; any other type leaves hookItem null and
            // returns false.
            if (!"OTX_NAVIGATION_EXECUTE_HOOK_BUTTON".Equals(settingNav.PrimaryEntityType.Name, StringComparison.OrdinalIgnoreCase))
                return false;

            // The Url keeps its braced placeholders as they are and appends the proxy Id with a
            // .json suffix, so Id 42 ends in RunHooksOnNavigation/42.json; BlockUI reuses the
            // display name.
            hookItem = new Item {
                Key = $"ExecuteHook_{settingNav.Id}",
                DisplayName = settingNav.PrimaryEntity.GetAttributeValueForDisplay("AT_NAME", ExternalServices.GetDataCulture()),
                Description = settingNav.PrimaryEntity.GetAttributeValueForDisplay("AT_DESC", ExternalServices.GetDataCulture()),
                Location = MenuItemLocation.Toolbar,
                Type = MenuItemType.Button,
                Command = NavigationCommand.ExecuteUrl,
                Settings =
                {
                    new KeyValueSetting { Name = "Url", Value = "~/{storagecollection}/{tenant}/{data}/{lcid}/Menu/RunHooksOnNavigation/" + settingNav.Id + ".json"},
                    new KeyValueSetting { Name = "BlockUI", Value = settingNav.PrimaryEntity.GetAttributeValueForDisplay("AT_NAME", ExternalServices.GetDataCulture())},
                }
            };

            return hookItem != null;
        }

        private bool TryGetOpenDialogItem(ProxyBase settingNav, FacetViewSelection selection, out Item dialogItem) {
            dialogItem = null;

            if (!"OTX_NAVIGATION_OPEN_DIALOG_BUTTON".Equals(settingNav.PrimaryEntityType.Name, StringComparison.OrdinalIgnoreCase))
                return false;

            var url = settingNav.PrimaryEntity.GetAttributeValue<string>("ATX_URL", CultureInfo.InvariantCulture);
            // This attribute is read with a null culture, while ATX_URL is read with the invariant
            // culture.
            var useEvvitorStyles = settingNav.PrimaryEntity.GetAttributeValue<bool>("application/x-attribute.use-evvitor-styles", null);
            // A blank ATX_URL yields no button even when the type matched.
            if (string.IsNullOrWhiteSpace(url))
                return false;

            // The raw URL goes through selection.Format before it is stored in the button.
            url = selection.Format(url);
            // UseEvvitorStyles is written through string interpolation, so the stored value is the
            // bool's text form, True or False.
            dialogItem = new Item {
                Key = $"CloseDialog_{settingNav.Id}",
                DisplayName = settingNav.PrimaryEntity.GetAttributeValueForDisplay("AT_NAME", ExternalServices.GetDataCulture()),
                Description = settingNav.PrimaryEntity.GetAttributeValueForDisplay("AT_DESC", ExternalServices.GetDataCulture()),
                Location = MenuItemLocation.Toolbar,
                Type = MenuItemType.Button,
                Command = NavigationCommand.CloseDialog,
                Settings =
                {
                    new KeyValueSetting ("Url", url ),
                    new KeyValueSetting ("UseEvvitorStyles", $"{useEvvitorStyles}" ),
                }
            };

            return dialogItem != null;
        }
    }
}
