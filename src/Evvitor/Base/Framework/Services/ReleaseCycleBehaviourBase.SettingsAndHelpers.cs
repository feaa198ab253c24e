/*
 * Part of the release-cycle behaviour that loads its configurable attribute, relation and state
 * keys and provides helpers for versioned entities. InitializeBaseSettings must run first, because
 * the other methods read the keys it stores, such as StateInProcess, ContainerRelationType and
 * VersionContainerTypes. The helpers find a version's element container, walk items, shapes and
 * diagrams to reach a version entity, pick released, in-process or expired versions, and write the
 * resulting origin keys back onto containers. They also gather every entity that must go when an
 * element, version container or version is deleted. Finally they either merge repeated edits by
 * one user into the last workflow history entry or append a new one.
 */
namespace Evvitor.Base.Framework.Services {
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using Evvitor.Base.Framework.BusinessObjects;
    using Evvitor.Base.Framework.Configuration;
    using Evvitor.Base.Framework.Exceptions;
    using Evvitor.Base.Framework.FrameworkServices.BusinessObjects;
    using Evvitor.Base.Framework.FrameworkServices.Configuration;
    using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
    using Evvitor.Base.Framework.FrameworkServices.Services;
    using Evvitor.Base.Framework.FrameworkServices.Storage;
    using Evvitor.Base.Framework.FrameworkServices.Storage.ApplicationLayer;
    using Evvitor.Base.Framework.FrameworkServices.Utilities;
    using Evvitor.Base.Framework.Method;
    using Evvitor.Base.Framework.Services.AzureServiceBus;
    using Evvitor.Base.Framework.Services.ContextService;
    using Evvitor.Base.Framework.Storage;
    using DomainUtility = Evvitor.Base.Framework.FrameworkServices.Utilities.CommonUtility;
    public abstract partial class ReleaseCycleBehaviourBase : BehaviourBase
 {
        #region internal methods

        /// <summary>
        /// Fills each attribute of the entity whose value generator is a
        /// ComputedDefaultDateValueGenerator with that generator's current Value. It does nothing
        /// when the entity, the context method or the attribute list is missing.
        /// </summary>
        internal void UpdateComputedDefaultDateValues(IEntity entity)
        {
            if (entity == null)
            {
                return;
            }
            IMethod method = Context?.Method;
            if (method == null)
            {
                return;
            }
            // The method decides which attribute types apply to the entity. Only date attributes
            // that are computed by default are kept, and all other generators leave their
            // attributes untouched.
            var attributeTypesAndRefs = MethodHelper
                .GetAttributeTypesAndRefs(method, entity)?
                .Where((t) => t.Item1.ValueGenerator is ComputedDefaultDateValueGenerator);
            if (attributeTypesAndRefs == null)
            {
                return;
            }
            foreach (var attr in attributeTypesAndRefs)
            {
                // The setter delegate ignores its argument and returns the generator's stored
                // Value. So every matching attribute takes whatever value that generator holds at
                // the time of the call.
                StorageUtility.SetAttributeValue(entity, attr.Item1.Key, (ci) =>
                {
                    return ((ComputedDefaultDateValueGenerator)attr.Item1.ValueGenerator).Value;
                });
            }
        }

        /// <summary>
        /// Records three origin keys on the entity's container: the released version, the last
        /// in-process (or last) version, and the released version with a fallback to the in-process
        /// one. It stops silently if there is no user service, no release-cycle type, no version
        /// support or no container.
        /// </summary>
        internal void UpdateLatestVersionAttributes(IEntity entity)
        {
            IUserService userService = ServiceLocator.Current.GetService<IUserService>();
            if (userService == null)
            {
                return;
            }

            var type = GetReleaseCycleElementType(entity);
            if (type == null)
            {
                return;
            }
            if (!type.SupportsVersions)
            {
                return;
            }

            // The version container is preferred. For types without one, the element container
            // takes the values instead.
            IItem container = GetVersionContainer(entity) ?? GetElementContainer(entity);
            if (container == null)
            {
                return;
            }

            var user = userService.CurrentUserEntity;
            // Versions are read with Viewer rights for the current user, so the keys only reflect
            // versions that this user may view.
            var versionEntities = GetVersionEntities(container, Role.Viewer, user, null, false);
            IEntity released = null;
            IEntity lastInProcessOrReleased = null;
            // ViewerStates are tried in order, and the first state with any match wins, taking the
            // last matching version. Example: with states [Released, InEffect] and versions v1
            // Released, v2 InEffect, v3 InProcess, released is v1, because Released is checked
            // first even though v2 comes later.
            foreach (var state in type.ViewerStates)
            {
                released = versionEntities
                    .LastOrDefault((e) => StorageUtility.MatchEntityAttributeValues(e, type.StateAttribute, state));
                if (released != null)
                {
                    break;
                }
            }
            // Takes the last in-process version. If there is none, it takes the last version of
            // any state. In the example above this gives v3, and with no in-process version it
            // would give v2.
            lastInProcessOrReleased = versionEntities.LastOrDefault((e) => StorageUtility.MatchEntityAttributeValues(e, type.StateAttribute, StateInProcess))
                ?? versionEntities.LastOrDefault();

            StorageUtility.SetAttributeValue(container, "application/x-attribute.release-cycle.version-originkey-released", released?.OriginKey);
            StorageUtility.SetAttributeValue(container, "application/x-attribute.release-cycle.version-originkey-last-in-process-or-released", lastInProcessOrReleased?.OriginKey);
            // The combined key prefers the released version. Example: released v1 and in-process
            // v3 give v1's key, while no released version gives v3's key.
            StorageUtility.SetAttributeValue(container, "application/x-attribute.release-cycle.version-originkey-released-or-last-in-process", released?.OriginKey ?? lastInProcessOrReleased?.OriginKey);
            // For the master variant, the same three keys are also copied to the element
            // container. This lets the element as a whole point at the master's versions.
            if (type.SupportsVariants && IsOfMasterVariant(entity))
            {
                container = GetElementContainer(entity);
                if (container != null)
                {
                    StorageUtility.SetAttributeValue(container, "application/x-attribute.release-cycle.version-originkey-released", released?.OriginKey);
                    StorageUtility.SetAttributeValue(container, "application/x-attribute.release-cycle.version-originkey-last-in-process-or-released", lastInProcessOrReleased?.OriginKey);
                    StorageUtility.SetAttributeValue(container, "application/x-attribute.release-cycle.version-originkey-released-or-last-in-process", released?.OriginKey ?? lastInProcessOrReleased?.OriginKey);
                }
            }
        }

        #endregion
        #region protected methods
        /// <summary>
        /// Stores the settings and resolves every configurable key. Each key comes from the
        /// settings when present and falls back to a fixed default otherwise. A null settings
        /// object changes nothing, so any earlier values stay in place.
        /// </summary>
        protected void InitializeBaseSettings(ReleaseCycleBehaviourSetting settings)
        {
            if (settings == null)
            {
                return;
            }
            _settings = settings;
            // Every lookup below follows the same pattern. For example, if "ReleasedByAttribute"
            // is missing, AttributeReleasedBy becomes "AT_REL_BY"; if it is present, its Value is
            // used as it stands.
            if (!settings.TryGetValue("ReleasedByAttribute", out var keyValueSettingValue))
            {
                AttributeReleasedBy = "AT_REL_BY";
            }
            else
            {
                AttributeReleasedBy = keyValueSettingValue.Value;
            }
            if (!settings.TryGetValue("ReleasedOnAttribute", out keyValueSettingValue))
            {
                AttributeReleasedOn = "ATX_REL_ON";
            }
            else
            {
                AttributeReleasedOn = keyValueSettingValue.Value;
            }
            if (!settings.TryGetValue("ValidFromAttribute", out keyValueSettingValue))
            {
                AttributeValidFrom = "AT_VALID_FROM";
            }
            else
            {
                AttributeValidFrom = keyValueSettingValue.Value;
            }
            if (!settings.TryGetValue("ValidUntilAttribute", out keyValueSettingValue))
            {
                AttributeValidUntil = "AT_VALID_UNTIL";
            }
            else
            {
                AttributeValidUntil = keyValueSettingValue.Value;
            }
            if (!settings.TryGetValue("MajorVersionAttribute", out keyValueSettingValue))
            {
                AttributeMajorVersion = "AT_MAJOR_VERSION";
            }
            else
            {
                AttributeMajorVersion = keyValueSettingValue.Value;
            }
            if (!settings.TryGetValue("MinorVersionAttribute", out keyValueSettingValue))
            {
                AttributeMinorVersion = "AT_MINOR_VERSION";
            }
            else
            {
                AttributeMinorVersion = keyValueSettingValue.Value;
            }
            // These relation type keys drive container navigation elsewhere in this class.
            // ContainerRelationType, for example, is used in FindVersionEntity and
            // GetElementContainerFromVersionEntity.
            if (!settings.TryGetValue("ContainerRelationType", out keyValueSettingValue))
            {
                ContainerRelationType = "CTX_CONTAINS";
            }
            else
            {
                ContainerRelationType = keyValueSettingValue.Value;
            }
            if (!settings.TryGetValue("ElementContainerToElementContainerRelationType", out keyValueSettingValue))
            {
                ElementContainerToElementContainerRelationType = "CTX_HAS_ELEMENTCONTAINER";
            }
            else
            {
                ElementContainerToElementContainerRelationType = keyValueSettingValue.Value;
            }
            if (!settings.TryGetValue("ElementContainerToVersionContainerRelationType", out keyValueSettingValue))
            {
                ElementContainerToVersionContainerRelationType = "CTX_HAS_VERSIONCONTAINER";
            }
            else
            {
                ElementContainerToVersionContainerRelationType = keyValueSettingValue.Value;
            }
            if (!settings.TryGetValue("StateExpired", out keyValueSettingValue))
            {
                StateExpired = "AVTX_EXPIRED";
            }
            else
            {
                StateExpired = keyValueSettingValue.Value;
            }
            // StateInProcess is the state matched in UpdateLatestVersionAttributes when it picks
            // the last in-process version.
            if (!settings.TryGetValue("StateInProcess", out keyValueSettingValue))
            {
                StateInProcess = "AVT_IN_PROC";
            }
            else
            {
                StateInProcess = keyValueSettingValue.Value;
            }
            if (!settings.TryGetValue("StateInReview", out keyValueSettingValue))
            {
                StateInReview = "AVTX_IN_REVIEW";
            }
            else
            {
                StateInReview = keyValueSettingValue.Value;
            }
            if (!settings.TryGetValue("StateReleased", out keyValueSettingValue))
            {
                StateReleased = "AVT_RELEASED";
            }
            else
            {
                StateReleased = keyValueSettingValue.Value;
            }
            if (!settings.TryGetValue("StateInEffect", out keyValueSettingValue))
            {
                StateInEffect = "AVTX_IN_EFFECT";
            }
            else
            {
                StateInEffect = keyValueSettingValue.Value;
            }
            if (!settings.TryGetValue("StateHide", out keyValueSettingValue))
            {
                StateHide = "AVTX_HIDE";
            }
            else
            {
                StateHide = keyValueSettingValue.Value;
            }
            if (!settings.TryGetValue("StateShow", out keyValueSettingValue))
            {
                StateShow = "AVTX_SHOW";
            }
            else
            {
                StateShow = keyValueSettingValue.Value;
            }
            // Collects the version container type of each configured type into a set, so types
            // that share a container type appear only once.
            VersionContainerTypes = settings.Types.Values.Select((type) => type.VersionContainerType).ToHashSet();
            if (!settings.TryGetValue("OwnerAttribute", out keyValueSettingValue))
            {
                AttributeProcessOwner = "AT_PERS_RESP";
            }
            else
            {
                AttributeProcessOwner = keyValueSettingValue.Value;
            }
            if (!settings.TryGetValue("ReviewerAttribute", out keyValueSettingValue))
            {
                AttributeReviewer = "ATX_REVIEWER";
            }
            else
            {
                AttributeReviewer = keyValueSettingValue.Value;
            }
        }

        /// <summary>
        /// Appends an event to the release workflow history.
        /// </summary>
        /// <param name="token">Token object of the current operation.</param>
        /// <param name="entity">The entity that is involved in the append operation.</param>
        /// <param name="eventItemType">The event item type that shall be used for the appended
        /// workflow history entry.</param>
        /// <param name="attributeValueSetter">Delegate that is used to set additional
        /// attribute values of the history element.</param>
        /// <param name="timeDifference">Time span which will be used to check the existance of
        /// a workflow event. If a workflow event exists, its attribute values will be updated
        ///  by the given attributeValueSetter instead of creating a new one.</param>
        /// <exception cref="ParameterException">Thrown when the token is not a valid
        /// <see cref="ContextToken"/> object, when the release cycle diagram for the given
        /// entity could not be created or <paramref name="timeDifference"/> is equal to the
        /// default value.</exception>
        private void AppendToWorkflowHistoryByUserAndTimeInterval(ContextToken token, IEntity entity, string eventItemType, Action<IEntity> attributeValueSetter,
            TimeSpan timeDifference)
        {
            // Checks run in this order, and each failure throws a ParameterException that names
            // the entity's origin key: token, then diagram, then entity type, then release-cycle
            // type, then state attribute, then a zero time span. The state attribute value itself
            // is not used further in this method.
            if (token == null)
            {
                throw new ParameterException(nameof(token), nameof(AppendToWorkflowHistoryByUserAndTimeInterval));
            }
            if (!entity.TryGetOrCreateReleaseCycleDiagram(out var releaseCycleDiagram))
            {
                throw new ParameterException(nameof(entity), $"Release cycle diagram could not be found or created for entity {entity.TryGet((d) => d.OriginKey, "<NULL>")}.");
            }
            if (!MethodHelper.TryFindEntityType(Context.Method, entity?.Type, out var type))
            {
                throw new ParameterException(nameof(entity), $"Invalid entity type for entity {entity.TryGet((d) => d.OriginKey, "<NULL>")}.");
            }
            if (!TryGetReleaseCycleElementType(type.Name, out var releaseCycleElementType))
            {
                throw new ParameterException(nameof(entity), $"Invalid release element cycle type for entity {entity.TryGet((d) => d.OriginKey, "<NULL>")}.");
            }
            if (!type.AttributeTypes.TryGetValue(releaseCycleElementType.StateAttribute, out var stateAttribute))
            {
                throw new ParameterException(nameof(entity), $"No State attribute for entity {entity.TryGet((d) => d.OriginKey, "<NULL>")}.");
            }
            if (timeDifference == default)
            {
                throw new ParameterException(nameof(timeDifference), nameof(AppendToWorkflowHistoryByUserAndTimeInterval));
            }
            // Merges with the last history entry when that entry is a recent modification by the
            // same user. Otherwise a new entry of eventItemType is appended.
            var lastEntry = GetExistingWorkflowHistoryShapeByUserAndTimeInterval(token, releaseCycleDiagram, timeDifference);

            if (lastEntry == null)
            {
                AppendToWorkflowHistory(entity, eventItemType, attributeValueSetter, false);
            }
            else
            {
                // Reuses the existing entry and only runs the setter on it, so repeated edits
                // within the interval leave a single history entry.
                releaseCycleDiagram.UpdateReleaseCycleDiagramEvent(attributeValueSetter, lastEntry);
            }
        }

        /// <summary>
        /// Checks the given <see cref="ProxyBase"/> object if the contained entity is under
        /// version management and its state is expired.
        /// </summary>
        /// <param name="proxy">An object derived from <see cref="ProxyBase"/> class, which
        /// acts as a proxy for the contained entity.</param>
        /// <param name="user">The user entity.</param>
        /// <param name="versionEntity">Output parameter holding the found entity under version
        /// management.</param>
        /// <returns>True if the given proxy contains an entity under version management and its
        /// state is expired</returns>
        private bool CheckProxyForObsolete(ProxyBase proxy, IUser user, out IEntity versionEntity)
        {
            // The out value is reset first, so it is null whenever false is returned because the
            // proxy is not under version management.
            versionEntity = null;
            if (!proxy.IsUnderVersionManagement)
            {
                return false;
            }
            // For a container, the last version is looked up with Editor rights and the
            // DetectFromRole strategy. For any other entity, the primary entity itself is treated
            // as the version.
            versionEntity = IsContainer(proxy.PrimaryEntity) ?
                    GetLastVersionEntity(proxy.PrimaryEntity, Role.Editor, user, true, LastVersionStrategy.DetectFromRole, false) :
                    proxy.PrimaryEntity;
            return IsInStateExpired(versionEntity);
        }

        /// <summary>
        /// Walks the related contexts shown in the detail view and collects the versions of related
        /// entities that are in the expired state. Each is stored as a tuple of entity type, entity
        /// and naming attribute name. Read-only contexts are skipped unless they are always
        /// editable.
        /// </summary>
        private void CheckRelationsForObsoleteContainers(HashSet<Tuple<IEntityType, IEntity, string>> obsoleteContainers,
            int maxResults, ProxyBase proxy, ContextToken detailToken, IUser user)
        {
            var relatedContexts = detailToken
                .FacetView
                .DataSource
                .GetProperties(detailToken)
                .Select((x) => x.GroupItem)
                .OfType<RelatedContextBase>();
            foreach (var ctx in relatedContexts)
            {
                if (ctx.IsAlwaysEditable || !ctx.IsReadOnly(detailToken, proxy))
                {
                    var proxies = ctx.Get(detailToken, proxy);
                    foreach (var p in proxies)
                    {
                        if (CheckProxyForObsolete(p, user, out var e))
                        {
                            var type = MethodHelper.FindEntityType(Context.Method, e.Type);
                            // The set works through tuple value equality, so the same type, entity
                            // and name pair is kept only once.
                            obsoleteContainers.Add(Tuple.Create(type, e, type?.GetNamingAttributeType()?.Name));
                        }
                        // The limit is checked after each proxy, so the search stops as soon as
                        // maxResults entries exist. Example: with maxResults 5, the fifth distinct
                        // hit ends the whole walk, including the outer loop.
                        if (obsoleteContainers.Count >= maxResults)
                        {
                            return;
                        }
                    }
                }
            }
        }

        private ReleaseCyclePayload CreateReleaseCyclePayload(string typeKey,
            string containerId, string versionId) => new ReleaseCyclePayload()
            {
                Type = typeKey,
                VersionId = versionId,
                ContainerId = containerId
            };

        /// <summary>
        /// Depth-first search for the first entity that its release-cycle type calls a version
        /// entity. The visited set of primary keys stops cycles and repeated visits, and a node is
        /// marked before its neighbours are explored.
        /// </summary>
        private IEntity FindVersionEntity(IEntity entity, HashSet<IPrimaryKey> visited)
        {
            if (entity == null || visited.Contains(entity.PrimaryKey))
            {
                return null;
            }

            visited.Add(entity.PrimaryKey);
            var type = GetReleaseCycleElementType(entity);
            // Only entities without a release-cycle type are traversed. An entity that has a type
            // but is not a version, such as a container, ends its branch with null.
            if (type == null)
            {
                switch (entity)
                {
                    case IItem item:
                        {
                            // An item's structure-building, non-interface shapes are searched
                            // first. Because the query is lazy, the search stops at the first
                            // shape that leads to a version, and later shapes are not visited.
                            var diagram = item.GetShapes()
                                 .Where((s) => !visited.Contains(s.PrimaryKey)
                                     && s.IsStructureBuilding()
                                     && !s.IsInterfaceShape())
                                 .Select((s) => FindVersionEntity(s, visited))
                                 .ExcludeNullValues()
                                 .FirstOrDefault();
                            if (diagram != null)
                            {
                                return diagram;
                            }
                            // If no shape leads to a version, the search continues through the
                            // items connected by ContainerRelationType. The visited filter is
                            // checked lazily, so items reached by earlier branches are skipped.
                            return StorageUtility.GetConnectedItems(item, null, ContainerRelationType)
                                 .Where((i) => !visited.Contains(i.PrimaryKey))
                                 .Select((i) => FindVersionEntity(i, visited))
                                 .ExcludeNullValues()
                                 .FirstOrDefault();
                        }
                    // A diagram is searched through its linked items, and the first one that leads
                    // to a version wins.
                    case IDiagram diagram:
                        {
                            return diagram.GetLinkedItems()
                                    .Select((i) => FindVersionEntity(i, visited))
                                    .ExcludeNullValues()
                                    .FirstOrDefault();
                        }
                    case IShape shape:
                        {
                            // A shape delegates to the diagram it belongs to.
                            return FindVersionEntity(shape.Diagram);
                        }
                    default:
                        return null;
                }
            }
            if (type.IsVersionEntity(entity))
            {
                return entity;
            }
            return null;
        }

        /// <summary>
        /// Searches the given <see cref="ProxyBase"/> for delete more entries and returns
        /// them as an enumeration.
        /// </summary>
        /// <param name="proxy">The proxy object which will be checked for delete more
        /// entries.</param>
        /// <returns>Enumeration of entries which are delete more entries.</returns>
        private IEnumerable<IEntity> GetDeletableReleaseCycleElementTypeEntitiesForElementContainer(ProxyBase proxy)
        {
            if (proxy == null)
            {
                return Enumerable.Empty<IEntity>();
            }
            // The entity set grows in layers: the proxy's own entities, then the element
            // container, then everything for each version container, then everything for each
            // direct version.
            var type = GetReleaseCycleElementType(proxy.PrimaryEntity);
            var elementContainer = GetElementContainer(proxy.PrimaryEntity);
            var result = new HashSet<IEntity>
            {
                proxy.PrimaryEntity
            };
            result.UnionWith(proxy.SecondaryEntities);
            result.Add(elementContainer);
            foreach (var versionContainer in GetVersionContainers(elementContainer)
                .Select((e) => ProxyBase.Get(Context, e)))
            {
                result.UnionWith(GetDeletableReleaseCycleElementTypeEntitiesForVersionContainer(versionContainer));
            }
            foreach (var elementVersion in GetSubjacentVersionEntities(elementContainer)
                .Select((e) => ProxyBase.Get(Context, e)))
            {
                result.UnionWith(GetDeletableReleaseCycleElementTypeEntitiesForVersion(elementVersion));
            }
            // The ToList snapshot is required. It adds the linked entities of the current set
            // without changing the HashSet while it is being enumerated, which would throw. Only
            // one level of links is added, and tags are left out.
            result.UnionWith(result
                .SelectMany((e) => e.GetLinkedEntities().Where((le) => !(le as IItem).IsTag()))
                .ToList());
            // Null entries, such as a missing element container added above, are removed before
            // the result is returned.
            return result.ExcludeNullValues();
        }

        private IEnumerable<IEntity> GetDeletableReleaseCycleElementTypeEntitiesForVersion(ProxyBase proxy)
        {
            if (proxy == null)
            {
                return Enumerable.Empty<IEntity>();
            }
            var result = new HashSet<IEntity>
            {
                proxy.PrimaryEntity
            };
            result.UnionWith(proxy.SecondaryEntities);
            // Items mapped to the version bring in their source and target items as well.
            foreach (var mapped in proxy.GetMappedEntities<IItem>())
            {
                result.UnionWith(mapped.GetSourceItems());
                result.UnionWith(mapped.GetTargetItems());
            }
            // Linked element containers and version containers are left out, so deleting one
            // version never pulls in the containers it belongs to. Tags are left out too.
            result.UnionWith(result
                .SelectMany((e) => e.GetLinkedEntities().Where((le) => !IsElementContainer(le)
                    && !IsVersionContainer(le) && !(le as IItem).IsTag()))
                .ToList());
            return result.ExcludeNullValues();
        }

        private IEnumerable<IEntity> GetDeletableReleaseCycleElementTypeEntitiesForVersionContainer(ProxyBase proxy)
        {
            if (proxy == null)
            {
                return Enumerable.Empty<IEntity>();
            }
            // The version container is resolved from the primary entity, and its items reached
            // through ContainerRelationType, its targets and all its sources join the set.
            var versionContainer = GetVersionContainer(proxy.PrimaryEntity);
            var result = new HashSet<IEntity>
            {
                proxy.PrimaryEntity
            };
            result.UnionWith(proxy.SecondaryEntities);
            result.Add(versionContainer);
            result.UnionWith(versionContainer.GetSourceItems(ContainerRelationType));
            result.UnionWith(versionContainer.GetTargetItems());
            result.UnionWith(versionContainer.GetSourceItems());
            // Unlike the version-level case, linked version containers are allowed here and only
            // element containers and tags are left out. This expansion runs before the subjacent
            // versions are added, so those versions are expanded by their own call.
            result.UnionWith(result
                .SelectMany((e) => e.GetLinkedEntities().Where((le) => !IsElementContainer(le)
                    && !(le as IItem).IsTag()))
                .ToList());
            foreach (var subjacentVersion in GetSubjacentVersionEntities(versionContainer)
                .Select((e) => ProxyBase.Get(Context, e)))
            {
                result.UnionWith(GetDeletableReleaseCycleElementTypeEntitiesForVersion(subjacentVersion));
            }
            return result.ExcludeNullValues();
        }

        /// <summary>
        /// Resolves the element container that owns a version entity. With variants it goes through
        /// the version container. Otherwise it uses a diagram's linked items or an item's source
        /// items, and any other entity gives null.
        /// </summary>
        private IItem GetElementContainerFromVersionEntity(IEntity entity, ReleaseCycleElementType type)
        {
            IItem elementContainer = null;
            if (type.SupportsVariants)
            {
                var versionContainer = GetVersionContainer(entity);
                elementContainer = GetElementContainer(versionContainer);
            }
            else
            {
                switch (entity)
                {
                    case IDiagram diagram:
                        elementContainer = ApplicationLayerStorageUtility.SingleOrDefault(diagram.GetLinkedItems(), (i) => type.IsElementContainer(i), diagram.Storage);
                        break;
                    case IItem item:
                        // Sources are reduced to distinct origin keys first, so several copies of
                        // one container with the same origin count as a single candidate.
                        elementContainer = ApplicationLayerStorageUtility.SingleOrDefault(
                            StorageUtility.GetConnectedSourceItems(item, type.ElementContainerType, ContainerRelationType)
                                .DistinctBy((i) => i.OriginKey),
                            item.Storage);
                        break;
                }
            }
            return elementContainer;
        }

        private IShape GetExistingWorkflowHistoryShapeByUserAndTimeInterval(ContextToken token,
            IDiagram releaseCycleDiagram,
            TimeSpan timeDifference)
        {
            // Returns the last history shape only when all of these hold: it exists, its item type
            // is "OTX_EV_MODIFIED", it was changed by the token's user (compared by origin key),
            // and it was changed within the interval.
            var lastEntry = GetLastWorkflowHistoryEntry(releaseCycleDiagram);
            if (lastEntry == null)
            {
                return null;
            }
            if (lastEntry.Item?.Type != "OTX_EV_MODIFIED")
            {
                return null;
            }
            var lastEntryProxy = ProxyBase.Get(token.Context, lastEntry.Item, lastEntry);
            var modUser = lastEntryProxy.GetChangedBy();
            if (modUser == null || modUser.PrimaryEntity.OriginKey != token.User.OriginKey)
            {
                return null;
            }
            var now = DateTime.Now;
            var modOn = StorageUtility.GetAttributeValue<DateTime>(lastEntryProxy.PrimaryEntity, "ATX_CHNG_ON", null);
            // The change time must lie strictly in the past and at most timeDifference ago.
            // Example: with 5 minutes and a change at 10:00, a call at 10:03 merges and a call at
            // 10:06 does not. A timestamp in the future never merges.
            if (modOn < now && now - modOn <= timeDifference)
            {
                return lastEntry;
            }
            return null;
        }

        /// <summary>
        /// Returns the last expired version that the user can view for the given variant. When
        /// there is none, it returns defaultSelector's result for the entity, or null if no
        /// selector was given.
        /// </summary>
        private IEntity GetExpiredOrDefault(IUser user, VariantMetaData variant, IEntity entity,
            Func<IEntity, IEntity> defaultSelector = null)
        {
            var expiredEntity = GetVersionEntities(entity, Role.Viewer, user, variant, false)
                .LastOrDefault((e) => IsInStateExpired(e));
            if (expiredEntity == null && defaultSelector == null)
            {
                return null;
            }
            if (expiredEntity == null)
            {
                expiredEntity = defaultSelector.Invoke(entity);
            }
            return expiredEntity;
        }

        /// <summary>
        /// Finds the master variant of the entity, which is its source variant or the entity itself
        /// if it is a master, and returns a proxy for the master element's version chosen by the
        /// strategy. It throws for a null context, entity or user, and returns null if there is no
        /// master, no container or no matching version.
        /// </summary>
        private ProxyBase GetLastMaster(IContext context, IEntity entity, Role role, IUser user,
            LastVersionStrategy lastVersionStrategy)
        {
            if (context == null)
            {
                throw new ParameterException(nameof(context), nameof(GetLastMaster));
            }
            if (entity == null)
            {
                throw new ParameterException(nameof(entity), nameof(GetLastMaster));
            }
            if (user == null)
            {
                throw new ParameterException(nameof(user), nameof(GetLastMaster));
            }

            var master = GetSourceVariant(entity);
            if (master == null)
            {
                if (IsMaster(entity))
                {
                    master = entity;
                }
                else
                {
                    return null;
                }
            }
            var container = GetElementContainer(master);
            if (container == null)
            {
                return null;
            }
            IEntity lastEntity = null;
            // Released takes only released versions. ReleasedOrLastInProcess falls back to the
            // last in-process version. Any other strategy, such as DetectFromRole, yields null.
            switch (lastVersionStrategy)
            {
                case LastVersionStrategy.Released:
                    lastEntity = GetReleasedOrDefault(user, null, container, null);
                    break;
                case LastVersionStrategy.ReleasedOrLastInProcess:
                    lastEntity = GetReleasedOrDefault(user, null, container, null);
                    if (lastEntity == null)
                    {
                        lastEntity = GetInProcessOrDefault(user, null, container, null);
                    }
                    break;
                // The last in-process version is replaced by the released version when there is
                // none, or when the role is Access or Viewer and that in-process version is not
                // visible in viewer mode under release management.
                case LastVersionStrategy.LastInProcessOrReleased:
                    lastEntity = GetInProcessOrDefault(user, null, container, null);
                    if (lastEntity == null
                        | (DomainUtility.In(role, new[]
                        {
                            Role.Access,
                            Role.Viewer
                        })
                        && !IsVisibleInViewerModeIfUnderReleaseManagement(role, user,
                                ProxyBase.Get(context, lastEntity))))
                    {
                        lastEntity = GetReleasedOrDefault(user, null, container, null);
                    }
                    break;
                default:
                    lastEntity = null;
                    break;
            }
            if (lastEntity == null)
            {
                return null;
            }
            return ProxyBase.Get(context, lastEntity);
        }
        #endregion
    }
}
