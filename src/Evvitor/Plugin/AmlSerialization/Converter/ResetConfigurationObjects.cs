/*
 * Copies the configuration objects, but not the entities, from the host context's storage into the
 * storage being converted, without applying conversions. The settings passed to the constructor
 * are ignored, and Run always reports a change.
 */
using Evvitor.Base.Framework;
using Evvitor.Base.Framework.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.StorageConverter;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Services.ContextService;

namespace Evvitor.Plugin.AmlSerialization.Converter
{
    /// <summary>
    /// Copies the configuration objects of the context storage into the storage.
    /// </summary>
    internal class ResetConfigurationObjects : CustomStorageOperationBase
    {
        #region members

        /// <summary>
        /// Host context whose Storage is the copy source; it is dereferenced in Run without a null
        /// check.
        /// </summary>
        private readonly IContext _context;

        #endregion

        #region constructors

        public ResetConfigurationObjects(IContext context, OperationSetting settings)
        {
            _context = context;
        }
        #endregion

        #region operations

        public override bool Run(IStorage storage, ConverterOptions options)
        {
            // IncludeEntities is false and IncludeObjects is true, so only configuration objects
            // move, and ApplyConversions is false, so they arrive as stored.
            _context.Storage.CopyTo(storage, new StorageCopyOptions
            {
                ApplyConversions = false,
                IncludeEntities = false,
                IncludeObjects = true,
            });
            return true;
        }

        #endregion
    }
}
