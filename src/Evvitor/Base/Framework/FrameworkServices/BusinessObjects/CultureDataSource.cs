/*
 * Deletes culture rows directly from the storage of their mapped item, and refuses to remove the
 * culture flagged as the default.
 */
using Evvitor.Base.Framework.BusinessObjects;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Storage.ApplicationLayer;
using Evvitor.Base.Framework.FrameworkServices.Utilities;

namespace Evvitor.Base.Framework.FrameworkServices.BusinessObjects
{
    public class CultureDataSource : GridDataSource
    {
        public CultureDataSource(SettingsBase settings)
            : base(settings)
        {
        }

        public override bool Remove(ContextToken token, ProxyBase proxy)
        {
            var item = proxy?.GetMappedItem();

            if (item == null)
            {
                return false;
            }

            // Deletion goes by primary key through the item's own storage rather than through base
            // removal, and true is reported once Delete returns.
            item.Storage.Delete(item.PrimaryKey);

            return true;
        }

        protected override bool? CanRemoveInternal(ContextToken token, ProxyBase proxy)
        {
            var item = proxy?.GetMappedItem();

            // Only an explicit true from the base passes here, so a null base result counts as
            // refusal; a culture whose ATX_CULTURE_IS_DEFAULT is true is never removable.
            return base.CanRemoveInternal(token, proxy) == true
                   && item != null
                   && !item.GetAttributeValue<bool>("ATX_CULTURE_IS_DEFAULT");
        }
    }
}
