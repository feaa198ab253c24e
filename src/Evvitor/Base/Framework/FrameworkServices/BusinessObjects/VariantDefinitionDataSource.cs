/*
 * Handles variant definitions. Root rows exclude master variants, insertion creates the row
 * through the base and then looks up variant metadata for it, and removal deletes that metadata. A
 * definition can be removed only while no items of the release behaviour's version container types
 * are connected to it.
 */
using System.Collections.Generic;
using System.Linq;
using Evvitor.Base.Framework.BusinessObjects;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Storage.ApplicationLayer;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Method;
using Evvitor.Base.Framework.Storage;

namespace Evvitor.Base.Framework.FrameworkServices.BusinessObjects
{
    public class VariantDefinitionDataSource : GridDataSource
    {
        public VariantDefinitionDataSource(SettingsBase settings)
            : base(settings)
        {
        }

        public override IEnumerable<ProxyBase> GetRootProxies(ContextToken token, ProxyBase proxy, Paging paging)
        {
            // Entries whose is-master-variant attribute is true are dropped, so the master never
            // appears as a root.
            return base.GetRootProxies(token, proxy, paging)
                .Where(p => !p.PrimaryEntity.GetAttributeValue<bool>("application/x-attribute.is-master-variant"));
        }

        public override ProxyBase Insert(ContextToken token, ProxyBase proxy, string type, string title)
        {
            var returnValue = base.Insert(token, proxy, type, title);
            // The metadata lookup runs against the context storage with the new row's mapped item,
            // and its result is discarded.
            VariantMetaData.Get(token.Context.Storage, returnValue.GetMappedItem());
            return returnValue;
        }

        public override bool Remove(ContextToken token, ProxyBase proxy)
        {
            var variantMetaData = VariantMetaData.Get(token.Context.Storage, proxy?.PrimaryEntity as IItem);
            // Null metadata makes removal report false; base removal is not used.
            return variantMetaData?.Delete() ?? false;
        }

        protected override bool? CanRemoveInternal(ContextToken token, ProxyBase proxy)
        {
            if (base.CanRemoveInternal(token, proxy) == false)
            {
                // Only an explicit false blocks; a null base result goes on to the connection
                // check.
                return false;
            }

            if (!(proxy.PrimaryEntity is IItem variantDefinition))
            {
                return false;
            }

            var variants = StorageUtility.GetConnectedItems(variantDefinition, token.Context.Behaviours.ReleaseBehaviour.VersionContainerTypes, Enumerable.Empty<string>());
            // Equivalent to IsEmpty; for example, one connected variant makes removal false.
            return !variants.IsNotEmpty();
        }
    }
}
