using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Services.Hooks;


namespace Evvitor.Base.Framework.FrameworkServices.Configuration.StorageConverter
{
    /// <summary>
    /// Converter step that makes sure a service hook item (web hook, automation hook, report hook,
    /// ...) of Type exists, as <see cref="EnsureItem"/> does for any item. The hooks the storage's
    /// context has cached are dropped afterwards, so a hook created here is called from now on.
    /// </summary>
    public class EnsureHook : EnsureItem
    {
        public override bool Run(IStorage context, ConverterOptions options)
        {
            var result = base.Run(context, options);
            var storageContext = context.GetFromApplicationLayerStorage(als => als.Context);
            if (storageContext != null)
            {
                HookMetaData.Clear(storageContext);
            }

            return result;
        }
    }
}
