/*
 * Converter whose conversion is no longer carried out. A storage without user groups returns
 * false, which lets the conversion pass without effect; any user group present makes Run throw
 * InvalidOperationException.
 */
using Evvitor.Base.Framework.FrameworkServices.Configuration.StorageConverter;
using System;

namespace Evvitor.Base.Framework.FrameworkServices.Storage.ConverterOperations;

[Obsolete("CopyNameAttributeForUserGroup conversion is no longer supported. You have to used a Evvitor version prior to 2020-12 to do this conversion")]
public class CopyNameAttributeForUserGroup : CustomStorageOperationBase {
    #region Methods
    /// <inheritdoc cref="CustomStorageOperationBase.Run(IStorage, ConverterOptions)" />
    public override bool Run(IStorage storage, ConverterOptions options) {
        var userGroups = storage.FindEntities<IUserGroup>(null, null, null, null, null, null, PermissionType.None);
        // User groups are searched without a permission filter, so every group counts toward the
        // check.
        if (userGroups.IsEmpty()) return false;
        throw new InvalidOperationException("CopyNameAttributeForUserGroup conversion is no longer supported. You have to used a Evvitor version prior to 2020-12 to do this conversion");
    }
    #endregion
}
