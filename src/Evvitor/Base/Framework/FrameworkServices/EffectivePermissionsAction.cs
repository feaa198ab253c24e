/*
 * Offers a view action on a permission target, available only to administrators and only for
 * targets that can carry their own permissions. Execute takes the first selection returned by the
 * dialog and removes its proxy through its data source when that source allows it. It then returns
 * a result holding a new selection built from the original selection's context, related, variant
 * and version keys.
 */
using System.Collections.Generic;
using System.Linq;
using Evvitor.Base.Framework.BusinessObjects;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Method;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Utilities;

namespace Evvitor.Base.Framework.FrameworkServices
{
  public class EffectivePermissionsAction : IViewContentAction
  {
    /// <inheritdoc />
    public OperationDataResult<bool> CanExecute(FacetViewSelection selection)
    {
      ProxyBase target = selection.FacetView.DataSource.GetProxy(selection);
      // A missing proxy is a successful false, not an error.
      if (target == null)
        return new OperationDataResult<bool>(false, OperationResultType.Success);
      // Plain bool results here convert to OperationDataResult<bool>.
      if (!selection.Token.User.IsInRole(Role.Administrator))
        return false;
      bool hasOwnPermissions = PermissionHelper.CanHaveOwnPermission(target, null);
      if (!hasOwnPermissions)
        return false;
      bool isFacetInstance = target.PrimaryEntity.Type == "OTX_CONFIGURATION_FACET";
      // Configuration facet entities also need FacetPermissionsFeature activated; any other type
      // passes once the checks above hold.
      return !isFacetInstance || target.Context.ActivatedFeatures.Contains("FacetPermissionsFeature");
    }

    /// <inheritdoc />
    public OperationDataResult<ViewContentActionResult> Execute(
      FacetViewSelection selection,
      IEnumerable<FacetViewSelection> dialogResult)
    {
      if (dialogResult == null)
        return new OperationDataResult<ViewContentActionResult>(
          new ViewContentActionResult(null, null, null, null, false, null, false, false, null),
          OperationResultType.Error);
      FacetViewSelection toDelete = dialogResult.FirstOrDefault();
      ProxyBase target = toDelete?.FacetView.DataSource.GetProxy(toDelete);
      if (target == null)
        return new OperationDataResult<ViewContentActionResult>(
          new ViewContentActionResult(null, null, null, null, false, null, false, false, null),
          OperationResultType.Error);
      // If removal is not allowed it is skipped without error and the action still reports
      // success.
      if (toDelete.FacetView.DataSource.CanRemove(toDelete.Token, target))
        toDelete.FacetView.DataSource.Remove(toDelete.Token, target);
      // selection is checked only after removal, so a null selection returns Error although the
      // removal has already happened.
      if (selection == null)
        return new OperationDataResult<ViewContentActionResult>(
          new ViewContentActionResult(null, null, null, null, false, null, false, false, null),
          OperationResultType.Error);
      ContextToken token = selection.Token;
      string contextKey = selection.ContextKey;
      // The related key is kept only for related views; otherwise it is null.
      string relatedKey = selection.FacetView.Type.HasFlag(FacetViewType.Related) ? selection.SelectionKey : null;
      string versionKey = selection.VersionKey;
      var selections = new FacetViewSelection(token, contextKey, relatedKey, selection.VariantKey, versionKey).YieldThis();
      return new OperationDataResult<ViewContentActionResult>(
        new ViewContentActionResult(null, selections, null, null, false, null, false, false, null), OperationResultType.Success);
    }
  }
}
