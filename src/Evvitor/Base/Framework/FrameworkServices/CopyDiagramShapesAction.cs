/*
 * Copies a connected group of diagram shapes into a target diagram, together with each shape's
 * corona shapes and the connections among the copies. Each shape is copied through the facet view
 * data source when it allows it, and otherwise by a storage copy. The copy is then given a type
 * mapped for the target diagram, detached from any building and cleared of its copy-source
 * attribute. Corona connections are rebuilt for each shape as its copies are made, and connections
 * between the main shapes are rebuilt in a second pass once every copy exists.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Evvitor.Base.Framework.BusinessObjects;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Method;

namespace Evvitor.Base.Framework.FrameworkServices
{
    public class CopyDiagramShapesAction : DiagramShapesActionBase
    {
        public override bool IsCopying { get { return true; } }

        /// <summary>
        /// Copies the connection shape into the new source shape's diagram and wires both ends at
        /// item level and at shape level, so the copy links the two new shapes rather than the
        /// originals.
        /// </summary>
        private static void CopyConnection(IShape cxnCopySource, IShape newSourceShape, IShape newTargetShape)
        {
            IShape cxnCopy = StorageCopyUtility.CopyTo(cxnCopySource.Storage, cxnCopySource.Storage, cxnCopySource, null, newSourceShape.Diagram);
            cxnCopy.Item.AddSourceItem(newSourceShape.Item);
            cxnCopy.AddSourceShape(newSourceShape);
            cxnCopy.Item.AddTargetItem(newTargetShape.Item);
            cxnCopy.AddTargetShape(newTargetShape);
        }

        /// <summary>
        /// The proxy is resolved from the selection's context key, not its selection key. The
        /// action needs that proxy to exist, the Editor role on its element type, and a proxy the
        /// data source does not report as read-only.
        /// </summary>
        public override OperationDataResult<bool> CanExecute(FacetViewSelection selection, IEnumerable<ProxyBase> proxies)
        {
            var proxy = selection.FacetView.DataSource.GetProxy(new FacetViewSelection(selection.Token, selection.ContextKey, versionKey: selection.VersionKey, routeData: selection.RouteData));
            if (proxy == null)
            {
                return false;
            }

            if (!UserUtility.IsValidByRoles(proxy.ElementType, Role.Editor))
            {
                return new OperationDataResult<bool>(false, OperationResultType.UnAuthorized, Resources.UnAuthorized);
            }
            if (selection.FacetView.DataSource.IsReadOnly(selection.Token, proxy))
            {
                return false;
            }
            return true;
        }

        protected override Dictionary<IPrimaryKey, IShape> GetComponentDict(List<IShape> connectedComponentList, Dictionary<IPrimaryKey, ProxyBase> proxiesToMoveCopy, ContextToken token, IDiagram targetDiagram)
        {
            // Maps each original shape's primary key to its copy. Add throws if the same key
            // appears twice in the list.
            Dictionary<IPrimaryKey, IShape> newSourceDict = new Dictionary<IPrimaryKey, IShape>();
            foreach (IShape sourceShape in connectedComponentList)
            {
                IShape copiedShape = null;
                IItem sourceItem = sourceShape.Item;

                // Only non-interface shapes that have a proxy in proxiesToMoveCopy and that the
                // data source agrees to copy go through the data-source copy. Every other shape
                // falls through to the storage copy below.
                if (!ShapeUtility.IsInterfaceShape(sourceShape) && proxiesToMoveCopy.ContainsKey(sourceShape.PrimaryKey) && token.FacetView.DataSource.CanCopy(token, proxiesToMoveCopy[sourceShape.PrimaryKey]))
                {
                    // A null parent also counts as the source diagram, because the null-coalescing
                    // default is true, so the copy is then placed under the target diagram.
                    ProxyBase parentProxy = token.FacetView.DataSource.GetParentProxy(token,
                        proxiesToMoveCopy[sourceShape.PrimaryKey]);

                    //if parent is in sourceDiagram, change target diagram will change
                    if (parentProxy?.PrimaryEntity?.PrimaryKey.Equals(sourceShape.Diagram.PrimaryKey) ?? true)
                    {
                        //58453 for copy and paste parent has to be the target diagram
                        parentProxy = ProxyBase.Get(token.Context, targetDiagram);
                    }

                    ProxyBase copiedShapeProxy = token.FacetView.DataSource.Copy(token,
                        proxiesToMoveCopy[sourceShape.PrimaryKey], parentProxy);
                    // The data-source copy is used only if it yields a defining shape that differs
                    // from the source shape. If the copy still points at the original shape, it is
                    // ignored and the storage copy is made instead.
                    if (copiedShapeProxy?.DefiningShape != null)
                    {
                        if (!sourceShape.PrimaryKey.Equals(copiedShapeProxy?.DefiningShape?.PrimaryKey))
                        {
                            copiedShape = copiedShapeProxy?.DefiningShape;
                        }
                    }
                }

                if (copiedShape == null)
                {
                    copiedShape = StorageCopyUtility.CopyTo(sourceShape.Storage, sourceShape.Storage, sourceShape, sourceItem, targetDiagram);
                }

                // The type is set after either copy path, so copies from both paths get the
                // mapping checked for the target diagram.
                copiedShape.Type = CheckDiagramMappings(token.Context, sourceShape, targetDiagram);

                //Detach newly copied shape from any building it might be added to
                token.Context.Behaviours.ReleaseBehaviour.DetachBaseShape(copiedShape);

                //reset the copy-source attribute of the new shape
                copiedShape.SetAttributeValue("application/x-attribute.copy-source", CultureInfo.InvariantCulture, null);

                newSourceDict.Add(sourceShape.PrimaryKey, copiedShape);
                // Holds the copies of this one shape's corona shapes only, so corona connections
                // are rebuilt just between this shape and its own corona.
                Dictionary<IPrimaryKey, IShape> connectingComponentDict = new Dictionary<IPrimaryKey, IShape>();
                // Structure buildings and connection shapes are left out, so only the surrounding
                // non-connection shapes are copied. Their connections are recreated in the loop
                // below.
                var coronaShapes = ShapeUtility.GetCoronaShapes(sourceShape).Where(c => !ShapeUtility.IsStructureBuilding(c) && c.Item?.Kind != ItemKind.CXN).ToList();
                foreach (IShape coronaShape in coronaShapes)
                {
                    IShape copiedCoronaShape = StorageCopyUtility.CopyTo(sourceShape.Storage, sourceShape.Storage, coronaShape, coronaShape.Item, targetDiagram);
                    copiedCoronaShape.Diagram = targetDiagram;
                    connectingComponentDict.Add(coronaShape.PrimaryKey, copiedCoronaShape);
                }

                // A second loop is needed because a connection between two corona shapes can only
                // be rewired once both of their copies exist.
                foreach (IShape coronaShape in coronaShapes)
                {
                    if (connectingComponentDict.ContainsKey(coronaShape.PrimaryKey))
                    {
                        IShape copiedCoronaShape = connectingComponentDict[coronaShape.PrimaryKey];

                        // An incoming connection is copied from the main shape's copy when it
                        // starts at the main shape, or from the matching corona copy when it
                        // starts at another corona shape. Connections from anything else are not
                        // copied.
                        foreach (IShape sourceConnection in coronaShape.GetSourceShapes())
                        {
                            IShape source = sourceConnection.GetSourceShapes().FirstOrDefault();

                            if (source != null)
                            {
                                if (source.PrimaryKey.Equals(sourceShape.PrimaryKey))
                                {
                                    CopyConnection(sourceConnection, copiedShape, copiedCoronaShape);
                                }

                                else if (connectingComponentDict.ContainsKey(source.PrimaryKey))
                                {
                                    CopyConnection(sourceConnection, connectingComponentDict[source.PrimaryKey], copiedCoronaShape);
                                }
                            }
                        }

                        // Outgoing connections are handled the same way, with source and target
                        // swapped.
                        foreach (IShape sourceConnection in coronaShape.GetTargetShapes())
                        {
                            IShape target = sourceConnection.GetTargetShapes().FirstOrDefault();

                            if (target != null)
                            {
                                if (target.PrimaryKey.Equals(sourceShape.PrimaryKey))
                                {
                                    CopyConnection(sourceConnection, copiedCoronaShape, copiedShape);
                                }

                                else if (connectingComponentDict.ContainsKey(target.PrimaryKey))
                                {
                                    CopyConnection(sourceConnection, copiedCoronaShape, connectingComponentDict[target.PrimaryKey]);
                                }
                            }
                        }
                    }
                }
            }

            // Connections among the main shapes are rebuilt only after all of them are copied.
            // Only incoming connections are looked at, so each connection between two listed
            // shapes is copied once: A to B is copied while visiting B. Connections to shapes
            // outside the list are dropped.
            foreach (IShape sourceShape in connectedComponentList)
            {
                if (newSourceDict.ContainsKey(sourceShape.PrimaryKey))
                {
                    foreach (IShape connectionSource in sourceShape.GetSourceShapes())
                    {
                        IShape source = connectionSource.GetSourceShapes().FirstOrDefault();

                        if (source != null && newSourceDict.ContainsKey(source.PrimaryKey))
                        {
                            CopyConnection(connectionSource, newSourceDict[source.PrimaryKey], newSourceDict[sourceShape.PrimaryKey]);
                        }
                    }
                }
            }
            return newSourceDict;
        }
    }
}
