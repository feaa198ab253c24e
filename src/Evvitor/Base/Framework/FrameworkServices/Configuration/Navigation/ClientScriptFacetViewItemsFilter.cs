namespace Evvitor.Base.Framework.FrameworkServices.Configuration.Navigation {
    using Evvitor.Base.Framework.Configuration;
    using Evvitor.Base.Framework.Services;

    /// <summary>
    /// A configured item filter whose items default to buttons that run client script.
    /// </summary>
    public class ClientScriptFacetViewItemsFilter : FacetViewItemsFilter {
        public ClientScriptFacetViewItemsFilter(ItemFilterSetting settings)
            : base(settings) {
        }

        /// <summary>
        /// Returns the MenuItemType that's defined by default for this class.
        /// </summary>
        protected override MenuItemType DefaultMenuItemType => MenuItemType.Button;

        /// <summary>
        /// Returns the NavigationCommand that's defined by default for this class.
        /// </summary>
        protected override NavigationCommand DefaultNavigationCommand => NavigationCommand.ClientScript;
    }
}
