/*
 * Offers a single copy-as-new-element toolbar button, and only for a SubProcessDiagram element
 * when the CopyingOfVersions feature is active. In every other case, including a null item or
 * selection, it returns an empty sequence. The element is looked up by version key when there is
 * one, otherwise by context key. If the facet type has a hierarchical view, the button opens a
 * dialog on that view that carries the copy action. If not, the button runs the action directly.
 */
namespace Evvitor.Base.Framework.FrameworkServices.Configuration.Navigation {
    using Rules;
    using Storage;
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using BusinessObjects;
    using Framework.Configuration;
    using Framework.Services;
    using Services;
    using Utilities;
    using Framework.Services;

    public class CopyAsNewElementSelectionItemFilter : ISelectionItemFilter {

        public IEnumerable<Item> Filter(Item item, FacetViewSelection selection) {
            if (item == null) {
                return Enumerable.Empty<Item>();
            }

            if (selection == null) {
                return Enumerable.Empty<Item>();
            }

            ContextToken token = selection.Token;
            // The comparison with true also covers a null token or context, so both give an empty
            // result.
            if (token?.Context?.ActivatedFeatures.Contains("CopyingOfVersions") != true) {
                return Enumerable.Empty<Item>();
            }

            // VersionKey takes precedence, so a version selection copies that version rather than
            // the context element.
            var proxy = selection.FacetView.DataSource.GetProxy(selection.Token, selection.VersionKey ?? selection.ContextKey);
            if (proxy == null) {
                return Enumerable.Empty<Item>();
            }

            // The name check is exact and case-sensitive.
            if (proxy.ElementType.Name != "SubProcessDiagram") {
                return Enumerable.Empty<Item>();
            }

            FacetView facetView = null;
            bool isHierarchical = false;
            // isHierarchical decides below which button shape is returned; without a hierarchical
            // view the dialog fields are never used.
            if (proxy.FacetType.HierarchicalView != null) {
                isHierarchical = true;
                facetView = proxy.FacetType.HierarchicalView;
            }
            else {
                facetView = proxy.FacetType.DefaultAtomicFacetView;
            }

            // The localized label acts as a format string whose placeholder is filled with the
            // element type's localized name; the tooltip uses the same key with the ToolTip
            // variant.
            var displayName = string.Format(
                FrameworkServicesLocalizationUtility.GetLocalizedDisplayName(
                    FrameworkServicesLocalizationUtility.AsLocalizable("Navigation.Toolbar.CopyAsNewElement"),
                    selection.Token.Context.Storage, null, CultureVariant.Standard, null),
                FrameworkServicesLocalizationUtility.GetLocalizedDisplayName(
                    proxy.ElementType,
                    selection.Token.Context.Storage, null, CultureVariant.Standard, null));
            var toolTip = FrameworkServicesLocalizationUtility.GetLocalizedDisplayName(
                FrameworkServicesLocalizationUtility.AsLocalizable("Navigation.Toolbar.CopyAsNewElement"),
                selection.Token.Context.Storage, null, CultureVariant.ToolTip, null);

            // The dialog variant is built first and is replaced at the next step when there is no
            // hierarchical view; both variants share the key, label and tooltip.
            Item copyAsNewElementItem = new Item {
                Key = $"CopyAsNewElement_{proxy.ElementType.Name}",
                DisplayName = displayName,
                ToolTip = toolTip,
                Location = MenuItemLocation.Toolbar,
                Type = MenuItemType.Button,
                Command = NavigationCommand.Dialog,
                Settings = {
                    new KeyValueSetting { Name = "Facet", Value = proxy.FacetType.Name },
                    new KeyValueSetting { Name = "FacetView", Value = facetView.Key },
                    new KeyValueSetting { Name = "FacetViewBase", Value = facetView.Type.ToString() },
                    new KeyValueSetting { Name = "ActionImplementation", Value = "CopyVersionAsNewElementAction" },
                    new KeyValueSetting { Name = "ActionKey", Value = "CopyVersionAsNewElementAction" }
                }
            };

            // The direct-action variant carries only the action settings, with no facet or view
            // settings.
            if (!isHierarchical) {
                copyAsNewElementItem = new Item {
                    Key = $"CopyAsNewElement_{proxy.ElementType.Name}",
                    DisplayName = displayName,
                    ToolTip = toolTip,
                    Location = MenuItemLocation.Toolbar,
                    Type = MenuItemType.Button,
                    Command = NavigationCommand.Action,
                    Settings = {
                        new KeyValueSetting { Name = "ActionImplementation", Value = "CopyVersionAsNewElementAction" },
                        new KeyValueSetting { Name = "ActionKey", Value = "CopyVersionAsNewElementAction" }
                    }
                };
            }

            return copyAsNewElementItem.YieldThis();
        }
    }
}
