/*
 * Compiles a context during storage conversion, and a setting chooses which one. With
 * UseCreationContext true it compiles the context given to the constructor. Otherwise it compiles
 * the context of an ApplicationLayerStorage, or failing that the current context from the context
 * service. Run returns true in every case.
 */
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.StorageConverter;
using Evvitor.Base.Framework.FrameworkServices.Services;
using Evvitor.Base.Framework.FrameworkServices.Storage.ApplicationLayer;
using Evvitor.Base.Framework.Services.ContextService;

namespace Evvitor.Base.Framework.FrameworkServices.Storage.ConverterOperations
{
    public class CompileContext : CustomStorageOperationBase
    {
        private readonly IContext _context;

        private readonly bool _useCreationContext;

        #region constructors

        public CompileContext(IContext context, OperationSetting settings)
        {
            _context = context;
            // A missing setting counts as false, so the storage-based choice in Run is the
            // default.
            _useCreationContext = settings.TryGetValue("UseCreationContext", out var keyValueSetting) && keyValueSetting.ValueToBool();
        }

        #endregion constructors

        public override bool Run(IStorage storage, ConverterOptions options)
        {
            if (_useCreationContext)
            {
                _context.Compile();
                return true;
            }

            // the call is ALS aware
            if (storage is ApplicationLayerStorage als)
            {
                als.Context.Compile();
                return true;
            }
            else
            {
                // Reached when the storage is not an ApplicationLayerStorage, so the globally
                // current context is compiled instead.
                var contextService = ServiceLocator.Current.GetService<IContextService>();
                contextService.Current.Compile();
            }

            return true;
        }
    }
}
