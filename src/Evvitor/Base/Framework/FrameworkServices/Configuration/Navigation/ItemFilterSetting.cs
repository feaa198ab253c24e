/*
 * Setting that selects an IItemFilter implementation. FacetViewItemsFilter reads its named values,
 * and it supplies this navigation namespace as the default.
 */
using Evvitor.Base.Framework.FrameworkServices.Services;

namespace Evvitor.Base.Framework.FrameworkServices.Configuration.Navigation
{
    public class ItemFilterSetting : ProviderSetting<IItemFilter>
    {
        private const string NS = "Evvitor.Base.Framework.FrameworkServices.Configuration.Navigation";

        protected override string DefaultNamespace => NS;
    }
}
