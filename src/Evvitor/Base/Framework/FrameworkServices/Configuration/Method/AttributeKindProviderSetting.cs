using Evvitor.Base.Framework.Method;

namespace Evvitor.Base.Framework.FrameworkServices.Configuration.Method
{
#pragma warning disable 1591
    /// <summary>
    /// The container holding the different settings for the arguments specified in the attribute <see role="cref" cref="IAttributeKindProvider"/>
    /// </summary>
    public class AttributeKindProviderSetting : ProviderSetting<IAttributeKindProvider>
    {
        /// <summary>
        /// Default namespace in which attribute kind providers are looked up when a setting names
        /// an implementation without qualifying it.
        /// </summary>
        const string NS = "Evvitor.Base.Framework.FrameworkServices.AttributeKindProviders";

        /// <summary>
        /// The default namespace to be searched
        /// </summary>
        protected override string DefaultNamespace
        {
            get { return NS; }
        }

    }
#pragma warning restore 1591
}
