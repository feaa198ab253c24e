/*
 * Refreshes plain-text values of searchable attributes by executing an
 * UpdatePlainTextValueCommand. This happens only when the storage supports
 * IUpdatePlainTextValueCommand; the result is Execute's result, or false when the command is
 * unsupported.
 */
using Evvitor.Base.Framework.FrameworkServices.Configuration.StorageConverter;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Storage;

namespace Evvitor.Base.Framework.FrameworkServices.Storage.ConverterOperations
{
	/// <summary>
	/// Updates the plainTextValue attribut for searchable attributes. 
	/// </summary>
	public class UpdatePlainTextValueForSearchableAttributes : CustomStorageOperationBase
	{
		/// <inheritdoc />
		public override bool Run(IStorage storage, ConverterOptions options)
		{
			if (StorageFindEntitiesUtility.SupportsCommand<IUpdatePlainTextValueCommand>(storage))
			{
				var command = new UpdatePlainTextValueCommand();
				return storage.Execute(command);
			}

		    return false;
		}
	}
}
