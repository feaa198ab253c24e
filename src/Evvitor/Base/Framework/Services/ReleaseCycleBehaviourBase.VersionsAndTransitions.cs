/*
 * Creates new versions of release-cycle entities, creates initial version entities with their
 * containers, undoes localization of variant elements and flows, detaches variant shapes from
 * their master shapes, and runs state transitions. CreateNewVersion copies a proxy while the
 * entity is registered in _updatingEntities through CreateTransistionExecutionScope. It then
 * expires a restricted predecessor that is in process, puts the copy into its type's initial state
 * and notifies the element type. CreateReleaseCycleElementTypeEntities creates a version entity
 * and relies on EnsureContainers to create and connect any missing version and element containers.
 * ExecuteAutoTransitions keeps applying qualifying transitions from
 * _settings.TransitionsBySourceState, recursing from each new state until a pass executes none.
 */
using Evvitor.Base.Framework.BusinessObjects;
using Evvitor.Base.Framework.Exceptions;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Services;
using Evvitor.Base.Framework.FrameworkServices.Storage.ApplicationLayer;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Method;
using Evvitor.Base.Framework.Storage;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Evvitor.Base.Framework.Services
{
   public abstract partial class ReleaseCycleBehaviourBase : BehaviourBase
   {
      /// <summary>
      /// Both arguments are required. Returns null when the copy yields nothing. newEntities
      /// receives the entities created with the copy, plus a copied container shape when one was
      /// needed.
      /// </summary>
      public virtual ProxyBase CreateNewVersion(ContextToken token, ProxyBase proxy, out IEnumerable<IEntity> newEntities)
      {
         if (token == null)
         {
            throw new ParameterException("token", nameof(CreateNewVersion));
         }

         if (proxy == null)
         {
            throw new ParameterException("proxy", nameof(CreateNewVersion));
         }

         // The copy runs under a default view token derived from the caller's token, while the
         // copy options still carry the caller's user.
         var defaultToken = ContextToken.CreateDefaultViewContextToken(token);
         var item = proxy.GetMappedItem();
         var diagram = proxy.GetMappedDiagram();
         var storage = proxy.GetStorage();
         // For a diagram proxy the entity checked here is the item linked to the diagram; if
         // neither a linked item nor a mapped item exists, the method throws.
         var entity = diagram != null ? DiagramHelper.GetLinkedObjectItem(diagram) : item;
         if (entity == null)
         {
            throw new InvalidOperationException("The linked item must not be null.");
         }

         ReleaseCycleElementType specificType = null;

         // suspend updates during version transistion but take ownership of updates to avoid interference
         using (CreateTransistionExecutionScope(entity))
         {
            // These starting values are replaced by the out arguments of the copy call.
            var relatedProxies = Enumerable.Empty<ProxyBase>();
            newEntities = Enumerable.Empty<IEntity>();
            var newVersion = proxy.CopyElementComplete(defaultToken, out relatedProxies, out newEntities, new StorageCopyOptions(token.User)
            {
               CopyNewVersion = true,
            });

            if (newVersion == null)
            {
               return null;
            }

            var newEntity = newVersion.PrimaryEntity;

            if (newEntity is IItem newItem)
            {
               // Ensure that the version entity packages or teams with valid diagrams are copied
               var oldItem = (IItem)proxy.PrimaryEntity;
               // The lambda assigns specificType as a side effect for every shape it tests. It
               // finds the first shape of the old item whose diagram has a release-cycle element
               // type and is an element container. specificType is reset before it is read again.
               var oldPackage = oldItem.GetShapes().FirstOrDefault(s => (specificType = GetReleaseCycleElementType(s.Diagram)) != null && IsElementContainer(s.Diagram));
               if (oldPackage != null)
               {
                  var newPackage = newItem.GetShapes().FirstOrDefault(s => (specificType = GetReleaseCycleElementType(s.Diagram)) != null && IsElementContainer(s.Diagram));
                  if (newPackage == null)
                  {
                     // If the copied item has no such shape, the old package shape is copied onto
                     // the new item within the old shape's storage and added to newEntities so the
                     // caller receives it too.
                     var containerShape = oldPackage.Storage.CopyTo(oldPackage.Storage, oldPackage, newItem, null, null, false);
                     newEntities = newEntities.Union(containerShape.YieldThis());
                  }
               }
            }

            // The predecessor's flags and state are changed on the mapped diagram when there is
            // one, otherwise on the linked item.
            var referenceEntity = (IEntity)diagram ?? entity;

            // The localization flag is read before any attribute is changed, and is later used to
            // decide how the new variant is initialised.
            var isElementLocalized = referenceEntity.GetAttributeValue<bool>("application/x-attribute.release-cycle.is-element-localized");

            specificType = null;
            // Only a predecessor that is both restricted and in process is locked. It becomes
            // deletable and fully read-only for content and collections, and then moves to
            // StateExpired. Its association diagram, obtained or created by
            // TryGetOrCreateAssociationDiagram, gets the same deletable and read-only settings.
            if (IsRestricted(referenceEntity) && IsInStateInProcess(referenceEntity))
            {
               referenceEntity.SetAttributeValue("application/x-attribute.is-not-deletable", false);
               referenceEntity.SetAttributeValue("application/x-attribute.readonly-context", Configuration.ReadOnlyContext.All);
               referenceEntity.SetAttributeValue("application/x-attribute.readonly-collection-context", Configuration.ReadOnlyCollectionContext.All);
               if (referenceEntity is IDiagram existingDiagram && existingDiagram.TryGetOrCreateAssociationDiagram(out IDiagram architectureDiagram))
               {
                  architectureDiagram.SetAttributeValue("application/x-attribute.is-not-deletable", false);
                  architectureDiagram.SetAttributeValue("application/x-attribute.readonly-context", Configuration.ReadOnlyContext.All);
                  architectureDiagram.SetAttributeValue("application/x-attribute.readonly-collection-context", Configuration.ReadOnlyCollectionContext.All);
               }

               specificType = GetReleaseCycleElementType(referenceEntity.Type);
               referenceEntity.SetAttributeValue(specificType.StateAttribute, StateExpired);
            }

            // Links the copy to its predecessor, then strips diagram shape metadata from the copy
            // and linked documents from the copy and from every related new entity.
            newEntity.SetVersionPredecessor(storage, proxy.PrimaryEntity);
            newEntity.DeleteDiagramShapeMetaData();
            newEntity.RemoveLinkedDocuments();
            foreach (var relatedEntity in newEntities)
            {
               relatedEntity.RemoveLinkedDocuments();
            }

            // Only related copies that are version entities under version management get a minor
            // version increment and recomputed default date values.
            foreach (var rp in relatedProxies.Select(p => p.PrimaryEntity).Where(e => e != null && IsUnderVersionManagement(e) && IsVersionEntity(e)))
            {
               IncrementMinorVersion(rp);
               UpdateComputedDefaultDateValues(rp);
            }

            // The new version starts in the initial state of its own release-cycle element type.
            specificType = GetReleaseCycleElementType(newEntity.Type);
            newEntity.SetAttributeValue(specificType.StateAttribute, specificType.InitialState);

            // A variant that is not the master gets these settings only when the predecessor was
            // not element-localized. It is then marked as neither element- nor flow-localized and
            // made fully read-only.
            if (SupportsVariants(newEntity) && !IsMaster(newEntity) && !isElementLocalized)
            {
               newEntity.SetAttributeValue("application/x-attribute.release-cycle.is-element-localized", false);
               newEntity.SetAttributeValue("application/x-attribute.release-cycle.is-flow-localized", false);
               newEntity.SetAttributeValue("application/x-attribute.readonly-context", Configuration.ReadOnlyContext.All);
               newEntity.SetAttributeValue("application/x-attribute.readonly-collection-context", Configuration.ReadOnlyCollectionContext.All);
            }

            // The element type's hook runs after the state and attributes are set, and still
            // inside the transition scope.
            specificType.OnVersionCreated(newVersion, proxy);

            return newVersion;
         }
      }

      /// <summary>
      /// Throws on a null context or element type. If the primary mapped entity type has a
      /// release-cycle type, an entity of its version type is created instead. That version type is
      /// the first element type in the facet whose primary mapping matches, and First throws if
      /// none does. Both branches initialise latest-version attributes and apply a non-blank title.
      /// </summary>
      public ProxyBase CreateReleaseCycleElementTypeEntities(Services.ContextService.IContext context, ElementType elementType, string title = null, IShape shape = null)
      {
         if (context == null)
         {
            throw new ParameterException("context", nameof(CreateReleaseCycleElementTypeEntities));
         }

         if (elementType == null)
         {
            throw new ParameterException("elementType", nameof(CreateReleaseCycleElementTypeEntities));
         }

         var primaryType = elementType.GetPrimaryMappedEntityType(context).Key;
         var specific = GetReleaseCycleElementType(primaryType);
         if (specific != null)
         {
            var versionElementType = elementType.FacetType.OrderedElementTypes.First(t => t.PrimaryMapping.EntityTypeString == specific.VersionType);
            var versionProxy = ProxyBase.Create(context, versionElementType);
            // Containers are ensured only in the version branch, before naming, so the version
            // entity sits in its containers before its proxy is fetched.
            EnsureContainers(versionProxy.PrimaryEntity);
            InitializeLatestVersionAttributes(versionProxy.PrimaryEntity);
            if (!string.IsNullOrWhiteSpace(title))
            {
               versionProxy.PrimaryEntity.SetInitialNamingAttributeValue(title, versionProxy.SecondaryEntities, context);
            }

            // The returned proxy is fetched again for the created entity and the optional shape. A
            // permalink is attempted only in this branch, and its outcome is discarded.
            var retProxy = ProxyBase.Get(context, versionProxy.PrimaryEntity, shape);
            if (retProxy == null)
            {
               return null;
            }

            retProxy.TryCreatePermaLink(out var _, false);

            return retProxy;
         }
         else
         {
            var retProxy = ProxyBase.Create(context, elementType);
            InitializeLatestVersionAttributes(retProxy.PrimaryEntity);
            if (!string.IsNullOrWhiteSpace(title))
            {
               retProxy.PrimaryEntity.SetInitialNamingAttributeValue(title, retProxy.SecondaryEntities, context);
            }

            return ProxyBase.Get(context, retProxy.PrimaryEntity, shape);
         }
      }

      /// <summary>
      /// Registers the entity by primary key until the returned scope is disposed. TryAdd keeps an
      /// existing registration for the same key, and disposing any such scope removes the key.
      /// </summary>
      public IDisposable CreateTransistionExecutionScope(IEntity entity)
      {
         _updatingEntities.TryAdd(entity.PrimaryKey, entity);
         return new ResetScope(() => _updatingEntities.TryRemove(entity.PrimaryKey));
      }

      /// <summary>
      /// Does nothing without a token or a primary entity. Otherwise it clears the
      /// element-localized flag and makes the proxy and its association diagram read-only. It then
      /// updates the variant element and the local corona from the master found by
      /// GetMasterDiagram.
      /// </summary>
      public void DelocalizeElement(ContextToken token, ProxyBase proxy)
      {
         if (token == null || proxy?.PrimaryEntity == null)
         {
            return;
         }

         proxy.PrimaryEntity.SetAttributeValue("application/x-attribute.release-cycle.is-element-localized", CultureInfo.InvariantCulture, false);
         proxy.ReadOnlyContext = Configuration.ReadOnlyContext.All;

         var at = proxy.PrimaryEntity.GetAssociationDiagram();
         at?.SetAttributeValue("application/x-attribute.readonly-collection-context", CultureInfo.InvariantCulture, Configuration.ReadOnlyCollectionContext.All);

         GetMasterDiagram(token, proxy, out var baseDiagram, out var baseItem, out var baseShape, out var baseItemShape);
         // With a master item shape, the master element is the primary entity of that shape's
         // proxy; without one, it is the master item. Missing base shapes fall back to the center
         // shape of the master diagram or master item.
         UpdateVariantElement(null, proxy.PrimaryEntity, baseItemShape == null ? baseItem : ProxyBase.Get(proxy.Context, baseItemShape, null)?.PrimaryEntity);
         UpdateLocalCorona(null, baseShape ?? AssociationDiagramExtensions.GetCenterShape(baseDiagram), baseItemShape ?? AssociationDiagramExtensions.GetCenterShape(baseItem));

         if (baseItemShape != null)
         {
            // The association diagram is updated only when a master item shape was found.
            UpdateAssociationDiagram(proxy, ProxyBase.Get(token.Context, baseItemShape, null), token.Context.Storage, null);
         }
      }

      /// <summary>
      /// Does nothing without a token or a primary entity. Otherwise it clears the flow-localized
      /// flag, locks the collection context and updates the variant flow from the master diagram
      /// and master item.
      /// </summary>
      public void DelocalizeFlow(ContextToken token, ProxyBase proxy)
      {
         if (token == null || proxy?.PrimaryEntity == null)
         {
            return;
         }

         proxy.PrimaryEntity.SetAttributeValue("application/x-attribute.release-cycle.is-flow-localized", CultureInfo.InvariantCulture, false);
         proxy.ReadOnlyCollectionContext = Configuration.ReadOnlyCollectionContext.All;

         GetMasterDiagram(token, proxy, out var baseDiagram, out var baseItem, out var _, out var _);
         UpdateVariantFlow(token, baseDiagram, baseItem, null);
      }

      /// <summary>
      /// Setting the base-shape key and both read-only contexts to null removes the shape's link to
      /// its master shape and its inherited locks.
      /// </summary>
      public void DetachBaseShape(IShape s)
      {
         s.SetAttributeValue("application/x-attribute.release-cycle.base-shape-key", CultureInfo.InvariantCulture, null);
         s.SetAttributeValue("application/x-attribute.readonly-collection-context", CultureInfo.InvariantCulture, null);
         s.SetAttributeValue("application/x-attribute.readonly-context", CultureInfo.InvariantCulture, null);
      }

      /// <summary>
      /// Acts only on shapes whose diagram is a master. It finds shapes of the same type whose
      /// base-shape key equals this shape's OriginKey, and detaches only those on flow-localized
      /// diagrams.
      /// </summary>
      public void DetachVariantShapes(IShape shape)
      {
         if (!IsMaster(shape.Diagram))
         {
            return;
         }

         foreach (var variantShape in Context.Storage.FindEntities<IShape>(shape.Type, new string[] { "application/x-attribute.release-cycle.base-shape-key" }, CultureInfo.InvariantCulture, shape.OriginKey, null, LastVersionStrategy.DetectFromRole, PermissionType.None))
         {
            if (IsFlowLocalized(variantShape.Diagram))
            {
               DetachBaseShape(variantShape);
            }
         }
      }

      /// <summary>
      /// Returns false when the entity has no release-cycle type, is not a version entity, or its
      /// type has no element container type. A missing version container (when the type has one) is
      /// created first, then a missing element container. Each is stored and connected to the
      /// version. Items are connected by ContainerRelationType, diagrams are linked, and any other
      /// kind returns false. The result reports whether a last version entity can then be found.
      /// </summary>
      public bool EnsureContainers(IEntity version, IEnumerable<string> attributesToCopy = null)
      {
         var specific = GetReleaseCycleElementType(version);
         if (specific == null || !specific.IsVersionEntity(version) || !specific.HasElementContainerType)
         {
            return false;
         }

         var storage = version.Storage;
         var context = storage.GetFromApplicationLayerStorage(als => als.Context);
         var method = context.Method;
         var facetType = context.Rules.DetermineFacet(version)?.Type;
         var facetName = facetType?.Name;
         var elementContainer = specific.HasElementContainerType ? GetElementContainer(version) : null;
         var versionContainer = specific.HasVersionContainerType ? GetVersionContainer(version) : null;

         if (specific.HasVersionContainerType && versionContainer == null)
         {
            if (!(method.FindEntityType(specific.VersionContainerType) is IItemType versionContainerType))
            {
               return false;
            }

            versionContainer = storage.CreateTransientItem(versionContainerType.DefaultKind);
            versionContainer.Type = versionContainerType.Key;

            // A new container's maximum version numbers start from the version's major and minor
            // numbers.
            versionContainer.SetAttributeValue("application/x-attribute.release-cycle.max-major-version", CultureInfo.InvariantCulture, version.GetAttributeValue<int>(AttributeMajorVersion));
            versionContainer.SetAttributeValue("application/x-attribute.release-cycle.max-minor-version", CultureInfo.InvariantCulture, version.GetAttributeValue<int>(AttributeMinorVersion));
            // Each requested attribute is copied on its own. A set that throws is ignored, so the
            // remaining attributes and the container are still created.
            if (attributesToCopy != null && attributesToCopy.IsNotEmpty())
            {
               foreach (var attribute in version.GetAttributes(attributesToCopy))
               {
                  try
                  {
                     versionContainer.SetAttributeValue(attribute.Type, attribute.Culture, attribute.Value);
                  }
                  catch (Exception)
                  {
                  }
               }
            }

            // The container is stored with its dependencies before it is connected to the version.
            storage.StoreWithDependencies(versionContainer);

            if (version is IItem configurationItem)
            {
               versionContainer.Connect(configurationItem, out var _, out var _, out var _, out var _, x => x.Key == ContainerRelationType, Direction.Both, false);
            }
            else if (version is IDiagram configurationDiagram)
            {
               versionContainer.AddLinkedDiagram(configurationDiagram);
            }
            else
            {
               return false;
            }
         }

         if (specific.HasElementContainerType && elementContainer == null)
         {
            if (!(method.FindEntityType(specific.ElementContainerType) is IItemType elementContainerType))
            {
               return false;
            }

            elementContainer = storage.CreateTransientItem(elementContainerType.DefaultKind);
            elementContainer.Type = elementContainerType.Key;
            // The element container carries the maximum version numbers only when there is no
            // version container to hold them.
            if (!specific.HasVersionContainerType)
            {
               elementContainer.SetAttributeValue("application/x-attribute.release-cycle.max-major-version", CultureInfo.InvariantCulture, version.GetAttributeValue<int>(AttributeMajorVersion));
               elementContainer.SetAttributeValue("application/x-attribute.release-cycle.max-minor-version", CultureInfo.InvariantCulture, version.GetAttributeValue<int>(AttributeMinorVersion));
            }

            if (attributesToCopy != null && attributesToCopy.IsNotEmpty())
            {
               foreach (var attribute in version.GetAttributes(attributesToCopy))
               {
                  try
                  {
                     elementContainer.SetAttributeValue(attribute.Type, attribute.Culture, attribute.Value);
                  }
                  catch (Exception)
                  {
                  }
               }
            }

            storage.StoreWithDependencies(elementContainer);

            // In a hierarchical facet the new element container is added to the facet's hierarchy
            // unless it already has a node there.
            if (facetType?.IsHierarchical == true && ((IStorageHierarchySupport)storage).GetHierarchy().GetNode(elementContainer.PrimaryKey, facetName) == null)
            {
               storage.UpdateHierarchy(null, elementContainer, facetName);
            }

            // When both containers exist, the element container is connected to the version
            // container as well as to the version itself.
            if (versionContainer != null)
            {
               elementContainer.Connect(versionContainer, out var _, out var _, out var _, out var _, x => x.Key == ContainerRelationType, Direction.Both, false);
            }

            if (version is IItem versionItem)
            {
               elementContainer.Connect(versionItem, out var _, out var _, out var _, out var _, x => x.Key == ContainerRelationType, Direction.Both, false);
            }
            else if (version is IDiagram versionDiagram)
            {
               elementContainer.AddLinkedDiagram(versionDiagram);
            }
            else
            {
               return false;
            }
         }

         UpdateLatestVersionAttributes(version);
         // The last version is looked up from the version container if there is one, otherwise
         // from the element container. The lookup uses the system user of the application-layer
         // storage, or else of the Context's storage.
         return GetLastVersionEntity(versionContainer ?? elementContainer, Role.Editor, (storage as ApplicationLayerStorage)?.GetSystemUser() ?? Context.Storage.GetSystemUser(), true, LastVersionStrategy.DetectFromRole, false) != null;
      }

      /// <summary>
      /// Uses the current user from GetCurrentUser.
      /// </summary>
      public IEnumerable<ReleaseCycleTransition> ExecuteAutoTransitions(IEntity entity)
      {
         return ExecuteAutoTransitions(entity, GetCurrentUser());
      }

      /// <summary>
      /// Returns an empty sequence when transitions are suspended for the entity, when there is no
      /// context or current state, when no transitions start from that state, or when the entity
      /// has no release-cycle type. A null entity that is not suspended throws.
      /// </summary>
      public IEnumerable<ReleaseCycleTransition> ExecuteAutoTransitions(IEntity entity, IUser user)
      {
         if (SuspendAutoTransitionsScope.IsSuspended(entity))
         {
            return Enumerable.Empty<ReleaseCycleTransition>();
         }

         if (entity == null)
         {
            throw new ParameterException("entity", nameof(ExecuteAutoTransitions));
         }

         var ret = new List<ReleaseCycleTransition>();
         var context = Context;
         if (context == null)
         {
            return Enumerable.Empty<ReleaseCycleTransition>();
         }

         var state = GetCurrentState(entity);
         if (string.IsNullOrWhiteSpace(state))
         {
            return Enumerable.Empty<ReleaseCycleTransition>();
         }

         if (!_settings.TransitionsBySourceState.ContainsKey(state))
         {
            return Enumerable.Empty<ReleaseCycleTransition>();
         }

         var releaseCycleElementType = GetReleaseCycleElementType(entity);
         if (releaseCycleElementType == null)
         {
            return Enumerable.Empty<ReleaseCycleTransition>();
         }

         var privilegedUser = UserUtility.AsPrivileged(user);
         // Transitions must be known to the element type and allowed to auto-execute for a
         // privileged form of the user, but they execute as the original user. ToList fixes the
         // selection before any transition changes the state.
         var autoExecuteTransitions = _settings.TransitionsBySourceState[state].Where(t => releaseCycleElementType.Transitions.ContainsKey(t.Key) && t.CanAutoExecute(this, entity, privilegedUser).Type == OperationResultType.Success).ToList();
         foreach (var transition in autoExecuteTransitions)
         {
            transition.Execute(this, entity, user);
            ret.Add(transition);
         }

         // After at least one transition has run, the method recurses from the new state and
         // appends what runs there. Example: with auto transitions A→B and B→C, the first call
         // runs A→B, the recursive call runs B→C, a third call finds none, and the result is [A→B,
         // B→C].
         if (ret.IsNotEmpty())
         {
            ret.AddRange(ExecuteAutoTransitions(entity, user));
         }

         return ret;
      }

      /// <summary>
      /// Returns false for a null transition or entity, or when CanUserExecute does not succeed.
      /// Otherwise it returns the Data of the result of executing the transition as that user.
      /// </summary>
      public bool ExecuteUserTransition(ReleaseCycleTransition transition, IEntity entity, IUser user)
      {
         if (transition == null || entity == null || transition.CanUserExecute(this, entity, user).Type != OperationResultType.Success)
         {
            return false;
         }

         return transition.Execute(this, entity, user).Data;
      }
   }
}
