/*
 * Initialises cultures on the context given to the constructor rather than on the storage passed
 * to Run, and always reports success.
 */
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.StorageConverter;
using Evvitor.Base.Framework.Services.ContextService;

namespace Evvitor.Base.Framework.FrameworkServices.Storage.ConverterOperations
{
    class InitializeCultures : CustomStorageOperationBase
    {
        private readonly IContext _context;

        #region constructors

        public InitializeCultures(IContext context, OperationSetting settings)
        {
            // The same context instance is used by every later Run call.
            _context = context;
        }

        #endregion constructors

        public override bool Run(IStorage storage, ConverterOptions options)
        {
            _context.InitializeCultures();
            return true;
        }
    }
}
