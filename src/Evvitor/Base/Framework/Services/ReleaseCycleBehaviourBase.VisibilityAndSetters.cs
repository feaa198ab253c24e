using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq;
using System.Linq.Expressions;
using Evvitor.Base.Framework.BusinessObjects;
using Evvitor.Base.Framework.Configuration;
using Evvitor.Base.Framework.Exceptions;
using Evvitor.Base.Framework.FrameworkServices.BusinessObjects;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Method;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Services;
using Evvitor.Base.Framework.FrameworkServices.Storage;
using Evvitor.Base.Framework.FrameworkServices.Storage.ApplicationLayer;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Method;
using Evvitor.Base.Framework.Services;
using Evvitor.Base.Framework.Storage;
using Evvitor.Base.Framework.Utilities;

namespace Evvitor.Base.Framework.Services
{
    /// <summary>
    /// Base class of any behaviour class with release cycle management features.
    /// </summary>
    public abstract partial class ReleaseCycleBehaviourBase : BehaviourBase
    {
        /// <summary>
        /// Checks if the controlled primary entity is managed by the version management facet.
        /// </summary>
        /// <param name="typeString">Type of the primary entity.</param>
        public bool IsUnderVersionManagement(string typeString)
        {
            var entityType = GetReleaseCycleElementType(typeString);
            if (entityType == null)
            {
                return false;
            }
            
            return entityType.SupportsVersions;
        }

        /// <summary>
        /// Determines whether the visibility is managed for the specified entity.
        /// </summary>
        /// <param name="entity">The entity.</param>
        /// <returns>
        /// <c>true</c> if the visibility is managed for the specified entity; otherwise, <c>false</c>.
        /// </returns>
        /// <exception cref="ParameterException">entity</exception>
        public virtual bool IsUnderVisibilityManagement(IEntity entity)
        {
            if (entity == null)
            {
                throw new ParameterException("entity", "IsUnderVisibilityManagement");
            }

            var entityType = GetReleaseCycleElementType(entity);
            if (entityType == null)
            {
                return false;
            }

            // Transitions of the type that have no entry in the settings map to null and are
            // dropped. Only transitions configured in the settings decide visibility management.
            var visibilityHandlingTransitions = (from t in entityType.OrderedTransitions
                                                 select _settings.Transitions.ContainsKey(t.Key) ? _settings.Transitions[t.Key] : null).ExcludeNullValues();

            // Visibility counts as managed only when the configured transitions include both a
            // move to the show state and a move to the hide state. A type with only one of the two
            // returns false here.
            return visibilityHandlingTransitions.Any(t => t.TargetState == StateShow) && visibilityHandlingTransitions.Any(t => t.TargetState == StateHide);
        }

        /// <summary>
        /// Determines whether the specified entity is being updated in a transition.
        /// </summary>
        /// <param name="entity">The entity.</param>
        /// <returns>
        /// <c>true</c> if the specified entity is updating; otherwise, <c>false</c>.
        /// </returns>
        public bool IsUpdating(IEntity entity)
        {
            // Membership is by primary key, so another instance with the same key also counts as
            // updating.
            return _updatingEntities.ContainsKey(entity.PrimaryKey);
        }

        /// <summary>
        /// Determines whether this instance is a variant using the entity specified.
        /// </summary>
        /// <param name="entity">The entity.</param>
        /// <returns>
        ///   <c>true</c> if the specified entity is a variant; otherwise, <c>false</c>.
        /// </returns>
        /// <exception cref="ParameterException">entity</exception>
        public bool IsVariant(IEntity entity)
        {
            if (entity == null)
            {
                throw new ParameterException("entity", "IsVariant");
            }

            var variant = GetVariant(entity);
            if (variant == null)
            {
                return false;
            }
            return !variant.IsMaster;
        }

        /// <summary>
        /// Determines whether the specified entity is the root entity of a variant.
        /// </summary>
        /// <param name="entity">The entity.</param>
        /// <returns>
        ///   <c>true</c> if the specified entity is variant root; otherwise, <c>false</c>.
        /// </returns>
        public bool IsVariantRoot(IEntity entity)
        {
            if (entity == null)
            {
                return false;
            }

            var entityType = GetReleaseCycleElementType(entity);
            if (entityType == null)
            {
                return false;
            }

            return entityType.SupportsVariants && entityType.IsVersionEntity(entity) && !string.IsNullOrWhiteSpace(StorageUtility.GetAttributeValue<string>(entity, "application/x-attribute.variant-source"));
        }

        /// <summary>
        /// Determines whether the input type is a version container type.
        /// </summary>
        /// <param name="entityTypeString">The input type.</param>
        /// <returns>
        /// <c>true</c> if the input type is a version container type; otherwise, <c>false</c>.
        /// </returns>
        public bool IsVersionContainer(string entityTypeString)
        {
            if (string.IsNullOrWhiteSpace(entityTypeString))
            {
                return false;
            }

            var entityType = GetReleaseCycleElementType(entityTypeString);
            if (entityType == null)
            {
                return false;
            }

            return entityType.IsVersionContainer(entityTypeString);
        }

        /// <summary>
        /// Determines whether the input entity is a version container.
        /// </summary>
        /// <param name="entity">The input entity.</param>
        /// <returns>
        /// <c>true</c> if the input entity is a version container; otherwise, <c>false</c>.
        /// </returns>
        public bool IsVersionContainer(IEntity entity)
        {
            // Only items of the version container kind are considered. The type check alone would
            // also accept other entities of that type.
            if (!(entity is IItem item && item.Kind == ItemKind.VersionContainer))
            {
                return false;
            }

            return IsVersionContainer(item.Type);
        }

        /// <summary>
        /// Determines whether the specified entity is version entity.
        /// </summary>
        /// <param name="entity">The entity.</param>
        /// <returns>
        ///   <c>true</c> if the specified entity is version entity; otherwise, <c>false</c>.
        /// </returns>
        public bool IsVersionEntity(IEntity entity)
        {
            // A null entity leads to a null type string, which makes the overload throw.
            return IsVersionEntity(entity?.Type, false);
        }

        /// <summary>
        /// Determines whether the entity of the type string specified is version entity.
        /// </summary>
        /// <param name="entityTypeString">The entity type string.</param>
        /// <param name="defaultValue">The default value used if the entity isn't under visibility management.</param>
        /// <returns>
        ///   <c>true</c> if the specified entity is version entity; otherwise, <c>false</c>.
        /// </returns>
        /// <exception cref="ParameterException">entityTypeString</exception>
        public bool IsVersionEntity(string entityTypeString, bool defaultValue = false)
        {
            if (string.IsNullOrWhiteSpace(entityTypeString))
            {
                throw new ParameterException("entityTypeString", "IsVersionEntity");
            }

            var entityType = GetReleaseCycleElementType(entityTypeString);
            if (entityType == null)
            {
                return defaultValue;
            }
            // Only the exact version type string counts. Container or other types of the same
            // configuration return false.
            return entityTypeString == entityType.VersionType;
        }

        /// <summary>
        /// Determines whether the specified proxy is visible in viewer mode.
        /// </summary>
        /// <param name="proxy">The proxy.</param>
        /// <param name="token">The token.</param>
        /// <returns>
        /// <c>true</c> if the specified proxy is visible in viewer mode; otherwise, <c>false</c>.
        /// </returns>
        /// <exception cref="ParameterException">proxy
        /// or
        /// token</exception>
        public virtual bool IsVisibleInViewerMode(ProxyBase proxy, ContextToken token)
        {
            if (proxy == null)
            {
                throw new ParameterException("proxy", "IsVisibleInViewerMode");
            }

            if (token == null)
            {
                throw new ParameterException("token", "IsVisibleInViewerMode");
            }

            var entity = proxy.PrimaryEntity;
            if (IsUnderReleaseManagement(entity))
            {
                return IsVisibleInViewerModeIfUnderReleaseManagement(token, proxy);
            }

            // Outside release management, the show state decides only for types under visibility
            // management. Other types fall back to the diagram rule.
            return IsUnderVisibilityManagement(entity) ? IsInState(entity, StateShow) : IsVisibleInViewerModeForDiagram(proxy);
        }

        /// <summary>
        /// Determines whether the specified instance is visible in viewer mode for the role and user specified.
        /// </summary>
        /// <param name="entity">The instance.</param>
        /// <param name="role">The role.</param>
        /// <param name="user">The user.</param>
        /// <returns>
        /// The value indicating whether the diagram shape is visible.
        /// </returns>
        public bool IsVisibleInViewerMode(IEntity entity, Role role, IUser user)
        {
            if (entity == null)
            {
                return false;
            }

            // A linked release version entity takes precedence. Visibility is decided on that
            // entity instead of this one.
            if (entity.ReleaseVersionEntity != null)
            {
                return IsVisibleInViewerMode(entity.ReleaseVersionEntity, role, user);
            }

            // A type without release cycle configuration is not restricted, so it is always
            // visible in viewer mode.
            if (!TryGetReleaseCycleElementType(entity.Type, out ReleaseCycleElementType entityType))
            {
                return true;
            }

            // A type without versions is visible only when its visibility is managed and it is
            // currently in the show state.
            if (!entityType.SupportsVersions)
            {
                return IsUnderVisibilityManagement(entity) && IsInStateShow(entity);
            }

            if (entityType.IsVersionEntity(entity))
            {
                return IsInStates(entity, entityType.ViewerStates);
            }

            // For an element that is not itself a version entity, visibility follows the last
            // version chosen for the role and user. If no version is found, the recursive call
            // gets null and returns false.
            var versionEntity = GetLastVersionEntity(entity, role, user, LastVersionStrategy.DetectFromRole, false);

            return IsVisibleInViewerMode(versionEntity, role, user);
        }

        /// <summary>
        /// Localizes any reference to a container or a container property in a version element.
        /// It should be called before any of the ChangeParent methods is called on the specified proxy.
        /// </summary>
        /// <param name="token">The token of the sessions.</param>
        /// <param name="proxy">The proxy.</param>
        public void LocalizeElement(ContextToken token, ProxyBase proxy)
        {
            if (token == null || proxy?.PrimaryEntity == null)
            {
                return;
            }

            // The element is marked as localized before read-only restrictions are lifted on its
            // association diagram and its proxy.
            StorageUtility.SetAttributeValue(proxy.PrimaryEntity, "application/x-attribute.release-cycle.is-element-localized", CultureInfo.InvariantCulture, true);

            var associationDiagram = proxy.PrimaryEntity.GetAssociationDiagram();
            if (associationDiagram != null)
            {
                StorageUtility.SetAttributeValue(associationDiagram, "application/x-attribute.readonly-collection-context", CultureInfo.InvariantCulture, ReadOnlyCollectionContext.None);
            }

            proxy.ReadOnlyContext = ReadOnlyContext.None;
        }

        /// <summary>
        /// Localizes any reference to a diagram (object flow or offer) in a version element. This method must not be called once a
        /// change to its shapes or contained items has been performed.
        /// It should be called before any of the ChangeParent methods is called on the specified proxy.
        /// </summary>
        /// <param name="token">The token of the sessions.</param>
        /// <param name="proxy">The proxy.</param>
        public void LocalizeFlow(ContextToken token, ProxyBase proxy)
        {
            if (token == null || proxy?.PrimaryEntity == null)
            {
                return;
            }

            StorageUtility.SetAttributeValue(proxy.PrimaryEntity, "application/x-attribute.release-cycle.is-flow-localized", CultureInfo.InvariantCulture, true);

            // Only the collection restriction is lifted here. The element itself stays read-only.
            proxy.ReadOnlyCollectionContext = ReadOnlyCollectionContext.None;
        }

        /// <summary>
        /// Resets the origin key references
        /// </summary>
        /// <param name="entity">The entity.</param>
        public void ResetAllContainerOriginKeyAttributes(IEntity entity)
        {
            // A version entity loses both container origin keys, while a version container only
            // loses its element container key.
            if (IsVersionEntity(entity))
            {
                StorageUtility.SetAttributeValue(entity, "application/x-attribute.release-cycle.element-container-originkey");
                StorageUtility.SetAttributeValue(entity, "application/x-attribute.release-cycle.version-container-originkey");
            }

            if (IsVersionContainer(entity))
            {
                StorageUtility.SetAttributeValue(entity, "application/x-attribute.release-cycle.element-container-originkey");
            }

            var elementContainer = GetElementContainer(entity);
            if (elementContainer == null)
            {
                return;
            }

            // All version containers and version entities under the same element container are
            // reset as well, so no stale origin key references remain.
            StorageUtility.SetAttributeValue(elementContainer, "application/x-attribute.release-cycle.master-version-container-originkey");

            foreach (var versionContainer in GetVersionContainers(elementContainer))
            {
                StorageUtility.SetAttributeValue(versionContainer, "application/x-attribute.release-cycle.element-container-originkey");
            }

            foreach (var versionEntity in GetSubjacentVersionEntities(elementContainer))
            {
                StorageUtility.SetAttributeValue(versionEntity, "application/x-attribute.release-cycle.element-container-originkey");
                StorageUtility.SetAttributeValue(versionEntity, "application/x-attribute.release-cycle.version-container-originkey");
            }
        }

        /// <summary>
        /// Sets the initial version of the entity, if version is not already set.
        /// </summary>
        /// <param name="entity">The entity.</param>
        public void SetInitialVersion(IEntity entity)
        {
            if (entity == null)
            {
                return;
            }

            var versionableEntityType = GetReleaseCycleElementType(entity);
            if (versionableEntityType == null || !versionableEntityType.IsVersionEntity(entity))
            {
                return;
            }

            // initial version already set?
            var version = entity.GetAttributes(new[] { AttributeMajorVersion, AttributeMinorVersion });
            // If either version part already exists, the initial version is not applied. This
            // keeps an existing partial version from being overwritten.
            if (version.IsNotEmpty())
            {
                return;
            }

            SetVersion(entity, versionableEntityType.InitialMajorVersion, versionableEntityType.InitialMinorVersion);
        }

        /// <summary>
        /// Sets the process owner.
        /// </summary>
        /// <param name="entity">The entity.</param>
        /// <param name="value">The value.</param>
        /// <exception cref="ParameterException">entity</exception>
        /// <exception cref="InvalidOperationException">Only the current process owner or an admin can change the attribute.</exception>
        public void SetProcessOwner(IEntity entity, object value)
        {
            if (entity == null)
            {
                throw new ParameterException("entity", "SetProcessOwner");
            }

            var currentUser = GetCurrentUser();
            var originKey = RelatedEntitiesContext.GetOriginKey(entity, AttributeProcessOwner);

            // An empty current owner allows the initial assignment. Otherwise only the same origin
            // key or an admin may change it.
            if (!string.IsNullOrWhiteSpace(originKey) && originKey != currentUser.OriginKey && !currentUser.IsAdmin())
            {
                throw new InvalidOperationException("Only the current process owner or an admin can change the attribute.");
            }

            // A non-null value is stored by its string form, and null is passed on as null.
            RelatedEntitiesContext.SetOriginKeys(entity, AttributeProcessOwner, value != null ? $"{value}" : null);
        }

        /// <summary>
        /// Tries to get the type of the entity.
        /// </summary>
        /// <param name="entityTypeString">The entity type string.</param>
        /// <param name="type">The release cycle element type.</param>
        public bool TryGetReleaseCycleElementType(string entityTypeString, out ReleaseCycleElementType type)
        {
            type = null;

            if (string.IsNullOrWhiteSpace(entityTypeString))
            {
                return false;
            }

            // An unknown type string leaves the type null and returns false.
            _settings.TypesByTypeString.TryGetValue(entityTypeString, out type);

            return type != null;
        }

        /// <summary>
        /// Tries to get the maximum version number of a version element or version container.
        /// </summary>
        /// <param name="entity">The entity.</param>
        /// <param name="version">The version.</param>
        /// <returns><c>true</c> if a maximum version number was set, <c>false</c> otherwise (in which case the initial version values are returned).</returns>
        /// <exception cref="ParameterException">entity</exception>
        public bool TryGetVersion(IEntity entity, out Version version)
        {
            if (entity == null)
            {
                throw new ParameterException("entity", "TryGetVersion");
            }

            var entityType = GetReleaseCycleElementType(entity);

            var initialMajorVersion = entityType?.InitialMajorVersion ?? 0;
            var initialMinorVersion = entityType?.InitialMinorVersion ?? 0;
            // The max-version attribute wins. When it is missing, the plain version attribute is
            // used, and -1 means neither is set. For example, max 3 with no max minor but a minor
            // version of 2 gives 3.2.
            var maxMajorVersion = entity.GetAttributeValue("application/x-attribute.release-cycle.max-major-version", entity.GetAttributeValue(AttributeMajorVersion, -1));
            var maxMinorVersion = entity.GetAttributeValue("application/x-attribute.release-cycle.max-minor-version", entity.GetAttributeValue(AttributeMinorVersion, -1));

            // Both parts must be present. A half-set version falls back to the type's initial
            // version, or to 0.0 for an unconfigured type, and returns false.
            if (maxMajorVersion != -1 && maxMinorVersion != -1)
            {
                version = new Version(maxMajorVersion, maxMinorVersion);
                return true;
            }

            version = new Version(initialMajorVersion, initialMinorVersion);

            return false;
        }

        /// <summary>
        /// Updates all elements linked to the master controlled by the instance whose primary entity it is master of if this value is
        /// different from the value already set (action must be included in the operation settings of the handler). Updates include the
        /// structure, i.e. the shapes with the elements located in them.
        /// </summary>
        /// <param name="token">The token of the session.</param>
        /// <param name="variantProxy">The variant proxy.</param>
        /// <param name="simulation">The simulation result object; if not null, operation is simulated without writing anything to the storage.</param>
        /// <returns>The non-trivial settings of the action (selections and ContextMenuTiggered property if there is at least one linked element, null otherwise).</returns>
        public ViewContentActionResult UpdateVariant(ContextToken token, ProxyBase variantProxy, OperationDataResult<bool> simulation = null)
        {
            var isSimulated = simulation != null;
            
            // Masters and variants not in process are left unchanged and return null. In
            // simulation the reason is reported as a warning.
            if (IsMaster(variantProxy.PrimaryEntity))
            {
                if (isSimulated)
                {
                    simulation.SetData(false);
                    simulation.SetMessage(Resources.Info_UpdateVariant_SelectedElementMaster);
                    simulation.SetType(OperationResultType.Warning);
                }

                return null;
            }

            if (!(IsInStateInProcess(variantProxy.PrimaryEntity)))
            {
                if (isSimulated)
                {
                    simulation.SetData(false);
                    simulation.SetMessage(Resources.Info_UpdateVariant_NotInProcess);
                    simulation.SetType(OperationResultType.Warning);
                }

                return null;
            }

            var newShapes = new HashSet<FacetViewSelection>();
            var preservedShapes = new HashSet<FacetViewSelection>();
            var masterOnlyNewShapes = new HashSet<FacetViewSelection>();
            var masterOnlyPreservedShapes = new HashSet<FacetViewSelection>();

            // The last released master is preferred. The current master is used only when nothing
            // has been released.
            var master = GetLastReleasedMaster(token, variantProxy) ?? GetMaster(token, variantProxy);
            if (master == null)
            {
                if (isSimulated)
                {
                    simulation.SetData(false);
                    simulation.SetMessage(Resources.Info_UpdateVariant_NoValidMaster);
                    simulation.SetType(OperationResultType.Error);
                }

                return null;
            }

            // The four sets are filled by the overload and then handed unchanged to the result.
            UpdateVariant(token, variantProxy, master, newShapes, preservedShapes, masterOnlyNewShapes, masterOnlyPreservedShapes, simulation);

            return new ViewContentActionResult(newShapes, preservedShapes, masterOnlyNewShapes, masterOnlyPreservedShapes, false, null, false, false, null);
        }

        /// <summary>
        /// Determines whether this instance has all elements associated to it consistent with the release cycle rules.
        /// </summary>
        /// <param name="entity">The entity.</param>
        /// <param name="missingAssociatedReleasableElements">The missing associated releasable elements.</param>
        /// <param name="maxResults">The maximum number of element inconsistencies to return.</param>
        /// <param name="visitedEntities">Visited entities must not be visited twice</param>
        /// <returns>
        ///   <c>true</c> if this instance has all releasable elements consistent; otherwise, <c>false</c>.
        /// </returns>
        public virtual bool ValidateAssociatedFreezableElements(IEntity entity,
                                                                HashSet<Tuple<IEntityType, IEntity, string>> missingAssociatedReleasableElements = null, int maxResults = 1, HashSet<IPrimaryKey> visitedEntities = null)
        {
            if (entity == null)
            {
                return false;
            }

            // The collection is shared across the recursion. Once it holds maxResults entries,
            // further checking stops and the result is false.
            missingAssociatedReleasableElements ??= new HashSet<Tuple<IEntityType, IEntity, string>>();
            if (missingAssociatedReleasableElements.Count >= maxResults)
            {
                return false;
            }

            visitedEntities ??= new HashSet<IPrimaryKey>();
            // An entity already seen is not traversed again, which stops cycles between diagrams
            // and items. It reports whatever has been collected so far.
            if (visitedEntities.Contains(entity.PrimaryKey))
            {
                return missingAssociatedReleasableElements.IsEmpty();
            }

            visitedEntities.Add(entity.PrimaryKey);

            var method = entity.Storage.GetFromApplicationLayerStorage<IMethod>(als => als.Context.Method);

            // This records every incomplete item in the shared collection with its naming
            // attribute, so callers can list what blocks the release.
            bool ValidateAddingShape(IItem shapeItem)
            {
                if (IsIncomplete(shapeItem))
                {
                    var type = method.FindEntityType(shapeItem);
                    missingAssociatedReleasableElements.Add(new Tuple<IEntityType, IEntity, string>(type, shapeItem, type?.GetNamingAttributeType()?.Name));
                    return false; // immediately return for all incomplete elements
                }

                return true;
            }

            if (entity is IDiagram diagram)
            {
                // The diagram and its association diagram are checked together. Duplicates by
                // origin key are removed before their shapes are read.
                var diagrams = StorageUtility.Yield<IEntity>(entity, diagram.GetAssociationDiagram()).ToList();
                var originKeys = diagrams.Select(e => e.OriginKey).ToHashSet();

                // check shapes including all child diagrams
                var currentLevelShapes = diagrams.DistinctBy(e => e.OriginKey)
                                                 .SelectMany(e =>
                                                             {
                                                                 if (e is IDiagram d)
                                                                 {
                                                                     return d.GetShapes();
                                                                 }

                                                                 return Enumerable.Empty<IShape>();
                                                             });
                foreach (var shape in currentLevelShapes)
                {
                    // The shape of the element container itself is not part of the associated
                    // elements and is skipped.
                    if (shape.Item.OriginKey == GetElementContainer(entity)?.OriginKey)
                    {
                        continue;
                    }

                    if (!ValidateAddingShape(shape.Item))
                    {
                        return false;
                    }

                    var childDiagram = shape.GetChildDiagram(null, Context, GetCurrentUser());
                    if (childDiagram != null && !shape.IsInterfaceShape())
                    {
                        // A child diagram that is the entity itself is not checked again.
                        if (!entity.PrimaryKey.Equals(childDiagram?.PrimaryKey))
                        {
                            // The return value is not used here, because findings reach the caller
                            // through the shared collection checked at the end.
                            ValidateAssociatedFreezableElements(childDiagram, missingAssociatedReleasableElements, maxResults, visitedEntities);
                        }
                    }
                }

                // Without an element container, the items are taken from the secondary entities of
                // the entity's proxy. If there is no proxy, nothing is checked.
                var elementContainers = GetElementContainer(entity) is IItem ec ? ec.YieldThis() : ProxyBase.Get(Context, entity)?.SecondaryEntities.OfType<IItem>() ?? Enumerable.Empty<IItem>();

                // check for coronas
                foreach (var shape in elementContainers.SelectMany(i => i.GetShapes()
                                                                         .SelectMany(s => s.GetConnectedShapes().Where(c => originKeys.Contains(c.Diagram.OriginKey) && c.IsCoronaObject()))))
                {
                    if (!ValidateAddingShape(shape.Item))
                    {
                        return false;
                    }
                }
            }
            else if (entity is IItem item)
            {
                var associationDiagram = item.GetAssociationDiagram();
                if (associationDiagram != null)
                {
                    ValidateAssociatedFreezableElements(associationDiagram, missingAssociatedReleasableElements, maxResults, visitedEntities);
                }

                // check coronas
                var coronaTypes = GetReleaseCycleElementType(item)?.CoronaLikeTypes;
                if (coronaTypes != null && coronaTypes.IsNotEmpty())
                {
                    foreach (var sourceItem in item.GetSourceItems(coronaTypes.Select(t => t.ConnectionType).Distinct()))
                    {
                        foreach (var connectedItem in sourceItem.GetSourceItems(coronaTypes.Select(t => t.ConnectedType).Distinct()))
                        {
                            // The connection and connected types were filtered separately, so the
                            // exact pair is checked against the configured corona types.
                            if (coronaTypes.Contains(new CxnType(sourceItem.Type, connectedItem.Type)))
                            {
                                if (!ValidateAddingShape(connectedItem))
                                {
                                    return false;
                                }
                            }
                        }
                    }

                    // The same check is repeated in the target direction for outgoing connections.
                    foreach (var targetItem in item.GetTargetItems(coronaTypes.Select(t => t.ConnectionType).Distinct()))
                    {
                        foreach (var connectedItem in targetItem.GetTargetItems(coronaTypes.Select(t => t.ConnectedType).Distinct()))
                        {
                            if (coronaTypes.Contains(new CxnType(targetItem.Type, connectedItem.Type)))
                            {
                                if (!ValidateAddingShape(connectedItem))
                                {
                                    return false;
                                }
                            }
                        }
                    }
                }
            }

            // True only when no entity anywhere in the traversal recorded an incomplete element.
            return missingAssociatedReleasableElements.IsEmpty();
        }

        #region private methods

        /// <summary>
        /// A freezable item is incomplete as long as no released version of it exists, so it
        /// cannot be frozen to one.
        /// </summary>
        private bool IsIncomplete(IItem item) => IsFreezableType(item) && GetLatestReleasedVersionEntity(item, Role.Editor, GetCurrentUser()) == null;

        /// <summary>
        /// Gets the version entity or a corrected entity if the input version entity is no version entity.
        /// </summary>
        /// <param name="entity">The version entity candidate.</param>
        /// <param name="hasReturnedVersionableEntity">The hasReturnedVersionableEntity is true if return element is a version entity and no corrected element of the given candidate. As a result the candidate is a version entity itself</param>
        /// <returns>The corrected version entity or the input entity, if no correction is needed.</returns>
        internal IEntity GetPossiblyCorrectedVersionEntity(IEntity entity, out bool hasReturnedVersionableEntity)
        {
            var versionEntityType = GetReleaseCycleElementType(entity);
            // A null type compares as not equal to true, so unconfigured entities fall through to
            // the element type lookup.
            if (versionEntityType?.IsVersionEntity(entity) == true)
            {
                //candidate is a version entity
                hasReturnedVersionableEntity = versionEntityType.SupportsVersions;
                return entity;
            }

            // The entity is mapped to its element type's primary entity type. The version entity
            // is then taken from the entity's proxy.
            var elementType = Context.RuleSet.GetElementType(entity);
            var type = elementType.PrimaryMapping.EntityTypeString;

            versionEntityType = GetReleaseCycleElementType(type);
            if (versionEntityType != null)
            {
                // element type required
                var versionEntity = ProxyBase.Get(Context, entity)
                                             ?.PrimaryEntity;
                if (versionEntityType.IsVersionEntity(versionEntity))
                {
                    // version entity
                    hasReturnedVersionableEntity = versionEntityType.SupportsVersions;
                    return versionEntity;
                }
            }

            //no version entity found
            hasReturnedVersionableEntity = false;
            return entity;
        }

        /// <summary>
        /// Initializes the latest version attributes.
        /// </summary>
        /// <param name="entity">The entity.</param>
        internal void InitializeLatestVersionAttributes(IEntity entity)
        {
            if (entity == null)
            {
                return;
            }

            var releaseCycleElementType = GetReleaseCycleElementType(entity);
            if (releaseCycleElementType == null)
            {
                return;
            }

            if (!releaseCycleElementType.SupportsVersions)
            {
                return;
            }

            var versionContainer = GetVersionContainer(entity);
            // The version container is preferred. The element container is used only when there is
            // no version container, and nothing is written when neither exists.
            var elementContainer = GetElementContainer(versionContainer ?? entity);
            var container = versionContainer ?? elementContainer;
            if (container == null)
            {
                return;
            }

            // set last in process or released version in element for the version selection service
            StorageUtility.SetAttributeValue(container, "application/x-attribute.release-cycle.version-originkey-last-in-process-or-released", entity?.OriginKey);

            // auto even if new version candidate had a current date after release date
            if (container != entity)
            {
                ExecuteAutoTransitions(entity);
            }
        }

        #endregion
    }
}
