/*
 * Recalculates permission hashes of users through UserPermissionHashing, either for every user in
 * a storage or for one user entity. When the OnlyWhenLegacyFeatureWasNotActivated setting is true,
 * both overloads first load a feature item by a fixed origin key. They return false without
 * changes if that item's activation attribute says activated.
 */
using Evvitor.Base.Framework.FrameworkServices.Configuration.StorageConverter;
using Evvitor.Base.Framework.FrameworkServices.Permissions;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Services.ContextService;
using System;

namespace Evvitor.Base.Framework.FrameworkServices.Storage.ConverterOperations
{/// <summary version="Base-v29.5.0">
/// Converter operation to calculate permission strings and set them to the users.
/// </summary>
    /// <summary version="Base-v27.0.0">
    /// Converter operation to set permission strings on all users.
    /// </summary>
    public class SetUserPermissionStringAttributeValues : CustomOperationBase
    {
        /// <summary>
        /// Origin key of the feature item whose activation state the optional check reads.
        /// </summary>
        private const string ORIGINKEY_DELETED_FEATURE = "CEC177C8-8E49-4400-AF49-8B6324AC8381";
        private readonly IContext _context;
        private readonly bool? _onlyWhenLegacyFeatureWasNotActivated;

        /// <inheritdoc/>
        public SetUserPermissionStringAttributeValues(IContext context, OperationSetting? settings)
        {
            _context = context;
            // Null settings leave the flag null, which skips the check just as false does.
            _onlyWhenLegacyFeatureWasNotActivated = settings?.GetValueBool("OnlyWhenLegacyFeatureWasNotActivated");
        }

        /// <inheritdoc/>
        public override bool Run(IStorage storage, ConverterOptions options)
        {
            if (_onlyWhenLegacyFeatureWasNotActivated == true)
            {
                // The feature item is loaded from the context storage, not from the storage passed
                // in; if it is missing, the check passes.
                var item = _context.Storage.LoadByOriginKey<IItem>(ORIGINKEY_DELETED_FEATURE);

                if (item?.GetAttributeValue<string>("ATX_FEATURE_ACTIVATION") == "AVTX_FEATURE_ACTIVATION_ACTIVATED")
                {
                    return false;
                }
            }
            var users = storage.GetAllUsers();

            // A storage without users returns false.
            if (users.IsEmpty())
            {
                return false;
            }

            foreach (var user in users)
            {
                UpdateUserPermissionString(user);
            }

            return true;
        }


        /// <inheritdoc/>
        public override bool Run(IEntity entity, ConverterOptions options)
        {
            if (_onlyWhenLegacyFeatureWasNotActivated == true)
            {
                var item = _context.Storage.LoadByOriginKey<IItem>(ORIGINKEY_DELETED_FEATURE);

                if (item?.GetAttributeValue<string>("ATX_FEATURE_ACTIVATION") == "AVTX_FEATURE_ACTIVATION_ACTIVATED")
                {
                    return false;
                }
            }
            
            // Entities that are not users are left alone and give false.
            if (entity is not IUser user)
            {
                return false;
            }

            UpdateUserPermissionString(user);

            return true;
        }

        private void UpdateUserPermissionString(IUser user)
        {
            UserPermissionHashing.HandleUserChanges(user, _context);
        }
    }
}
