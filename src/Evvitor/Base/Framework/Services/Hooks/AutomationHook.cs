/*
 * Runs the automation linked to a hook configuration item against the proxy's primary entity, and
 * returns true only when the automation may run, runs, and reports Success. Run first rejects a
 * missing context or proxy and any entity that is not an item of this hook's type. It then takes
 * the first connected automation and reads its flag for creating an info task.
 */
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using System;
using System.Globalization;
using System.Linq;
using Evvitor;

namespace Evvitor.Base.Framework.Services.Hooks
{
	///// <summary>
	///// The hook running a connected automation.
	///// </summary>
	public class AutomationHook : IServiceHook
	{
		private const string TYPE = "OTX_AUTOMATION_HOOK";

		///// <summary>
		///// The type of the configuration item.
		///// </summary>
		public virtual string ConfigurationEntityType => TYPE;

		public bool Run(Framework.Services.ContextService.IContext context, Framework.BusinessObjects.ProxyBase proxy, IEntity configurationEntity)
		{
			// The type match ignores case, and because ConfigurationEntityType is virtual, a
			// subclass can bind the hook to another configuration type.
			if (context == null || proxy == null || !(configurationEntity is IItem configurationItem) || !StringComparer.OrdinalIgnoreCase.Equals(ConfigurationEntityType, configurationItem.Type))
			{
				return false;
			}

			var automation = configurationItem.GetConnectedTargetItems("OTX_AUTOMATION", "CTX_USE_AUTOMATION").FirstOrDefault();

			if (automation == null)
			{
				return false;
			}

			var createTaskInsteadOfImmediateExecution = automation.GetAttributeValue<bool>("ATX_CREATE_INFO_TASK", CultureInfo.InvariantCulture);

			try
			{
				if (AutomationUtility.CanRunAutomation(context, automation))
				{
					var result = AutomationUtility.RunAutomation(context, automation, new AutomationRunOptions(createInfoTask: createTaskInsteadOfImmediateExecution), proxy.PrimaryEntity.YieldThis<IEntity>());

					return result.Type == FrameworkServices.Configuration.OperationResultType.Success;
				}
			}
			catch (Exception e)
			{
				// Exceptions from the permission check or the run are logged and swallowed, so Run
				// then falls through to false.
				e.LogException(0);
			}

			return false;
		}
	}
}
