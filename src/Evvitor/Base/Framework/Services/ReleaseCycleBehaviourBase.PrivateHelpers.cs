/*
 * Private helpers of the release-cycle behaviour that find the latest version of an entity, locate
 * version containers, decide what Access and Viewer roles may see, and send state events to a
 * service bus. GetLastVersionEntity resolves an element container, version container or version
 * entity to a container, then reads a latest-version origin key stored on that container. When
 * those attributes are absent or stale it recomputes them once and retries. Several lookups cache
 * their results on the entity, either as attributes holding origin keys or as custom data holding
 * primary keys, so later calls skip the relation traversal. UpdateAssociationDiagram aligns a
 * variant's association diagram with its master's, and can report the change on a simulation
 * result instead of applying it.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Evvitor.Base.Framework.BusinessObjects;
using Evvitor.Base.Framework.Configuration;
using Evvitor.Base.Framework.Exceptions;
using Evvitor.Base.Framework.FrameworkServices.BusinessObjects;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Services;
using Evvitor.Base.Framework.FrameworkServices.Storage.ApplicationLayer;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Services.AzureServiceBus;
using Evvitor.Base.Framework.Storage;
using Evvitor.Base.Framework.Utilities;

namespace Evvitor.Base.Framework.Services
{
    public abstract partial class ReleaseCycleBehaviourBase : BehaviourBase
    {
        /// <summary>
        /// Returns null when the entity is not a versioned release-cycle element, when no container
        /// is found, when no origin key is stored, or when the version is hidden from an Access or
        /// Viewer role. Each recursive call passes false for updateAttributesIfMissing, so at most
        /// one recompute-and-retry pass happens.
        /// </summary>
        private IEntity GetLastVersionEntity(IEntity entity, Role role, IUser user,
            bool updateAttributesIfMissing = true,
            LastVersionStrategy strategy = LastVersionStrategy.DetectFromRole, bool returnInvisibleEntity = false)
        {
            if (entity == null)
            {
                throw new ParameterException("entity", "GetLastVersionEntity");
            }

            if (user == null)
            {
                throw new ParameterException("user", "GetLastVersionEntity");
            }

            ReleaseCycleElementType type = GetReleaseCycleElementType(entity);

            if (type == null)
            {
                return null;
            }

            if (!type.SupportsVersions)
            {
                return null;
            }

            // The variant is read here only for variant-capable types; the element-container
            // branch below replaces it with the master variant.
            VariantMetaData variant = null;
            if (type.SupportsVariants)
            {
                variant = GetVariant(entity);
            }

            IEntity container = null;
            if (type.IsElementContainer(entity))
            {
                if (type.SupportsVariants)
                {
                    // The master version container's origin key is cached on the element
                    // container, so a hit here avoids the relation traversal below.
                    var masterVersionContainerOriginKey =
                        entity.GetAttributeValue<string>(
                            "application/x-attribute.release-cycle.master-version-container-originkey");

                    if (!string.IsNullOrWhiteSpace(masterVersionContainerOriginKey))
                    {
                        container = entity.Storage.LoadByOriginKey<IItem>(masterVersionContainerOriginKey);
                    }

                    // Reached when the cache attribute is empty or its key no longer loads an
                    // item.
                    if (container == null)
                    {
                        variant = VariantMetaData.GetMaster(Context.Storage);
                        if (Context == null || VariantMetaData.IsActivated(Context.Storage))
                        {
                            var containers = GetVersionContainersFromElementContainer(entity, user, variant,
                                variant == null || variant.IsMaster);

                            if (containers.IsNotEmpty())
                            {
                                // Prefers the container whose first process variant matches the
                                // master variant, else takes the first container. With a null or
                                // master variant, null is passed as the variant filter.
                                container = containers.FirstOrDefault(i =>
                                        IsOfVariant(
                                            GetProcessVariants(i, user, variant == null || variant.IsMaster ? null : variant, variant == null || variant.IsMaster).First(),
                                            variant)) ??
                                            containers.FirstOrDefault();
                            }
                        }
                        else
                        {
                            // Without activated variants, the first item connected through the
                            // container relation is used as the version container.
                            container = (entity as IItem)?.GetConnectedItems(type.VersionContainerType, ContainerRelationType).FirstOrDefault();
                        }

                        if (container != null)
                        {
                            entity.SetAttributeValue("application/x-attribute.release-cycle.master-version-container-originkey",
                                container.OriginKey);
                        }
                    }
                }
                else
                {
                    // A non-variant element container carries the latest-version attributes
                    // itself.
                    container = entity;
                }
            }
            else if (type.IsVersionContainer(entity))
            {
                container = entity;
            }
            else if (type.IsVersionEntity(entity))
            {
                // A version entity falls back to its element container when no version container
                // is found.
                container = GetVersionContainer(entity) ?? GetElementContainer(entity);
            }

            if (container == null)
            {
                return null;
            }

            // A missing in-process-or-released key is taken as a sign that the latest-version
            // attributes were never computed. They are then computed for the original entity
            // before the single retry.
            if (container.GetAttributeValue<string>("application/x-attribute.release-cycle.version-originkey-last-in-process-or-released") == null
                && updateAttributesIfMissing)
            {
                UpdateLatestVersionAttributes(entity);
                // The retry passes returnInvisibleEntity on, so a request for invisible entities
                // is kept.
                return GetLastVersionEntity(entity, role, user, false, strategy, returnInvisibleEntity);
            }

            // The attribute name depends on role and strategy, so Editor and Viewer requests can
            // resolve to different versions on the same container.
            var lastVersionOriginKey =
                container.GetAttributeValue<string>(
                    StorageAttributes.GetReleaseCycleLatestVersionOriginKeyAttribute(role, strategy));
            if (string.IsNullOrWhiteSpace(lastVersionOriginKey))
            {
                // Only Editor requests are logged; for other roles an empty key just yields null.
                if (role == Role.Editor)
                {
                    LoggingUtility.LogVerbose(Context.EventLog, 0,
                        "GetLastVersionEntity for {Type} ({OriginKey}) / {ContainerType} ({ContainerOriginKey}): No origin key was present in version attribute; last version strategy: {strategy}",
                        entity.Type,
                        entity.OriginKey, container.Type, container.OriginKey);
                }

                return null;
            }

            var lastVersionEntity = container.Storage.LoadByOriginKey<IEntity>(lastVersionOriginKey);

            // returnInvisibleEntity bypasses this filter; roles other than Access and Viewer are
            // never filtered here.
            if (!returnInvisibleEntity
                && role.In(Role.Access, Role.Viewer)
                && !IsVisibleInViewerMode(lastVersionEntity, role, user))
            {
                return null;
            }

            if (lastVersionEntity == null)
            {
                if (updateAttributesIfMissing)
                {
                    UpdateLatestVersionAttributes(container);
                    return GetLastVersionEntity(entity, role, user, false, strategy, returnInvisibleEntity);
                }

                return null;
            }


            return lastVersionEntity;
        }

        /// <summary>
        /// For a version entity only the master diagram is set, taken from the last released master
        /// or else the master, and masterShape stays null. Otherwise the master shape is loaded by
        /// the variant shape's base shape key, and its child diagram becomes the master diagram.
        /// With neither, both master outputs stay null.
        /// </summary>
        private void GetMasterDiagram(ContextToken token, ProxyBase proxy, out IDiagram variantDiagram,
            out IDiagram masterDiagram, out IShape variantShape, out IShape masterShape)
        {
            variantShape = proxy.DefiningShape ?? proxy.HierarchicalShape;
            variantDiagram = proxy.GetMappedDiagram();

            masterShape = null;
            masterDiagram = null;

            var referenceProcessType = GetReleaseCycleElementType(proxy.PrimaryEntity);

            if (referenceProcessType?.IsVersionEntity(proxy.PrimaryEntity) == true)
            {
                masterDiagram = (GetLastReleasedMaster(token, proxy) ?? GetMaster(token, proxy))?.GetMappedDiagram();
            }
            else if (variantShape != null)
            {
                var baseShapeKey = GetBaseShapeKey(variantShape);
                masterShape = variantShape.Storage.LoadByOriginKey<IShape>(baseShapeKey);
                masterDiagram = masterShape.GetChildDiagram(token: token);
            }
        }

        /// <summary>
        /// Returns null for a null entity, an unknown type or a type without variants. The cached
        /// origin key is checked before the version-entity test, so any entity carrying the
        /// attribute resolves through it.
        /// </summary>
        private IItem GetVersionContainerFromVersionEntity(IEntity entity)
        {
            if (entity == null)
            {
                return null;
            }

            ReleaseCycleElementType type = GetReleaseCycleElementType(entity);

            if (type == null)
            {
                return null;
            }

            if (!type.SupportsVariants)
            {
                return null;
            }

            var versionContainerOriginKey =
                entity.GetAttributeValue<string>("application/x-attribute.release-cycle.version-container-originkey");

            if (!string.IsNullOrWhiteSpace(versionContainerOriginKey))
            {
                var loadedVersionContainer = entity.Storage.LoadByOriginKey<IItem>(versionContainerOriginKey);
                if (loadedVersionContainer != null)
                {
                    return loadedVersionContainer;
                }
            }

            // After a cache miss, only true version entities go on to traverse relations.
            if (!type.IsVersionEntity(entity))
            {
                return null;
            }

            IItem versionContainer = null;
            if (entity is IDiagram diagram)
            {
                // Diagrams reach their container through linked items; items reach it through the
                // container relation.
                versionContainer = diagram.GetLinkedItems()
                    .SingleOrDefault(i => type.IsVersionContainer(i), diagram.Storage);
            }
            else if (entity is IItem item)
            {
                versionContainer = item.GetConnectedItems(type.VersionContainerType,
                        ContainerRelationType)
                    .SingleOrDefault(item.Storage);
            }

            if (versionContainer != null)
            {
                entity.SetAttributeValue("application/x-attribute.release-cycle.version-container-originkey", versionContainer.OriginKey);
            }

            return versionContainer;
        }

        /// <summary>
        /// Primary keys of connected version containers are cached in the item's custom data.
        /// Because the Select is lazy, the keys are reloaded on each enumeration, and keys that no
        /// longer load are dropped. If nothing loads, the cache entry is removed, so the next call
        /// traverses the relations again instead of reusing an empty result.
        /// </summary>
        private IEnumerable<IItem> GetVersionContainersFromElementContainer(IItem item, ReleaseCycleElementType type)
        {
            // The local function runs only when the custom data has no entry under this key yet.
            IEnumerable<IPrimaryKey> getter()
            {
                return item.GetConnectedItems(type.VersionContainerType, ContainerRelationType)
                    .Select(i => i.PrimaryKey);
            }

            IEnumerable<IItem> versionContainers = ((IEnumerable<IPrimaryKey>)item
                .GetOrAddCustomData("GetVersionContainersFromElementContainer", k => getter()))
                .Select(k => k.Load() as IItem)
                .ExcludeNullValues();

            if (versionContainers.IsEmpty())
            {
                item.RemoveCustomData("GetVersionContainersFromElementContainer");
            }

            return versionContainers;
        }

        /// <summary>
        /// Uses the same key cache as the element-container variant, but only diagrams yield a
        /// container. Other entities cache an empty key array, and an empty result is not evicted.
        /// </summary>
        private IEnumerable<IItem> GetVersionContainersFromVersionEntity(IEntity entity, ReleaseCycleElementType type)
        {
            IEnumerable<IPrimaryKey> getter()
            {
                if (entity is IDiagram d)
                    return d.GetLinkedItems()
                        .SingleOrDefault(i => type.IsVersionContainer(i), d.Storage)
                        .YieldThis()
                        .Select(container => container.PrimaryKey);
                return new IPrimaryKey[] { };
            }

            return ((IEnumerable<IPrimaryKey>)entity
                .GetOrAddCustomData("GetVersionContainersFromVersionEntity", k => getter()))
                .Select(k => k.Load() as IItem)
                .ExcludeNullValues();
        }

        /// <summary>
        /// string.Equals on two strings is ordinal and case-sensitive, so only the exact event and
        /// state codes match here and below.
        /// </summary>
        private bool HasElementChanged(string eventItemType)
        {
            return string.Equals(eventItemType, "OTX_EV_MODIFIED");
        }

        private bool HasElementStateChanged(string eventItemType)
        {
            return string.Equals(eventItemType, "OTX_EV_STATE_CHANGED");
        }

        private bool IsElementReleased(string state)
        {
            return string.Equals(state, "AVT_RELEASED");
        }

        private bool IsElementValid(string state)
        {
            return string.Equals(state, "AVTX_IN_EFFECT");
        }

        /// <summary>
        /// Hidden when the diagram's entity is under release management and in none of its type's
        /// viewer states, or under visibility management and not in the show state. Since
        /// &amp;&amp; binds tighter than ||, these are two independent conditions. The entity is
        /// the association diagram's entity when available, otherwise the diagram itself.
        /// </summary>
        private bool IsVisibleInViewerModeForDiagram(ProxyBase proxy)
        {
            if (proxy == null)
            {
                throw new System.ArgumentNullException(nameof(proxy));
            }

            var diagram = proxy.DefiningShape?.Diagram ?? proxy.HierarchicalShape?.Diagram;

            if (!diagram.TryGetEntityFromAssociationDiagram(out IEntity entity))
            {
                entity = diagram as IEntity;
            }

            // A diagram without an entity counts as visible.
            if (entity != null)
            {
                var type = GetReleaseCycleElementType(entity);
                if (type != null && IsUnderReleaseManagement(entity) && !IsInStates(entity, type.ViewerStates.ToArray()) ||
                    IsUnderVisibilityManagement(entity) && !IsInState(entity, StateShow))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Validates the token and forwards its role and user to the overload below.
        /// </summary>
        private bool IsVisibleInViewerModeIfUnderReleaseManagement(ContextToken token, ProxyBase proxy)
        {
            if (token == null)
            {
                throw new System.ArgumentNullException(nameof(token));
            }

            if (proxy == null)
            {
                throw new System.ArgumentNullException(nameof(proxy));
            }

            return IsVisibleInViewerModeIfUnderReleaseManagement(token.Role, token.User, proxy);
        }

        /// <summary>
        /// Non-release-cycle elements are visible only when released. Variant types are judged by
        /// the latest version for containers, or by their own state otherwise. Versioned element
        /// containers are visible when any version qualifies. Release-cycle types with neither
        /// variants nor versions return false.
        /// </summary>
        private bool IsVisibleInViewerModeIfUnderReleaseManagement(Role role, IUser user, ProxyBase proxy)
        {
            if (proxy == null)
            {
                throw new System.ArgumentNullException(nameof(proxy));
            }

            var entity = proxy.PrimaryEntity;
            var type = GetReleaseCycleElementType(entity);

            if (type == null)
            {
                return IsInState(entity, StateReleased);
            }

            // For a Viewer, an in-review element is decided only by reviewer membership, and
            // viewer states are not considered. Other roles fall through to the checks below.
            if (IsInState(entity, StateInReview) && role == Role.Viewer)
            {
                var reviewers = RelatedEntitiesContext
                    .GetOriginKeys(entity, AttributeReviewer).ToHashSet();
                return reviewers.Contains(user.OriginKey);
            }

            var viewerStates = type.ViewerStates.ToArray();

            if (type.SupportsVariants)
            {
                if (type.IsElementContainer(entity) || type.IsVersionContainer(entity))
                {
                    // For containers, the state of the resolved latest version decides, and no
                    // latest version means hidden.
                    var latestVersion = GetLastVersionEntity(entity, role, user, LastVersionStrategy.DetectFromRole, false);

                    if (latestVersion == null)
                    {
                        return false;
                    }

                    return IsInStates(latestVersion, viewerStates);
                }

                return IsInStates(entity, viewerStates);
            }

            if (type.SupportsVersions)
            {
                var viewerStateList = type.ViewerStates;

                if (type.IsElementContainer(entity))
                {
                    // For structure nodes the state filter is skipped, so any existing version
                    // makes the container visible.
                    var versions = GetVersionEntities(entity, role, user)
                        .Where(v => (proxy.IsStructureNode || IsInStates(v, viewerStateList.ToArray())));
                    if (versions == null)
                    {
                        return false;
                    }

                    return versions.IsNotEmpty();
                }

                return IsInStates(entity, viewerStateList.ToArray());
            }

            return false;
        }

        private void ReplaceCoronaObjects(Dictionary<IShape, IItem> replacements)
        {
            foreach (var replacement in replacements)
            {
                var originalShape = replacement.Key;
                var referenceShape = replacement.Value;

                foreach (var sourceShape in originalShape.GetSourceShapes())
                {
                    sourceShape.Item.RemoveTargetItem(originalShape.Item);
                    sourceShape.Item.AddTargetItem(referenceShape);
                }

                foreach (var targetShape in originalShape.GetTargetShapes())
                {
                    targetShape.Item.RemoveSourceItem(originalShape.Item);
                    targetShape.Item.AddSourceItem(referenceShape);
                }

                originalShape.Item = referenceShape;
            }
        }

        /// <summary>
        /// Nothing is sent without a service-bus service, for states other than released or in
        /// effect, or without a company id. A state-change event maps to the released or valid mode
        /// by state, a modified event maps to the updated mode, and other events send nothing. For
        /// example, OTX_EV_MODIFIED with AVT_RELEASED sends _elementUpdated.
        /// </summary>
        private void SendServiceBusMessage(IEntity entity, string eventItemType, ReleaseCycleElementType type, string state, Dictionary<string, object> applicationProperties = null)
        {
            if (_releaseCycleServiceBusService == null)
            {
                return;
            }

            if (!IsElementReleased(state) && !IsElementValid(state))
            {
                return;
            }

            if (string.IsNullOrWhiteSpace(Context.CompanyId))
            {
                LoggingUtility.LogInformation(Context.EventLog, 0,
                    $"Cannot send message for to service bus because the company id is not configured for the current storage (OriginKey: {entity.OriginKey}, State: {state}, Tenant: {Context.EvvitorWebAppUrl})");
                return;
            }

            string mode;
            if (HasElementStateChanged(eventItemType) && IsElementReleased(state))
            {
                mode = _elementReleased;
            }
            else if (HasElementStateChanged(eventItemType) && IsElementValid(state))
            {
                mode = _elementValid;
            }
            else if (HasElementChanged(eventItemType))
            {
                mode = _elementUpdated;
            }
            else
            {
                return;
            }

            // The payload carries the type key, the element container's origin key (null when
            // there is none) and the entity's origin key.
            var messageBody = CreateReleaseCyclePayload(type.Key, GetElementContainer(entity)?.OriginKey, entity.OriginKey);

            // Company id plus context key, so messages from the same company and storage share one
            // partition id.
            var partitionId = $"{Context.CompanyId}/{Context.Key}";
            _releaseCycleServiceBusService.SendMessage(messageBody, mode, partitionId, applicationProperties);
        }

        /// <summary>
        /// Returns true when the last workflow history entry already records the same state, read
        /// from AT_ID with the invariant culture, and the same event type. Without history it
        /// always returns false.
        /// </summary>
        private bool SkipEventCreation(IEntity entity, string state, string eventItemType)
        {
            var lastWorkflowHistoryEntryItem = GetLastWorkflowHistoryEntry(entity)?.Item;
            if (lastWorkflowHistoryEntryItem == null)
            {
                return false;
            }

            var historyState = lastWorkflowHistoryEntryItem.GetAttributeValue<string>("AT_ID", CultureInfo.InvariantCulture);

            if (historyState == state && eventItemType == lastWorkflowHistoryEntryItem.Type)
            {
                return true;
            }

            return false;
        }


        /// <summary>
        /// False for a null entity or one that is not a release-cycle element.
        /// </summary>
        private bool SupportsVariants(IEntity entity)
        {
            if (entity == null)
            {
                return false;
            }

            var type = GetReleaseCycleElementType(entity);
            if (type == null)
            {
                return false;
            }

            return type.SupportsVariants;
        }

        /// <summary>
        /// Localized variants are left alone. If only the variant has an association diagram, it is
        /// cleared and deleted. If only the master has one, it is copied to the variant. If both
        /// exist, the local corona is updated from the linked object's shapes.
        /// </summary>
        private void UpdateAssociationDiagram(ProxyBase variantProxy, ProxyBase masterProxy, IStorage storage, OperationDataResult<bool> simulation)
        {
            if (IsElementLocalized(variantProxy))
            {
                return;
            }

            // A non-null simulation turns the first two cases into a report of the change, without
            // deleting or copying.
            var swim = simulation != null;

            var soSource = masterProxy.AssociationDiagram;
            var soTarget = variantProxy.AssociationDiagram;
            if (soSource == null)
            {
                if (soTarget != null)
                {
                    if (swim)
                    {
                        simulation.SetData(true);
                        simulation.AppendFormat(Resources.Info_UpdateVariant_ChangedCorona,
                            variantProxy.PrimaryEntity.GetDisplayName());
                        simulation.SetType(OperationResultType.Success);
                    }
                    else
                    {
                        soTarget.ClearDiagram(false, true);
                        storage.Delete(soTarget.PrimaryKey);
                    }
                }
            }
            else if (soTarget == null)
            {
                if (swim)
                {
                    simulation.SetData(true);
                    simulation.AppendFormat(Resources.Info_UpdateVariant_ChangedCorona,
                        variantProxy.PrimaryEntity.GetDisplayName());
                    simulation.SetType(OperationResultType.Success);
                }
                else
                {
                    // Each side's linked object is the primary entity when it is an item,
                    // otherwise its diagram's linked object item. The pair is passed to the copy
                    // only when both sides resolve.
                    var linkedObjectItems = new System.Tuple<IItem, IItem>(
                        masterProxy.PrimaryEntity as IItem ?? (masterProxy.PrimaryEntity as IDiagram).GetLinkedObjectItem(),
                        variantProxy.PrimaryEntity as IItem ?? (variantProxy.PrimaryEntity as IDiagram).GetLinkedObjectItem());
                    var copiedDiagram = storage.CopyAssociationDiagram(storage, soSource, variantProxy.EventLog,
                        linkedObjectItems.Item1 != null && linkedObjectItems.Item2 != null ? linkedObjectItems : null);
                    // The copied diagram is tagged with the variant's origin key.
                    copiedDiagram?.SetAttributeValue("application/x-attribute.originkey", variantProxy.PrimaryEntity.OriginKey);
                }
            }
            else
            {
                var shapeMaster = soSource.GetShapesOf(soSource.GetLinkedObjectItem()).FirstOrDefault();
                var shapeVariant = soTarget.GetShapesOf(soTarget.GetLinkedObjectItem()).FirstOrDefault();

                // If the variant diagram has no shape for its linked object, nothing is updated;
                // the simulation is passed through to UpdateLocalCorona.
                if (shapeVariant != null)
                {
                    UpdateLocalCorona(simulation, shapeVariant, shapeMaster);
                }
            }
        }
    }
}
