/*
 * Decides whether a configuration template row may be removed from the grid. Removal is refused
 * when the base check says false, when the token fails validation with the required edit
 * permissions, or when the proxy is null or not deletable. It is also refused when the primary
 * entity is not an item, or when the storage utility finds any items connected to it through
 * "OTX_STORAGE" and "CTX_USE_TEMPLATE".
 */
using System;
using System.Diagnostics;
using Evvitor.Base.Framework.BusinessObjects;
using Evvitor.Base.Framework.FrameworkServices.BusinessObjects;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Method;
using Evvitor.Base.Framework.Storage;

namespace Evvitor.Base.Framework.FrameworkServices.BusinessObjects
{
    [DebuggerDisplay("{DebuggerDisplay,nq}")]
    public class ConfigurationTemplatesDataSource : GridDataSource
    {
        public ConfigurationTemplatesDataSource(SettingsBase settings)
            : base(settings)
        {
        }

        protected override Boolean? CanRemoveInternal(ContextToken token, ProxyBase proxy)
        {
            // The result is compared with false, so a null (undecided) base result does not block
            // removal; only an explicit refusal does.
            if (base.CanRemoveInternal(token, proxy) == false)
            {
                return false;
            }

            if (!TryValidateToken(token, EditPermissionsRequired(token), false))
            {
                return false;
            }

            if (proxy == null)
            {
                return false;
            }

            if (!proxy.IsDeletable)
            {
                return false;
            }

            if (!(proxy.PrimaryEntity is IItem item))
            {
                return false;
            }

            // A template still in use is refused; for example, one connected item makes IsEmpty
            // false and the method returns false.
            return StorageUtility
                .GetConnectedItems(item, "OTX_STORAGE", "CTX_USE_TEMPLATE")
                .IsEmpty();
        }
    }
}
