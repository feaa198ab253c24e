using Evvitor.Base.Framework.FrameworkServices.Configuration.StorageConverter;

namespace Evvitor.Base.Framework.FrameworkServices.Storage.ConverterOperations
{
    /// <summary>
    /// To remove parent key on a root element
    /// </summary>
    public class RemoveParentKeyOnRootElements : CustomStorageOperationBase
    {
        /// <summary>
        /// Reports a change only when the provider supports the command and executing it returns
        /// true.
        /// </summary>
        public override bool Run(IStorage storage, ConverterOptions options)
        {
            var hierarchyChanged = false;
            // Check whether provider supports RemoveParentKeyOnRootElementsCommand command
            if (storage.SupportsCommand<IRemoveParentKeyOnRootElementsCommand>())
            {
                hierarchyChanged = storage.Execute(new RemoveParentKeyOnRootElementsCommand());
            }

            return hierarchyChanged;
        }
    }
}
