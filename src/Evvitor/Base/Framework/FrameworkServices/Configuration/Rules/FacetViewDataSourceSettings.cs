/*
 * Selects which IFacetViewDataSource implementation a facet view uses, defaulting to
 * ElementsDataSource when none is configured and resolving bare type names against the
 * BusinessObjects namespace.
 */
namespace Evvitor.Base.Framework.FrameworkServices.Configuration.Rules
{
    public class FacetViewDataSourceSettings : ProviderSetting<IFacetViewDataSource>
    {
        private const string NS = "Evvitor.Base.Framework.FrameworkServices.BusinessObjects";
        public FacetViewDataSourceSettings()
        {
            this.FallbackImplementationType = typeof(FrameworkServices.BusinessObjects.ElementsDataSource);
        }

        protected override string DefaultNamespace
        {
            get
            {
                return NS;
            }
        }

    }
}
