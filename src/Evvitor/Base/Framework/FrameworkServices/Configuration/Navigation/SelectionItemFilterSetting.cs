/*
 * Setting that selects an ISelectionItemFilter implementation, supplying this navigation namespace
 * as its default namespace.
 */
using Evvitor.Base.Framework.FrameworkServices.Services;

namespace Evvitor.Base.Framework.FrameworkServices.Configuration.Navigation
{
    public class SelectionItemFilterSetting : ProviderSetting<ISelectionItemFilter>
    {
        private const string NS = "Evvitor.Base.Framework.FrameworkServices.Configuration.Navigation";

        protected override string DefaultNamespace => NS;
    }
}
