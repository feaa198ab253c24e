using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using Evvitor.Base.Framework.BusinessObjects;
using Evvitor.Base.Framework.Exceptions;
using Evvitor.Base.Framework.FrameworkServices.BusinessObjects;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Permissions;
using Evvitor.Base.Framework.FrameworkServices.Permissions.Utilities;
using Evvitor.Base.Framework.Method;
using Evvitor.Base.Framework.Services;
using Evvitor.Base.Framework.Services.ContextService;

namespace Evvitor.Base.Framework.FrameworkServices.Utilities
{
    /// <summary>
    ///     Bests the static helper class for permissions features in Evvitor.
    ///     Using the entities of the OriginKey model.
    ///     Note that in our core we are using the term UserPermission for the relationship between
    ///     PermissionHolder and the relevant UserPrimaryKey. (Fields: PermissionHolder + UserPrimaryKey)
    /// </summary>
    public static partial class PermissionHelper
    {
        /// <summary>
        ///     Gets the origin key of the favorite CRUD permission set.
        /// </summary>
        public const string FAVORITE_PERMISSION_SET_CRUD_ORIGIN_KEY = "3CE0EE75-7CE7-4D07-8749-9EC35397A386";

        /// <summary>
        ///     Gets the origin key of the favorite show permission set.
        /// </summary>
        public const string FAVORITE_PERMISSION_SET_VIEW_ORIGIN_KEY = "F63787D4-D734-4894-9BD2-E9D27B540B59";

        /// <summary>
        ///     The string added in some exception texts to indicate that an exception was thrown in an outer
        ///     Transaction.
        /// </summary>
        private const string IN_OUTER_TRANSACTION_HINT = " (in outer Transaction)";

        /// <summary>
        ///     <para>
        ///         Gets the attribute type of the attribute that holds the relationship to the permission set in
        ///         its related entitites.
        ///     </para>
        ///     <para>
        ///         Whom are using the attribute of type "ATX_PERMISSION_SETS" (PERMISSIONSETS_ATTRIBUTE_TYPE)
        ///         to relate to permission sets.
        ///     </para>
        /// </summary>
        public const string PERMISSIONSETS_ATTRIBUTE_TYPE = "ATX_PERMISSION_SETS";

        /// <summary>
        ///     Gets the item type of permission sets.
        /// </summary>
        public const string PERMISSIONSET_ITEM_TYPE = "OTX_CONFIG_PERMISSION_SET";

        /// <summary>
        ///     The fixed prefix of permission set attribute types.
        /// </summary>
        private const string PERMISSION_ATTRIBUTE_TYPE_PREFIX = "ATX_CONFIG_PERMISSION_";

        /// <summary>
        ///     Gets the attribute type that is used to designate usergroups/entities containing permission relationships.
        /// </summary>
        public const string PERMISSION_CONTROLS_ATTRIBUTE_TYPE = "ATX_PERMISSION_CONTROLS";

        /// <summary>
        ///     Gets the item type of permission controls.
        /// </summary>
        public const string PERMISSION_CONTROLS_ITEM_TYPE = "OTX_PERMISSION_CONTROL";

        /// <summary>
        ///     Gets the origin key of the favorite standard default permission set.
        /// </summary>
        public const string PERMISSION_FOR_OTHER_USER_NO_PERMISSIONS_STD_PERMISSION_SET_ORIGIN_KEY =
            "8AAAF732-EA3E-4000-A791-BB7721D807E9";

        /// <summary>
        ///     Gets the attribute type for the permission usergroup overwrite feature.
        /// </summary>
        public const string PERMISSION_FOR_OTHER_USER_TYPE = "ATX_PERMISSION_FOR_OTHER_USER";

        /// <summary>
        ///     Gets the attribute type of the attribute that holds information about whether the permissions
        ///     of assigned permission sets are inherited from the parent element.
        /// </summary>
        public const string PERMISSION_INHERIT_ATTRIBUTE_TYPE = "ATX_PERMISSION_INHERIT_FROM_PARENT";

        /// <summary>
        ///     Gets the attribute type of the attribute that holds information about how permissions are inherited
        ///     from the parent element.
        /// </summary>
        public const string PERMISSION_INHERIT_MODE_ATTRIBUTE_TYPE = "ATX_PERMISSION_INHERIT_MODE";

        /// <summary>
        ///     Has the value code for the default mode of permission inheritance.
        /// </summary>
        public const string PERMISSION_INHERIT_MODE_INHERIT_DEFAULT = "AVTX_INHERIT_DEFAULT";

        /// <summary>
        ///     Has the value code for the none-inheritance mode of permission inheritance.
        /// </summary>
        public const string PERMISSION_INHERIT_MODE_INHERIT_NONE = "AVTX_INHERIT_NONE";

        /// <summary>
        ///     Has the value code for the parent-inheritance mode of permission inheritance.
        /// </summary>
        public const string PERMISSION_INHERIT_MODE_INHERIT_PARENT = "AVTX_INHERIT_PARENT";

        /// <summary>
        ///     Gets the attribute type of the attribute that holds information about whether the permissions
        ///     of assigned permission sets are shown in additional to the permissions of the parent element.
        /// </summary>
        /// <remarks>
        ///     <para>Deprecated since 2017.01.</para>
        ///     <para>
        ///         Replaced with <see cref="PERMISSION_INHERIT_MODE_ATTRIBUTE_TYPE" /> since 2017.01.
        ///     </para>
        /// </remarks>
        public const string PERMISSION_MODE_ATTRIBUTE_TYPE = "ATX_PERMISSION_MODE";

        /// <summary>
        ///     Gets a value code for the exclusive mode of displaying permissions.
        /// </summary>
        /// <remarks>
        ///     <para>Deprecated since 2017.01.</para>
        ///     <para>
        ///         Replaced with <see cref="PERMISSION_INHERIT_MODE_INHERIT_NONE" /> in
        ///         <see cref="PERMISSION_INHERIT_MODE_ATTRIBUTE_TYPE" /> since 2017.01.
        ///     </para>
        /// </remarks>
        public const string PERMISSION_MODE_EXCLUDE_OTHERS = "AVTX_EXCLUDE_OTHER_USERS";

        /// <summary>
        ///     Gets a value code for the parent inherit mode of displaying permissions.
        /// </summary>
        /// <remarks>
        ///     <para>Deprecated since 2017.01.</para>
        ///     <para>
        ///         Replaced with <see cref="PERMISSION_INHERIT_MODE_INHERIT_PARENT" /> in
        ///         <see cref="PERMISSION_INHERIT_MODE_ATTRIBUTE_TYPE" /> since 2017.01.
        ///     </para>
        /// </remarks>
        public const string PERMISSION_MODE_PARENT_PERMISSIONS_FOR_OTHER_USERS =
            "AVTX_PARENT_PERMISSIONS_FOR_OTHER_USERS";

        /// <summary>
        ///     Gets a value code for the inherit Standard No Permissions mode of displaying permissions.
        /// </summary>
        /// <remarks>
        ///     <para>Deprecated since 2017.01.</para>
        ///     <para>
        ///         Replaced with <see cref="PERMISSION_INHERIT_MODE_INHERIT_NONE" /> in
        ///         <see cref="PERMISSION_INHERIT_MODE_ATTRIBUTE_TYPE" /> since 2017.01.
        ///     </para>
        /// </remarks>
        [System.Obsolete(
            "Was used in an intermediate Version. Use NoPermissions permission set for other users now.")]
        public const string PERMISSION_OTHER_USERS_NO_PERMISSIONS = "AVTX_OTHER_USERS_NO_PERMISSIONS";

        /// <summary>
        ///     Gets a value code for the inherit Standard Unchanged mode of displaying permissions.
        /// </summary>
        /// <remarks>
        ///     <para>Deprecated since 2017.01.</para>
        /// </remarks>
        [System.Obsolete(
            "Was used in an intermediate Version. Leave permission set for other users empty to not change their permission.")]
        public const string PERMISSION_OTHER_USERS_UNCHANGED = "AVTX_OTHER_USERS_UNCHANGED";

        /// <summary>
        ///     The fixed prefix of permission types.
        /// </summary>
        public const string PERMISSION_PREFIX = "Permission";

        /// <summary>
        ///     <para>
        ///         Gets the attribute type of the attribute that holds the relationship to the usergroup in its
        ///         related entities.
        ///     </para>
        ///     <para>
        ///         Whom are using the attribute of type "ATX_PERMISSION_GROUPS" (USERGROUPS_ATTRIBUTE_TYPE)
        ///         to relate to permission groups.
        ///     </para>
        /// </summary>
        public const string USERGROUPS_ATTRIBUTE_TYPE = "ATX_PERMISSION_GROUPS";

        /// <summary>
        ///     <para>
        ///         Gets the attribute type of the attribute that holds the relationship to the user in its
        ///         related entities.
        ///     </para>
        ///     <para>
        ///         Whom are using the attribute of type "ATX_PERMISSION_USERS" (USERS_ATTRIBUTE_TYPE)
        ///         to relate to permission users.
        ///     </para>
        /// </summary>
        public const string USERS_ATTRIBUTE_TYPE = "ATX_PERMISSION_USERS";

        /// <summary>
        ///     <para>Aborts already queued calculation actions and deletes the relevant calculation queue.</para>
        ///     <para>
        ///         Can be used to start code (recalculation of permissions) in a restricted environment (restricted means:
        ///         permission calculation queue is empty) without triggering a complete calculation cycle.
        ///     </para>
        /// </summary>
        /// <param name="context">Specifies the method context of the calculations.</param>
        public static void AbortCalculationForContext(IContext context)
        {
            PermissionCalculationQueue.AbortQueueAndDisposeInstance(context);
        }

        /// <summary>
        ///     <para>Gets a value indicating whether the specified entity can have its own permissions.</para>
        /// </summary>
        /// <remarks>
        ///     <para>Can have own permissions means: Entity is not a part of an other entitity.</para>
        /// </remarks>
        /// <param name="proxy">Specifies the proxy whom wrapps the potential permission carrying entity.</param>
        /// <param name="permissionCalculationToken">Specifies the permission calculation context.</param>
        /// <returns>true, if the entity can have own permissions, false otherwise.</returns>
        public static bool CanHaveOwnPermission(this ProxyBase proxy, ContextToken permissionCalculationToken = null)
        {
            if (proxy == null || proxy.PrimaryEntity == null)
            {
                return false;
            }

            // Only the boolean result is wanted here; the master entity is discarded.
            IEntity dummyMasterEntity;
            return proxy.PrimaryEntity.CanHaveOwnPermissions(proxy.Context, out dummyMasterEntity,
                permissionCalculationToken);
        }

        /// <summary>
        ///     <para>Gets a value indicating whether the specified entity can have its own permissions.</para>
        /// </summary>
        /// <remarks>
        ///     <para>Can have own permissions means: Entity is not a part of an other entitity.</para>
        /// </remarks>
        /// <param name="entity">Specifies the permission carrying entity.</param>
        /// <param name="context">Specifies the method context.</param>
        /// <param name="potentialMasterEntity">
        ///     <para>
        ///         Returns the potential master entity of the queried entity, if the queried entity is a part of a
        ///         composition of entities.
        ///     </para>
        ///     <para>
        ///         This parameter will artificially be set to null if the queried entity (this entity) can have its
        ///         own permissions.
        ///     </para>
        /// </param>
        /// <param name="permissionCalculationToken">Specifies the permission calculation context.</param>
        /// <returns>true, if the entity can have own permissions, false otherwise.</returns>
        public static bool CanHaveOwnPermissions(this IEntity entity, IContext context,
            out IEntity potentialMasterEntity,
            ContextToken permissionCalculationToken)
        {
            // The out parameter must be assigned on every path, including the early returns.
            potentialMasterEntity = null;

            if (entity == null || context == null)
            {
                return false;
            }

            // A missing token is created on demand. If that fails, the entity is treated as unable
            // to carry permissions.
            if (permissionCalculationToken == null)
            {
                permissionCalculationToken = TryCreatePermissionCalculationContextToken(
                    entity, context, null);
            }

            if (permissionCalculationToken == null)
            {
                return false;
            }

            // The attribute check runs against the permission-editable entity of the token, while
            // the container lookup below uses the entity that was passed in.
            var relevantEntity = GetPermissionEditableEntity(entity, permissionCalculationToken);

            var releaseCycleBehaviour = context.Behaviours.ReleaseBehaviour;

            // An entity type whose method lacks the inherit attribute cannot carry its own
            // permissions, and potentialMasterEntity stays null.
            if (!MethodHelper.ContainsAttributeType(context.Method, relevantEntity,
                PERMISSION_INHERIT_ATTRIBUTE_TYPE))
            {
                return false;
            }

            var masterEntity = releaseCycleBehaviour.GetElementContainer(entity);

            // When there is no container, the entity acts as its own master, so callers always get
            // a non-null value on a true result.
            potentialMasterEntity = masterEntity ?? entity;

            return true;
        }

        /// <summary>
        ///     Some server-side logic (API) uses a different data structure. Convert the received information
        ///     into a common structure.
        /// </summary>
        public static UserPermissions<IPrimaryKey>
            ConvertDataFromLegacyStructure(IEnumerable<PermissionTypeForUser> permissions)
        {
            // A null input gives null rather than an empty result.
            if (permissions == null)
            {
                return null;
            }

            // The permissions are aggregated per user key, so several entries for the same user
            // are combined rather than overwriting one another.
            var result = UserPermissions<IPrimaryKey>.Create(false);

            foreach (var entry in permissions)
            {
                result.AggregatePermissions(entry.UserPrimaryKey,
                    new PermissionsHolder(entry.PermissionType));
            }

            return result;
        }

        /// <summary>
        ///     <para>
        ///         Metric that independent given elements with permission children are contained in a list of
        ///         elements.
        ///     </para>
        /// </summary>
        /// <param name="proxies">Specifies the elements that may contain permission children.</param>
        /// <returns>Returns the number of independent elements with permission children.</returns>
        public static int CountWithPermissionChildren(this IEnumerable<ProxyBase> proxies)
        {
            // Each parent origin key is counted once, so elements that share a parent are not
            // counted twice.
            var visitedParents = new HashSet<string>();

            // The null check and the filtering of null elements happen before the collection walk.
            foreach (var proxy in proxies.CheckNull().ExcludeNullValues())
            {
                CollectWithPermissionChildren(proxy, visitedParents, null);
            }

            return visitedParents.Count;
        }

        /// <summary>
        ///     Finds the user groups of an application that have a specific permission set assigned.
        /// </summary>
        public static IEnumerable<IUserGroup>
            FindUserGroupsWithAssignedPermissionSet(IStorage storage, string permissionSetOriginKey)
        {
            if (storage == null)
            {
                return null;
            }

            // The match is on the permission-set attribute in the invariant culture, with the
            // origin key as the search value.
            return storage.FindEntities<IUserGroup>(null, null,
                new[] { PERMISSIONSETS_ATTRIBUTE_TYPE }, new[] { CultureInfo.InvariantCulture },
                permissionSetOriginKey, true);
        }

        /// <summary>
        ///     Finds the users of an application that have a specific permission set assigned.
        /// </summary>
        public static IEnumerable<IUser> FindUsersWithAssignedPermissionSet(IStorage storage,
            string permissionSetOriginKey)
        {
            if (storage == null)
            {
                return null;
            }

            return storage.FindEntities<IUser>(null, null,
                new[] { PERMISSIONSETS_ATTRIBUTE_TYPE }, new[] { CultureInfo.InvariantCulture },
                permissionSetOriginKey, true);
        }

        /// <summary>
        ///     Gets all grantable permission types available in the passed context.
        /// </summary>
        /// <param name="context">Specifies the method context of the item.</param>
        /// <returns>The list of available permission types of the passed context.</returns>
        public static IEnumerable<PermissionType> GetAllGrantablePermissionTypes(this IContext context)
        {
            yield return PermissionType.NewElement;
            yield return PermissionType.EditElement;
            yield return PermissionType.DeleteElement;
            yield return PermissionType.ShowElement;
            yield return PermissionType.ApproveElement;
            yield return PermissionType.OpenElement;

            // Architectural permission types are offered only when the feature is active. A null
            // context yields just the six base types.
            if (context?.ActivatedFeatures.Contains("ArchitecturalPermissionsFeature") ?? false)
            {
                yield return PermissionType.NewArchitecturalElement;
                yield return PermissionType.EditArchitecturalElement;
                yield return PermissionType.DeleteArchitecturalElement;
            }
        }

        /// <summary>
        ///     Gets the assigned and configured permission sets of the passed entity.
        /// </summary>
        /// <param name="entity">Specifies the permission entity to query assigned permission sets for.</param>
        /// <returns>All permission sets configured for the queried entity.</returns>
        public static IEnumerable<IItem> GetAssignedPermissionSets(this IEntity entity)
        {
            return entity != null
                ? RelatedEntitiesContext.GetOriginKeys(entity, PERMISSIONSETS_ATTRIBUTE_TYPE, null)
                    .Select(entity.Storage.LoadByOriginKey<IItem>)
                : Enumerable.Empty<IItem>();
        }

        /// <summary>
        ///     Metric that computes the statistics about how many permissionCalculationActions are queued in the current context.
        /// </summary>
        /// <remarks>
        ///     <para>You can use this metric to display in the UI how many permission calculations are currently running.</para>
        ///     <para>
        ///         The calculation queue contains permission calculation actions for each entity which has to be
        ///         recalculated.
        ///     </para>
        /// </remarks>
        /// <param name="context">Specifies the current method context.</param>
        /// <returns>The number of action queue items stored in the queue.</returns>
        public static int GetCalculationQueueItemCount(this IContext context)
        {
            return PermissionCalculationQueue.GetQueueItemCountForContext(context);
        }

        /// <summary>
        ///     <para>
        ///         Gets the default permissions for a specific user. Either by its assigned permission sets or by
        ///         its roles.
        ///     </para>
        /// </summary>
        /// <remarks>
        ///     <para>Returns also <see cref="PermissionType.None" /> if no permissions are needed (user is not assigned).</para>
        /// </remarks>
        /// <param name="user">Specifies the user.</param>
        /// <param name="context">Specifies the method context. (Optional)</param>
        /// <returns>Returns the default permission for the passed user.</returns>
        public static PermissionsHolder GetDefaultPermissions(this IUser user,
            IContext context = null)
        {
            if (user == null)
            {
                throw new System.ArgumentNullException(nameof(user));
            }

            if (context == null)
            {
                // The context is optional. If the user yields none, only the architectural branch
                // is affected.
                context = user.GetContext();
            }

            // Assigned permission sets replace the roles completely; the role permissions below
            // are not merged in.
            if (user.HasAssignedPermissionSets())
            {
                return user.GetPermissionsFromAssignedPermissionSets();
            }

            // Each role adds its own permissions and none removes any. A user in no role ends up
            // with an empty holder, which means no permissions.
            var defaultPermissions = new PermissionsHolder();

            // Architectural permissions also need the feature to be active. If no context can be
            // found, even an Architect does not get them.
            if (user.IsInRole(Role.Architect) && context != null
                                              && context.ActivatedFeatures.Contains(
                                                  "ArchitecturalPermissionsFeature"))
            {
                defaultPermissions.SetPermitted(PermissionType.NewArchitecturalElement, true);
                defaultPermissions.SetPermitted(PermissionType.EditArchitecturalElement, true);
                defaultPermissions.SetPermitted(PermissionType.DeleteArchitecturalElement, true);
            }

            if (user.IsInRole(Role.Approver))
            {
                defaultPermissions.SetPermitted(PermissionType.ApproveElement, true);
            }

            if (user.IsInRole(Role.Editor))
            {
                defaultPermissions.SetPermitted(PermissionType.NewElement, true);
                defaultPermissions.SetPermitted(PermissionType.EditElement, true);
                defaultPermissions.SetPermitted(PermissionType.DeleteElement, true);
            }

            if (user.IsInRole(Role.Viewer))
            {
                defaultPermissions.SetPermitted(PermissionType.ShowElement, true);
                defaultPermissions.SetPermitted(PermissionType.OpenElement, true);
            }

            return defaultPermissions;
        }

        /// <summary>
        ///     Gets all entities that are directly referenced by the passed permission group.
        /// </summary>
        public static IEnumerable<IEntity> GetEntitiesDirectlyReferencedByPermissionUserGroup(
            this IUserGroup group)
        {
            if (group == null)
            {
                return Enumerable.Empty<IEntity>();
            }

            // The group is matched through both names of the permission-groups attribute.
            return group.Storage.FindEntities<IItem, IDiagram>(null, null,
                StorageUtility.Yield(USERGROUPS_ATTRIBUTE_TYPE,
                    "application/x-attribute.permission-groups"),
                CultureInfo.InvariantCulture.YieldThis(),
                group.OriginKey, true);
        }

        /// <summary>
        ///     <para>
        ///         Gets a list of all known entity origin keys that currently are used to aggregate permissions
        ///         "upstream".
        ///     </para>
        /// </summary>
        public static IEnumerable<IEntity> GetEntitiesWithPermissionDirectlyMaintained(this IStorage storage)
        {
            if (storage == null)
            {
                return Enumerable.Empty<IEntity>();
            }

            // "||*||" is passed as the search value to match any entity with either attribute set.
            // Both the attribute-type name and its MIME-style name are queried.
            return storage.FindEntities<IItem, IDiagram>(null, null,
                StorageUtility.Yield(USERGROUPS_ATTRIBUTE_TYPE,
                    "application/x-attribute.permission-groups",
                    PERMISSION_CONTROLS_ATTRIBUTE_TYPE,
                    "application/x-attribute.permission-controls"),
                CultureInfo.InvariantCulture.YieldThis(),
                "||*||", true);
        }

        /// <summary>
        ///     Tries to obtain the facet for calculation behaviour queries.
        /// </summary>
        /// <param name="proxy">Specifies the proxy to query.</param>
        /// <returns>Returns the facet if obtainable.</returns>
        public static Facet GetFacetForCalculation(this ProxyBase proxy)
        {
            if (proxy == null)
            {
                return null;
            }

            var facetTypeName = proxy.FacetType?.Name;

            // With facet permissions enabled, a facet configuration item names its own facet
            // through AT_ID. This takes precedence over the proxy's facet type.
            if (proxy.Context.ActivatedFeatures.Contains("FacetPermissionsFeature")
                && proxy.PrimaryEntity.Type == "OTX_CONFIGURATION_FACET")
            {
                facetTypeName = proxy.PrimaryEntity.GetAttributeValue<string>("AT_ID",
                    CultureInfo.InvariantCulture);
            }

            // A shape without a facet of its own falls back to the facet of its diagram.
            if (string.IsNullOrEmpty(facetTypeName) && proxy.PrimaryEntity is IShape shape)
            {
                if (shape.Diagram == null)
                {
                    proxy.EventLog.LogWarning(0,
                        "GetFacetForCalculation: Shape with OriginKey '{OriginKey}' has no diagram - cannot determine facet using diagram!",
                        shape.OriginKey);
                }
                else
                {
                    facetTypeName = ProxyBase.Get(proxy.Context, shape.Diagram)?.FacetType?.Name;
                }
            }

            // A connection takes the facet of the first diagram that any of its shapes lies on.
            if (string.IsNullOrEmpty(facetTypeName) && proxy.PrimaryEntity is IItem item &&
                item.Kind == ItemKind.CXN && item.GetShapes().IsNotEmpty())
            {
                var diagram = item.GetShapes().Select(s => s.Diagram).ExcludeNullValues().FirstOrDefault();

                if (diagram == null)
                {
                    proxy.EventLog.LogWarning(0,
                        "GetFacetForCalculation: Now Shape of Item with OriginKey '{OriginKey}' has a diagram - cannot determine facet using diagram!",
                        item.OriginKey);
                }
                else
                {
                    facetTypeName = ProxyBase.Get(proxy.Context, diagram)?.FacetType?.Name;
                }
            }

            if (string.IsNullOrEmpty(facetTypeName))
            {
                return null;
            }

            // An unknown facet name yields null rather than throwing.
            if (!proxy.Context.Facets.TryGetValue(facetTypeName, out var facet))
            {
                return null;
            }

            return facet;
        }

        /// <summary>
        ///     Gets all entities that are directly and indirectly referenced by the passed permission group.
        /// </summary>
        public static IEnumerable<IEntity> GetPermissableEntitiesReferencedByPermissionUserGroup(
            this IUserGroup group, IContext context)
        {
            if (group == null)
            {
                return Enumerable.Empty<IEntity>();
            }

            var directlyReferencedEntities =
                group.GetEntitiesDirectlyReferencedByPermissionUserGroup();

            // Without the maintenance feature, the directly referenced entities are the whole
            // answer.
            if (!context.ActivatedFeatures.Contains("PermissionsMaintenanceExtensionFeature"))
            {
                return directlyReferencedEntities;
            }

            // Entities are collapsed to the distinct origin keys stored in their origin-key
            // attribute, then reloaded. Keys that no longer load are dropped.
            var keys = new HashSet<string>(directlyReferencedEntities
                .Select(e =>
                    e.GetAttributeValue<string>("application/x-attribute.originkey", null))
                .ExcludeNullValues());
            return keys.Select(k => group.Storage.LoadByOriginKey<IEntity>(k))
                .ExcludeNullValues();
        }

        /// <summary>
        ///     Gets the origin key of the owner entity declared by the passed permission control.
        /// </summary>
        public static string GetPermissionControlOwnerOriginKey(this IItem permissionControl)
        {
            if (permissionControl == null)
            {
                throw new ParameterException(nameof(permissionControl),
                    nameof(GetPermissionControlOwnerOriginKey));
            }

            // The type check is ordinal and case-sensitive.
            if (!PERMISSION_CONTROLS_ITEM_TYPE.Equals(permissionControl.Type))
            {
                throw new ParameterException(nameof(permissionControl),
                    "The parameter as to be of Type OTX_PERMISSION_CONTROL.");
            }

            return permissionControl.GetAttributeValue<string>("application/x-attribute.originkey", null);
        }

        /// <summary>
        ///     Gets the permission attribute type that belongs to the passed permission type.
        /// </summary>
        public static string GetPermissionSetAttributeType(this PermissionType permissionType)
        {
            // The attribute type ends in the numeric value of the enum. For example, a permission
            // type whose value is 4 maps to "ATX_CONFIG_PERMISSION_4". GetPermissionType reverses
            // this mapping.
            return $"{PERMISSION_ATTRIBUTE_TYPE_PREFIX}{(int) permissionType}";
        }

        /// <summary>
        ///     Gets list of permission types representing this set.
        /// </summary>
        public static PermissionsHolder GetPermissionsListFromPermissionSet(this IItem permissionSet)
        {
            if (permissionSet == null)
            {
                throw new ParameterException(nameof(permissionSet),
                    nameof(GetPermissionsListFromPermissionSet));
            }

            // The type comparison here ignores case. Other checks in this class compare the set
            // type with ordinal equality.
            if (!permissionSet.Type.Equals(PERMISSIONSET_ITEM_TYPE,
                StringComparison.OrdinalIgnoreCase))
            {
                throw new ParameterException(nameof(permissionSet),
                    $"{nameof(permissionSet)} must be of Type {PERMISSIONSET_ITEM_TYPE}");
            }

            var result = new PermissionsHolder();

            // Only attributes whose type carries the permission prefix count as grants. The mere
            // presence of such an attribute sets the permission; its value is never read.
            foreach (var p in permissionSet.GetAttributes(null, CultureInfo.InvariantCulture.YieldThis())
                .Where(a => a.Type.StartsWith(PERMISSION_ATTRIBUTE_TYPE_PREFIX))
                .Select(a => a.Type.GetPermissionType()))
            {
                result.SetPermitted(p, true);
            }

            return result;
        }

        /// <summary>
        ///     Gets the permission type of the passed attribute type.
        /// </summary>
        public static PermissionType GetPermissionType(this string attributeType)
        {
            // Everything after the fixed prefix must parse as an integer. The prefix itself is not
            // checked here, so callers filter with StartsWith first, as
            // GetPermissionsListFromPermissionSet does. A string shorter than the prefix makes
            // Substring throw before TryParse is reached.
            if (!int.TryParse(attributeType.Substring(PERMISSION_ATTRIBUTE_TYPE_PREFIX.Length),
                out int value))
            {
                throw new ParameterException(nameof(attributeType),
                    "Not a valid permission attribute type.");
            }

            // Any integer that parses is cast, even one with no named PermissionType member,
            // because the cast does not validate it.
            return (PermissionType) value;
        }

        /// <summary>
        ///     Determines whether entity has a permission-for-other-user set.
        /// </summary>
        /// <param name="entity">Specifies the permission carrying entity.</param>
        /// <param name="permissionCalculationToken">Specifies the permission calculation context.</param>
        /// <param name="permissionSet">Returns the permission set to which the permission-for-other-user was pointing to.</param>
        /// <returns>true, if permission-for-other-user is set, false otherwise.</returns>
        public static bool HasPermissionForOtherUserSetToSpecificPermissionSet(this IEntity entity,
            ContextToken permissionCalculationToken, out IItem permissionSet)
        {
            // With a token, the lookup is redirected to the permission-editable entity of that
            // token.
            entity = permissionCalculationToken == null
                ? entity
                : GetPermissionEditableEntity(entity, permissionCalculationToken);

            var permissionForOtherUserPermissionSetOriginKey =
                RelatedEntitiesContext.GetOriginKey(entity, PERMISSION_FOR_OTHER_USER_TYPE,
                    CultureInfo.InvariantCulture);

            // An empty reference means the other users' permissions stay unchanged;
            // HasPermissionForOtherUserSetToUnchanged is the complement of this check.
            if (string.IsNullOrEmpty(permissionForOtherUserPermissionSetOriginKey))
            {
                permissionSet = null;
                return false;
            }

            permissionSet =
                entity.Storage.LoadByOriginKey<IItem>(permissionForOtherUserPermissionSetOriginKey);

            // A reference that loads to something other than a permission set is reported as
            // false, but permissionSet still holds what was loaded.
            return permissionSet?.Type == PERMISSIONSET_ITEM_TYPE;
        }

        /// <summary>
        ///     Determines whether entity has no permission-for-other-user set.
        /// </summary>
        /// <param name="entity">Specifies the permission carrying entity.</param>
        /// <param name="permissionCalculationToken">Specifies the permission calculation context.</param>
        /// <returns>
        ///     true, if no permission-for-other-user is set, false otherwise.
        /// </returns>
        public static bool HasPermissionForOtherUserSetToUnchanged(this IEntity entity,
            ContextToken permissionCalculationToken)
        {
            entity = permissionCalculationToken == null
                ? entity
                : GetPermissionEditableEntity(entity, permissionCalculationToken);

            var relatedEntityOriginKey = RelatedEntitiesContext.GetOriginKey(entity,
                PERMISSION_FOR_OTHER_USER_TYPE, CultureInfo.InvariantCulture);

            return string.IsNullOrEmpty(relatedEntityOriginKey);
        }

        /// <summary>
        ///     Metric that determines the emptiness of the permission-calculation-cycle for a given context.
        /// </summary>
        /// <remarks>
        ///     <para>You can use this metric to decide if recalculation of permissions currently is running.</para>
        ///     <para>Returns true if no permissionCalculations are queued, false otherwise.</para>
        /// </remarks>
        /// <param name="context">Specifies the current method context.</param>
        /// <returns>true if no permission-calculations are queued, false otherwise.</returns>
        public static bool IsCalculationQueueEmpty(this IContext context)
        {
            return PermissionCalculationQueue.IsQueueEmptyForContext(context);
        }

        /// <summary>
        ///     Gets a value indicating whether the specified element is not restricted by permissions.
        /// </summary>
        /// <param name="token">Specifies the permission calculation context.</param>
        /// <param name="elementType">Specifies the element (item or diagram type) to check for privilege.</param>
        /// <returns>True, if the element is not restricted by permissions, false otherwise.</returns>
        /// <exception cref="DataException">The metamodel does not contain the element.</exception>
        public static bool IsNotRestrictedByPermissions(this ContextToken token, ElementType elementType)
        {
            if (token == null)
            {
                throw new ParameterException(nameof(token), nameof(IsNotRestrictedByPermissions));
            }

            // A null element type is treated as restricted.
            if (elementType == null)
            {
                return false;
            }

            // The item types are searched first; the diagram types are searched only if no item
            // type matches.
            if (token.Context.Method.TryFindItemType(elementType.PrimaryMapping?.EntityTypeString,
                out var itemType))
            {
                return itemType.NotRestrictedByPermissions;
            }

            return token.Context.Method.TryFindDiagramType(elementType.PrimaryMapping?.EntityTypeString,
                       out var diagramType) && diagramType.NotRestrictedByPermissions;
        }

        /// <summary>
        ///     Gets a value indicating whether the proxy class could be a permission relevant thing.
        /// </summary>
        /// <param name="proxy">Specifies the proxy to inspect.</param>
        /// <returns>True, if the proxy is potentially relevant for permission handling.</returns>
        public static bool IsPermissionRelevant(this ProxyBase proxy)
        {
            if (proxy == null)
            {
                return false;
            }

            // Besides entities that can carry their own permissions, users, groups and permission
            // sets also count, because changing them affects calculated permissions.
            return proxy.CanHaveOwnPermission(null) || proxy.PrimaryEntity is IUser ||
                   proxy.PrimaryEntity is IUserGroup || proxy.PrimaryEntity.Type == PERMISSIONSET_ITEM_TYPE;
        }

        /// <summary>
        ///     Gets a value indicating whether a user has a certain permission on the provided entity.
        /// </summary>
        /// <param name="token">Specifies the permission calculation context.</param>
        /// <param name="entity">Specifies the entity to check for the permission.</param>
        /// <param name="permissionType">Type of the permission to check.</param>
        /// <returns>A value indicating whether a user has a certain permission on the provided entity.</returns>
        public static bool IsPermitted(this ContextToken token, IEntity entity, PermissionType permissionType)
        {
            if (token == null)
            {
                // With no token there is no user to check, so the answer is "not permitted".
                return false;
            }

            // PermissionType.None is always granted, even before the user is inspected.
            if (permissionType == PermissionType.None)
            {
                return true;
            }

            // Naturally, super-user and privileged users bypass permissions.
            if (token.User.IsPermittedEverywhereOrPrivileged())
            {
                return true;
            }

            if (entity != null)
            {
                // Entities explicit marked as permission free ignore permission checks.
                if ((token.Context.Method.TryFindItemType(entity.Type, out var itemType) &&
                     itemType.NotRestrictedByPermissions)
                    || (token.Context.Method.TryFindDiagramType(entity.Type, out var diagramType) &&
                        diagramType.NotRestrictedByPermissions))
                {
                    return true;
                }

                // For a concrete entity, the decision comes only from the storage; the facet and
                // default-permission fallbacks below are never used for it.
                return entity.Storage.IsPermitted(entity.PrimaryKey, token.User, permissionType);
            }

            // This point is only reached when entity is null, so the calculation token is created
            // without an entity and the permissions are resolved at the facet level of the token.
            var permissionCalculationContext = TryCreatePermissionCalculationContextToken(entity,
                token.Context, token.Facet);

            var permissions = permissionCalculationContext != null
                ? permissionCalculationContext.GetFacetPermissions(token.User.YieldThis<IUser>())
                : null;

            // A holder marked IsDefault counts as "nothing calculated". In that case the user's
            // role- or set-based defaults below decide instead.
            if (permissions != null && permissions.TryGetValue(token.User.PrimaryKey, out var holder)
                                    && !holder.IsDefault)
            {
                return holder.IsPermitted(permissionType);
            }

            var defaultPermissions =
                token.User.GetDefaultPermissions();

            return defaultPermissions.IsPermitted(permissionType);
        }
    }
}
