/*
 * Moves or copies the selected structure-building shapes of a diagram so they follow a chosen
 * predecessor shape, possibly in another diagram, and rewires the structure connections around
 * them. CanExecute filters the selection by role, an activated feature and RelevantProxyPredicate,
 * then defers to the subclass; Execute passes IsCopying on to MoveOrCopySelection. That method
 * takes the target diagram and predecessor from the dialog selection and checks the shape maximum,
 * read-only state and type mappings. Inside one transaction it then processes each connected
 * component of selected shapes: GetComponentDict supplies the shapes placed in the target, and the
 * two Replace methods splice them in, passing the component's exit shapes on as predecessors of
 * the next component. Still inside the transaction it applies release-cycle transition actions
 * when source and target diagrams are in different states, then builds the resulting selection.
 */
namespace Evvitor.Base.Framework.FrameworkServices
{
  using System;
  using System.Collections.Generic;
  using System.Linq;

  using Evvitor.Base.Framework.BehaviourProviders.ReleaseCycle.Actions;
  using Evvitor.Base.Framework.BusinessObjects;
  using Evvitor.Base.Framework.Configuration;
  using Evvitor.Base.Framework.FrameworkServices.BusinessObjects;
  using Evvitor.Base.Framework.FrameworkServices.Configuration;
  using Evvitor.Base.Framework.FrameworkServices.Configuration.Method;
  using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
  using Evvitor.Base.Framework.FrameworkServices.Utilities;
  using Evvitor.Base.Framework.Method;
  using Evvitor.Base.Framework.Services.ContextService;
  using Evvitor.Base.Framework.Storage;

  /// <summary>
  ///   Diagram move and copy action.
  /// </summary>
  public abstract class DiagramShapesActionBase : IViewContentAction
  {
    /// <summary>
    /// Gets a value indicating whether is copying.
    /// </summary>
    public abstract bool IsCopying
    {
      // Subclasses fix this value; it lets RelevantProxyPredicate accept shapes in read-only
      // diagrams and keeps the original connections instead of deleting them.
      get;
    }

    #region Properties

    /// <summary>
    ///   Gets the move predicate.
    /// </summary>
    /// <value>The move predicate.</value>
    protected Predicate<ProxyBase> RelevantProxyPredicate
    {
      get
      {
        // A proxy qualifies only if it has a structure-building defining shape and either the
        // action copies or that shape's diagram is read-only at neither the Diagram nor the All
        // level, so shapes may be copied out of a read-only diagram but not moved out of it.
        return p => p.DefiningShape != null &&
                    p.DefiningShape.IsStructureBuilding() &&
                    (this.IsCopying ||
                     !StorageUtility.GetReadOnlyCollectionContext(p.DefiningShape.Diagram).In(ReadOnlyCollectionContext.Diagram, ReadOnlyCollectionContext.All));
      }
    }
    #endregion Properties

    #region Methods

    /// <summary>
    /// Runs only when the diagrams differ and their release states differ: it takes the first
    /// Internal transition of the target's element type from the source state to the target state,
    /// calls SetReadOnly on the target, then runs the executing and executed actions that opt in
    /// through ExecuteActionAfterCopyOfParts. Any missing piece ends the method without changing
    /// the target.
    /// </summary>
    private static void ApplyReleaseCycleTransitionActionsIfNecessary(
      ContextToken           token,
      IDiagram               source,
      IDiagram               target)
    {
      if (token == null)
        return;

      if (source == null || target == null)
        return;

      // Equal primary keys mean both diagrams are the same diagram, so there is no state
      // difference to bridge.
      if (source.PrimaryKey.Equals(target.PrimaryKey))
        return;

      var releaseBehaviour = token.Context.Behaviours.ReleaseBehaviour;

      var sourceState = releaseBehaviour.GetCurrentState(source);
      var targetState = releaseBehaviour.GetCurrentState(target);

      if (sourceState == null || targetState == null)
        return;

      if (sourceState.Equals(targetState))
        return;

      var elementType = releaseBehaviour.GetReleaseCycleElementType((IEntity)target);

      if (elementType == null)
        return;

      // Only transitions whose execution mode is Internal count; when several match, the first one
      // returned by GetTransitions is used.
      var matchingTransition = releaseBehaviour.GetTransitions(elementType).FirstOrDefault(t => t.SourceState.Equals(sourceState) && t.TargetState.Equals(targetState) && t.ExecutionMode == ReleaseCycleTransitionExecutionMode.Internal);

      if (matchingTransition == null)
        return;

      matchingTransition.SetReadOnly(token.Context, target, token.User);

      // Union drops settings that appear in both lists, so each distinct setting runs once, the
      // executing actions first.
      foreach (var setting in matchingTransition.OnExecutingActions.Union(matchingTransition.OnExecutedActions))
      {
        var action = setting.GetInstance(null);

        if (!action.ExecuteActionAfterCopyOfParts())
          continue;

        action.Execute(token.Context, target, null, token.User, matchingTransition);
      }
    }
    #endregion Methods

    #region Implement IViewContentAction
    /// <summary>
    ///   Determines whether this instance [can execute] the specified selection.
    /// </summary>
    /// <param name="selection">The selection.</param>
    /// <returns>
    ///   <c>true</c> if this instance [can execute] the specified selection; otherwise, <c>false</c>.
    /// </returns>
    public OperationDataResult<bool> CanExecute(FacetViewSelection selection)
    {
      // The null-conditional keeps this line from throwing on a null selection; in that case the
      // comparison is false and the next line returns false.
      if                 (selection?.Token.Role == Role.Viewer          ) return false                                                                         ;
      if                 (selection            == null                  ) return false                                                                         ;
      // The action is offered only when the context has this feature activated.
      if                 (!selection.Token.Context.ActivatedFeatures.Contains("MoveCopyShapesFeature")) return false                                             ;

      // The subclass check sees only proxies that pass RelevantProxyPredicate; the query is lazy
      // and runs when the subclass enumerates it.
      var selectedProxys = from p in selection.GetAllSelectedProxys() where RelevantProxyPredicate(p) select p;

      return this.CanExecute(selection, selectedProxys);
    }

    /// <summary>
    ///   Determins the result of this action.
    /// </summary>
    /// <param name="selection">The selection.</param>
    /// <param name="dialogResult">The dialog result.</param>
    /// <returns>The result of this action.</returns>
    public OperationDataResult<ViewContentActionResult> Execute(FacetViewSelection selection, IEnumerable<FacetViewSelection> dialogResult)
    {
      return this.MoveOrCopySelection(selection, dialogResult, this.IsCopying);
    }
    #endregion Implement IViewContentAction

    /// <summary>
    ///   Determins whether actions is allowed to execute.
    /// </summary>
    /// <param name="selection">The current selection.</param>
    /// <param name="proxies">Relevent selected shape proxies.</param>
    /// <returns>
    ///   <c>true</c> if this instance [can execute] the specified selection; otherwise, <c>false</c>.
    /// </returns>
    public abstract OperationDataResult<bool> CanExecute(FacetViewSelection selection, IEnumerable<ProxyBase> proxies);

    /// <summary>
    ///   Determines the shape type to use for the shape in the target diagram.
    /// </summary>
    /// <param name="context">
    ///   The current context
    /// </param>
    /// <param name="shape">
    ///   The shape.
    /// </param>
    /// <param name="targetDiagram">
    ///   The new target diagram.
    /// </param>
    /// <returns>
    ///   The shape type, or <c>null</c> if the shape is not allowed in the target diagram.
    /// </returns>
    protected string CheckDiagramMappings(IContext context, IShape shape, IDiagram targetDiagram)
    {
      // When the source and target diagram types match, ignoring case, the shape keeps its type
      // and no lookup is needed.
      if (shape.Diagram.Type.Equals(targetDiagram.Type, StringComparison.OrdinalIgnoreCase))
        return shape.Type;

      var result = default(string);

      // Among the shape types allowed for the item in the target diagram, a case-insensitive match
      // with the current type wins; otherwise the last key enumerated is returned, and null if
      // there are none. Example: type "Task" with keys {"Activity","task"} gives "task"; with keys
      // {"Activity","Event"} it gives "Event".
      foreach (var kvp in MethodHelper.FindShapeTypes(context.Method, shape.Item, targetDiagram))
      {
        if (shape.Type.Equals(kvp.Key, StringComparison.OrdinalIgnoreCase))
          return kvp.Key;

        result = kvp.Key;
      }

      return result;
    }

    /// <summary>
    ///   Gets the component dictionary.
    /// </summary>
    /// <param name="connectedComponentList">
    ///   The connected component list.
    /// </param>
    /// <param name="proxiesToMoveCopy">
    ///   The proxies to move copy.
    /// </param>
    /// <param name="token">
    ///   The token.
    /// </param>
    /// <param name="targetDiagram">
    ///   The target diagram.
    /// </param>
    /// <returns>
    ///   The dictionary collection of component shapes.
    /// </returns>
    protected abstract Dictionary<IPrimaryKey, IShape> GetComponentDict(
      List<IShape>                            connectedComponentList,
      Dictionary<IPrimaryKey, ProxyBase>      proxiesToMoveCopy,
      ContextToken                            token,
      IDiagram                                targetDiagram);

    /// <summary>
    ///   Move/Copy the selection of shape proxies to another diagram.
    /// </summary>
    /// <param name="selection">
    ///   The seleaction of shape proxies to move.
    /// </param>
    /// <param name="dialogResult">
    ///   The proxy selection for the target view
    /// </param>
    /// <param name="isCopying">
    ///   Indicates weather to copy.
    /// </param>
    /// <returns>
    ///   The result of this action.
    /// </returns>
    protected OperationDataResult<ViewContentActionResult> MoveOrCopySelection(FacetViewSelection selection, IEnumerable<FacetViewSelection> dialogResult, bool isCopying)
    {
      // The source shapes are keyed by the defining shape's primary key; ToDictionary throws if
      // the same shape occurs twice in the selection.
      var selectedProxiesToMove = (from p in selection.GetAllSelectedProxys()
                                   where RelevantProxyPredicate(p)
                                   select p).ToDictionary(p => p.DefiningShape.PrimaryKey);

      // This query is lazy, so the dialog selection is enumerated again by each of the two queries
      // that follow.
      var proxiesToMoveCopy = from s in dialogResult
                              from p in s.GetAllSelectedProxys()
                              select p;

      // Relevant shapes picked in the dialog are predecessor candidates; further down only the
      // last of them is kept.
      var predShapes = (from p in proxiesToMoveCopy
                        where RelevantProxyPredicate(p)
                        select p.DefiningShape).ToList();

      // A dialog proxy without a defining shape but with a mapped diagram names the target
      // diagram; the first such proxy wins.
      var targetDiagram = (from p in proxiesToMoveCopy
                           where p.DefiningShape == null && p.GetMappedDiagram() != null
                           select p.GetMappedDiagram()).FirstOrDefault();

      // With no mapped diagram in the dialog, the target becomes the diagram of the first selected
      // shape, so the shapes are rearranged within their own diagram.
      if (targetDiagram == null)
        targetDiagram = selectedProxiesToMove.FirstOrDefault(p => p.Value.DefiningShape != null).Value.DefiningShape.Diagram;

      // Rejected with an error before any change once the target diagram has reached its shape
      // maximum.
      if (targetDiagram.DiagramMaximumThresholdReached())
        return new OperationDataResult<ViewContentActionResult>(new ViewContentActionResult(selection), OperationResultType.Error, Resources.OpResult_NumberOfShapesMaximumExceeded);

      var predShape = default(IShape);

      if (predShapes.IsNotEmpty())
      {
        // The last candidate becomes the only predecessor and is taken out of the shapes to move,
        // so picking a selected shape as the insertion point does not move that shape itself.
        predShape = predShapes.LastOrDefault();
        predShapes = predShape.YieldThis().ToList();
        selectedProxiesToMove.Remove(predShape.PrimaryKey);
      }

      // If the predecessor was the only selected shape, nothing is left to move or copy.
      if (!selectedProxiesToMove.IsNotEmpty())
      {
        return new OperationDataResult<ViewContentActionResult>(
          new ViewContentActionResult(selection),
                  OperationResultType.Warning,
                  Resources.OpResult_NoShapeToMoveOrCopyWarning);
      }

      var sourceDiagram = selectedProxiesToMove.FirstOrDefault(p => p.Value.DefiningShape != null).Value.DefiningShape.Diagram;

      // Read-only and type-mapping checks apply only when the target is a different diagram.
      if (targetDiagram != null && !targetDiagram.PrimaryKey.Equals(sourceDiagram.PrimaryKey))
      {
        var proxyToBeChecked = ProxyBase.Get(selection.Token.Context, targetDiagram, null);

        if (selection.FacetView.DataSource.IsReadOnly(selection.Token, proxyToBeChecked))
        {
          return new OperationDataResult<ViewContentActionResult>(new ViewContentActionResult(selection), OperationResultType.Warning, Resources.OpResult_NotAuthorizedInTargetDiagramyWarning);
        }

        // A single selected shape without a type mapping in the target rejects the whole
        // operation.
        if (!this.CheckDiagramMappings(selection.Token.Context, selectedProxiesToMove.Values, targetDiagram))
        {
          return new OperationDataResult<ViewContentActionResult>(
            new ViewContentActionResult(selection),
                    OperationResultType.Warning,
                    Resources.OpResult_ShapeNotAllowedInTargetDiagramyWarning);
        }
      }

      // Parallel insertion applies when the predecessor's shape reference allows more than one
      // outbound connection and the predecessor has fewer than two structure-building source
      // shapes; the inserted shapes then form an extra branch and the predecessor's existing
      // successors stay connected.
      var isParallelInsertion = false;

      if (predShape != null)
      {
        var diagramShapeReference = selection.Token.Context.Method.GetDiagramShapeReference(predShape);

        if (diagramShapeReference != null && diagramShapeReference.GetMaxOutbound() > 1)
        {
          if (predShape.GetConnectedSourceShapes().Count(s => s.IsStructureBuilding()) < 2)
            isParallelInsertion = true;
        }
      }

      // This set is passed to GetConnectedComponent and checked at the top of the loop, so shapes
      // recorded there by an earlier component are skipped.
      var updatedShapes = new HashSet<IPrimaryKey>();

      // Keying the shapes by primary key lets GetPostActionSuccs and GetConnectedComponent test
      // whether a shape is part of the operation.
      var shapesToMoveCopy = selectedProxiesToMove.Values.Select(p => p.DefiningShape).ToDictionary(s => s.PrimaryKey);
      var insertedShapes = new List<IShape>();

      // All connection changes and the release-cycle actions happen in this one storage scope; if
      // anything throws before Commit, the scope is disposed uncommitted.
      using (var scope = new TransactionScope(selection.Token.Context.Storage))
      {
        var firstShape = selectedProxiesToMove.First();
        // Called on the source diagram before the loop below orders the selected shapes by ZIndex.
        firstShape.Value.DefiningShape.Diagram.UpdateStructureZIndices();

        var pastedRelationShapes = new List<IShape>();
        var pastedShapes = new List<IShape>();

        // In splice mode each connection from the predecessor to its next structure successor is
        // deleted, and that successor is kept in pastedRelationShapes so it can be attached after
        // the inserted shapes once the loop ends.
        if (!isParallelInsertion)
        {
          // Get all connections from the predecessor to its successors
          foreach (var kvp in predShapes.SelectMany(p => this.GetPostActionSuccs(p, shapesToMoveCopy, isCopying)))
          {
            kvp.Item1.DeleteCxn(); // remove old cxn
            pastedRelationShapes.Add(kvp.Item2);
          }
        }

        // True only for the first component in parallel mode; it is handed to
        // ReplaceIncommingConnections so only that component's entry shapes get their ZIndex
        // raised.
        var useFirst = isParallelInsertion;

        // Process all selected shapes
        foreach (var p in selectedProxiesToMove.Values.OrderBy(s => s.DefiningShape.ZIndex))
        {
          var currentShape = p.DefiningShape;

          if (updatedShapes.Contains(currentShape.PrimaryKey))
            continue;

          var inCxns = new List<IShape>();
          var outCxns = new List<IShape>();

          // GetConnectedComponent fills inCxns and outCxns, which the Replace methods treat as the
          // connections entering and leaving this component.
          List<IShape> connectedComponent = currentShape.GetConnectedComponent(shapesToMoveCopy, inCxns, outCxns, updatedShapes, null);

          // The Replace methods look up this dictionary by the original shapes' primary keys; its
          // values are the shapes that receive the new connections and are reported as inserted.
          var connectedComponentDictionary = this.GetComponentDict(connectedComponent, selectedProxiesToMove, selection.Token, targetDiagram);

          Dictionary<IPrimaryKey, IShape> oldPreds, oldSuccs;

          this.ReplaceIncommingConnections(predShapes, inCxns, connectedComponentDictionary, useFirst, isCopying, out oldPreds);
          this.ReplaceOutgoingConnections(outCxns, connectedComponentDictionary, isCopying, out predShapes, out oldSuccs);

          if (isCopying)
          {
            // When copying, the original neighbours stay connected; pastedShapes holds the old
            // successors of the last component only and is used by the parallel copy check after
            // the loop.
            pastedShapes = new List<IShape>(oldSuccs.Values);
          }
          else
          {
            // Link predecessor and successor.
            foreach (var oldPred in oldPreds.Values)
            {
              foreach (var oldSucc in oldSuccs.Values)
              {
                  oldPred.CreateConnection(oldSucc);
              }
            }
          }

          insertedShapes.AddRange(connectedComponentDictionary.Values);

          useFirst = false;
        }

        // Connecting the final predecessors is on by default unless this is a parallel copy; a
        // parallel copy with exactly one old successor turns it on only under the checks below.
        var parallelInsertionCopyStartType = !isCopying || !isParallelInsertion;
        var handleParallelInsertionCopy = isCopying && isParallelInsertion && pastedShapes.Count == 1;

        if (!parallelInsertionCopyStartType &&
            isCopying                       &&
            handleParallelInsertionCopy)
        {
          var pastedShape            = pastedShapes.FirstOrDefault();

          var diagramShapeReference = selection.Token.Context.Method.GetDiagramShapeReference(pastedShape);

          if (diagramShapeReference != null)
          {
            // The pasted shape must accept more than one inbound connection or allow an
            // inbound/outbound switch, and some selected shape must have the predecessor as a
            // source; pastedShapes then become the shapes to connect.
            if (diagramShapeReference.GetMaxInbound() > 1 || diagramShapeReference.InOutboundSwitchAllowed)
            {
              if (selectedProxiesToMove.SelectMany(kvp => kvp.Value.DefiningShape.GetConnectedSourceShapes()).Any(s => s.PrimaryKey.Equals(predShape.PrimaryKey)))
              {
                parallelInsertionCopyStartType = true;
                pastedRelationShapes       = pastedShapes;
              }
            }
          }
        }

        // Connects every final predecessor, i.e. the exit shapes of the last component, to every
        // shape in pastedRelationShapes, e.g. P→S with A moved after P becomes P→A→S.
        if (parallelInsertionCopyStartType)
        {
          foreach (var newPred in predShapes)
          {
            foreach (var pastedRelationShape in pastedRelationShapes)
            {
              newPred.CreateConnection(pastedRelationShape);
            }
          }
        }

        // Called before Commit so that the release-cycle actions are committed together with the
        // connection changes.
        ApplyReleaseCycleTransitionActionsIfNecessary(selection.Token, sourceDiagram, targetDiagram);

        scope.Commit();
      }

      var newSelection = selection;

      var releaseBehaviour = selection.Token.Context.Behaviours.ReleaseBehaviour;

      var variant = releaseBehaviour.GetVariant(targetDiagram);

      // A move switches the selection to the target diagram only when it is not already the
      // context; a copy always rebuilds it, selecting a single inserted shape directly and several
      // through SelectionKeys.
      if (!isCopying)
      {
        if (targetDiagram.OriginKey != selection.ContextKey)
        {
          newSelection = new FacetViewSelection(selection.Token, targetDiagram.OriginKey, selection.SelectionKey, variant?.Id, targetDiagram.OriginKey, selection.SelectionKeys);
        }
      }
      else
      {
        // Inserted shapes without a proxy are dropped; the lazy sequence is enumerated again by
        // each use below.
        var proxies = insertedShapes.Select(s => ProxyBase.Get(selection.Token.Context, s, null)).ExcludeNullValues();

        newSelection = new FacetViewSelection(selection.Token, targetDiagram.OriginKey, proxies.One() ? proxies.FirstOrDefault()?.DefiningShape.OriginKey : null, variant?.Id, targetDiagram.OriginKey, proxies.One() ? null : proxies.Select(p => p.DefiningShape.OriginKey));
      }

      // When the target is not the current context, the target diagram's attributes with this
      // prefix are deleted, with the second string passed as the further argument.
      if (targetDiagram.OriginKey != selection.ContextKey)
        Framework.Storage.StorageAttributes.DeleteAllDiagramAttributeWithPrefix(targetDiagram, "application/x-attribute.rendered-svg.related.", "application/x-attribute.rendered-svg.related.Fixed");

      return new OperationDataResult<ViewContentActionResult>(  
              new ViewContentActionResult(newSelection.YieldThis().ToList(), newSelection.YieldThis().ToList()),
                      OperationResultType.Success,
                      isCopying ? Resources.OpResult_ShapesCopySuccessfully : Resources.OpResult_ShapesMoveSuccessfully);
    }

    /// <summary>
    /// Shapes without a defining shape are skipped; the first shape without a mapped type ends the
    /// check with false.
    /// </summary>
    private bool CheckDiagramMappings(
      IContext                                                    context,
      Dictionary<IPrimaryKey, ProxyBase>.ValueCollection proxies,
      IDiagram                                                    targetDiagram)
    {
      foreach (var proxy in proxies)
      {
        var shape = proxy.DefiningShape;

        if (shape == null)
          continue;

        var type = this.CheckDiagramMappings(context, shape, targetDiagram);

        if (string.IsNullOrEmpty(type))
          return false;
      }

      return true;
    }

    /// <summary>
    /// Starts the recursive walk with an empty visited set.
    /// </summary>
    private IEnumerable<Tuple<IShape, IShape>> GetPostActionSuccs(
      IShape                    predShape,
      Dictionary<IPrimaryKey, 
      IShape>                   shapesToMoveCopy, 
      bool                      isCopying)
    {
      return this.GetPostActionSuccs(predShape, shapesToMoveCopy, isCopying, new HashSet<IPrimaryKey>());
    }

    private IEnumerable<Tuple<IShape, IShape>> GetPostActionSuccs(
      IShape                    predShape,
      Dictionary<IPrimaryKey, 
      IShape>                   shapesToMoveCopy, 
      bool                      isCopying,
      HashSet<IPrimaryKey>      visited)
    {
      // The predecessor's targets are connection shapes; the first target of each connection is
      // the successor, and only structure-building successors are considered.
      foreach (var cxn in predShape.GetTargetShapes())
      {
        var succShape = cxn.GetTargetShapes().FirstOrDefault();

        if (succShape == null)
          continue;

        if (!succShape.IsStructureBuilding())
          continue;

        // Recursion follows the chain through successors that are being moved, so the predecessor
        // gets joined to the first successor that stays behind. Each moved shape is followed only
        // once.
        if (isCopying || !shapesToMoveCopy.ContainsKey(succShape.PrimaryKey))
        {
          // Copying yields the direct successor at once. Moving P→A→B→S with A and B selected
          // recurses through A and B and yields the B→S connection with S, leaving P→A and A→B to
          // the component processing.
          yield return new Tuple<IShape, IShape>(cxn, succShape);
        }
        else if (visited.Add(succShape.PrimaryKey))
        {
          foreach (var kvp in this.GetPostActionSuccs(succShape, shapesToMoveCopy, isCopying, visited))
          {
            yield return kvp;
          }
        }
      }
    }

    /// <summary>
    /// For each structure connection entering the component, its source is recorded as an old
    /// predecessor, the connection is deleted when moving, and every current predecessor is
    /// connected to the mapped target shape. With no incoming structure connection, component
    /// shapes without a structure-building source become the entry shapes.
    /// </summary>
    private void ReplaceIncommingConnections(
      List<IShape>                      predShapes, 
      List<IShape>                      inCxns, 
      Dictionary<IPrimaryKey, IShape>   connectedComponent, 
      bool                              isParallelInsertion,
      bool                              isCopying,
      out Dictionary<IPrimaryKey, IShape> oldPreds)
    {
      oldPreds = new Dictionary<IPrimaryKey, IShape>();

      if (inCxns.Any(cxn => cxn.IsStructureConnection()))
      {
        foreach (var cxn in inCxns.Where(cxn => cxn.IsStructureConnection()))
        {
          var oldPred = cxn.GetSourceShapes().FirstOrDefault();

          // Several connections from the same predecessor record it only once.
          if (!oldPreds.ContainsKey(oldPred.PrimaryKey))
            oldPreds.Add(oldPred.PrimaryKey, oldPred);
          

          var succKey = cxn.GetTargetShapes().FirstOrDefault()?.PrimaryKey;

          if (!isCopying)
            cxn.DeleteCxn();

          if (succKey != null && connectedComponent.ContainsKey(succKey))
          {
            var successor = connectedComponent[succKey];

            foreach (var predShape in predShapes)
            {
              predShape.CreateConnection(successor);

              // In parallel mode the ZIndex is raised to at least one above every
              // structure-building target of the predecessor, e.g. ZIndex 3 with target ZIndices 4
              // and 7 gives max(3, 5, 8) = 8.
              if (isParallelInsertion)
                successor.ZIndex = new[] { successor.ZIndex }.Union(predShape.GetConnectedTargetShapes().Where(t => t.IsStructureBuilding()).Select(t => t.ZIndex + 1)).Max();
            }
          }
        }
      }
      else
      {
          foreach (var shape in connectedComponent.Values)
          {
            if (!shape.GetConnectedSourceShapes().Where(s => s.IsStructureBuilding()).IsNotEmpty())
            {
            foreach (var predShape in predShapes)
            {
              // First shape of pasted selection.
              predShape.CreateConnection(shape);

              if (isParallelInsertion)
                shape.ZIndex = new[] { shape.ZIndex }.Union(predShape.GetConnectedTargetShapes().Where(t => t.IsStructureBuilding()).Select(t => t.ZIndex + 1)).Max();
              }
            }
          }
      }
    }

    /// <summary>
    /// Mirrors ReplaceIncommingConnections for connections leaving the component: targets become
    /// old successors, connections are deleted when moving, and the mapped source shapes become the
    /// next predecessors. Without outgoing structure connections, shapes lacking a
    /// structure-building target are the exits.
    /// </summary>
    private void ReplaceOutgoingConnections(
      List<IShape>                                outCxns,
      Dictionary<IPrimaryKey, IShape>             connectedComponent, 
      bool                                        isCopying,
      out List<IShape>                            nextPredShapes,
      out Dictionary<IPrimaryKey, IShape> oldSuccs)
    {
      nextPredShapes = new List<IShape>();
      oldSuccs = new Dictionary<IPrimaryKey, IShape>();

      if (outCxns.Any(cxn => cxn.IsStructureConnection()))
      {
        foreach (var cxn in outCxns.Where(cxn => cxn.IsStructureConnection()))
        {
          var oldSucc = cxn.GetTargetShapes().FirstOrDefault();

          if (!oldSuccs.ContainsKey(oldSucc.PrimaryKey))
            oldSuccs.Add(oldSucc.PrimaryKey, oldSucc);


          var predKey = cxn.GetSourceShapes().FirstOrDefault()?.PrimaryKey;

          if (!isCopying)
            cxn.DeleteCxn();

          // A source shape with several outgoing structure connections is added once per
          // connection.
          if (predKey != null && connectedComponent.ContainsKey(predKey))
            nextPredShapes.Add(connectedComponent[predKey]);
        }
      }
      else
      {
        foreach (var shape in connectedComponent.Values)
        {
          if (!shape.GetConnectedTargetShapes().Where(s => s.IsStructureBuilding()).IsNotEmpty())
          	nextPredShapes.Add(shape);
        }
      }
    }
  }
}
