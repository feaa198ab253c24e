/*
 * Builds external system handlers from enabled customization entities in the system-admin storage,
 * and adds converter runs around the standard link flow that happen only at one connection count.
 * GetExternalSystems turns the AT_ID of each enabled entity into item and attribute type names for
 * a DynamicExternalSystem. Its Link and Unlink first read a connection count from the storage
 * metadata item. They run an extra converter set only when that count matches a fixed value, and
 * then hand over to ExternalSystem for the regular event and converters.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Evvitor.Base.Framework.FrameworkServices.Services;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Services.ContextService;
using Evvitor.Base.Framework.Storage;

namespace Evvitor.Base.Framework.Services.External
{
    public class DynamicExternalService : IExternalService
    {
        /// <summary>
        /// The constructor fixes both type names, so one instance belongs to one customization id.
        /// </summary>
        private class DynamicExternalSystem : ExternalSystem
        {
            private const string CONVERTER_FIRST_LINK_ATTRIBUTE_TYPE = "ATX_CONVERTER_CONFIG_FILE_PATH_FIRST_LINK";
            private const string CONVERTER_LAST_UNLINK_ATTRIBUTE_TYPE = "ATX_CONVERTER_CONFIG_FILE_PATH_LAST_UNLINK";

            public DynamicExternalSystem(string configurationItemType, string configurationAttributeType)
            {
                ConfigurationItemType = configurationItemType;
                ConfigurationAttributeType = configurationAttributeType;
            }

            public override string ConfigurationAttributeType { get; }
            public override string ConfigurationItemType { get; }

            public override bool Link(IStorageContext storageContext, IItem externalSystem)
            {
                // First-link converters run only when the count is 0. If they fail, the &&
                // short-circuits and base.Link is skipped, so neither the link event nor the
                // regular converters run.
                return RunConvertersDependingOnCount(storageContext, externalSystem, CONVERTER_FIRST_LINK_ATTRIBUTE_TYPE, 0) && base.Link(storageContext, externalSystem);
            }

            public override bool Unlink(IStorageContext storageContext, IItem externalSystem)
            {
                // Mirrors Link: last-unlink converters run only when the count is exactly 1, and a
                // failure skips base.Unlink.
                return RunConvertersDependingOnCount(storageContext, externalSystem, CONVERTER_LAST_UNLINK_ATTRIBUTE_TYPE, 1) && base.Unlink(storageContext, externalSystem);
            }

            /// <summary>
            /// Counts the value stored under ConfigurationAttributeType on the storage metadata
            /// item, not on externalSystem. A non-blank string counts as 1 and a blank one as 0. A
            /// string[] of three entries counts as 3, and any other value counts as 0.
            /// </summary>
            protected int GetConnectionCount(IStorageContext storageContext, IItem externalSystem)
            {
                var rawCount = storageContext.StorageMetaData.Item.GetAttributeValue(ConfigurationAttributeType, CultureInfo.InvariantCulture);
                if (rawCount is string str)
                {
                    return string.IsNullOrWhiteSpace(str) ? 0 : 1;
                }
                return (rawCount is string[] multiple) ? multiple?.Length ?? 0 : 0;
            }

            private bool RunConvertersDependingOnCount(IStorageContext storageContext, IItem externalSystem, string converterLinkAttributeType, int onCountValue)
            {
                // Returns true without running anything when the count differs from onCountValue,
                // and otherwise returns the converter result. The null event type makes
                // RunExternalSystemConverter skip raising an event.
                return GetConnectionCount(storageContext, externalSystem) != onCountValue || RunExternalSystemConverter(storageContext, externalSystem, converterLinkAttributeType, null);
            }
        }

        public IEnumerable<IExternalSystem> GetExternalSystems()
        {
            var contextService = ServiceLocator.Current.GetService<IContextService>();
            var context = contextService.Current;
            // Both a current context and a system-admin context are required. The query then runs
            // against the system-admin storage, whatever the current context is.
            if (context == null || contextService.SysAdminContext == null)
            {
                return Enumerable.Empty<IExternalSystem>();
            }

            var storage = contextService.SysAdminContext.Storage;
            // Only customization entities whose ATX_CUSTOMIZATION_ENABLED equals true become
            // systems.
            return storage
                .FindEntities(null, -1, null, new[] { "OTX_CUSTOMIZATION_EXTERNAL_SYSTEM_TYPE" }, new ViewAttributeFilter("ATX_CUSTOMIZATION_ENABLED", true, ViewAttributeFilter.ViewAttributeFilterOperator.Equals),
                    CultureInfo.InvariantCulture)
                .Select(entity =>
                {
                    var id = entity.GetAttributeValue<string>("AT_ID", CultureInfo.InvariantCulture);
                    // A blank id yields null, which ExcludeNullValues drops, so the entity is
                    // skipped instead of producing a type name with no suffix.
                    if (string.IsNullOrWhiteSpace(id)) { return null; }
                    // Example: AT_ID "crm" gives OTX_CUSTOM_EXTERNAL_SYSTEM_CRM and
                    // ATX_CUSTOM_EXTERNAL_SYSTEM_CRM. Because of the upper-casing, ids that differ
                    // only in case map to the same names.
                    var configurationItemType = $"OTX_CUSTOM_EXTERNAL_SYSTEM_{id.ToUpperInvariant()}";
                    var configurationAttributeType = $"ATX_CUSTOM_EXTERNAL_SYSTEM_{id.ToUpperInvariant()}";
                    return new DynamicExternalSystem(configurationItemType, configurationAttributeType);
                })
                .ExcludeNullValues();
        }
    }
}
