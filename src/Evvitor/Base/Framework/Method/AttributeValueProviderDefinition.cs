using Evvitor.Base.Framework.FrameworkServices.Configuration;

namespace Evvitor.Base.Framework.Method
{
	/// <summary>
	/// Defines the name and parameters for a value provider.
	/// </summary>
	public class AttributeValueProviderDefinition : ProviderSetting<IAttributeValueProvider>
	{
		/// <summary>
		/// The default namespace.
		/// </summary>
		private const string NS = "Evvitor.Base.Framework.Method.ValueProviders";

		/// <summary>
		/// Gets the default namespace name.
		/// </summary>
		protected override string DefaultNamespace => NS;
	}
}
