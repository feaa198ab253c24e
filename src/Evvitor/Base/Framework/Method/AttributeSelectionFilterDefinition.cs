using Evvitor.Base.Framework.FrameworkServices.Configuration;

namespace Evvitor.Base.Framework.Method
{
	/// <summary>
	/// Defines the name and parameters for a selection filter.
	/// </summary>
	public class AttributeSelectionFilterDefinition : ProviderSetting<IAttributeSelectionFilter>
	{
		/// <summary>
		/// The default namespace.
		/// </summary>
		private const string NS = "Evvitor.Base.Framework.FrameworkServices";

		/// <summary>
		/// Gets the default namespace name.
		/// </summary>
		protected override string DefaultNamespace => NS;
	}
}
