/*
 * Marks as inactive the auth-token users that belong to one configured external system. The
 * constructor loads that system item through the sys-admin context's storage, using the origin key
 * in the "ExternalSystemKey" setting. It throws ArgumentException when no item is found. Run is
 * transactional: it finds active "UTX_AUTH_TOKEN" users whose external-system id equals the
 * system's origin key, sets their inactive flag and commits.
 */
using Evvitor.Base.Framework.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.StorageConverter;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.FrameworkServices.Services;
using Evvitor.Base.Framework.Services.ContextService;
using System;
using System.Globalization;
using Evvitor.Base.Framework.Storage;

namespace Evvitor.Base.Framework.FrameworkServices.Storage.ConverterOperations
{
    internal class DeactivateTokensForExternalSystem : CustomStorageOperationBase
    {
        private const string ATT_ROLE_INACTIVE = "ATX_ROLE_INACTIVE";
        private readonly IStorageCollectionContext _collectionContext;
        private readonly IItem _externalSystem;
        private readonly IContext _sysAdminContext;

        public DeactivateTokensForExternalSystem(IContext context, OperationSetting settings)
        {
            _collectionContext = context as IStorageCollectionContext;
            // The external system is looked up with the sys-admin context rather than the given
            // context, so the lookup comes from that context's storage.
            _sysAdminContext = ServiceLocator.Current.GetService<IContextService>().SysAdminContext;

            // The key is null when the setting is absent.
            string externalSystemKey = settings.TryGetValue("ExternalSystemKey", out var s) ? s.Value : null;
            _externalSystem = _sysAdminContext.Storage.LoadByOriginKey<IItem>(externalSystemKey);
            if (_externalSystem == null)
            {
                throw new ArgumentException(string.Format("The setting \"ExternalSystemKey\" has an invalid origin key. ({0})", nameof(DeactivateTokensForExternalSystem)));
            }
        }

        public override bool Run(IStorage storage, ConverterOptions options)
        {
            using (var ts = new TransactionScope(storage))
            {
                var entities = storage
                    .UseFindArgs()
                    .AppendEntityType<IUser>()
                    .Filter(
                        new And(
                            new ViewAttributeFilter("application/x-automation-external-system-id", _externalSystem.OriginKey, ViewAttributeFilter.ViewAttributeFilterOperator.Equals),
                            new ViewAttributeFilter(ATT_ROLE_INACTIVE, false, ViewAttributeFilter.ViewAttributeFilterOperator.Equals)
                        )
                    )
                    .WithCulture(CultureInfo.InvariantCulture)
                    .WithTypeStrings("UTX_AUTH_TOKEN")
                    .Execute();

                foreach (var entity in entities)
                {
                    entity.SetAttributeValue(ATT_ROLE_INACTIVE, CultureInfo.InvariantCulture, true);
                }
                // The commit happens before the emptiness check, so a run that finds no tokens
                // still commits an empty transaction.
                ts.Commit();
                // The result is true only when at least one token was deactivated.
                return entities.IsNotEmpty();
            }
        }
    }
}
