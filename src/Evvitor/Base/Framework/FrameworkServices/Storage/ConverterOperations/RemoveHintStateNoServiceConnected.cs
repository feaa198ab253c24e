/*
 * Clears two specific state-hint values from every diagram, but only when the current context
 * lacks valid web jobs settings. The context comes from the service locator, and without one the
 * operation returns false. Matching diagrams get their state-hint attribute set through a null
 * value factory. The operation returns true whenever a context exists, even if nothing was changed
 * or the settings were valid.
 */
using System;
using System.Globalization;
using System.Linq;
using Evvitor.Base.Framework;
using Evvitor.Base.Framework.FrameworkServices.Configuration.StorageConverter;
using Evvitor.Base.Framework.FrameworkServices.Services;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Services.ContextService;
using Evvitor.Base.Framework.Utilities;

namespace Evvitor.Base.Framework.FrameworkServices.Storage.ConverterOperations
{
	//Evvitor.Base.Framework.FrameworkServices.Storage.ConverterOperations.RemoveHintStateNoServiceConnected
	internal class RemoveHintStateNoServiceConnected : CustomStorageOperationBase
	{
		public override bool Run(IStorage storage, ConverterOptions options)
		{
			IContext context = ServiceLocator.Current.GetService<IContextService>()?.Current;
			if (context == null)
			{
				return false;
			}
			if (!ExternalSystemUtility.HasValidWebJobsSettings(context))
			{
				// Each diagram's state hint is read with the invariant culture, up to twice, once
				// for each accepted value.
				foreach (IEntity item in from x in storage.GetAllDiagrams()
					where StorageUtility.GetAttributeValue<string>(x, "application/x-attribute.state-hint", CultureInfo.InvariantCulture) == "StateHint.InEffectStateHintProvider.ReleasedSiblingWithPendingInEffectChangeFound" || StorageUtility.GetAttributeValue<string>(x, "application/x-attribute.state-hint", CultureInfo.InvariantCulture) == "StateHint.ReleasedStateHintProvider.NoInEffectSiblingFoundAndInEffectChangePending"
					select x)
				{
					StorageUtility.SetAttributeValue(item, "application/x-attribute.state-hint", (Func<CultureInfo, object>)null);
				}
			}
			return true;
		}
	}
}
