using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Xml.Serialization;
using Newtonsoft.Json;
using Evvitor.Base.Framework.BehaviourProviders.ReleaseCycle;
using Evvitor.Base.Framework.BusinessObjects;
using Evvitor.Base.Framework.Configuration;
using Evvitor.Base.Framework.Exceptions;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Storage;
using Evvitor.Base.Framework.FrameworkServices.Storage.ApplicationLayer;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Method;
using Evvitor.Base.Framework.Services;
using Evvitor.Base.Framework.Services.ContextService;
using Evvitor.Base.Framework.Services.Hooks;
using Evvitor.Base.Framework.Utilities;

namespace Evvitor.Base.Framework.FrameworkServices.Configuration
{
  [DebuggerDisplay("{" + nameof(DebuggerDisplay) + ",nq}")]
  public class ReleaseCycleTransition : ProviderSetting<IReleaseCycleTransition>
  {
    private const string NS = "Evvitor.Base.Framework.BehaviourProviders.ReleaseCycle.Transitions";
    private readonly SyncableLinkedList<WorkflowActionSettings> _onExecutingActions = new SyncableLinkedList<WorkflowActionSettings>();

    /// <summary>Gets the constraints for a transition.</summary>
    /// <value>The constraints for a transition.</value>
    [XmlElement("Constraint", Order = 10)]
    public SyncableLinkedList<ConstraintSetting> Constraints { get; } = new SyncableLinkedList<ConstraintSetting>();

    /// <summary>
    /// Gets the list of workflow actions that will be executed after the transition has been executed.
    /// </summary>
    /// <value>List of workflow actions.</value>
    [XmlElement("OnExecuted", Order = 9)]
    public SyncableLinkedList<WorkflowActionSettings> OnExecutedActions { get; } = new SyncableLinkedList<WorkflowActionSettings>();

    public ReleaseCycleTransition() 
    {
      // Every new transition gets a unique key up front, and a key read from XML replaces it.
      Key = System.Guid.NewGuid().ToString();
    }

    /// <summary>
    /// Gets or sets the value for defining how the constraints of the transition get joined.
    /// </summary>
    /// <value>Operator value.</value>
    [XmlAttribute]
    [DefaultValue(ConstraintOperator.All)]
    public ConstraintOperator ConstraintOperator { get; set; }

    /// <summary>
    /// Gets or sets the value for defining how the transition can be executed.
    /// </summary>
    /// <value>The transition execution mode value.</value>
    [XmlAttribute]
    [DefaultValue(ReleaseCycleTransitionExecutionMode.Internal)]
    public ReleaseCycleTransitionExecutionMode ExecutionMode { get; set; }

    /// <summary>
    /// Gets or sets a value indicating whether or not hooks are disabled. Default is false.
    /// </summary>
    /// <value><c>true</c> if hooks of this transition are disabled; otherwise, <c>false</c>.</value>
    [XmlAttribute]
    [DefaultValue(false)]
    public bool HooksDisabled { get; set; }

    /// <summary>Gets or sets the key.</summary>
    /// <value>Unique key for the transition. If no key is specified, a new key will be created automatically.</value>
    [XmlAttribute("Key")]
    [DefaultValue(null)]
    public string Key { get; set; }

    /// <summary>
    /// Gets the list of workflow actions that will be executed before the transition gets executed.
    /// </summary>
    /// <value>List of workflow actions.</value>
    [XmlElement("OnExecuting", Order = 8)]
    public SyncableLinkedList<WorkflowActionSettings> OnExecutingActions => _onExecutingActions;

    /// <summary>
    /// Gets or sets the value for defining the current phase of a release cycle. Attention will be paid if this value has
    /// been creatd on the target application layer.
    /// </summary>
    /// <value>Current phase value.</value>
    [XmlAttribute]
    public string SourceState { get; set; }

    /// <summary>
    /// Gets or sets the value for defining if an object of the project graph with the release shape and all its children
    /// projects are read only.
    /// </summary>
    /// <value>Read only value.</value>
    [XmlAttribute("TargetReadOnlyState")]
    [DefaultValue(ReadOnlyState.Keep)]
    public ReadOnlyState TargetReadOnlyState { get; set; }

    /// <summary>
    /// Gets or sets the value for defining the state after the transition has been completed. Attention will be paid if
    /// this value has been creatd on the target application layer.
    /// </summary>
    /// <value>Target state value.</value>
    [XmlAttribute]
    public string TargetState { get; set; }

    [XmlIgnore]
    protected override string DefaultNamespace => NS;

    #region Types

    public enum ReadOnlyState
    {
      Keep,
      Set,
      Remove
    }

    #endregion

    private string DebuggerDisplay => $"{Key} ({SourceState} to {TargetState}, {ExecutionMode})";

    /// <summary>
    /// A transition runs automatically only in Auto mode; any other mode returns Error with no
    /// messages.
    /// </summary>
    public OperationDataResult<IEnumerable<string>> CanAutoExecute(ReleaseCycleBehaviourBase behavior, IEntity entity, IUser user)
    {
      if (ExecutionMode != ReleaseCycleTransitionExecutionMode.Auto)
      {
        return OperationResult.CreateDataResult(Enumerable.Empty<string>(), OperationResultType.Error);
      }

      return CanExecute(behavior, entity, user);
    }

    /// <summary>
    /// The reverse of CanAutoExecute: a user may never trigger an Auto transition.
    /// </summary>
    public OperationDataResult<IEnumerable<string>> CanUserExecute(ReleaseCycleBehaviourBase behavior, IEntity entity, IUser user)
    {
      if (ExecutionMode == ReleaseCycleTransitionExecutionMode.Auto)
      {
        return OperationResult.CreateDataResult(Enumerable.Empty<string>(), OperationResultType.Error);
      }

      return CanExecute(behavior, entity, user);
    }

    /// <summary>
    /// Executes the release cycle transition
    /// </summary>
    /// <param name="releaseBehavior">The release behavior that shall be used</param>
    /// <param name="entity">The entity (e.g. a shape) this transition shall be executed for.</param>
    /// <param name="user">The user that executes the transition or null for an automatic execution</param>
    /// <returns>An operation result that contains the success state of the operation</returns>
    public OperationDataResult<bool> Execute(ReleaseCycleBehaviourBase releaseBehavior, IEntity entity, IUser user)
    {
      if (releaseBehavior == null)
      {
        return new OperationDataResult<bool>(false, OperationResultType.Error);
      }

      if (entity == null)
      {
        return new OperationDataResult<bool>(false, OperationResultType.Error);
      }

      // Internal and Auto transitions fall back to the layer's system user when no user is given;
      // other modes keep null, and the private Execute then rejects them.
      if (user == null && (this.ExecutionMode == ReleaseCycleTransitionExecutionMode.Internal || this.ExecutionMode == ReleaseCycleTransitionExecutionMode.Auto))
      {
        // without a given user, the system user of the application layer is used; it is required for permissions.
        if (entity.Storage is ApplicationLayerStorage applicationLayerStorage)
        {
          user = applicationLayerStorage.GetSystemUser();
        }
      }

      // A null parent marks a top-level execution, which lets NonRecursive workflow actions run.
      return Execute(releaseBehavior, entity, null, user);
    }

    public void SetReadOnly(IContext context, IEntity entity, IUser user)
    {
      if (context == null)
      {
        throw new ParameterException(nameof(context), nameof(SetReadOnly));
      }

      if (entity == null)
      {
        throw new ParameterException(nameof(entity), nameof(SetReadOnly));
      }

      if (user == null)
      {
        throw new ParameterException(nameof(user), nameof(SetReadOnly));
      }

      // Keep leaves every read-only attribute untouched; Set locks fully, and Remove unlocks
      // except where a variant is not localized.
      if (this.TargetReadOnlyState == ReadOnlyState.Keep)
      {
        return;
      }

      var readOnly = this.TargetReadOnlyState == ReadOnlyState.Set;

      var releaseBehavior = context.Behaviours.ReleaseBehaviour;

      var isLocalizedElement = false;
      var isLocalizedCxn = false;

      var isVariant = releaseBehavior.IsVariant(entity);
      if (isVariant)
      {
        isLocalizedElement = releaseBehavior.IsElementLocalized(entity);
        isLocalizedCxn = releaseBehavior.IsFlowLocalized(entity);
      }

      entity.SetAttributeValue("application/x-attribute.is-not-deletable", readOnly);
      // For a variant that is not localized the context stays Full even on Remove, so unlocking
      // never opens content that is not localized.
      entity.SetAttributeValue("application/x-attribute.readonly-context", readOnly ? ReadOnlyContext.All : isVariant && !isLocalizedElement ? ReadOnlyContext.All : ReadOnlyContext.None);
      entity.SetAttributeValue("application/x-attribute.readonly-collection-context", readOnly ? ReadOnlyCollectionContext.All : isVariant && !isLocalizedCxn ? ReadOnlyCollectionContext.All : ReadOnlyCollectionContext.None);

      if (entity.TryGetAssociationDiagram(out IDiagram associationDiagram))
      {
        associationDiagram.SetAttributeValue("application/x-attribute.is-not-deletable", readOnly);
        associationDiagram.SetAttributeValue("application/x-attribute.readonly-context", readOnly ? ReadOnlyContext.All : isVariant && !isLocalizedElement ? ReadOnlyContext.All : ReadOnlyContext.None);
        associationDiagram.SetAttributeValue("application/x-attribute.readonly-collection-context", readOnly ? ReadOnlyCollectionContext.All : isVariant && !isLocalizedCxn ? ReadOnlyCollectionContext.All : ReadOnlyCollectionContext.None);
      }

      if (!(entity is IDiagram subDiagram))
      {
        return;
      }

      // Only structure shapes that are not interface references, plus connections, are visited; a
      // connection is changed only when its item type defines attributes.
      foreach (var childShape in subDiagram.GetShapes().Where(s => IsStructureShape(s, context)))
      {
        if (!childShape.Item.Kind.Equals(ItemKind.CXN) || context.Method.ItemTypes.TryGetValue(childShape.Item.Type, out var itemType) && !itemType.AttributeTypes.IsEmpty())
        {
          // The child diagram takes the flags when one exists, otherwise the shape's item does;
          // the localization checks run against that same object.
          var childDiagram = childShape.GetChildDiagram(null, context, user);
          var childObject = (IEntity)childDiagram ?? childShape.Item;
          var itemKind = releaseBehavior.GetReleaseCycleElementType(entity);

          childObject.SetAttributeValue("application/x-attribute.is-not-deletable", readOnly);
          childObject.SetAttributeValue("application/x-attribute.readonly-context", readOnly ? ReadOnlyContext.All : isVariant && !releaseBehavior.IsElementLocalized(childObject) ? ReadOnlyContext.All : ReadOnlyContext.None);
          childObject.SetAttributeValue("application/x-attribute.readonly-collection-context", readOnly ? ReadOnlyCollectionContext.All : isVariant && !releaseBehavior.IsFlowLocalized(childObject) ? ReadOnlyCollectionContext.All : ReadOnlyCollectionContext.None);
        }
      }
    }

    private bool IsStructureShape(IShape s, IContext context)
    {
      // && binds tighter than ||, so a connection qualifies no matter what the structure or
      // interface test says.
      return s.IsStructureBuilding(null) &&
             context.Method.GetDiagramShapeReference(s)?.Type != ShapeRefType.Interface ||
             s.Item.Kind == ItemKind.CXN;
    }

    private OperationDataResult<IEnumerable<string>> CanExecute(ReleaseCycleBehaviourBase releaseBehavior, IEntity entity, IUser user)
    {
      // A transition cannot be offered while the entity is already updating.
      if (releaseBehavior.IsUpdating(entity))
      {
        return OperationResult.CreateDataResult(Enumerable.Empty<string>(), OperationResultType.Error);
      }

      var itemKind = releaseBehavior.GetReleaseCycleElementType(entity);
      if (itemKind == null || !itemKind.Transitions.ContainsKey(this.Key))
      {
        return OperationResult.CreateDataResult(Enumerable.Empty<string>(), OperationResultType.Error);
      }

      var ruleSet = entity.Storage.GetFromApplicationLayerStorage(als => als.Context.RuleSet);
      var method = entity.Storage.GetFromApplicationLayerStorage(als => als.Context.Method);
      var stateAttribute = method.GetAttributeType(itemKind.StateAttribute);
      if (stateAttribute == null)
      {
        return OperationResult.CreateDataResult(Enumerable.Empty<string>(), OperationResultType.Error);
      }

      // The target state must be one of the state attribute's selectable values, or the transition
      // is refused.
      if (!stateAttribute.AllSelectableValues.ContainsKey(this.TargetState))
      {
        return OperationResult.CreateDataResult(Enumerable.Empty<string>(), OperationResultType.Error);
      }

      var itemTypeTransitionRight = ruleSet.GetElementType(entity);
      // When the role check fails it is ignored only for architectural types with the
      // ArchitecturalPermissionsFeature active.
      if (itemTypeTransitionRight != null && !UserUtility.IsValidByRoles(itemTypeTransitionRight, user, true, false))
      {
        if (!(releaseBehavior.Context.ActivatedFeatures.Contains("ArchitecturalPermissionsFeature") && itemTypeTransitionRight.IsArchitectural))
        {
          return OperationResult.CreateDataResult(Enumerable.Empty<string>(), OperationResultType.Error);
        }
      }

      var messageList = new List<string>();
      var constraintResults = new List<bool>();
      // Every constraint is evaluated, with no short circuit, so that all messages are gathered; a
      // null message is dropped from the result.
      foreach (var constraintSetting in this.Constraints)
      {
        var constraint = constraintSetting.GetInstance();
        constraintResults.Add(constraint.Evaluate(releaseBehavior.Context, this, entity, user, out var msg));
        messageList.Add(msg);
      }

      // With no constraints, All gives true and Any gives false, so an Any transition without
      // constraints always ends as a Warning.
      var result = this.ConstraintOperator == ConstraintOperator.All
                   ? constraintResults.All(m => m)
                   : constraintResults.Any(m => m);

      if (!result)
      {
        return OperationResult.CreateDataResult(messageList.CheckNull().ExcludeNullValues(), OperationResultType.Warning);
      }

      return OperationResult.CreateDataResult(messageList.CheckNull().ExcludeNullValues(), OperationResultType.Success);
    }

    private OperationDataResult<bool> Execute(ReleaseCycleBehaviourBase releaseBehavior, IEntity entity, IEntity parentEntity, IUser user)
    {
      var afterActions = new List<Action<int>>();
      var result = Execute(releaseBehavior, entity, parentEntity, user, afterActions);

      // Hooks deferred during execution run after the transition scope has closed; each one is
      // given the total number of deferred actions.
      ThreadManager.RunParallel(afterActions, a => { a?.Invoke(afterActions.Count); });

      return result;
    }

    private OperationDataResult<bool> Execute(ReleaseCycleBehaviourBase releaseBehavior, IEntity entity, IEntity parentEntity, IUser user, List<Action<int>> afterActions)
    {
      if (releaseBehavior == null)
      {
        return new OperationDataResult<bool>(false, OperationResultType.Error);
      }

      if (entity == null)
      {
        return new OperationDataResult<bool>(false, OperationResultType.Error);
      }

      if (user == null)
      {
        return new OperationDataResult<bool>(false, OperationResultType.Error);
      }

      var itemKind = releaseBehavior.GetReleaseCycleElementType(entity);
      if (itemKind == null || !itemKind.Transitions.ContainsKey(this.Key))
      {
        // A transition that does not belong to the entity's element type reports Success with
        // false instead of an error.
        return new OperationDataResult<bool>(false, OperationResultType.Success);
      }

      using (releaseBehavior.CreateTransistionExecutionScope(entity))
      {
        // The changing hooks run synchronously before any action, inside the execution scope.
        ExecuteHooks(releaseBehavior, itemKind, true, entity);

        try
        {
          ExecuteActions(this, this.OnExecutingActions, releaseBehavior, entity, parentEntity, user);
        }
        catch (WorkflowActionException ex)
        {
          ex.LogException();

          // Only a WorkflowActionException propagates; any other failure turns into an Error
          // result, which leaves state and history unchanged.
          throw; // Actions which throw a WorkflowActionException are expected to abort the operation
        }
        catch (Exception ex)
        {
          ex.LogException();

          return new OperationDataResult<bool>(false, OperationResultType.Error);
        }

        var lastEntry = releaseBehavior.GetLastWorkflowHistoryEntry(entity);
        // When there is no history yet and the target is not the initial state, an initial history
        // entry is written first; if that fails the transition throws.
        if (lastEntry == null && !this.TargetState.Equals(itemKind.InitialState) && !releaseBehavior.AppendStateToWorkflowHistory(entity, null, true))
        {
          throw new ParameterException(nameof(entity), "The first start state shape cannot be created on release cycle diagram for diagram " + entity.TryGet(d => d.OriginKey, "<NULL>") + ".");
        }

        // Remove is applied before the state changes and Set after it, so the state attribute is
        // never written while the entity is read-only.
        if (this.TargetReadOnlyState == ReadOnlyState.Remove)
        {
          this.SetReadOnly(releaseBehavior.Context, entity, user);
        }

        entity.SetAttributeValue(itemKind.StateAttribute, this.TargetState);

        if (this.TargetReadOnlyState == ReadOnlyState.Set)
        {
          this.SetReadOnly(releaseBehavior.Context, entity, user);
        }

        releaseBehavior.UpdateLatestVersionAttributes(entity);

        // History is appended only after state and read-only flags are set and before the executed
        // actions run, so those actions see the new state.
        releaseBehavior.AppendStateToWorkflowHistory(entity, this.Key, false);

        try
        {
          // the onexecuted actions
          ExecuteActions(this, this.OnExecutedActions, releaseBehavior, entity, parentEntity, user);
        }
        catch (WorkflowActionException ex)
        {
          ex.LogException();

          throw; // Actions which throw a WorkflowActionException are expected to abort the operation
        }
        catch (Exception ex)
        {
          ex.LogException();

          return new OperationDataResult<bool>(false, OperationResultType.Error);
        }

        // The changed hooks are deferred and run asynchronously once the scope ends.
        afterActions.Add(i =>
        {
          ExecuteHooks(releaseBehavior, itemKind, false, entity);
        });
      }

      return new OperationDataResult<bool>(true, OperationResultType.Success);
    }

    private void ExecuteAction(ReleaseCycleTransition transition, WorkflowActionSettings actionSettings, IContext context, IEntity entity, IEntity parentEntity, IUser user)
    {
      var currentActionExecutionMode = actionSettings.ExecutionMode;
      // NonRecursive actions are skipped whenever a parent entity is passed.
      if (currentActionExecutionMode == ReleaseCycleActionExecutionMode.NonRecursive && parentEntity != null)
      {
        return;
      }

      var workflowAction = actionSettings.GetInstance();
      workflowAction.Execute(context, entity, parentEntity, user, transition);
    }

    private void ExecuteActions(ReleaseCycleTransition transition, SyncableLinkedList<WorkflowActionSettings> onExecutingActions, ReleaseCycleBehaviourBase releaseBehavior, IEntity entity, IEntity parentEntity, IUser user)
    {
      foreach (var actionSettings in onExecutingActions)
      {
        try
        {
          ExecuteAction(this, actionSettings, releaseBehavior.Context, entity, parentEntity, user);
        }
        catch (Exception e)
        {
          e.LogException();
          // With ContinueOnError the failure is only logged and the next action runs; otherwise it
          // is wrapped and aborts the transition.
          if (!actionSettings.ContinueOnError)
          {
            throw new WorkflowActionException("An error occurred during the execution of workflow action '" + actionSettings.Name + "'.", e);
          }
        }
      }
    }

    private void ExecuteHooks(ReleaseCycleBehaviourBase releaseBehaviour, ReleaseCycleElementType type, bool sync, IEntity entity)
    {
      if (HooksDisabled)
      {
        return;
      }

      if (!type.Transitions.ContainsKey(this.Key))
      {
        return;
      }

      // An entity can opt out of release hooks through this attribute, read with the invariant
      // culture.
      if (entity.GetAttributeValue<bool>("application/x-attribute.ignore-release-hooks", System.Globalization.CultureInfo.InvariantCulture))
      {
        return;
      }

      var user = releaseBehaviour.GetCurrentUser();
      var context = releaseBehaviour.Context;
      var proxy = ProxyBase.Get(context, entity, null);

      // The sync flag picks both the event name and whether the hooks run synchronously: changing
      // before the change, changed after it.
      ServiceHookUtility.RunServiceHooks(context, user, proxy, sync ? "AVTX_EVENT_WORKFLOW_STATE_CHANGING" : "AVTX_EVENT_WORKFLOW_STATE_CHANGED", sync);
    }
  }
}
