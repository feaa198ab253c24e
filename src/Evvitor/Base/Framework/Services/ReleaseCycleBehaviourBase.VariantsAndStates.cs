/*
 * Answers release-cycle questions about an entity: which transitions it may take, which variant it
 * belongs to, which containers and versions surround it, and which lifecycle state it is in. Most
 * methods first resolve the entity's ReleaseCycleElementType through GetReleaseCycleElementType
 * and return an empty sequence, null or false when there is none; a null entity either throws
 * ParameterException or gives a neutral result, depending on the method. An entity is classified
 * as an element container, a version container or a version entity, and lookups walk between these
 * levels: GetVersionContainer and GetVersionContainers climb or descend to version containers, and
 * GetVersionEntities collects versions from them and returns a sorted list. Every state check ends
 * in IsInState, which reads the type's state attribute and falls back to the initial state. Both
 * version increments read and write version numbers inside the shared _syncRoot lock.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO.Compression;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security;
using Microsoft.Owin;
using Newtonsoft.Json.Linq;
using Evvitor.Base.Framework.BusinessObjects;
using Evvitor.Base.Framework.Configuration;
using Evvitor.Base.Framework.Exceptions;
using Evvitor.Base.Framework.FrameworkServices.BusinessObjects;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Services;
using Evvitor.Base.Framework.FrameworkServices.Storage.ApplicationLayer;
using Evvitor.Base.Framework.FrameworkServices.Storage;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.FrameworkServices;
using Evvitor.Base.Framework.Method;
using Evvitor.Base.Framework.Security;
using Evvitor.Base.Framework.Services.ContextService;
using Evvitor.Base.Framework.Storage;
using Evvitor.Base.Framework.Utilities;
using HtmlAgilityPack;
using NHunspell;
using Unity;

namespace Evvitor.Base.Framework.Services
{
    public abstract partial class ReleaseCycleBehaviourBase : Evvitor.Base.Framework.FrameworkServices.Services.BehaviourBase
    {
        /// <summary>
        /// Keeps the global order of _settings.OrderedTransitions and keeps only the keys present
        /// in the type's Transitions dictionary; a null type gives an empty sequence instead of
        /// throwing. Where is deferred, so the filter runs each time the result is enumerated.
        /// </summary>
        public IEnumerable<ReleaseCycleTransition> GetTransitions(ReleaseCycleElementType type) =>
            type == null
            ? Enumerable.Empty<ReleaseCycleTransition>()
            : _settings.OrderedTransitions.Where(t => type.Transitions.ContainsKey(t.Key));

        /// <summary>
        /// Builds a lazily filtered list of the transitions that start from the entity's current
        /// state, are configured for its type, and that the user may execute. Manual and Auto
        /// transitions are always considered; any other execution mode is considered only if the
        /// caller passes it in additionalModes.
        /// </summary>
        public IEnumerable<ReleaseCycleTransition> GetUserTransitions(IEntity entity, IUser user, params ReleaseCycleTransitionExecutionMode[] additionalModes)
        {
            if (entity == null)
            {
                throw new ParameterException(nameof(entity), "GetUserTransitions");
            }
            // An entity with no current state, or only whitespace, has no outgoing transitions, so
            // the result is empty before any transition is inspected.
            var currentState = GetCurrentState(entity);
            if (string.IsNullOrWhiteSpace(currentState))
            {
                return Enumerable.Empty<ReleaseCycleTransition>();
            }
            var type = GetReleaseCycleElementType(entity);
            if (type == null)
            {
                return Enumerable.Empty<ReleaseCycleTransition>();
            }
            // The predicate runs again on every enumeration, so CanUserExecute is called once per
            // candidate transition each time a caller iterates the result.
            return _settings.OrderedTransitions.Where(t => {
                // Example: with no additionalModes, a transition whose mode is neither Manual nor
                // Auto is dropped; passing that mode as an additional argument makes it eligible
                // for the remaining checks.
                switch (t.ExecutionMode)
                {
                    case ReleaseCycleTransitionExecutionMode.Manual:
                    case ReleaseCycleTransitionExecutionMode.Auto:
                        break;
                    default:
                        if (!Enumerable.Contains(additionalModes, t.ExecutionMode))
                        {
                            return false;
                        }
                        break;
                }
                // The source state is compared with plain ordinal string equality, not with the
                // method entry comparer that IsInState uses, so the stored state and the
                // configured source must match exactly.
                if (t.SourceState != currentState)
                {
                    return false;
                }
                if (!type.Transitions.ContainsKey(t.Key))
                {
                    return false;
                }
                // Any result type other than Success excludes the transition, so the user's
                // permission check decides last whether an otherwise matching transition is
                // offered.
                if (t.CanUserExecute(this, entity, user).Type != OperationResultType.Success)
                {
                    return false;
                }
                if (t.TargetState == StateExpired)
                {
                    return true;
                }
                if (!IsUnderReleaseManagement(entity) && (!IsUnderVersionManagement(entity) || !IsVersionEntity(entity)))
                {
                    return true;
                }
                return true;
            });
        }

        /// <summary>
        /// Finds the variant connected to the entity's version container, so the answer follows
        /// GetVersionContainer's resolution order. The result may be null, and GetVariantOrMaster
        /// and IsOfVariant treat null as the master variant.
        /// </summary>
        public VariantMetaData GetVariant(IEntity entity) => VariantMetaData.GetConnectedVariant(Context.Storage, GetVersionContainer(entity));

        /// <summary>
        /// Works against the given context and that context's release behaviour instead of this
        /// instance's Context. Only a diagram of a variant-supporting type with a linked variant
        /// item yields a non-master result; every other case returns the master.
        /// </summary>
        public VariantMetaData GetVariantMetaData(IContext context, IEntity entity)
        {
            VariantMetaData master = VariantMetaData.GetMaster(context.Storage);
            ReleaseCycleBehaviourBase releaseBehaviour = context.Behaviours.ReleaseBehaviour;
            ReleaseCycleElementType releaseCycleElementType = releaseBehaviour.GetReleaseCycleElementType(entity);
            // A missing type and a type without variant support both fall back to the master,
            // because the null-conditional comparison is only true when SupportsVariants is true.
            if (!(releaseCycleElementType?.SupportsVariants == true))
            {
                return master;
            }
            if (!(entity is IDiagram diagram))
            {
                return master;
            }
            // Takes the single linked item that reports itself as a variant; how several such
            // items are handled depends on ApplicationLayerStorageUtility.SingleOrDefault.
            IItem item = ApplicationLayerStorageUtility.SingleOrDefault(diagram.GetLinkedItems(), (IItem i) => {
                return i.IsVariant();
            }, diagram.Storage);
            if (item != null)
            {
                return VariantMetaData.Get(context.Storage, item);
            }
            return master;
        }

        public VariantMetaData GetVariantOrMaster(IEntity entity) => GetVariant(entity) ?? VariantMetaData.GetMaster(Context.Storage);

        /// <summary>
        /// Lists a diagram's linked items whose type equals the configured VariantType. Unlike
        /// GetVariantMetaData, it matches items by type name, not by IsVariant. Entities that are
        /// not diagrams, and types without variant support, give an empty sequence.
        /// </summary>
        public IEnumerable<IEntity> GetVariants(IEntity entity)
        {
            if (entity == null)
            {
                throw new ParameterException(nameof(entity), "GetVariants");
            }
            ReleaseCycleElementType type = GetReleaseCycleElementType(entity);
            if (type == null || !type.SupportsVariants)
            {
                return Enumerable.Empty<IEntity>();
            }
            if (entity is IDiagram diagram)
            {
                // The query is deferred, so linked items are read when the caller enumerates; the
                // Cast only widens IItem to IEntity.
                return diagram.GetLinkedItems().Where((IItem i) => i.Type == type.VariantType).Cast<IEntity>();
            }
            return Enumerable.Empty<IEntity>();
        }

        /// <summary>
        /// The success flag of TryGetVersion is ignored, so when no version can be read the caller
        /// gets whatever TryGetVersion left in its out value.
        /// </summary>
        public Version GetVersion(IEntity entity)
        {
            if (entity == null)
            {
                throw new ParameterException(nameof(entity), "GetVersion");
            }
            TryGetVersion(entity, out var version);
            return version;
        }

        /// <summary>
        /// Resolves the version container for any level of a variant-supporting type. An element
        /// container tries, in this order: the stored master container key, a container of the
        /// master variant, then the first container found. A version container returns itself, and
        /// anything else is resolved as a version entity. Null entities, untyped entities and types
        /// without variants all return null.
        /// </summary>
        public virtual IItem GetVersionContainer(IEntity entity)
        {
            if (entity == null)
            {
                return null;
            }
            ReleaseCycleElementType releaseCycleElementType = GetReleaseCycleElementType(entity);
            if (releaseCycleElementType == null)
            {
                return null;
            }
            if (!releaseCycleElementType.SupportsVariants)
            {
                return null;
            }
            if (releaseCycleElementType.IsElementContainer(entity))
            {
                // The attribute holds the origin key of the master version container, which lets
                // the lookup skip scanning the connected containers; a blank key or a failed load
                // falls through to the scans below.
                string attributeValue = StorageUtility.GetAttributeValue<string>(entity, "application/x-attribute.release-cycle.master-version-container-originkey");
                if (!string.IsNullOrWhiteSpace(attributeValue) && StorageUtility.LoadByOriginKey<IItem>(entity.Storage, attributeValue) is IItem result)
                {
                    return result;
                }
                // When no stored key resolves, the first connected container that belongs to the
                // master variant is chosen.
                foreach (IItem versionContainer in GetVersionContainers(entity))
                {
                    if (IsOfMasterVariant(versionContainer))
                    {
                        return versionContainer;
                    }
                }
                // As a last resort the first container in enumeration order is returned; the loop
                // exits on its first item, so an element container with no containers ends in
                // null.
                foreach (IItem item in GetVersionContainers(entity))
                {
                    return item;
                }
                return null;
            }
            if (releaseCycleElementType.IsVersionContainer(entity))
            {
                return (IItem)entity;
            }
            return GetVersionContainerFromVersionEntity(entity);
        }

        /// <summary>
        /// Unlike GetVersionContainer, this requires only a configured version container type, not
        /// variant support. An element container yields its connected containers, a version
        /// container yields itself, a version entity yields the containers found from it, and any
        /// other case yields an empty sequence.
        /// </summary>
        public IEnumerable<IItem> GetVersionContainers(IEntity entity)
        {
            if (entity == null)
            {
                return Enumerable.Empty<IItem>();
            }
            ReleaseCycleElementType releaseCycleElementType = GetReleaseCycleElementType(entity);
            if (releaseCycleElementType == null)
            {
                return Enumerable.Empty<IItem>();
            }
            if (!releaseCycleElementType.HasVersionContainerType)
            {
                return Enumerable.Empty<IItem>();
            }
            if (releaseCycleElementType.IsElementContainer(entity))
            {
                // Element containers delegate to the container-level lookup with the type already
                // resolved, so the type is not looked up a second time.
                return GetVersionContainersFromElementContainer((IItem)entity, releaseCycleElementType);
            }
            if (releaseCycleElementType.IsVersionContainer(entity))
            {
                // A version container counts as its own single container, so callers can treat
                // every level as a sequence.
                return StorageUtility.YieldThis((IItem)entity);
            }
            if (releaseCycleElementType.IsVersionEntity(entity))
            {
                return GetVersionContainersFromVersionEntity(entity, releaseCycleElementType);
            }
            return Enumerable.Empty<IItem>();
        }

        /// <summary>
        /// Lists the version containers connected to an element container through
        /// ContainerRelationType that hold at least one process variant visible to the user for the
        /// given variant. The type must support variants and have a version container type, and the
        /// entity must be an element container item. Diagrams are excluded even when they pass
        /// these checks.
        /// </summary>
        public IEnumerable<IEntity> GetVersionContainersFromElementContainer(IEntity entity, IUser user, VariantMetaData variant = null, bool includeMasterVariant = true)
        {
            if (entity == null)
            {
                throw new ParameterException(nameof(entity), "GetVersionContainersFromElementContainer");
            }
            if (user == null)
            {
                throw new ParameterException(nameof(user), "GetVersionContainersFromElementContainer");
            }
            ReleaseCycleElementType type = GetReleaseCycleElementType(entity);
            if (type == null || !type.SupportsVariants)
            {
                return Enumerable.Empty<IEntity>();
            }
            if (!type.HasVersionContainerType)
            {
                return Enumerable.Empty<IEntity>();
            }
            // This overload checks the item kind as well as the type, so an entity whose type
            // string matches but whose Kind is not ElementContainer is rejected.
            if (!IsElementContainer(entity))
            {
                return Enumerable.Empty<IEntity>();
            }
            if (entity is IDiagram)
            {
                return Enumerable.Empty<IEntity>();
            }
            if (entity is IItem container)
            {
                // The query is deferred: GetProcessVariants runs for each connected container
                // whenever the result is enumerated, not when this method returns.
                return from item in StorageUtility.GetConnectedItems(container, type.VersionContainerType, ContainerRelationType)
                       where GetProcessVariants(item, user, variant, includeMasterVariant).IsNotEmpty()
                       select item;
            }
            return Enumerable.Empty<IEntity>();
        }

        /// <summary>
        /// Derives the variant from the entity itself through GetVariantOrMaster, so an entity with
        /// no connected variant is filtered as the master variant, and the token's user decides
        /// visibility.
        /// </summary>
        public IEnumerable<IEntity> GetVersionContainersFromElementContainer(ContextToken token, IEntity entity, bool includeMasterVariant = true)
        {
            if (token == null)
            {
                throw new ParameterException(nameof(token), "GetVersionContainersFromElementContainer");
            }
            return GetVersionContainersFromElementContainer(entity, token.User, GetVariantOrMaster(entity), includeMasterVariant);
        }

        /// <summary>
        /// Collects the version entities related to any level of an element, removes duplicates,
        /// can keep only released ones, and returns a list sorted by VersionSorter.
        /// Variant-supporting types gather versions through the process variants of their version
        /// containers; other types use the subjacent version entities of the nearest container.
        /// Unversioned or untyped entities give an empty result.
        /// </summary>
        public virtual IEnumerable<IEntity> GetVersionEntities(IEntity entity, Role role, IUser user, VariantMetaData variant = null, bool releasedEntitiesOnly = false)
        {
            if (entity == null)
            {
                throw new ParameterException(nameof(entity), "GetVersionEntities");
            }
            if (user == null)
            {
                throw new ParameterException(nameof(user), "GetVersionEntities");
            }
            ReleaseCycleElementType type = GetReleaseCycleElementType(entity);
            if (type == null)
            {
                return Enumerable.Empty<IEntity>();
            }
            if (!type.SupportsVersions)
            {
                return Enumerable.Empty<IEntity>();
            }
            IEnumerable<IEntity> enumerable = Enumerable.Empty<IEntity>();
            if (type.SupportsVariants)
            {
                if (type.IsElementContainer(entity))
                {
                    // For an element container, the process variants of all its version containers
                    // are flattened into one sequence.
                    enumerable = Enumerable.SelectMany(GetVersionContainers(entity), (IItem c) => GetProcessVariants(c, user, variant, false));
                }
                else if (type.IsVersionContainer(entity))
                {
                    enumerable = GetProcessVariants(entity, user, variant, false);
                }
                else if (type.IsVersionEntity(entity))
                {
                    // A version entity first climbs to its version container, so the result holds
                    // its siblings and the entity itself rather than only the entity; without a
                    // container the result stays empty.
                    IItem versionContainer = GetVersionContainer(entity);
                    if (versionContainer != null)
                    {
                        enumerable = GetProcessVariants(versionContainer, user, variant, false);
                    }
                }
            }
            else
            {
                // Without variants, either kind of container lists its subjacent version entities
                // directly.
                if (type.IsElementContainer(entity) || type.IsVersionContainer(entity))
                {
                    enumerable = GetSubjacentVersionEntities(entity);
                }
                else
                {
                    // A version entity prefers its version container and falls back to its element
                    // container; if neither exists there is nothing to list.
                    IItem elementContainer = GetVersionContainer(entity) ?? GetElementContainer(entity);
                    if (elementContainer == null)
                    {
                        return Enumerable.Empty<IEntity>();
                    }
                    enumerable = GetSubjacentVersionEntities(elementContainer);
                }
            }
            // Distinct removes entities that several containers yield more than once, using the
            // entities' own equality.
            enumerable = enumerable.Distinct();
            if (releasedEntitiesOnly)
            {
                // Released here means the Released or In Effect state, as defined by
                // IsInStateCategoryReleased.
                enumerable = Enumerable.Where(enumerable, (IEntity e) => IsInStateCategoryReleased(e));
            }
            // The sequence is materialized before sorting, so the returned list is fully evaluated
            // and later storage changes do not alter it.
            List<IEntity> list = enumerable.ToList();
            list.Sort(VersionSorter);
            return list;
        }

        /// <summary>
        /// Version entities, and entities of types without versions, are returned unchanged. Any
        /// other typed entity is resolved to its last version, chosen by GetLastVersionEntity with
        /// DetectFromRole, so the role affects only this path.
        /// </summary>
        public virtual IEntity GetVersionEntity(IEntity entity, Role role, IUser user)
        {
            if (entity == null)
            {
                throw new ParameterException(nameof(entity), "GetVersionEntity");
            }
            ReleaseCycleElementType type = GetReleaseCycleElementType(entity);
            if (type == null)
            {
                return null;
            }
            if (!type.SupportsVersions)
            {
                return entity;
            }
            if (type.IsVersionEntity(entity))
            {
                return entity;
            }
            return GetLastVersionEntity(entity, role, user, LastVersionStrategy.DetectFromRole, false);
        }

        /// <summary>
        /// Returns whether or not the entity has an element container.
        /// </summary>
        /// <param name="entity">The entity begin checked.</param>
        /// <returns>True if the entity has an element container, false otherwise.</returns>
        public bool HasElementContainer(IEntity entity)
        {
            if (entity == null)
            {
                return false;
            }
            ReleaseCycleElementType type = GetReleaseCycleElementType(entity);
            if (type == null)
            {
                return false;
            }
            // Only the configured element container type name is checked; no container item is
            // loaded, so a true result does not prove that a container exists.
            return !string.IsNullOrWhiteSpace(type.ElementContainerType);
        }

        /// <summary>
        /// Returns true if there are version entities in Released or In Effect state belonging to the entity's element container.
        /// </summary>
        /// <param name="entity">The entity begin checked.</param>
        /// <returns>True if there are version entities in Released or In Effect state belonging to the entity's element container.</returns>
        public bool HasReleasedVersionEntities(IEntity entity)
        {
            if (entity == null)
            {
                return false;
            }
            ReleaseCycleElementType type = GetReleaseCycleElementType(entity);
            if (type == null)
            {
                return false;
            }
            if (!type.IsElementContainer(entity))
            {
                return false;
            }
            // Uses the Editor role, the storage's current user and no variant filter. If
            // CurrentUserEntity is null, GetVersionEntities throws ParameterException.
            return GetVersionEntities(entity, Role.Editor, Context.Storage.CurrentUserEntity, null, releasedEntitiesOnly: true).IsNotEmpty();
        }

        /// <summary>
        /// Gives the entity a new major version, minor 0, based on its own version and that of its
        /// version container (for variant types) or element container (otherwise), then marks the
        /// entity as the container's current version. Untyped entities and entities without such a
        /// container are left untouched.
        /// </summary>
        public void IncrementMajorVersion(IEntity entity)
        {
            if (entity == null)
            {
                throw new ParameterException(nameof(entity), "IncrementMajorVersion");
            }
            ReleaseCycleElementType type = GetReleaseCycleElementType(entity);
            if (type == null)
            {
                return;
            }
            IItem item = type.SupportsVariants ? GetVersionContainer(entity) : GetElementContainer(entity);
            if (item == null)
            {
                return;
            }
            // The lock makes reading both versions and writing the new one a single step relative
            // to the other increment method, which locks the same _syncRoot.
            lock (_syncRoot)
            {
                Version version = GetVersion(entity);
                Version version2 = GetVersion(item);
                // The entity keeps its own major only if that major is ahead of the container's
                // and its minor is 0; otherwise it gets the container's major plus one. Example:
                // entity 3.0 and container 2.4 give 3.0; entity 2.1 and container 2.4 give 3.0;
                // entity 3.2 and container 2.4 also give 3.0.
                int num = ((version.Major > version2.Major && version.Minor == 0) ? version.Major : (version2.Major + 1));
                SetVersion(entity, num, 0);
                if (item is IEntity attributedEntity)
                {
                    // The container records the entity's origin key as the editor's current
                    // version, so later lookups of the current version find this entity.
                    StorageUtility.SetAttributeValue(attributedEntity, "application/x-attribute.editor-current-version-key", CultureInfo.InvariantCulture, entity.OriginKey);
                }
            }
        }

        /// <summary>
        /// Sets the entity's version to the container's major and the container's minor plus one,
        /// whatever the entity's own version was. Example: container 2.4 gives the entity 2.5. Only
        /// the entity's version is written here; SetVersion is not called on the container.
        /// </summary>
        public void IncrementMinorVersion(IEntity entity)
        {
            if (entity == null)
            {
                throw new ParameterException(nameof(entity), "IncrementMinorVersion");
            }
            ReleaseCycleElementType type = GetReleaseCycleElementType(entity);
            if (type == null)
            {
                return;
            }
            IItem item = type.SupportsVariants ? GetVersionContainer(entity) : GetElementContainer(entity);
            if (item == null)
            {
                return;
            }
            lock (_syncRoot)
            {
                Version version = GetVersion(item);
                SetVersion(entity, version.Major, version.Minor + 1);
                if (item is IEntity attributedEntity)
                {
                    StorageUtility.SetAttributeValue(attributedEntity, "application/x-attribute.editor-current-version-key", CultureInfo.InvariantCulture, entity.OriginKey);
                }
            }
        }

        /// <summary>
        /// Returns a proxy for the element container of the proxy's primary entity, or null when
        /// the token, the proxy, the type or the container is missing.
        /// </summary>
        public ProxyBase InferElementContainerFromProxy(ContextToken token, ProxyBase proxy)
        {
            if (token == null)
            {
                return null;
            }
            if (proxy == null)
            {
                return null;
            }
            ReleaseCycleElementType type = GetReleaseCycleElementType(proxy.PrimaryEntity);
            if (type == null)
            {
                return null;
            }
            IItem elementContainer = GetElementContainer(proxy.PrimaryEntity);
            if (elementContainer == null)
            {
                return null;
            }
            return ProxyBase.Get(token.Context, elementContainer);
        }

        /// <summary>
        /// Maps a proxy to the proxy of its version entity. Unlike the element-container variant, a
        /// primary entity without a release-cycle type returns the original proxy, while a typed
        /// entity whose version cannot be resolved returns null.
        /// </summary>
        public ProxyBase InferVersionFromProxy(ContextToken token, ProxyBase proxy)
        {
            if (token == null)
            {
                return null;
            }
            if (proxy == null)
            {
                return null;
            }
            ReleaseCycleElementType type = GetReleaseCycleElementType(proxy.PrimaryEntity);
            if (type == null)
            {
                return proxy;
            }
            // The token's role is passed on, and it picks the last version when the primary entity
            // is a container.
            IEntity versionEntity = GetVersionEntity(proxy.PrimaryEntity, token.Role, token.User);
            if (versionEntity == null)
            {
                return null;
            }
            return ProxyBase.Get(token.Context, versionEntity);
        }

        /// <summary>
        /// Null input is inaccessible, but an entity without a connected variant is accessible to
        /// any user, because a null variant makes the null-coalescing fall back to true.
        /// </summary>
        public bool IsAccessibleProcessVariant(IEntity entity, IUser user)
        {
            if (entity == null)
            {
                return false;
            }
            if (user == null)
            {
                return false;
            }
            VariantMetaData variant = GetVariant(entity);
            return variant?.CanAccess(user) ?? true;
        }

        /// <summary>
        /// Determines whether updating the given attribute type is disabled, which is the case
        /// for application attributes and for attribute types marked as update disabled.
        /// </summary>
        /// <param name="attributeType">The attribute type under inspection</param>
        /// <returns>True if the attribute is not writable</returns>
        public virtual bool IsAttributeUpdateDisabled(string attributeType)
        {
            // An attribute type that the method does not define, and that is not an application
            // attribute, counts as writable, because the TryGetAttributeType check must succeed
            // before UpdateDisabled is read.
            return StorageAttributes.IsApplicationAttribute(attributeType) || (MethodHelper.TryGetAttributeType(Context.Method, attributeType, out var attributeType2) && attributeType2.UpdateDisabled);
        }

        /// <summary>
        /// Returns true if the given entity represents a container.
        /// </summary>
        /// <param name="entityTypeString">The entity type name.</param>
        /// <returns>True if the given entity represents a container, false otherwise.</returns>
        public bool IsContainer(string entityTypeString)
        {
            // A type name counts as a container if its release-cycle type treats it as either an
            // element container or a version container; blank or unknown names give false.
            if (string.IsNullOrWhiteSpace(entityTypeString))
            {
                return false;
            }
            ReleaseCycleElementType type = GetReleaseCycleElementType(entityTypeString);
            if (type == null)
            {
                return false;
            }
            if (!type.IsElementContainer(entityTypeString))
            {
                return type.IsVersionContainer(entityTypeString);
            }
            return true;
        }

        /// <summary>
        /// Returns true if the given entity represents a container.
        /// </summary>
        /// <param name="entity">The entity.</param>
        /// <returns>True if the given entity represents a container, false otherwise.</returns>
        public bool IsContainer(IEntity entity)
        {
            // The item's Kind and its configured type must agree: the Kind must be
            // ElementContainer or VersionContainer, and the type name must also be a configured
            // container.
            if (!(entity is IItem item))
            {
                return false;
            }
            if (!item.Kind.In(ItemKind.ElementContainer, ItemKind.VersionContainer))
            {
                return false;
            }
            return IsContainer(item.Type);
        }

        /// <summary>
        /// Returns true if the given entity represents an element container.
        /// </summary>
        /// <param name="entityTypeString">The entity type name.</param>
        /// <returns>True if the given entity represents an element container, false otherwise.</returns>
        public bool IsElementContainer(string entityTypeString)
        {
            if (string.IsNullOrWhiteSpace(entityTypeString))
            {
                return false;
            }
            ReleaseCycleElementType type = GetReleaseCycleElementType(entityTypeString);
            if (type == null)
            {
                return false;
            }
            return type.IsElementContainer(entityTypeString);
        }

        /// <summary>
        /// Returns true if the given entity represents an element container.
        /// </summary>
        /// <param name="entity">The entity.</param>
        /// <returns>True if the given entity represents an element container, false otherwise.</returns>
        public bool IsElementContainer(IEntity entity)
        {
            if (!(entity is IItem item))
            {
                return false;
            }
            // Only items whose Kind is ElementContainer qualify; a version container item gives
            // false even if its type name is configured as an element container.
            if (item.Kind != ItemKind.ElementContainer)
            {
                return false;
            }
            return IsElementContainer(item.Type);
        }

        /// <summary>
        /// Determines whether the element is localized or not
        /// </summary>
        /// <param name="proxy">Any proxy representing a version</param>
        /// <returns>True if the element is localized</returns>
        public bool IsElementLocalized(ProxyBase proxy)
        {
            // A null proxy passes a null entity on, which gives false.
            return IsElementLocalized(proxy?.PrimaryEntity);
        }

        /// <summary>
        /// Determines whether the element is localized or not
        /// </summary>
        /// <param name="entity">Any entity representing a version</param>
        /// <returns>True if the element is localized</returns>
        public bool IsElementLocalized(IEntity entity)
        {
            if (entity == null)
            {
                return false;
            }
            return StorageUtility.GetAttributeValue<bool>(entity, "application/x-attribute.release-cycle.is-element-localized");
        }

        /// <summary>
        /// Determines whether the flow is localized or not
        /// </summary>
        /// <param name="proxy">Any proxy representing a version</param>
        /// <returns>True if the flow is localized</returns>
        public bool IsFlowLocalized(ProxyBase proxy)
        {
            return IsFlowLocalized(proxy?.PrimaryEntity);
        }

        /// <summary>
        /// Determines whether the flow is localized or not
        /// </summary>
        /// <param name="entity">Any entity representing a version</param>
        /// <returns>True if the flow is localized</returns>
        public bool IsFlowLocalized(IEntity entity)
        {
            if (entity == null)
            {
                return false;
            }
            return StorageUtility.GetAttributeValue<bool>(entity, "application/x-attribute.release-cycle.is-flow-localized");
        }

        /// <summary>
        /// Returns true if the type of the entity is freezable else false.
        /// </summary>
        /// <param name="entity">Any entity representing a version or data entry</param>
        /// <returns>True if the type of the entity is freezable else false.</returns>
        public bool IsFreezableType(IEntity entity)
        {
            if (entity == null)
            {
                return false;
            }
            ReleaseCycleElementType type = GetReleaseCycleElementType(entity);
            if (type == null)
            {
                return false;
            }
            // A type is freezable only if it names an element container type and the method
            // defines its version type as an item type.
            return type.HasElementContainerType && Context.Method.ItemTypes.ContainsKey(type.VersionType);
        }

        /// <summary>
        /// Compares the entity's stored state with the given state using the method's entry
        /// comparer. A blank state throws, and an entity without a release-cycle type is never in
        /// any state.
        /// </summary>
        public bool IsInState(IEntity entity, string state)
        {
            if (entity == null)
            {
                throw new ParameterException(nameof(entity), "IsInState");
            }
            if (string.IsNullOrWhiteSpace(state))
            {
                throw new ParameterException(nameof(state), "IsInState");
            }
            ReleaseCycleElementType type = GetReleaseCycleElementType(entity);
            if (type == null)
            {
                return false;
            }
            string attributeValue = StorageUtility.GetAttributeValue<string>(entity, type.StateAttribute);
            // Only a missing (null) attribute falls back to the type's initial state; an empty
            // stored string is compared as it is. Example: with no stored state, asking for the
            // type's initial state gives true.
            if (attributeValue == null)
            {
                attributeValue = type.InitialState;
            }
            return Context.Method.MethodEntryComparer.Equals(attributeValue, state);
        }

        public bool IsInStateCategoryReleased(IEntity entity)
        {
            if (entity == null)
            {
                throw new ParameterException(nameof(entity), "IsInStateCategoryReleased");
            }
            // The Released category covers both the Released and the In Effect states.
            return IsInStates(entity, StateReleased, StateInEffect);
        }

        /// <summary>
        /// Each of these virtual wrappers null-checks the entity and delegates to IsInState with
        /// one state constant. Overriding a wrapper does not change IsInStates or
        /// IsInStateCategoryReleased, which call IsInState directly.
        /// </summary>
        public virtual bool IsInStateExpired(IEntity entity)
        {
            if (entity == null)
            {
                throw new ParameterException(nameof(entity), "IsInStateExpired");
            }
            return IsInState(entity, StateExpired);
        }

        public virtual bool IsInStateHide(IEntity entity)
        {
            if (entity == null)
            {
                throw new ParameterException(nameof(entity), "IsInStateHide");
            }
            return IsInState(entity, StateHide);
        }

        public virtual bool IsInStateInEffect(IEntity entity)
        {
            if (entity == null)
            {
                throw new ParameterException(nameof(entity), "IsInStateInEffect");
            }
            return IsInState(entity, StateInEffect);
        }

        public virtual bool IsInStateInProcess(IEntity entity)
        {
            if (entity == null)
            {
                throw new ParameterException(nameof(entity), "IsInStateInProcess");
            }
            return IsInState(entity, StateInProcess);
        }

        public virtual bool IsInStateReleased(IEntity entity)
        {
            if (entity == null)
            {
                throw new ParameterException(nameof(entity), "IsInStateReleased");
            }
            return IsInState(entity, StateReleased);
        }

        /// <summary>
        /// The cast makes the call bind to the IEnumerable overload; without it the call would
        /// resolve to this params overload and recurse.
        /// </summary>
        public bool IsInStates(IEntity entity, params string[] states) => IsInStates(entity, (IEnumerable<string>)states);

        public bool IsInStates(IEntity entity, IEnumerable<string> states)
        {
            if (entity == null)
            {
                throw new ParameterException(nameof(entity), "IsInStates");
            }
            if (states == null)
            {
                throw new ParameterException(nameof(states), "IsInStates");
            }
            // Any stops at the first matching state, and an empty list gives false. A blank entry
            // makes IsInState throw unless an earlier entry has already matched.
            return states.Any((string s) => IsInState(entity, s));
        }

        public virtual bool IsInStateShow(IEntity entity)
        {
            if (entity == null)
            {
                throw new ParameterException(nameof(entity), "IsInStateShow");
            }
            return IsInState(entity, StateShow);
        }

        /// <summary>
        /// Determines whether the version entity is localized or not
        /// </summary>
        /// <param name="entity">Any version entity</param>
        /// <returns>True if the version entity is localized</returns>
        public bool IsLocalized(IEntity entity)
        {
            if (entity == null)
            {
                return false;
            }
            // Both flags are read with the invariant culture, and either one marks the version
            // entity as localized.
            bool attributeValue = StorageUtility.GetAttributeValue<bool>(entity, "application/x-attribute.release-cycle.is-flow-localized", CultureInfo.InvariantCulture);
            bool attributeValue2 = StorageUtility.GetAttributeValue<bool>(entity, "application/x-attribute.release-cycle.is-element-localized", CultureInfo.InvariantCulture);
            return attributeValue || attributeValue2;
        }

        /// <summary>
        /// Determines if the specified version entity is the master version entity of a variantly managed element.
        /// </summary>
        /// <param name="entity">The version entity in question.</param>
        /// <returns>True if the specified version entity is the master version entity of a variantly managed element, false otherwise.</returns>
        public bool IsMaster(IEntity entity)
        {
            if (entity == null)
            {
                return false;
            }
            ReleaseCycleElementType type = GetReleaseCycleElementType(entity);
            if (type == null)
            {
                return false;
            }
            // A master is a version entity of a variant-supporting type that belongs to the master
            // variant and has no variant-source attribute, so a version derived from another
            // variant is excluded even if it belongs to the master.
            return type.SupportsVariants && type.IsVersionEntity(entity) && IsOfMasterVariant(entity) && string.IsNullOrWhiteSpace(StorageUtility.GetAttributeValue<string>(entity, "application/x-attribute.variant-source"));
        }

        public bool IsOfMasterVariant(IEntity entity)
        {
            if (entity == null)
            {
                throw new ParameterException(nameof(entity), "IsOfMasterVariant");
            }
            // When variants are not activated in the entity's storage, every entity counts as
            // belonging to the master variant.
            if (!VariantMetaData.IsActivated(entity.Storage))
            {
                return true;
            }
            return IsOfVariant(entity);
        }

        public bool IsOfVariant(IEntity entity, VariantMetaData variantMetaData = null)
        {
            if (entity == null)
            {
                throw new ParameterException(nameof(entity), "IsOfVariant");
            }
            // A null argument means the master, and an entity without a connected variant is also
            // treated as master. Example: such an entity checked against null compares master with
            // master and gives true.
            variantMetaData = variantMetaData ?? VariantMetaData.GetMaster(Context.Storage);
            VariantMetaData variantMetaData2 = GetVariant(entity) ?? VariantMetaData.GetMaster(Context.Storage);
            return variantMetaData.Equals(variantMetaData2);
        }

        /// <summary>
        /// Returns true if the given entity is read only.
        /// </summary>
        /// <param name="entity">The entity to check.</param>
        /// <returns>True if the given entity is read only, false otherwise.</returns>
        public virtual bool IsReadOnly(IEntity entity)
        {
            if (entity == null)
            {
                return false;
            }
            if (!IsUnderReleaseManagement(entity))
            {
                // Outside release management, only a read-only collection context of All makes the
                // entity read-only.
                return StorageUtility.GetReadOnlyCollectionContext(entity).In(Evvitor.Base.Framework.Configuration.ReadOnlyCollectionContext.All);
            }
            // Under release management, only the Released state is read-only; In Effect and other
            // states stay writable.
            return IsInStates(entity, StateReleased);
        }

        /// <summary>
        /// Returns true if the given entity represents a restricted entity.
        /// </summary>
        /// <param name="entity">The entity.</param>
        /// <returns>True if the given entity represents a restricted entity, false otherwise.</returns>
        public virtual bool IsRestricted(IEntity entity)
        {
            if (entity == null)
            {
                throw new ParameterException(nameof(entity), "IsRestricted");
            }
            // Uses the restriction flag of the entity's release-cycle type; entities without a
            // type are not restricted.
            ReleaseCycleElementType type = GetReleaseCycleElementType(entity);
            if (type == null)
            {
                return false;
            }
            return type.IsRestricted;
        }

        /// <summary>
        /// Determines if the given version entity was created via Version In - that is,
        /// if it is under external version management.
        /// </summary>
        /// <param name="entity">The version entity in question.</param>
        /// <returns>True if the given version entity was created via Version In, false otherwise.</returns>
        public virtual bool IsUnderExternalVersionManagement(IEntity entity) =>
            IsUnderExternalVersionManagement(entity, out var masterEntityOriginKey);

        /// <summary>
        /// Determines if the given version entity was created via Version In - that is,
        /// if it is under external version management.
        /// </summary>
        /// <param name="entity">The version entity in question.</param>
        /// <param name="masterEntityOriginKey">The OriginKey of the master entity.</param>
        /// <returns>True if the given version entity was created via Version In, false otherwise.</returns>
        public virtual bool IsUnderExternalVersionManagement(IEntity entity, out string masterEntityOriginKey)
        {
            // Any non-null value of the connection attribute, even an empty string, marks the
            // entity as externally managed and is returned as the master origin key.
            masterEntityOriginKey = ((entity != null) ? StorageUtility.GetAttributeValue<string>(entity, "application/x-attribute.connection-master-entity") : null);
            return masterEntityOriginKey != null;
        }

        /// <summary>
        /// Version container entities are never under release management. Any other typed entity is
        /// under release management only if its type's version type is versioned and the type
        /// defines at least one ordered transition.
        /// </summary>
        public bool IsUnderReleaseManagement(IEntity entity)
        {
            if (entity == null)
            {
                throw new ParameterException(nameof(entity), "IsUnderReleaseManagement");
            }
            ReleaseCycleElementType type = GetReleaseCycleElementType(entity);
            if (type == null)
            {
                return false;
            }
            string entityType = entity.Type;
            if (entityType == type.VersionContainerType)
            {
                return false;
            }
            return IsUnderVersionManagement(type.VersionType) && LinqUtility.IsNotEmpty(type.OrderedTransitions);
        }

        /// <summary>
        /// Determines if the specified version entity is variantly managed.
        /// </summary>
        /// <param name="entity">The version entity in question.</param>
        /// <returns>True if the given version entity is variantly managed, false otherwise.</returns>
        public bool IsUnderVariantManagement(IEntity entity)
        {
            if (entity == null)
            {
                throw new ParameterException(nameof(entity), "IsUnderVariantManagement");
            }
            ReleaseCycleElementType type = GetReleaseCycleElementType(entity);
            if (type == null)
            {
                return false;
            }
            // Only version entities of variant-supporting types qualify; containers of such types
            // give false.
            return type.SupportsVariants && type.IsVersionEntity(entity);
        }

        /// <summary>
        /// Determines if the specified version entity is under version management - that is,
        /// if there can be versions of it.
        /// </summary>
        /// <param name="entity">The version entity in question.</param>
        /// <returns>True if the given version entity has versions, false otherwise.</returns>
        public bool IsUnderVersionManagement(IEntity entity)
        {
            if (entity == null)
            {
                throw new ParameterException(nameof(entity), "IsUnderVersionManagement");
            }
            // The decision rests on the entity's type name alone, through the string overload.
            return IsUnderVersionManagement(entity.Type);
        }
    }
}
