/*
 * Private helpers behind the facet view data source's public operations. The largest one folds
 * slave proxies into a master proxy inside a single transaction scope. It checks its inputs and
 * resolves element containers on both sides, then moves references and hands non-structural shapes
 * and unmapped connecting items from the slave containers to the master container. It then removes
 * the slaves through a data source, falling back to the slave token's own data source, and deletes
 * connecting items the master already duplicates. The remaining helpers walk parent chains, count
 * subtrees, create or test container-shape relations, filter personal proxies, and build per-proxy
 * attribute delegates.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Globalization;
using System.Collections;
using System.Configuration;
using System.Data;
using System.Linq.Expressions;

using CacheManager.Core;

using HtmlAgilityPack;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

using Evvitor.Base.Framework.Services;
using Evvitor.Base.Framework.BusinessObjects;
using Evvitor.Base.Framework.Storage;
using Evvitor.Base.Framework.Method;
using Evvitor.Base.Framework.Exceptions;
using Evvitor.Base.Framework.FrameworkServices.BusinessObjects.Base;
using Evvitor.Base.Framework.FrameworkServices.Storage;
using Evvitor.Base.Framework.FrameworkServices.Storage.ApplicationLayer;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;

namespace Evvitor.Base.Framework.FrameworkServices.BusinessObjects
{
    public abstract partial class FacetViewDataSourceBase : IFacetViewDataSource
    {
        /// <summary>
        /// Merges each slave proxy into the master proxy: references, shapes and connecting items
        /// are moved to the master or its element container, then the slaves are removed. Every
        /// change happens inside one transaction scope, so nothing is committed if any check or
        /// step throws.
        /// </summary>
        private void ChangeReferencesOfItem(ContextToken token, ProxyBase masterProxy, ContextToken slaveToken, IEnumerable<ProxyBase> slaveProxies)
        {
            // All four arguments are required; a null argument raises ParameterException naming
            // the argument and this method.
            if (token == null)
            {
                throw new ParameterException("token", "ChangeReferencesOfItem");
            }

            if (masterProxy == null)
            {
                throw new ParameterException("masterProxy", "ChangeReferencesOfItem");
            }

            if (slaveToken == null)
            {
                throw new ParameterException("slaveToken", "ChangeReferencesOfItem");
            }

            if (slaveProxies == null)
            {
                throw new ParameterException("slaveProxies", "ChangeReferencesOfItem");
            }

            var releaseBehaviour = token.Context.Behaviours.ReleaseBehaviour;

            // Every slave must map to an item, because the element container lookup and the
            // removal below operate on mapped items.
            if (slaveProxies.Any(e => e.GetMappedItem() == null))
            {
                throw new InvalidOperationException("At least one slave item was null.");
            }

            // Release state is judged by the master token's release behaviour; a single released
            // slave rejects the whole merge.
            if (slaveProxies.Any(p => token.Context.Behaviours.ReleaseBehaviour.IsInStateCategoryReleased(p.PrimaryEntity)))
            {
                throw new InvalidOperationException("At least one slave item has already been released.");
            }

            var applicationLayerStorage = token.Context.Storage;

            // Slaves are first removed through the hierarchical view's data source when the slave
            // facet type has one, otherwise through its default view's.
            var slaveDataSource = (slaveToken.Facet.Type.HierarchicalView ?? slaveToken.Facet.Type.DefaultView).DataSource;

            // These maps are keyed by primary key, so a connecting item or shape reached from
            // several slave containers is collected only once; items gathers connecting items to
            // delete at the end.
            var sourceCxnItems = new Dictionary<IPrimaryKey, IItem>();
            var targetCxnItems = new Dictionary<IPrimaryKey, IItem>();
            var allShapes = new Dictionary<IPrimaryKey, IShape>();
            var items = new HashSet<IEntity>();

            // Entity types handled by the facet's own mappings (element mappings plus the primary
            // mappings of hierarchical relation types). Connecting items of these types are left
            // alone below. Distinct and ExcludeNullValues matter because ToDictionary throws on
            // duplicate or null keys; the dictionary only serves as a lookup set.
            var mappedTypes = token.Facet.Type.OrderedElementTypes.SelectMany(e => e.OrderedMappings)
                .Select(m => m.EntityTypeString)
                .Union(token.Facet.Type.OrderedFacetViews.SelectMany(v => v.FacetType.OrderedHierarchicalElementRelationTypes)
                .Select(t => t.PrimaryMapping.EntityTypeString))
                .Distinct()
                .ExcludeNullValues()
                .ToDictionary(t => t, t => t);

            // Also treats the container relation type as mapped, so container relations are never
            // moved onto the master container.
            if (!mappedTypes.ContainsKey(releaseBehaviour.ContainerRelationType))
            {
                mappedTypes[releaseBehaviour.ContainerRelationType] = releaseBehaviour.ContainerRelationType;
            }

            ProxyBase masterElementContainerProxy = null;
            // When the release-cycle element type is unknown (null) or declares a container type,
            // the container is looked up and may stay null. Otherwise the master acts as its own
            // container.
            if (releaseBehaviour.GetReleaseCycleElementType(masterProxy.PrimaryEntity)?.HasElementContainerType ?? true)
            {
                var elementContainer = releaseBehaviour.GetElementContainer(masterProxy.PrimaryEntity);
                if (elementContainer != null)
                {
                    masterElementContainerProxy = ProxyBase.Get(token.Context, elementContainer, null);
                }
            }
            else
            {
                masterElementContainerProxy = masterProxy;
            }

            // Each slave yields its element container, or itself when it has no container type. A
            // container is dropped when none is found or when the AllExisting check on its
            // subjacent version entities against the slave's OriginKey fails.
            var slaveElementContainerProxies = slaveProxies.Select(p =>
            {
                if (releaseBehaviour.GetReleaseCycleElementType(p.PrimaryEntity)?.HasElementContainerType ?? true)
                {
                    var elementContainer = releaseBehaviour.GetElementContainer(p.PrimaryEntity);
                    if (elementContainer == null)
                    {
                        return null;
                    }

                    if (!releaseBehaviour.GetSubjacentVersionEntities(elementContainer).AllExisting(e =>
                        e.OriginKey == p.PrimaryEntity.OriginKey))
                    {
                        return null;
                    }

                    return ProxyBase.Get(slaveToken.Context, elementContainer, null);
                }
                else
                {
                    return p;
                }
            }).ExcludeNullValues().ToList();

            // The scope is committed only at the end, after deletions; an exception on any path
            // leaves it uncommitted.
            using (var transactionScope = new TransactionScope(applicationLayerStorage))
            {
                // handle independent items
                ChangeReferencesOfRelatedEntities(token, masterProxy, slaveProxies, null);
                // The second pass moves references from the slave containers to the master
                // container, using the container proxies resolved above.
                ChangeReferencesOfRelatedEntities(token, masterElementContainerProxy, slaveElementContainerProxies, null);

                // handle element container items
                if (slaveElementContainerProxies.Count > 0)
                {
                    // A master container is required only when at least one slave container
                    // survived the filtering above.
                    if (masterElementContainerProxy == null)
                    {
                        throw new InvalidOperationException("The master element container could not be determined.");
                    }

                    var masterElementContainerItem = masterElementContainerProxy.PrimaryEntity as IItem;

                    if (masterElementContainerItem == null)
                    {
                        throw new InvalidOperationException("The master element container must be an item.");
                    }

                    foreach (var slaveElementContainerItem in slaveElementContainerProxies.Select(p => p.GetMappedItem()))
                    {
                        // retrieve connecting items that are not mapped to an element type, i.e. that cannot be handled by the master element proxy
                        foreach (var sourceCxnItem in slaveElementContainerItem.GetSourceItems().ExcludeNullValues().Where(i => !mappedTypes.ContainsKey(i.Type)))
                        {
                            sourceCxnItems[sourceCxnItem.PrimaryKey] = sourceCxnItem;
                        }
                        foreach (var targetCxnItem in slaveElementContainerItem.GetTargetItems().ExcludeNullValues().Where(i => !mappedTypes.ContainsKey(i.Type)))
                        {
                            targetCxnItems[targetCxnItem.PrimaryKey] = targetCxnItem;
                        }
                        // retrieve shapes of the slave element container item that are not structure building
                        foreach (var shape in slaveElementContainerItem.GetShapes().ExcludeNullValues().Where(s => !s.IsStructureBuilding(null, false)))
                        {
                            allShapes[shape.PrimaryKey] = shape;
                        }
                    }

                    // set the master element container item as the item for these shapes
                    foreach (var shape in allShapes.Values)
                    {
                        // A shape is reassigned to the master container only if no master shape in
                        // the same diagram already has every connection the shape has. For
                        // example, if the slave shape's source connector links to shape S and some
                        // master shape is already connected to S through the same connector type,
                        // the slave shape is left as is.
                        var diagram = shape.Diagram;
                        var areBespokeDiagram = true;

                        foreach (var masterShape in diagram.GetShapesOf(masterElementContainerItem))
                        {
                            var foundAllConnectingShapes = true;

                            foreach (var sourceCxnShape in shape.GetSourceShapes())
                            {
                                // The flag is not reset within a master shape's checks, so a
                                // single unmatched connector disqualifies that master shape; a
                                // shape with no connectors matches any master shape.
                                if (!sourceCxnShape.GetSourceShapes().All(s => masterShape.GetConnectedSourceShapes(s.Type, sourceCxnShape.Type).Contains(s)))
                                {
                                    foundAllConnectingShapes = false;
                                }
                            }

                            foreach (var targetCxnShape in shape.GetTargetShapes())
                            {
                                if (!targetCxnShape.GetTargetShapes().All(s => masterShape.GetConnectedTargetShapes(s.Type, targetCxnShape.Type).Contains(s)))
                                {
                                    foundAllConnectingShapes = false;
                                }
                            }

                            if (foundAllConnectingShapes)
                            {
                                areBespokeDiagram = false;
                                break;
                            }
                        }

                        if (areBespokeDiagram)
                        {
                            shape.Item = masterElementContainerItem;
                        }
                    }

                    // re-link connecting items
                    foreach (var sourceCxnItem in sourceCxnItems.Values.ToList())
                    {
                        if (sourceCxnItem.GetSourceItems().All(i => masterElementContainerItem.GetConnectedSourceItems(i.Type, sourceCxnItem.Type).Contains(i)))
                        {
                            items.Add(sourceCxnItem);
                        }
                        else
                        {
                            foreach (var targetItem in sourceCxnItem.GetTargetItems())
                            {
                                targetItem.RemoveSourceItem(sourceCxnItem);
                            }

                            masterElementContainerItem.AddSourceItem(sourceCxnItem);
                        }
                    }

                    // Same rule for target connecting items, with sources and targets swapped.
                    foreach (var targetCxnItem in targetCxnItems.Values.ToList())
                    {
                        if (targetCxnItem.GetTargetItems().All(i => masterElementContainerItem.GetConnectedTargetItems(i.Type, targetCxnItem.Type).Contains(i)))
                        {
                            items.Add(targetCxnItem);
                        }
                        else
                        {
                            foreach (var itemToRelease in targetCxnItem.GetSourceItems())
                            {
                                itemToRelease.RemoveTargetItem(targetCxnItem);
                            }

                            masterElementContainerItem.AddTargetItem(targetCxnItem);
                        }
                    }
                }

                // Removal first goes through the slave facet's view data source, called with the
                // master token. If that refuses or reports failure, the slave token's own facet
                // view data source is tried, and only if it allows removal.
                foreach (var proxy in slaveProxies)
                {
                    if (!slaveDataSource.CanRemove(token, proxy) || !slaveDataSource.Remove(token, proxy))
                    {
                        if (slaveToken.FacetView.DataSource.CanRemove(slaveToken, proxy))
                        {
                            slaveToken.FacetView.DataSource.Remove(slaveToken, proxy);
                        }
                    }
                }

                // Redundant connecting items are deleted after the slaves are removed and before
                // commit.
                foreach (var item in items)
                {
                    applicationLayerStorage.Delete(item.PrimaryKey);
                }

                transactionScope.Commit();
            }

        }

        #region Private Instance Methods
        /// <summary>
        /// Adds the proxy and then its ancestors to visited, keyed by proxy id. The walk stops at a
        /// null parent or an id already present, which also ends cycles. In a non-hierarchical
        /// source only the proxy itself is added.
        /// </summary>
        private void CollectProxiesOfRootPath(ContextToken token, ProxyBase proxy, Dictionary<string, ProxyBase> visited)
        {
            if (proxy == null)
            {
                return;
            }

            if (visited.ContainsKey(proxy.Id))
            {
                return;
            }

            visited.Add(proxy.Id, proxy);

            if (!IsHierarchical)
            {
                return;
            }

            var parent = this.GetParentProxy(token, proxy);

            this.CollectProxiesOfRootPath(token, parent, visited);
        }

        /// <summary>
        /// Pre-order count of the proxy and all of its descendants, added to i. For example, a root
        /// with two leaf children adds 3. A null token or proxy adds nothing.
        /// </summary>
        private void Count(ContextToken token, ProxyBase proxy, ref int i)
        {
            if (token == null || proxy == null)
            {
                return;
            }

            i++;

            var childProxiesOfProxy = GetProxies(token, proxy);
            foreach (var childProxy in childProxiesOfProxy)
            {
                Count(token, childProxy, ref i);
            }
        }

        /// <summary>
        /// Creates a shape of the type mapped for the relation in the parent diagram, linked to the
        /// child item, and stores it with its dependencies. Returns null when no shape type is
        /// mapped.
        /// </summary>
        private IShape CreateContainerShapeMappedRelation(IDiagram parent, IItem child, RelationMapping mapping)
        {
            var diagramShapeType = MethodHelper.GetShapeType(Context.Method, mapping.EntityTypeString);

            if (diagramShapeType == null)
            {
                return null;
            }

            var zIndices = parent.GetShapes().Select(s => s.ZIndex);
            // Places the new shape above all others: with existing z-indices 1 and 4 it gets 5,
            // and in an empty diagram it gets 1.
            var zIndex = zIndices.IsEmpty() ? 1 : zIndices.Max() + 1;

            var transients = MethodHelper.CreateTransientNewShape(Context.Method, Context.Storage, diagramShapeType, parent, zIndex, child).ToList();

            Context.Storage.StoreWithDependencies(transients);

            return transients.OfType<IShape>().First();
        }

        /// <summary>
        /// The child item is the child's mapped item or, failing that, the object item linked to
        /// its mapped diagram. The result also depends on the child's mapped diagram.
        /// </summary>
        private bool ExistChildRelationForShapeMappedRelation(ProxyBase parent, ProxyBase child, HierarchicalElementRelationType relationType, RelationMapping mapping)
        {
            var parentDiagram = parent.GetMappedDiagram();
            var childItem = child.GetMappedItem() ?? child.GetMappedDiagram()?.GetLinkedObjectItem();
            var childDiagram = child.GetMappedDiagram();

            return this.ExistContainerShapeMappedRelation(parentDiagram, childItem, childDiagram, mapping);
        }

        /// <summary>
        /// True only when the child item has a shape of the mapped type in the parent diagram, and
        /// that shape's child diagram matches childDiagram. When childDiagram is null, the shape
        /// must have no child diagram.
        /// </summary>
        private bool ExistContainerShapeMappedRelation(IDiagram parent, IItem child, IDiagram childDiagram, RelationMapping mapping)
        {
            var diagramShapeType = MethodHelper.GetShapeType(Context.Method, mapping.EntityTypeString);

            if (diagramShapeType == null)
            {
                return false;
            }

            var shapes = child.GetShapes(new[] { diagramShapeType.Name });
            // Only the first of the child's shapes in the parent diagram is compared.
            var shape = shapes.FirstOrDefault(s => s.Diagram.Equals(parent));

            if (shape == null)
            {
                return false;
            }

            if (childDiagram == null)
            {
                return shape.GetChildDiagram(null, null) == null;
            }

            return childDiagram.Equals(shape.GetChildDiagram(null, null));
        }


        /// <summary>
        /// Filtering applies only when the facet view shows personal proxies; otherwise the input
        /// is returned unchanged.
        /// </summary>
        private IEnumerable<ProxyBase> Filter(IEnumerable<ProxyBase> proxies, ContextToken token, ViewFilter filter, bool compileFilter)
        {
            if (!token.FacetView.ShowPersonalProxies)
            {
                return proxies;
            }

            // The query is restricted to the distinct entity type keys present among the proxies;
            // proxies without a type are skipped here.
            var typeStrings = proxies.Select(p => p.PrimaryEntityType?.Key).ExcludeNullValues().Distinct().ToList();
            var findEntityCustomization = new EntityViewQuery(token.FacetView.OrderBy, null, null, typeStrings, this.GetAttributeFilters(token, filter), null, null, token, LastVersionStrategy.DetectFromRole, FacetView.NeededAccessPermission, null);

            Predicate<IEntity> filterExp = findEntityCustomization.GetFindEntitiesFilter(compileFilter);

            // The predicate is built immediately, but the Where is deferred, so the connection
            // check runs when the result is enumerated.
            return proxies.Where(p => filterExp(p.PrimaryEntity) && this.IsValidByAtLeastOneConnection(p, token, filter));
        }

        /// <summary>
        /// Delegates to GetProxies with no ordering and a filter derived from the search text and
        /// element types.
        /// </summary>
        private IEnumerable<ProxyBase> FindProxies(
           ContextToken token,
           ProxyBase proxy,
           IEnumerable<ElementType> types,
           Paging paging,
           string filterText,
           LastVersionStrategy lastVersionStrategy = LastVersionStrategy.DetectFromRole)

        {
            return this.GetProxies(token,
                proxy,
                paging,
                (IEnumerable<OrderByAttribute>)null,
                this.GetFindFilter(token, filterText, types), lastVersionStrategy);
        }

        /// <summary>
        /// Maps requested type strings to the types actually queried and reports whether all of
        /// them belong to release cycles. A non-release type is kept when none of its mappings is a
        /// release-cycle type and dropped when one is; unknown element types are skipped. A
        /// release-cycle type is replaced by its container type if it supports versions, else by
        /// its version type. For example, a versioned type with container C yields {C} and leaves
        /// the flag true.
        /// </summary>
        private HashSet<string> GetAdjustedContainerTypeStrings(ContextToken token, HashSet<string> typeStrings, out bool onlyReleaseCycleElements)
        {
            onlyReleaseCycleElements = true;

            var mappedTypes = new HashSet<string>();

            foreach (var typeString in typeStrings)
            {
                var releaseTypes = token.Context.Behaviours.ReleaseBehaviour.GetReleaseCycleElementType(typeString);

                if (releaseTypes == null)
                {
                    var elementType = token.Context.RuleSet.GetElementType(typeString);
                    if (elementType == null)
                    {
                        continue;
                    }

                    if (!elementType.OrderedMappings.Any(m => token.Context.Behaviours.ReleaseBehaviour.GetReleaseCycleElementType(m.EntityTypeString) != null))
                    {
                        mappedTypes.Add(typeString);
                        onlyReleaseCycleElements = false;
                    }

                    continue;
                }


                // A release-cycle type without a container type clears the flag even though it is
                // a release-cycle type.
                if (releaseTypes.ElementContainerType == null)
                {
                    onlyReleaseCycleElements = false;
                }

                // A null container or version type is added here and removed by ExcludeNullValues
                // on return.
                mappedTypes.Add(releaseTypes.SupportsVersions ? releaseTypes.ElementContainerType : releaseTypes.VersionType);
            }

            return mappedTypes.ExcludeNullValues().Distinct().ToHashSet();
        }

        /// <summary>
        /// Returns a predicate telling whether the proxy's value for the attribute is missing or
        /// empty. Invariant-culture attributes are read in the invariant culture only.
        /// </summary>
        private Func<ProxyBase, ContextToken, bool> GetAttributeIsEmptyCheck(Configuration.Attribute attribute, IAttributeType attributeType)
        {
            return (p, t) =>
            {
                if (attributeType.IsInvariantCulture)
                {
                    var attr = p.PrimaryEntity.GetAttribute(attribute.Key, CultureInfo.InvariantCulture);
                    return attr == null || attr.IsEmpty();
                }
                else
                {
                    var currentDataCulture = ExternalServices.GetDataCulture();

                    var attr = p.PrimaryEntity.GetAttribute(attribute.Key, currentDataCulture);

                    // Culture fallback applies only when the view shows fallbacks in editor mode
                    // or the token is in viewer role, and only if no value exists in the current
                    // data culture, which differs from the default. Then the default culture is
                    // tried, then the value with the lowest LCID among all cultures.
                    if (FacetView.ShowFallbackInEditorMode || t.Role == Role.Viewer)
                    {
                        if (attr == null && currentDataCulture != t.Context.DefaultDataCulture)
                        {
                            attr = p.PrimaryEntity.GetAttribute(attribute.Key, t.Context.DefaultDataCulture);
                            if (attr == null)
                            {
                                attr = p.PrimaryEntity
                                    .GetAttributes(attribute.Key.YieldThis(), null)
                                    .OrderBy(a => a.Culture.LCID).FirstOrDefault();
                            }
                        }
                    }
                    return attr == null || attr.IsEmpty();
                }
            };
        }

        /// <summary>
        /// Value getter for custom data: invalid proxies yield null, and valid ones get a new
        /// DataServiceContext per call.
        /// </summary>
        private Func<ProxyBase, ContextToken, object> GetAttributeValueGetter(CustomData customData)
        {
            return (p, t) =>
            {
                return p.IsValid ? new DataServiceContext(customData.DataService, p) : null;
            };
        }

        /// <summary>
        /// Invalid proxies yield null; every valid proxy receives the same action definition
        /// instance.
        /// </summary>
        private Func<ProxyBase, ContextToken, object> GetAttributeValueGetter(ActionDefinition action)
        {
            return (p, t) =>
            {
                return p.IsValid ? action : null;
            };
        }

        /// <summary>
        /// Invalid proxies yield null; valid ones get a new RelatedContext bound to the proxy and
        /// token.
        /// </summary>
        private Func<ProxyBase, ContextToken, object> GetAttributeValueGetter(RelatedContextBase relatedContext)
        {
            return (p, t) =>
            {
                return p.IsValid ? new RelatedContext(relatedContext, p, t) : null;
            };
        }
        #endregion
    }
}
