/*
 * Removes storage collection rows by deleting their collection metadata, looked up from the
 * proxy's primary entity in the token's context, instead of using base removal.
 */
using Evvitor.Base.Framework.BusinessObjects;
using Evvitor.Base.Framework.FrameworkServices.BusinessObjects;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Method;
using Evvitor.Base.Framework.Services;
using Evvitor.Base.Framework.Storage.StorageCreation;

namespace Evvitor.Base.Framework.FrameworkServices.BusinessObjects
{
    public class StorageCollectionsDataSource : GridDataSource
    {
        public StorageCollectionsDataSource(SettingsBase settings)
            : base(settings)
        {
        }

        public override bool Remove(ContextToken token, ProxyBase proxy)
        {
            var data = StorageCollectionMetaData.Get(token.Context, proxy?.PrimaryEntity as IItem);
            // If the metadata lookup returns null, removal reports false; otherwise the result of
            // Delete is returned.
            return data?.Delete() ?? false;
        }
    }
}
