using System;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.FrameworkServices.Storage.ApplicationLayer;
using Evvitor.Base.Framework.Method;

namespace Evvitor.Base.Framework.FrameworkServices.Configuration.StorageConverter
{
	/// <summary>Base class for all single entity converter</summary>
	public abstract class CustomEntityOperationBase : CustomOperationBase
	{
		/// <summary>just throw an exception. Entity converters should not be ran on whole storage</summary>
		public sealed override bool Run(IStorage context, ConverterOptions options)
		{
			// Entity operations work on single entities, so they can never run on a whole storage.
			throw new NotSupportedException("This operation is not supported on storage (root) level.");
		}
	}
}
