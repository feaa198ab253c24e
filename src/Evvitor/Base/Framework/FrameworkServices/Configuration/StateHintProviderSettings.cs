using System.Diagnostics;

namespace Evvitor.Base.Framework.FrameworkServices.Configuration
{
	/// <summary>
	/// Represents a provider setting for state hint providers.
	/// </summary>
	[DebuggerDisplay("{DebuggerDisplay,nq}")]
	public class StateHintProviderSettings : ProviderSetting<IStateHintProvider>
	{
		/// <summary>
		/// Provides the default namespace for type resolution.
		/// </summary>
		private const string NS = "Evvitor.Base.Framework.BehaviourProviders.ReleaseCycle.StateHints";

		/// <summary>
		/// Gets the name of the provider.
		/// </summary>
		public string Name => Implementation;

		/// <summary>
		/// Gets the default namespace of type resolution.
		/// </summary>
		protected override string DefaultNamespace => NS;

		/// <summary>
		/// Falls back to an empty string so the debugger shows a blank entry instead of "null" when
		/// no implementation is configured.
		/// </summary>
		private string DebuggerDisplay => Name ?? "";
	}
}
