/*
 * Lets an approver reject an item that is in a release cycle by attaching a described record to
 * it. CanExecute allows this only for a non-viewer token with a context and a primary entity, task
 * and release behaviours, and a non-blank on-rejected task type. The entity must also be in the
 * task behaviour's to-do state and be assigned to the current approver. Execute takes the mapped
 * item of the first dialog result, which must have a description. Inside one transaction it marks
 * that item read-only, stores it, connects it to the selected item and sets the selected item's
 * state to rejected, committing only at the end.
 */
using System;
using System.Globalization;
using System.Linq;

using Evvitor.Base.Framework.Configuration;
using Evvitor.Base.Framework.Exceptions;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Method;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Services;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Method;
using Evvitor.Base.Framework.Services.ContextService;

namespace Evvitor.Base.Framework.FrameworkServices
{
  public class DeclineReleaseAction : IViewContentAction
  {
    public OperationDataResult<bool> CanExecute(FacetViewSelection selection)
    {
      if (selection == null)
      {
        return false;
      }

      // Viewers are turned away before any context or entity lookup.
      if (selection.Token.Role == Role.Viewer)
      {
        return false;
      }

      IContext context = selection.Token.Context;

      if (context == null)
      {
        return false;
      }

      // GetProxy may return null, so the null-conditional turns that case into a false result.
      IEntity item = selection.FacetView.DataSource.GetProxy(selection)?.PrimaryEntity;

      if (item == null)
      {
        return false;
      }

      Framework.Services.TaskBehaviourBase behaviour = context.Behaviours.TaskBehaviour;
      if (behaviour == null)
      {
        return false;
      }

      Framework.Services.ReleaseCycleBehaviourBase release = context.Behaviours.ReleaseBehaviour;
      if (release == null)
      {
        return false;
      }

      // Only checked for being non-blank; the task type value itself is not used further in this
      // method.
      string taskType = StorageUtility.GetAttributeValue<string>(item, "application/x-attribute.release-cycle.on-rejected-task-type", CultureInfo.InvariantCulture);
      if (string.IsNullOrWhiteSpace(taskType))
      {
        return false;
      }

      ReleaseCycleElementType elementType = release.GetReleaseCycleElementType(item);
      // If the release behaviour finds no element type, the empty string is compared with the
      // to-do state instead.
      string stateValue = elementType != null ? StorageUtility.GetAttributeValue<string>(item, elementType.StateAttribute) : string.Empty;
      if (!behaviour.StateToDo.Equals(stateValue))
      {
        return false;
      }

      // Assignment is compared by origin key, so the user must be the assignee and must also hold
      // the Approver role.
      string assignedToValue = RelatedEntitiesContext.GetOriginKey(item, behaviour.AttributeAssignedTo);


      IUser user = selection.Token.User;
      string userOriginKey = user.OriginKey;

      return user.IsInRole(Role.Approver) && assignedToValue == userOriginKey;
    }

    public OperationDataResult<ViewContentActionResult> Execute(FacetViewSelection selection, System.Collections.Generic.IEnumerable<FacetViewSelection> dialogResult)
    {
      // The conditions from CanExecute are not checked again here; only the item kind, the dialog
      // result and the two behaviours are.
      IItem item = selection.FacetView.DataSource.GetProxy(selection).PrimaryEntity as IItem;
      if (item == null)
      {
        return new OperationDataResult<ViewContentActionResult>(null, OperationResultType.Error, null);
      }

      IStorage source = item.Storage;
      // Only the first dialog selection is used; an empty dialog result leaves result null and
      // returns an error.
      FacetViewSelection dialogSelection = dialogResult.FirstOrDefault();

      IItem result = dialogSelection?.FacetView.DataSource.GetProxy(dialogSelection.Token, dialogSelection.ContextKey)?.GetMappedItem();
      if (result == null)
      {
        return new OperationDataResult<ViewContentActionResult>(null, OperationResultType.Error, null);
      }

      Framework.Services.ReleaseCycleBehaviourBase release = selection.Token.Context.Behaviours.ReleaseBehaviour;
      if (release == null)
      {
        return new OperationDataResult<ViewContentActionResult>(null, OperationResultType.Error, null);
      }

      Framework.Services.TaskBehaviourBase behaviour = selection.Token.Context.Behaviours.TaskBehaviour;
      if (behaviour == null)
      {
        return new OperationDataResult<ViewContentActionResult>(null, OperationResultType.Error, null);
      }

      // Every return before Commit leaves the scope without committing the stored record or the
      // state change.
      using (TransactionScope transaction = new TransactionScope(source))
      {
        // The ?? binds before the conditional, so an unknown attribute type falls back to the data
        // culture; an invariant-culture attribute type uses the invariant culture.
        CultureInfo cultureInfo = selection.Token.Context.Method.GetAttributeType(behaviour.AttributeDescription)?.IsInvariantCulture ?? false
          ? CultureInfo.InvariantCulture
          : ExternalServices.GetDataCulture();

        string text = StorageUtility.GetAttributeValue<string>(result, behaviour.AttributeDescription, culture: cultureInfo);

        // A description is required; a blank one returns an error that carries a message, unlike
        // the other error results here.
        if (string.IsNullOrWhiteSpace(text))
        {
          return new OperationDataResult<ViewContentActionResult>(null, OperationResultType.Error, Resources.OpResult_NoDesciptionGiven);
        }

        // Both read-only markers are set to All before the record is stored, so it is saved
        // already locked.
        StorageUtility.SetAttributeValue(result, "application/x-attribute.readonly-collection-context", ReadOnlyCollectionContext.All);
        StorageUtility.SetAttributeValue(result, "application/x-attribute.readonly-context", ReadOnlyContext.All);

        source.StoreWithDependencies(result);

        // The out values are discarded; if the connection fails, the item is not marked rejected
        // and nothing is committed.
        if (!StorageUtility.Connect(item, result, out IItem _, out IItem _, out IItem _, out IItemType _))
        {
          return new OperationDataResult<ViewContentActionResult>(null, OperationResultType.Error, null);
        }

        // The state changes only after the record has been stored and connected.
        behaviour.SetStateRejected(item);

        transaction.Commit();

        return new OperationDataResult<ViewContentActionResult>(
          new ViewContentActionResult(null, null, selection.YieldThis(), null, true), OperationResultType.Success, null);
      }
    }
  }
}
