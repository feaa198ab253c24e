/*
 * Presents the shapes of a diagram as proxies in a facet view and lets the view insert, remove,
 * copy, move and navigate them. Insert turns the requested type into a shape type. It then either
 * stores a plain new shape on the proxy's mapped diagram or, for release-managed elements, creates
 * release cycle entities and links them as a child. Remove and CopyInternal also work inside a
 * storage TransactionScope and reach Commit only as their last step. The Can* overrides gate these
 * operations on token validation, a non-null proxy and its defining shape, overview-process and
 * global corona shapes, and read-only diagrams. Proxy lookup and navigation use the release
 * behaviour to route release-managed entities to their version or element container.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Evvitor.Base.Framework.BusinessObjects;
using Evvitor.Base.Framework.Exceptions;
using Evvitor.Base.Framework.Method;
using Evvitor.Base.Framework.Services;
using Evvitor.Base.Framework.Storage;
using Evvitor.Base.Framework.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Storage;
using Evvitor.Base.Framework;
using Evvitor.Base.Framework.FrameworkServices.BusinessObjects;
using Evvitor;
using Evvitor.Base.Framework.FrameworkServices;

namespace Evvitor.Base.Framework.FrameworkServices.BusinessObjects
{
    /// <summary>
    /// Facet-view data source whose proxies are backed by diagram shapes, with the shape held in
    /// DefiningShape or HierarchicalShape.
    /// </summary>
    public class DiagramShapesDataSource : FacetViewDataSourceBase
    {
        /// <summary>
        /// Read once in the constructor and fixed for the lifetime of the instance.
        /// </summary>
        private readonly bool _mapToEditorMode;

        public DiagramShapesDataSource(SettingsBase settings) : base(settings)
        {
            // A "MapToEditorMode" entry in the settings wins, converted with ValueToBool. Without
            // it, the base class value is read here during construction.
            _mapToEditorMode = settings.TryGetValue("MapToEditorMode", out var mapToEditorModeSetting) ? mapToEditorModeSetting.ValueToBool() : base.MapToEditorMode;
            
        }
        public override bool MapToEditorMode => _mapToEditorMode;
        /// <summary>
        /// Roots are simply the children of the given proxy, obtained through GetProxies with the
        /// same paging.
        /// </summary>
        public override IEnumerable<ProxyBase> GetRootProxies(ContextToken token, ProxyBase proxy, Paging paging)
        {
            return GetProxies(token, proxy, paging);
        }
        /// <summary>
        /// Returns null when CanInsert refuses or when the type cannot be resolved to a shape type.
        /// Throws ParameterException for a blank type once the permission check has passed.
        /// </summary>
        public override ProxyBase Insert(ContextToken token, ProxyBase proxy, string type, string title)
        {
            // CanInsert runs before ValidateToken, so a refused insert returns null instead of
            // throwing.
            if (!CanInsert(token, proxy, type))
            {
                return null;
            }
            
            ValidateToken(token);

            if (String.IsNullOrWhiteSpace(type))
            {
                throw new ParameterException(nameof(type), "Insert");
            }

            var storage = Context.Storage;
            var method = Context.Method;
            var ruleSet = Context.RuleSet;

            IDiagram diagram = proxy.GetMappedDiagram();
            // A name that is not a shape type but is an element type of the rule set is translated
            // to a shape type on this diagram's type. The primary mapped item type is used
            // directly. A release cycle type with a container uses the container's item type.
            if (!method.ShapeTypes.ContainsKey(type) && token.Context.RuleSet.ElementTypes.TryGetValue(type, out var elementType))
            {
                var entityType = RuleSetHelper.GetPrimaryMappedEntityType(elementType, token.Context);
                if (entityType is IItemType itemType)
                {
                    type = token.Context.Method.FindShapeType(itemType, diagram.Type)?.Name;
                }
                else if (token.Context.Behaviours.ReleaseBehaviour.TryGetReleaseCycleElementType(entityType.Name, out var releaseCycleElementType) && releaseCycleElementType.HasElementContainerType)
                {
                    type = token.Context.Method.FindShapeType(token.Context.Method.ItemTypes[releaseCycleElementType.ElementContainerType], diagram.Type)?.Name;
                }

                // FindShapeType found nothing for this diagram type, or neither branch applied, so
                // nothing is inserted.
                if (String.IsNullOrWhiteSpace(type))
                {
                    return null;    
                }
            }

            // Every storage change below belongs to this scope, and Commit is the last step before
            // returning.
            using (var ts = new TransactionScope(storage))
            {
                var shapeType = method.ShapeTypes[type];
                var shapes = diagram.GetShapes().Select(s => s.ZIndex);
                // The new shape goes on top of all existing shapes. For example, z-indexes 100 and
                // 300 give 400, and an empty diagram gives 100.
                var newZIndex = shapes.IsEmpty() ? 100 : shapes.Max() + 100;

                ProxyBase newProxy = null;

                // The first item type whose mapping for this diagram type lists the shape type. It
                // is null when no item type maps it.
                var itemType = method.ItemTypes.Values.FirstOrDefault(i =>
                    i.DiagramMappings.TryGetValue(diagram.Type, out var mapping) && mapping.Shapes.ContainsKey(type));

                var element = RuleSetHelper.GetElementType(ruleSet, itemType);

                // Hierarchy relations whose parent is the proxy's primary entity type. They tell
                // whether the element may sit directly under the proxy.
                var parentRoles = token.FacetView.FacetType.OrderedHierarchicalElementRelationTypes
                    .Where(r => r.ParentPrimaryType == proxy.PrimaryEntityType.Key);


                var releaseBehaviour = token.Context.Behaviours.ReleaseBehaviour;
                ReleaseCycleElementType rcet = null;

                // When the element's primary entity type is not an allowed child type, the item's
                // release cycle element type is tried, and the element switches to its version
                // type.
                if (element != null && !parentRoles.Any(r => r.ChildPrimaryType == element.PrimaryMapping.EntityTypeString))
                {
                    rcet = releaseBehaviour.GetReleaseCycleElementType(itemType.Key);

                    if (rcet != null)
                    {
                        element = ruleSet.GetElementType(rcet.VersionType);
                    }
                }

                // The plain shape path is taken when there is no element, when the element belongs
                // to another facet, or when rcet is null. rcet is also null when the element was
                // already an allowed child, so that case takes this path too.
                if (element == null || element.FacetType != token.Facet.Type || rcet == null)
                {
                    // CreateTransientNewShape returns the shape together with its dependent
                    // entities. They are stored together, and the first IShape among them backs
                    // the new proxy.
                    var newEntityList = method.CreateTransientNewShape(storage, shapeType, diagram, newZIndex).ToList();
                    storage.StoreWithDependencies(newEntityList);
                    var newShape = newEntityList.OfType<IShape>().First();

                    newProxy = ProxyBase.GetOrCreate(token.Context, newShape);
                    newProxy.HierarchicalShape = newShape;
                }
                else
                {
                    // Release path: the release cycle entities are created with the title, hung
                    // under the proxy as a child, and the proxy's defining shape is set to its
                    // hierarchical shape.
                    newProxy = releaseBehaviour.CreateReleaseCycleElementTypeEntities(token.Context, element, title);
                    
                    AddChildRelation(token, proxy, newProxy, false);
                    newProxy.DefiningShape = newProxy.HierarchicalShape;
                }

                // The title is applied as the initial naming attribute only when it is not blank.
                if (!String.IsNullOrWhiteSpace(title))
                {
                    newProxy.PrimaryEntity.SetInitialNamingAttributeValue(title, token.Context);
                }

                newProxy.SetPermissionRedirectForNewProxy();
                ts.Commit();

                return newProxy;
            }
        }
        

        /// <summary>
        /// Returns false when CanRemove refuses. Otherwise it deletes inside a transaction and
        /// returns true.
        /// </summary>
        public override Boolean Remove(ContextToken token, ProxyBase proxy)
        {
            if (!CanRemove(token, proxy))
            {
                return false;
            }

            var shape = proxy.DefiningShape;
            using (var ts = new TransactionScope(token.Context.Storage))
            {
                // Interface shapes and shapes that are not structure-building delete only
                // themselves and their direct extras. Structure-building non-interface shapes
                // delete the whole subtree beneath them.
                if (shape.IsInterfaceShape() || !shape.IsStructureBuilding())
                {
                    // Connection items (CXN) are handled here directly. Every other kind goes
                    // through DeleteShape.
                    if (shape.Item.Kind.In(ItemKind.CXN))
                    {
                        // Corona shapes hanging on either end of the connection are deleted along
                        // with it.
                        var coronaShapes = shape.GetSourceShapes().Union(shape.GetTargetShapes())
                            .Where(s => s.IsCoronaShape());

                        foreach (IShape coronaShape in coronaShapes)
                        {
                            token.Context.Storage.Delete(coronaShape.PrimaryKey);
                        }

                        // The item itself is deleted only when all of its shapes equal this shape.
                        // This also holds when the item reports no shapes.
                        if (shape.Item.GetShapes().All(s => shape.Equals(s)))
                        {
                            token.Context.Storage.Delete(shape.Item.PrimaryKey);
                        }

                        token.Context.Storage.Delete(shape.PrimaryKey);
                    }
                    else
                    {
                        DeleteShape(proxy);    
                    }
                }
                else
                {
                    // This shape plus every child entity found recursively, with nulls dropped and
                    // each mapped to its proxy. ToList evaluates the query once.
                    IEnumerable<ProxyBase> proxies = 
                        shape.YieldThis()
                            .Union(GetChildEntitiesRecursive(token, proxy)).ExcludeNullValues()
                        .Select(e => ProxyBase.Get(token.Context, e)).ToList();

                    // This is a deferred query, so GetEntitiesToDelete runs once for the detach
                    // loop and again for the Delete call.
                    IEnumerable<IEntity> entitiesToDelete = proxies.SelectMany(p => GetEntitiesToDelete(token, p));

                    var releaseBehaviour = token.Context.Behaviours.ReleaseBehaviour;
                    
                    // Variant shapes are detached before the entities are deleted.
                    foreach (var item in entitiesToDelete.OfType<IShape>())
                    {
                        releaseBehaviour.DetachVariantShapes(item);
                    }

                    token.Context.Storage.Delete(entitiesToDelete);
                }
                ts.Commit();   
            }
            
            return true;
        }

        /// <summary>
        /// Adds no rule of its own and defers entirely to the base class.
        /// </summary>
        protected override Boolean CanChangeParentInternal(ContextToken token, ProxyBase proxy)
        {
            return base.CanChangeParentInternal(token, proxy);
        }

        /// <summary>
        /// TryValidateToken is called with true here, in the argument position where
        /// CanRemoveInternal passes EditPermissionsRequired(token).
        /// </summary>
        protected override Boolean CanCopyInternal(ContextToken token, ProxyBase proxy)
        {
            if (!TryValidateToken(token, true))
            {
                return false;
            }

            if (proxy == null)
            {
                return false;
            }
            
            if (IsOverviewProcessShape(proxy.DefiningShape))
            {
                return false;
            }

            // For a structure-building shape, an interface shape is always copyable, and any other
            // shape follows ElementType.CanCopy, defaulting to true. Without a structure-building
            // shape the default is false. For example, an element type of null gives true in this
            // branch and false below.
            if (proxy.DefiningShape != null && proxy.DefiningShape.IsStructureBuilding())
            {
                if (proxy.DefiningShape.IsInterfaceShape())
                {
                    return true;
                }                
                
                return proxy.ElementType?.CanCopy ?? true;
            }
            
            return proxy.ElementType?.CanCopy ?? false;

        }
        
        /// <summary>
        /// Only interface shapes are judged, and they use the author attributes of the diagram that
        /// contains them. Every other case returns false.
        /// </summary>
        protected override bool CanEditAccordingToAuthorAttributesInternal(ContextToken token, ProxyBase proxy)
        {
            IShape shape = proxy.DefiningShape;
            if (shape == null)
            {
                return false;
            }

            if (!shape.IsInterfaceShape())
            {
                return false;
            }

            // The proxy of the containing diagram decides, and a diagram without a proxy denies
            // editing.
            ProxyBase renderingParentProxy = ProxyBase.Get(token.Context, shape.Diagram);

            if (renderingParentProxy == null)
            {
                return false;
            }

            return  CanEditAccordingToAuthorAttributes(token, renderingParentProxy);
        }

        /// <summary>
        /// True only when the insertable static types hold a non-empty entry under the name of the
        /// proxy's primary entity type. The list is built by GetInsertableStaticTypesInternal.
        /// </summary>
        protected override Boolean CanInsertInternal(ContextToken token, ProxyBase proxy, String type)
        {
            if (!TryValidateToken(token))
            {
                return false;
            }
            
            if (proxy == null)
            {
                return false;
            }
            
            var matchingTypes = GetInsertableStaticTypes(token);

            if (!matchingTypes.ContainsKey(proxy.PrimaryEntityType.Name) || matchingTypes[proxy.PrimaryEntityType.Name].IsEmpty())
            {
                return false;
            }

            return true;

        }

        /// <summary>
        /// Determines whether the selected proxy can be moved up, down or into another proxy.
        /// </summary>
        protected override Boolean CanMoveInternal(ContextToken token, ProxyBase proxy, MoveAction moveAction)
        {
            if (!TryValidateToken(token, true))
            {
                return false;
            }
            
            if (proxy == null)
            {
                return false;
            }

            var shape = proxy.DefiningShape;
            
            if (shape == null)
            {
                return false;
            }

            if (IsOverviewProcessShape(shape))
            {
                return false;
            }

            if (IsGlobalCoronaShape(shape))
            {
                return false;
            }
            
            // The == true comparison lets a shape with no diagram, or a missing attribute value,
            // pass this check. Only a Diagram flag on the diagram's read-only collection context
            // blocks the move.
            if (shape.Diagram?.GetAttributeValue<ReadOnlyCollectionContext>("application/x-attribute.readonly-collection-context").HasFlag(ReadOnlyCollectionContext.Diagram) == true)
            {
                return false;
            }
            
            // Besides the attribute, the diagram's own proxy must not be a read-only collection.
            ProxyBase diagramProxy = shape.Diagram != null ? ProxyBase.Get(token.Context, shape.Diagram) : null;
            if (diagramProxy != null && IsReadOnlyCollection(token, diagramProxy))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Applies the same exclusions as moving, and also needs EditElement permission on the
        /// diagram. It returns only true or false, never null.
        /// </summary>
        protected override bool? CanRemoveInternal(ContextToken token, ProxyBase proxy)
        {
            if (!TryValidateToken(token, EditPermissionsRequired(token)))
            {
                return false;
            }

            if (proxy == null)
            {
                return false;
            }

            var shape = proxy.DefiningShape;

            if (shape == null
                || IsOverviewProcessShape(shape)
                || IsGlobalCoronaShape(shape)
                || shape.Diagram?.GetAttributeValue<ReadOnlyCollectionContext>("application/x-attribute.readonly-collection-context").HasFlag(ReadOnlyCollectionContext.Diagram) == true
                || !PermissionHelper.IsPermitted(token, shape.Diagram, PermissionType.EditElement))
            {
                return false;
            }

            return true;
        }

        protected override ProxyBase CopyInternal(ContextToken token, ProxyBase proxy, ProxyBase newParentProxy)
        {
            ValidateToken(token);

            if (proxy == null)
            {
                throw new ParameterException(nameof(proxy), "CopyInternal");
            }

            // The old parent comes from the current facet view's data source. It is null when no
            // facet view or data source is set.
            var oldParent = token.FacetView?.DataSource?.GetParentProxy(token, proxy);

            // Without an explicit target, the copy stays under the original parent.
            if (newParentProxy == null)
            {
                newParentProxy = oldParent;
            }

            ProxyBase newProxy;
            using (TransactionScope ts = new TransactionScope(Context.Storage))
            {
                // A null copy ends the method before Commit.
                newProxy = proxy.CopyElementComplete(token);
                if (newProxy == null)
                {
                    return null;
                }

                var releaseBehaviour = token.Context.Behaviours.ReleaseBehaviour;

                // Under release management, a copy taken from a read-only collection that is
                // itself read-only gets its read-only contexts cleared and is marked as not
                // deletable.
                if (releaseBehaviour.IsUnderReleaseManagement(oldParent?.PrimaryEntity ?? proxy?.DefiningShape?.Diagram))
                {
                    if (IsReadOnlyCollection(token, oldParent ?? GetProxy(token, proxy?.DefiningShape?.Diagram?.OriginKey)) && 
                        IsReadOnly(token, newProxy))
                    {
                        newProxy.ReadOnlyContext = ReadOnlyContext.None;
                        newProxy.ReadOnlyCollectionContext = ReadOnlyCollectionContext.None;
                        newProxy.IsDeletable = false;
                    }
                }
                
                // The element copy produced no defining shape. The copy's hierarchical shape is
                // reused when the original's defining shape was its own hierarchical shape and
                // both hierarchical shapes sit on the same diagram. Otherwise the shape is copied
                // explicitly onto the new parent's diagram.
                if (proxy.DefiningShape != null && newProxy.DefiningShape == null)
                {
                    if (newProxy.HierarchicalShape != null
                        && proxy.DefiningShape.PrimaryKey.Equals(proxy.HierarchicalShape?.PrimaryKey)
                        && newProxy.HierarchicalShape.DiagramKey.Equals(proxy.HierarchicalShape?.DiagramKey))
                    {
                        newProxy.DefiningShape = newProxy.HierarchicalShape;
                    }
                    else
                    {
                        // The copied shape points at the copy's mapped item if there is one,
                        // otherwise at the original item.
                        IItem item = (newProxy.GetMappedItem() ?? proxy.DefiningShape.Item);
                        IShape shape = proxy.DefiningShape.Storage.CopyTo(proxy.DefiningShape.Storage, proxy.DefiningShape, item, newParentProxy?.GetMappedDiagram());
                        IDiagram oldDiagram = proxy.GetMappedDiagram()?.EnsureOriginKey();
                        IDiagram newDiagram = newProxy.GetMappedDiagram()?.EnsureOriginKey();
                        IItem clonedItem = null;
                        // When the copy's mapped item is still the original item, the item is
                        // cloned and the new shape is moved onto the clone.
                        if (proxy.DefiningShape.Item.PrimaryKey.Equals(newProxy.GetMappedItem()?.PrimaryKey))
                        {
                            clonedItem = shape.Storage.CopyTo(shape.Storage, proxy.DefiningShape.Item);
                            shape.Item = clonedItem;
                        }

                        // The clone replaces the original in the new diagram's linked items, but
                        // only when removing the original succeeded.
                        if (oldDiagram != null && newDiagram != null && clonedItem != null && newDiagram.RemoveLinkedItem(proxy.DefiningShape.Item))
                        {
                            newDiagram.AddLinkedItem(clonedItem);
                        }

                        newProxy = ProxyBase.GetOrCreate(token.Context, shape);
                    }
                }


                // The parent changes only when the new parent's Id differs from the old parent's.
                // A privileged token is used for the move.
                if (newParentProxy != null)
                {
                    if (!newParentProxy.Id.Equals(oldParent?.Id))
                    {
                        ChangeParent(ContextToken.CreatePrivilegedContextToken(token), newProxy, newParentProxy);
                    }
                }
                ts.Commit();
            }

            return newProxy;
        }

        /// <summary>
        /// Returns null for a null token or proxy.
        /// </summary>
        protected override string GetAuthorId (ContextToken token, ProxyBase proxy)
        {
            if (token == null)
            {
                return null;
            }            
            
            if (proxy == null)
            {
                return null;
            }

            // For an interface shape whose defining and hierarchical shapes share an origin key,
            // the author is taken from the proxy of the diagram that holds the shape.
            if (proxy.HierarchicalShape != null && proxy.DefiningShape?.IsInterfaceShape() == true)
            {
                if (proxy.DefiningShape?.OriginKey == proxy.HierarchicalShape.OriginKey)
                {
                    return  base.GetAuthorId(token, GetProxy(token, proxy.DefiningShape.Diagram.OriginKey));
                }
            }
            return base.GetAuthorId(token, proxy);
        }
        

        /// <summary>
        /// Maps each type name to the shape types that can be created under it. An invalid token
        /// yields an empty dictionary.
        /// </summary>
        protected override IDictionary<string, IEnumerable<IType>> GetInsertableStaticTypesInternal(ContextToken token,bool editPermissionsRequired, bool creationPermissionsRequired)
        {
            var types = new Dictionary<string, IEnumerable<IType>>();
            if (!TryValidateToken(token))
            {
                return types;   
            }

            var method = token.Context.Method;

            foreach (var element in Facet.Type.ElementTypesByPrimaryType)
            {
                // Entity type strings of element types that may not be created here: architectural
                // ones when ArchitecturalPermissionsFeature is active, and those failing the role
                // check. The set does not depend on the loop element.
                var allNonCreatableMappedTypeStringsOfCurrentFacet = new HashSet<string>(Facet.Type.OrderedElementTypes
                    .Where(e => (token.Context.ActivatedFeatures.Contains("ArchitecturalPermissionsFeature") && e.IsArchitectural)
                                || !UserUtility.IsValidByRoles(e, token, true, true))
                    .SelectMany(e => e.OrderedMappings)
                    .Select(m => m.EntityTypeString));

                var primaryType = element.Key;
                // Keys are the diagram-mapped entity type strings of the element type plus the
                // primary type itself, each taken once.
                var matchingTypesForPrimaryType = element.Value.OrderedMappings
                        .Where(m => m.Type.Equals(ElementMappingType.Diagram))
                        .Select(m => m.EntityTypeString)
                    .Union(primaryType.YieldThis())
                    .Distinct();

                foreach (var matchingTypeName in matchingTypesForPrimaryType)
                {
                    // Each matching type name gets its own entry; a name already filled by an
                    // earlier element type keeps its entry.
                    if (!types.ContainsKey(matchingTypeName))
                    {
                        // Shape types from the non-excluded item types mapped under this name,
                        // keeping only shape refs with minimum inbound 0 that are
                        // structure-building and available in modelling. The value is a deferred
                        // query, evaluated whenever it is enumerated.
                        types[matchingTypeName] = method.ItemTypes.Values
                            .Where(itemType => !allNonCreatableMappedTypeStringsOfCurrentFacet.Contains(itemType.Name) 
                                               && itemType.DiagramMappings.ContainsKey(matchingTypeName))
                            .SelectMany(itemType => itemType.DiagramMappings[matchingTypeName].OrderedShapes)
                            .Where(shapeRef => shapeRef.GetMinInbound() == 0 && shapeRef.IsStructureBuilding && shapeRef.IsAvailableInModelling)
                            .Select(shapeRef => method.ShapeTypes[shapeRef.Key]);
                    }
                }
            }

            return types;
        }

        /// <summary>
        /// Decides which proxies a click on this proxy leads to, depending on release management,
        /// variants and the viewer role.
        /// </summary>
        protected override IEnumerable<ProxyBase> GetNavigationProxiesInternal(ContextToken token, ProxyBase proxy)
        {
            ReleaseCycleBehaviourBase releaseBehaviour = token.Context.Behaviours.ReleaseBehaviour;

            IEntity entity = proxy.PrimaryEntity;
            var releaseCycleElementType = releaseBehaviour.GetReleaseCycleElementType(entity);
            // An entity with no release cycle type navigates to itself.
            if (releaseCycleElementType == null)
            {
                return proxy.YieldThis();
            }

            Boolean varManagementIsPresent = VariantMetaData.IsActivated(token.Context.Storage);
            // Without variant support, an element container is replaced by its last version.
            // Detection is skipped (DoNotDetect) when the defining shape is structure-building.
            if (!varManagementIsPresent || !releaseCycleElementType.SupportsVariants)
            {
                if (entity != null && releaseBehaviour.IsElementContainer(entity))
                {
                    var strategy = proxy.DefiningShape?.IsStructureBuilding() == true ? LastVersionStrategy.DoNotDetect : LastVersionStrategy.DetectFromRole;
                    var entityByStrategy = releaseBehaviour.GetLastVersionEntity(entity, token.Role, token.User, strategy, false);
                    if (entityByStrategy != null)
                    {
                        proxy = ProxyBase.Get(token.Context, entityByStrategy);
                    }
                }
            }

            // Only viewers get the extended navigation below. Every other role stops here.
            if (token.Role != Role.Viewer)
            {
                return proxy.YieldThis();
            }

            // With the ATX_NAVIGATE_TO_CHILD_DIAGRAMS attribute unset, a viewer reaches the proxy
            // itself or the versions of each variant. A single master variant counts as the proxy
            // itself.
            if (!proxy.PrimaryEntity.GetAttributeValue<bool>("ATX_NAVIGATE_TO_CHILD_DIAGRAMS"))
            {
                if (!varManagementIsPresent || !releaseCycleElementType.SupportsVariants)
                {
                    return proxy.YieldThis();
                }
                var variants = GetVariants(new FacetViewSelection(token, proxy.OriginKey, null, null, null, null, null));
                if (variants.One() && VariantMetaData.Get(token.Context.Storage, variants.First().PrimaryEntity as IItem).IsMaster)
                {
                    return proxy.YieldThis();
                }

                return GetVariants(new FacetViewSelection(token, proxy.OriginKey, null, null, null, null, null))
                    .SelectMany(v => GetVersions(new FacetViewSelection(token, proxy.OriginKey, null, v.OriginKey, null, null, null)));
            }

            // With the attribute set, navigation goes through the children of the inferred element
            // container, or of the proxy itself, in name order.
            var elementContainer = InferElementContainerFromProxy(token, proxy) ?? proxy;
            
            
            return GetProxies(token, elementContainer)
                .OrderBy(child => child.Name)
                .SelectMany(child =>
                {
                    // The proxy itself is skipped so it does not recurse into its own navigation.
                    if (child == proxy)
                    {
                        return Enumerable.Empty<ProxyBase>();
                    }

                    if (!releaseBehaviour.IsUnderReleaseManagement(child.PrimaryEntity))
                    {
                        return GetNavigationProxies(token, child);
                    }
                    
                    // Release-managed children navigate to their last version, unless that version
                    // is the proxy's own entity or none was found.
                    LastVersionStrategy strategy = child.DefiningShape?.IsStructureBuilding() == true ? LastVersionStrategy.DoNotDetect : LastVersionStrategy.DetectFromRole;
                    IEntity lastVersion = releaseBehaviour.GetLastVersionEntity(child.PrimaryEntity, token.Role, token.User, strategy, false);

                    if (lastVersion != null && !lastVersion.Equals(proxy.PrimaryEntity))
                    {
                        return GetNavigationProxies(token, ProxyBase.Get(token.Context, lastVersion));
                    }

                    return Enumerable.Empty<ProxyBase>();
                });

        }

        /// <summary>
        /// Throws on an invalid token or a null proxy. It returns null when GetParentEntity finds
        /// no parent.
        /// </summary>
        protected override ProxyBase GetParentProxyInternal(ContextToken token, ProxyBase proxy)
        {
            ValidateToken(token);

            if (proxy == null)
            {
                throw new ParameterException(nameof(proxy), "GetParentProxyInternal");
            }

            IEntity parent = GetParentEntity(token, proxy);

            return parent == null ? null : ProxyBase.Get(token.Context, parent);
        }

        /// <summary>
        /// Only the children of the given proxy with paging are returned. Sorting, filter and
        /// lastVersionStrategy are not passed on, and a null proxy gives an empty list.
        /// </summary>
        protected override IEnumerable<ProxyBase> GetProxiesInternal(ContextToken token, ProxyBase proxy, Paging paging, IEnumerable<OrderByAttribute> sorting, ViewFilter filter, LastVersionStrategy lastVersionStrategy = LastVersionStrategy.DetectFromRole)
        {
            ValidateToken(token);
            
            if (proxy != null)
            {
                return GetChildEntities(token, proxy, paging).Select(entity => ProxyBase.Get(token.Context, entity)); ;
            }

            return new List<ProxyBase>();
        }

        protected override ProxyBase GetProxyInternal(ContextToken token, string id)
        {
            if (!TryValidateToken(token))
            {
                return null;
            }
            
            if (String.IsNullOrWhiteSpace(id))
            {
                return null;
            }

            // The id is an origin key, and an unknown key gives null.
            var entity = Context.Storage.LoadByOriginKey<IEntity>(id);
            if (entity == null)
            {
                return null;
            }

            var behaviour = token.Context.Behaviours.ReleaseBehaviour;

            // For release-managed entities, a diagram-mapped version type returns the version
            // itself, or the container's version for this role and user. Failing that, a
            // diagram-mapped container type returns the element container.
            if (behaviour.TryGetReleaseCycleElementType(entity.Type, out var releaseCycleElementType))
            {
                var elementTypes = token.Facet.Type.ElementTypesByTypeString;
                if (elementTypes.TryGetValue(releaseCycleElementType.VersionType, out var versionType))
                {
                    if (versionType.OrderedMappings.Any(m => m.Type == ElementMappingType.Diagram))
                    {
                        if (entity.Type == releaseCycleElementType.VersionType)
                        {
                            return ProxyBase.Get(token.Context, entity);
                        }
                        else
                        {
                            var entityToReturn = behaviour.GetVersionEntity(behaviour.GetElementContainer(entity), token.Role, token.User);

                            if (entityToReturn != null)
                            {
                                return ProxyBase.Get(token.Context, entityToReturn);
                            }
                        }
                    }
                }
                if (releaseCycleElementType.HasElementContainerType && elementTypes.TryGetValue(releaseCycleElementType.ElementContainerType, out var elementContainerType))
                {
                    if (elementContainerType.OrderedMappings.Any(m => m.Type == ElementMappingType.Diagram))
                    {
                        return ProxyBase.Get(token.Context, behaviour.GetElementContainer(entity));
                    }
                }
            }

            
            // A shape resolves to the version entity of its item for this role and user, paired
            // with the shape itself.
            if (entity is IShape shape)
            {
                var rendering = behaviour.GetVersionEntity(shape.Item, token.Role, token.User);
                if (rendering != null)
                {
                    return ProxyBase.Get(token.Context, rendering, shape);
                }
            }

            return ProxyBase.Get(token.Context, entity);
        }
        
        /// <summary>
        /// Filtering applies only to corona shapes, and only while
        /// ScopeFiltersForTasksAndProcessStepAppReqConnections is active. Every other case passes.
        /// </summary>
        protected override Boolean IsValidByAtLeastOneConnection(ProxyBase proxy, ContextToken token, ViewFilter filter)
        {
            if (!token.Context.ActivatedFeatures.Contains("ScopeFiltersForTasksAndProcessStepAppReqConnections"))
            {
                return true;
            }
            
            if (proxy?.DefiningShape == null)
            {
                return true;
            }

            if (!proxy.DefiningShape.IsCoronaShape())
            {
                return true;
            }

            // Walks two hops in each direction to pair each connection shape with the shape it
            // connects, then maps the pairs to their items. Pairs with a missing item are dropped,
            // and Distinct relies on ConnectionAndConnected equality.
            var connectionDefinition = proxy.DefiningShape.GetSourceShapes()
                .SelectMany(x => x.GetSourceShapes().Select(y => new ConnectionAndConnected<IShape>(x, y)))
                .Union(proxy.DefiningShape.GetTargetShapes().SelectMany(x => x.GetTargetShapes().Select(y => new ConnectionAndConnected<IShape>(x, y))))
                .Select(x => new ConnectionAndConnected<IItem>(x.Connection.Item, x.Connected.Item))
                .Where(x => x.Connection != null && x.Connected != null)
                .Distinct()
                .ToList();
            
            var typesOfConnectionDefinition = connectionDefinition
                .SelectMany(x => new[] { x.Connection.Type, x.Connected.Type }.ExcludeNullValues())
                .Distinct().ToList();
            
            // The query covers only the item types found above, with the view's attribute filters
            // and ordering.
            var query = new EntityViewQuery(token.FacetView.OrderBy, null, null, typesOfConnectionDefinition, GetAttributeFilters(token, filter), null, null, token, LastVersionStrategy.DetectFromRole, FacetView.NeededAccessPermission);
            

            var filterExp = Evvitor.StorageFindEntitiesUtility.GetFindEntitiesFilter(query, false);
            
            // Passes when some pair has both its connection item and its connected item matching
            // the filter. No pairs gives false.
            return connectionDefinition.Any(x => filterExp(x.Connection)
                                                 && filterExp(x.Connected));
        }
        
        #region Business Logic

        /// <summary>
        /// Deletes a single shape, plus its item and corona parts when the item has no other
        /// shapes. Callers provide the transaction.
        /// </summary>
        private void DeleteShape(ProxyBase proxy)
        {
            var shape = proxy.DefiningShape ?? proxy.HierarchicalShape;
            if (shape == null)
            {
                return;
            }

            // A set, so an entity reached through several routes is deleted once.
            HashSet<IEntity> entities = new HashSet<IEntity>{shape};

            if (shape.IsStructureBuilding() && shape.Item.GetShapes().IsEmpty())
            {
                if (shape.Item.GetLinkedDiagrams().Select(d => d.GetShapes().IsEmpty()).IsEmpty())
                {
                    entities.Add(shape.Item);
                    entities.UnionWith(shape.Item.GetLinkedDiagrams());
                    entities.UnionWith(shape.GetCoronaEntitiesToDelete());
                }    
            }

            // Structure-building shapes always take their corona shapes with them.
            if (shape.IsStructureBuilding())
            {
                entities.UnionWith(shape.GetCoronaShapes());
            }

            // Variants are detached and structure-building connections healed before any entity is
            // deleted by primary key.
            Context.Behaviours.ReleaseBehaviour.DetachVariantShapes(shape);
            
            shape.DeleteAndHealStructureBuildingConnections();

            foreach (IEntity entity in entities)
            {
                proxy.Storage.Delete(entity.PrimaryKey);
            }
        }

        /// <summary>
        /// A corona shape on an association diagram. A null shape or diagram gives false.
        /// </summary>
        private Boolean IsGlobalCoronaShape(IShape shape)
        {
            if (shape == null)
            {
                return false;
            }

            if (shape.Diagram == null)
            {
                return false;
            }

            if (!shape.Diagram.IsAssociationDiagram())
            {
                return false;
            }

            if (!shape.IsCoronaShape())
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// True when the method's shape reference for this shape carries the OverviewProcess or
        /// OverviewProcessInterface flag.
        /// </summary>
        private Boolean IsOverviewProcessShape(IShape shape)
        {
            var diagramShapeReference = Context.Method.GetDiagramShapeReference(shape);
            return diagramShapeReference != null && 
                   ( diagramShapeReference.Type.HasFlag(ShapeRefType.OverviewProcess) || diagramShapeReference.Type.HasFlag(ShapeRefType.OverviewProcessInterface));
        }
                
        #endregion


    }
}
