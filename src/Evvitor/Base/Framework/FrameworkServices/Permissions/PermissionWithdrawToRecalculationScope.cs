using System;
using Evvitor.Base.Framework.Exceptions;
using Evvitor.Base.Framework.FrameworkServices.Storage;
using Evvitor.Base.Framework.FrameworkServices.Storage.ApplicationLayer;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Services.ContextService;

namespace Evvitor.Base.Framework.FrameworkServices.Permissions
{
  public class PermissionWithdrawToRecalculationScope : ResetScope
  {
    /// <summary>
    /// the storage
    /// </summary>
    private readonly IStorage _storage;

    /// <summary>
    /// the target entity
    /// </summary>
    private readonly IItem _targetEntity;

    /// <summary>
    /// initializes a new instance of the <see cref="PermissionWithdrawToRecalculationScope"/> class per default
    /// </summary>
    /// <param name="context">the context in which to perform the operation</param>
    /// <exception cref="ParameterException">if <paramref name="context"/> is null</exception>
    public PermissionWithdrawToRecalculationScope(IContext context)
    {
      // A null context fails here before any record is created, so a failed construction leaves
      // nothing behind to delete.
      _storage = context?.Storage ?? throw new ParameterException(nameof(context), ".ctor");
      // The base scope runs this delegate when the scope ends, removing the placeholder created
      // below.
      _reset = WithdrawnPermissionAndDeleteEntity;

      _targetEntity = _storage.CreateTransientItem(ItemKind.OBJ);
      _targetEntity.Type = "OTX_WIHDRAW_PERMISSION_REDIRECT_TARGET";
      // The record is stored before its origin key is copied and its rights withdrawn, so those
      // steps act on a persisted entity.
      _storage.StoreWithDependencies(_targetEntity);

      // The placeholder's own origin key becomes its AT_ID attribute.
      _targetEntity.SetAttributeValue("AT_ID", _targetEntity.OriginKey);
      // Once this returns, the placeholder holds no special rights, and WithdrawnMasterKey points
      // callers at it.
      _storage.WithdrawAllSpecialPermissionsForEntities(_targetEntity.YieldThis());
    }

    /// <summary>
    /// gets the primary key of the entity that has all special permissions withdrawn
    /// </summary>
    public IPrimaryKey WithdrawnMasterKey => _targetEntity.PrimaryKey;

    /// <summary>
    /// deletes the entity that has all special permissions withdrawn
    /// </summary>
    private void WithdrawnPermissionAndDeleteEntity() => _storage.Delete(_targetEntity.PrimaryKey);
  }
}
