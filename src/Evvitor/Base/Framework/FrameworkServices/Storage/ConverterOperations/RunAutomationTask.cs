using System;
using System.Collections.Generic;
using Evvitor;
using Evvitor.Base.Framework.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.StorageConverter;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Services.ContextService;

namespace Evvitor.Base.Framework.FrameworkServices.Storage.ConverterOperations
{
	/// <summary>
	/// Runs the automation named by the "AutomationKey" setting, either on a single entity or with
	/// no entity list.
	/// </summary>
	public class RunAutomationTask : CustomOperationBase
	{
		#region Fields

		private readonly IEntity _automationEntity;
		private readonly IContext _context;
		#endregion

		#region Constructor

		#endregion
		public RunAutomationTask(IContext context, OperationSetting settings)
		{
			_context = context;

			string automationKey = settings.TryGetValue("AutomationKey", out var schemaSetting) ? schemaSetting.Value : string.Empty;

			// The automation is resolved once at construction; a missing key passes an empty
			// string to LoadByOriginKey.
			_automationEntity = context.Storage.LoadByOriginKey<IEntity>(automationKey);
		}



		#region Methods

		#region Overriden

		/// <summary>
		/// Entry method called from ConverterTask working on a single IEntitgy.
		/// </summary>
		/// <param name="entity">The entity to run the job for.</param>
		/// <param name="options">The converter options</param>
		public override bool Run(IEntity entity, ConverterOptions options)
		{
			var result = AutomationUtility.RunAutomation(_context, _automationEntity, new AutomationRunOptions(false, true), entity.YieldThis());
			// Any result type other than Success counts as failure.
			return result.Type == OperationResultType.Success;
		}

		/// <summary>
		/// Entry method called from ConverterTask working on all entities in an IStorage.
		/// </summary>
		public override bool Run(IStorage storage, ConverterOptions options)
		{
			// Null entities are passed on, so the automation receives no entity list of its own.
			var result = AutomationUtility.RunAutomation(_context, _automationEntity, new AutomationRunOptions(false, true), (IEnumerable<IEntity>)null);
			return result.Type == OperationResultType.Success;
		}
		#endregion

		#endregion
	}
}
