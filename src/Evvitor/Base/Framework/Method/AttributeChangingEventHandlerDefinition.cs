using Evvitor.Base.Framework.FrameworkServices.Configuration;

namespace Evvitor.Base.Framework.Method
{
	/// <summary>
	/// Defines the name and parameters for an <see cref="IAttributeChangingEventHandler"/>.
	/// </summary>
	public class AttributeChangingEventHandlerDefinition : ProviderSetting<IAttributeChangingEventHandler>
	{
		/// <summary>
		/// The default namespace for the event handlers.
		/// </summary>
		private const string NS = "Evvitor.Base.Framework.FrameworkServices";

		/// <summary>
		/// Gets the default namespace name.
		/// </summary>
		protected override string DefaultNamespace => NS;
	}
}
