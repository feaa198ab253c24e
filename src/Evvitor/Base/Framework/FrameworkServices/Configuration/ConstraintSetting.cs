/*
 * Describes a release-cycle transition constraint provider, passing the Constraints namespace to
 * ProviderSetting as its DefaultNamespace.
 */
using Evvitor.Base.Framework.BehaviourProviders.ReleaseCycle;

namespace Evvitor.Base.Framework.FrameworkServices.Configuration {
	public class ConstraintSetting : ProviderSetting<TransitionConstraintBase> {
		private const string NS = "Evvitor.Base.Framework.BehaviourProviders.ReleaseCycle.Constraints";

		protected override string DefaultNamespace => NS;
	}
}
