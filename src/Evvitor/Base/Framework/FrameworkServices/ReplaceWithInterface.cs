/*
 * Replaces a selected shape with a new interface-type shape that stands for the item picked in a
 * dialog. CanExecute gates the action on role, a loadable shape with a proxy, writable data, and
 * whether the method maps any interface shape for the diagram's type. Execute first resolves the
 * old shape, the target item and the interface shape ref. Then, inside one storage transaction, it
 * copies the shape, moves every source and target link to the copy, deletes the old shape and
 * returns the copy as the new selection.
 */
using Evvitor.Base.Framework.BusinessObjects;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Method;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using System.Collections.Generic;
using System.Linq;
using Evvitor.Base.Framework.Method;

namespace Evvitor.Base.Framework.FrameworkServices
{
    public class ReplaceWithInterface : IViewContentAction
    {
        public OperationDataResult<bool> CanExecute(Configuration.Rules.FacetViewSelection selection)
        {
            if (selection.Token.Role == Configuration.Rules.Role.Viewer)
            {
                return false;
            }

            if (string.IsNullOrEmpty(selection.SelectionKey))
            {
                return false;
            }

            var shape = StorageUtility.LoadByOriginKey<IShape>(selection.Token.Context.Storage,
                selection.SelectionKey);

            if (shape == null)
            {
                return false;
            }

            var method = StorageUtility.GetFromApplicationLayerStorage<IMethod>(shape.Storage,
                                    als => als.Context.Method);

            // This query is lazy and runs only at the final return, after the earlier checks pass.
            // It needs Type to equal Interface exactly and searches all item types. Execute
            // instead tests only the Interface flag, looks at the old item's type alone and
            // matches IsStructureBuilding, so an action enabled here can still end in a Warning
            // there.
            var mappedInterfaceShapeRefs = from keyValuePair in method.ItemTypes
                                           where keyValuePair.Value.DiagramMappings.ContainsKey(shape.Diagram.Type)
                                           from mappedInterfaceShapeRef in keyValuePair.Value.DiagramMappings[shape.Diagram.Type].OrderedShapes
                                           where mappedInterfaceShapeRef.Type == ShapeRefType.Interface
                                           select mappedInterfaceShapeRef;

            var proxy = ProxyBase.Get(selection.Token.Context, shape.Diagram);
            if (proxy == null)
            {
                return false;
            }

            if (selection.FacetView.DataSource.IsReadOnly(selection.Token, proxy))
            {
                return false;
            }

            // A read-only diagram blocks the action unless the release behaviour reports it as
            // flow-localized. Otherwise the result is whether at least one interface shape ref
            // exists.
            return StorageUtility.IsReadOnly(shape.Diagram) &&
                   !selection.Token.Context.Behaviours.ReleaseBehaviour.IsFlowLocalized(shape.Diagram)
                   ? false
                   : mappedInterfaceShapeRefs.IsNotEmpty();
        }

        public OperationDataResult<ViewContentActionResult> Execute(Configuration.Rules.FacetViewSelection selection,
            IEnumerable<Configuration.Rules.FacetViewSelection> dialogResult)
        {
            if (string.IsNullOrEmpty(selection.SelectionKey))
            {
                return new OperationDataResult<ViewContentActionResult>(null, OperationResultType.Error,
                    "The selection key was null");
            }

            var oldProxy = selection.FacetView.DataSource.GetProxy(selection.Token, selection.SelectionKey);
            if (oldProxy == null)
            {
                return new OperationDataResult<ViewContentActionResult>(null, OperationResultType.Error,
                    "The proxy was null.");
            }

            var oldShape = (oldProxy.DefiningShape ??
                            StorageUtility.LoadByOriginKey<IShape>(selection.Token.Context.Storage,
                                selection.SelectionKey));
            if (oldShape == null)
            {
                return new OperationDataResult<ViewContentActionResult>(null, OperationResultType.Error,
                    "The shape was null.");
            }

            // Only the first dialog selection counts, and its proxy is looked up by ContextKey. An
            // empty dialog result leaves the proxy null, which leads to the Error below.
            var replaceSelection = dialogResult.FirstOrDefault();
            var replaceProxy = replaceSelection?.FacetView.DataSource.GetProxy(replaceSelection.Token,
                replaceSelection.ContextKey);
            if (replaceProxy == null)
            {
                return new OperationDataResult<ViewContentActionResult>(null, OperationResultType.Error,
                    "The replace proxy was null.");
            }

            var context = replaceProxy.Context;
            var method = context.Method;
            var storage = context.Storage;

            var oldItem = replaceProxy.GetMappedItem();
            var oldDiagram = replaceProxy.GetMappedDiagram();

            if (oldItem == null && oldDiagram != null)
            {
                oldItem = oldDiagram.GetLinkedObjectItem();
            }

            // A version container is swapped for the item linked to the selected version's
            // diagram. A version entity is then lifted to its element container. This order lets
            // the item reached through the version be lifted as well.
            var relcycle = context.Behaviours.ReleaseBehaviour;
            if (relcycle != null)
            {
                if (relcycle.IsVersionContainer(oldItem))
                {
                    oldDiagram = selection.FacetView.DataSource.GetVersion(selection.Token, replaceProxy)
                        ?.GetMappedDiagram();
                    oldItem = oldDiagram?.GetLinkedObjectItem();
                    if (oldItem == null)
                    {
                        return new OperationDataResult<ViewContentActionResult>(null, OperationResultType.Error,
                            "The version item was null.");
                    }
                }

                if (relcycle.IsVersionEntity(oldItem))
                {
                    oldItem = relcycle.GetElementContainer(oldItem);
                }
            }

            // Any failed lookup gives a Warning, not an Error. The item type must exist, it must
            // map the old shape's diagram type, and an interface-flagged ref must match the old
            // shape's IsStructureBuilding. The first such ref in mapping order is used.
            if (!method.ItemTypes.TryGetValue(oldItem.Type, out var itemType) ||
                !itemType.DiagramMappings.TryGetValue(oldShape.Diagram.Type, out var diagramMapping) ||
                !((IEnumerable<ShapeRef>)diagramMapping.OrderedShapes).Where(x =>
                    (x.Type & ShapeRefType.Interface) == ShapeRefType.Interface &&
                    x.IsStructureBuilding == oldShape.IsStructureBuilding()).TryGetFirst(out var newShapeRef))
            {
                return new OperationDataResult<ViewContentActionResult>(null, OperationResultType.Warning,
                    Resources.OpResult_OperationNotSupported);
            }

            using (var scope = new TransactionScope(storage))
            {
                var diagramShapeRefKey = newShapeRef.Key;

                var oldItemReference = oldShape.Item;

                var newDiagram = oldProxy.GetMappedDiagram() ?? oldShape.GetChildDiagram(null, selection.Token);

                var wasUsedOnce = false;
                // wasUsedOnce stays false for an interface shape, so the orphan branch can then
                // never run. Otherwise it comes from One() over the old item's diagrams, excluding
                // association and release-cycle diagrams.
                var oldIsIntertaceShape = oldShape.IsInterfaceShape();
                if (!oldIsIntertaceShape)
                {
                    wasUsedOnce = oldItemReference.GetShapes().Select(x => x.Diagram).ExcludeAssociationDiagrams()
                        .ExcludeReleaseCycleDiagrams().One();
                }

                // A null child diagram counts as empty, so mergeNotNeeded is true for both null
                // and a shape-less diagram.
                var mergeNotNeeded = newDiagram?.GetShapes().IsEmpty() ?? true;

                var orphanedDagram = wasUsedOnce && mergeNotNeeded;

                // The copy stays on the old diagram but carries oldItem, so it may refer to a
                // different item than oldShape.Item. It then takes the chosen ref's key as its
                // type and that type's method settings.
                var newShape = StorageCopyUtility.CopyTo(storage, storage, oldShape, oldItem, oldShape.Diagram);

                newShape.Type = diagramShapeRefKey;

                MethodHelper.SetShapeFromShapeType(method, newShape, null);

                if (!oldShape.IsCoronaShape())
                {
                    storage.Delete(oldShape.GetCoronaEntitiesToDelete());
                }

                // Neighbours are read before the old shape is deleted. Each one drops the old item
                // and shape before gaining oldItem and the new shape, at both item and shape
                // level.
                var sourceShapes = oldShape.GetSourceShapes();
                var targetShapes = oldShape.GetTargetShapes();

                foreach (var sourceShape in sourceShapes)
                {
                    sourceShape.Item.RemoveTargetItem(oldItemReference);
                    sourceShape.Item.AddTargetItem(oldItem);

                    sourceShape.RemoveTargetShape(oldShape);
                    sourceShape.AddTargetShape(newShape);
                }

                foreach (var targetShape in targetShapes)
                {
                    targetShape.Item.RemoveSourceItem(oldItemReference);
                    targetShape.Item.AddSourceItem(oldItem);

                    targetShape.RemoveSourceShape(oldShape);
                    targetShape.AddSourceShape(newShape);
                }

                // The old shape is deleted in both branches. The orphaned case also removes the
                // old proxy through the token's data source when it is deletable.
                if (orphanedDagram)
                {
                    if (oldProxy.IsDeletable)
                    {
                        selection.Token.FacetView.DataSource.Remove(selection.Token, oldProxy);
                    }

                    storage.Delete(oldShape.PrimaryKey);
                }
                else
                {
                    storage.Delete(oldShape.PrimaryKey);
                }

                // The returned selection keeps the original context, variant and version keys but
                // points at the new shape's origin key.
                scope.Commit();

                var selections = StorageUtility.YieldThis(new Configuration.Rules.FacetViewSelection(
                    selection.Token, selection.ContextKey, newShape.OriginKey, selection.VariantKey, selection.VersionKey));

                return new OperationDataResult<ViewContentActionResult>(
                    new ViewContentActionResult(selections, null, StorageUtility.YieldThis(selection), selections,
                        false, null), OperationResultType.Success);

            }
        }
    }
}
