using Evvitor.Base.Framework.BusinessObjects;
using Evvitor.Base.Framework.Services.ContextService;

namespace Evvitor.Base.Framework.Services.Hooks
{
	/// <summary>
	/// A hook that runs when an event of a proxy occurs, as configured by the configuration items
	/// whose type is ConfigurationEntityType (see ServiceHookUtility.RunServiceHooks).
	/// </summary>
	public interface IServiceHook
	{
		/// <summary>
		/// Type of the configuration items that set up this hook.
		/// </summary>
		string ConfigurationEntityType { get; }

		/// <summary>
		/// Runs the hook for a proxy as one configuration item says; true when it did its work.
		/// </summary>
		bool Run(IContext context, ProxyBase proxy, IEntity configurationEntity);
	}
}
