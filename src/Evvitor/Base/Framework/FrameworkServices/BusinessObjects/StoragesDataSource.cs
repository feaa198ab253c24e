/*
 * Creates storage rows through base insertion and removes them by deleting their storage metadata
 * rather than through base removal.
 */
using Evvitor.Base.Framework.BusinessObjects;
using Evvitor.Base.Framework.FrameworkServices.BusinessObjects;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Method;
using Evvitor.Base.Framework.Services;
using Evvitor.Base.Framework.Storage;
using Evvitor.Base.Framework.Storage.StorageCreation;

namespace Evvitor.Base.Framework.FrameworkServices.BusinessObjects
{
    public class StoragesDataSource : GridDataSource
    {
        public StoragesDataSource(SettingsBase settings)
            : base(settings)
        {
        }

        public override ProxyBase Insert(ContextToken token, ProxyBase proxy, string type, string title)
        {
            var returnValue = base.Insert(token, proxy, type, title);
            // The metadata returned here is discarded; the call is made with the mapped item of
            // the freshly inserted proxy.
            StorageMetaData.Get(token.Context, returnValue.GetMappedItem());
            return returnValue;
        }

        public override bool Remove(ContextToken token, ProxyBase proxy)
        {
            var data = StorageMetaData.Get(token.Context, proxy?.PrimaryEntity as IItem);
            // A null metadata lookup makes removal report false, and base removal is never called.
            return data?.Delete() ?? false;
        }
    }
}
