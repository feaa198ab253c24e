namespace Evvitor.Base.Framework.FrameworkServices.Utilities
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Linq;
    using System.Threading;

    using Evvitor.Base.Framework.BusinessObjects;
    using Evvitor.Base.Framework.FrameworkServices.BusinessObjects;
    using Evvitor.Base.Framework.FrameworkServices.Configuration;
    using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
    using Evvitor.Base.Framework.FrameworkServices.Services;
    using Evvitor.Base.Framework.FrameworkServices.Storage.ApplicationLayer;
    using Evvitor.Base.Framework.Method;
    using Evvitor.Base.Framework.Services;
    using Evvitor.Base.Framework.Services.ContextService;
    using Evvitor.Base.Framework.Storage;

    public static class UserUtility
    {
        /// <summary>
        /// The attribute name for user preference to be allowed to edit everywhere (edit mode) until specified time.
        /// </summary>
        private const string USER_IS_EVERYWHERE_PERMITTED_UNTIL_ATTRIBUTE = "ATX_PERMITTED_EVERYWHERE_UNTIL";

        /// <summary>
        /// The attribute name for user preference to be able to see the number of items per page in a list widget.
        /// </summary>
        private const string USER_LIST_PAGE_SIZE_ATTRIBUTE = "ATX_LIST_PAGE_SIZE";

        #region Public methods

        /// <summary>
        /// Returns the privileged user for the specified user.
        /// </summary>
        /// <param name="user">
        /// The user.
        /// </param>
        /// <returns>
        /// The privileged user for the specified user.
        /// </returns>
        public static IUser AsPrivileged(this IUser user)
        {
            return new PrivilegedUserProxy(user);
        }

        /// <summary>
        /// This allows us to build a dictionary of Attribute = Number of approvals to search for within the Approver Rules
        /// </summary>
        /// <param name="attributes">
        /// </param>
        public static SortedDictionary<string, int?> BuildUserAttributeToApprovalCountDictionary(HashSet<string> attributes)
        {
            var attributeToRequiredApprovalCount = new SortedDictionary<string, int?>();

            // Empty input returns an empty dictionary; entries without a colon are ignored.
            if (attributes.IsEmpty())
            {
                return attributeToRequiredApprovalCount;
            }

            foreach (var attribute in attributes.ToList())
            {
                if (attribute.Contains(":"))
                {
                    // Only the parts before the first two colons are used; for "APPROVERS:2:x" the
                    // attribute is "APPROVERS" and the count 2.
                    var attrAndSize = attribute.Split(':');
                    var attr = attrAndSize[0];
                    var size = attrAndSize[1];
                    var requiredApprovals = 0;

                    if (string.IsNullOrWhiteSpace(size) || string.IsNullOrWhiteSpace(attr))
                    {
                        continue;
                    }

                    // The first entry for an attribute wins and later duplicates are skipped;
                    // iteration order of the HashSet decides which is first.
                    if (attributeToRequiredApprovalCount.ContainsKey(attr))
                    {
                        continue;
                    }

                    if (int.TryParse(size, out requiredApprovals))
                    {
                        attributeToRequiredApprovalCount[attr] = requiredApprovals;
                    }
                    else
                    {
                        // A non-numeric count is kept as null so the attribute is still recorded;
                        // for "APPROVERS:all" the entry is APPROVERS = null.
                        attributeToRequiredApprovalCount[attr] = null;
                    }
                }
            }

            return attributeToRequiredApprovalCount;
        }

        /// <summary>
        /// The contains user.
        /// </summary>
        /// <param name="users">
        /// The users.
        /// </param>
        /// <param name="user">
        /// The user.
        /// </param>
        /// <returns>
        /// The contains user.
        /// </returns>
        public static bool ContainsUser(this IEnumerable<IUser> users, IUser user)
        {
            return users.Any(u => u.PrimaryKey.Equals(user.PrimaryKey));
        }

        /// <summary>
        /// The contains user.
        /// </summary>
        /// <param name="groups">
        /// The groups.
        /// </param>
        /// <param name="user">
        /// The user.
        /// </param>
        /// <returns>
        /// The contains user.
        /// </returns>
        public static bool ContainsUser(this IEnumerable<IUserGroup> groups, IUser user)
        {
            return groups.Any(g => ContainsUser(g, user));
        }

        /// <summary>
        /// The contains user.
        /// </summary>
        /// <param name="group">
        /// The group.
        /// </param>
        /// <param name="user">
        /// The user.
        /// </param>
        /// <returns>
        /// The contains user.
        /// </returns>
        public static bool ContainsUser(this IUserGroup group, IUser user)
        {
            return group.GetUsers().Any(u => u.PrimaryKey.Equals(user.PrimaryKey));
        }

        /// <summary>
        /// The get password.
        /// </summary>
        /// <param name="user">
        /// The user.
        /// </param>
        /// <returns>
        /// The get password.
        /// </returns>
        public static string GetHashedPassword(this IUser user)
        {
            return GetHashedPassword(user, user.Password);
        }

        public static string GetHashedPassword(this IUser user, string password)
        {
            // Values already carrying the hashed prefix, in any letter case, are returned
            // unchanged so hashing twice never happens; a null password skips the branch and null
            // is returned.
            if (password?.StartsWith(@"{hashed:", StringComparison.OrdinalIgnoreCase) == false)
            {
                // The user's OriginKey in UTF-8 serves as the salt, so changing a user's OriginKey
                // changes the hash of the same password.
                password = @"{hashed:" + CommonUtility.GetPBKDF2Hash(password, System.Text.Encoding.UTF8.GetBytes(user.OriginKey)) + @"}";
            }

            return password;
        }

        /// <summary>
        /// The get list page size.
        /// </summary>
        /// <param name="user">
        /// The user.
        /// </param>
        /// <param name="context">
        /// The context.
        /// </param>
        /// <returns>
        /// The get list page size.
        /// </returns>
        public static int GetListPageSize(this IUser user, IContext context)
        {
            if (user == null)
            {
                return 0;
            }

            var sizeAttributeValue = StorageUtility.GetAttributeValueForDisplay(user, UserUtility.USER_LIST_PAGE_SIZE_ATTRIBUTE, CultureInfo.InvariantCulture);
            // When the user has no page size yet, the default from the user type is written onto
            // the user and read back, so the user entity is changed as a side effect.
            if (string.IsNullOrEmpty(sizeAttributeValue))
            {
                var userType = context.Method.GetUserType(user);
                if (userType?.AttributeTypeRefs[USER_LIST_PAGE_SIZE_ATTRIBUTE].ValueGenerator is DefaultValueGenerator dvgListPageSize)
                {
                    user.SetAttributeValue(USER_LIST_PAGE_SIZE_ATTRIBUTE, CultureInfo.InvariantCulture, dvgListPageSize.Value);
                }

                sizeAttributeValue = StorageUtility.GetAttributeValueForDisplay(user, UserUtility.USER_LIST_PAGE_SIZE_ATTRIBUTE, CultureInfo.InvariantCulture);
            }

            // A missing or non-numeric page size gives 0, the same as a null user.
            if (int.TryParse(sizeAttributeValue, out int size))
            {
                return size;
            }

            return 0;
        }

        /// <summary>
        /// The get primary culture.
        /// </summary>
        /// <param name="user">
        /// </param>
        /// <param name="context">
        /// </param>
        /// <param name="fallbackToDefaultDataCulture">
        /// </param>
        public static CultureInfo GetPrimaryCulture(this IUser user, IContext context, bool fallbackToDefaultDataCulture = true)
        {
            var facet = context.Rules.DetermineFacet(user);
            var relatedContext = new RelatedEntitiesContext { RelationAttribute = "ATX_HAS_CULTURE" };
            var culture = relatedContext.Get(ContextToken.CreatePrivilegedMasterContextToken(context, facet.Type.Name, facet.DefaultFacetView.Key), ProxyBase.Get(context, user)).FirstOrDefault();

            // Without the fallback the method returns null when no culture is linked.
            if (culture == null && fallbackToDefaultDataCulture)
            {
                return context.DefaultDataCulture;
            }

            if (culture == null)
            {
                return null;
            }

            // The linked culture record stores its LCID, which is turned into a CultureInfo here.
            return CultureInfo.GetCultureInfo(culture.PrimaryEntity.GetAttributeValue<int>("ATX_LCID", CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// Gets the roles from the entity.
        /// </summary>
        /// <param name="entity">
        /// The entity.
        /// </param>
        /// <returns>
        /// The roles.
        /// </returns>
        public static IEnumerable<Role> GetRoles(this IEntity entity)
        {
            if (entity == null)
            {
                yield break;
            }

            if (entity.IsInRole(Role.Deactivated))
            {
                yield return Role.Deactivated;
            }

            if (entity.IsInRole(Role.Administrator))
            {
                yield return Role.Administrator;
            }

            if (entity.IsInRole(Role.Architect))
            {
                yield return Role.Architect;
            }

            if (entity.IsInRole(Role.Analyzer))
            {
                yield return Role.Analyzer;
            }

            if (entity.IsInRole(Role.Approver))
            {
                yield return Role.Approver;
            }

            if (entity.IsInRole(Role.Editor))
            {
                yield return Role.Editor;
            }

            if (entity.IsInRole(Role.Viewer))
            {
                yield return Role.Viewer;
            }

            if (entity.IsInRole(Role.Access))
            {
                yield return Role.Access;
            }
        }

        /// <summary>
        /// The get secondary cultures.
        /// </summary>
        /// <param name="user">
        /// </param>
        /// <param name="context">
        /// </param>
        /// <param name="fallbackToAllCultures">
        /// </param>
        public static IEnumerable<CultureInfo> GetSecondaryCultures(this IUser user, IContext context, bool fallbackToAllCultures = true)
        {
            var facet = context.Rules.DetermineFacet(user);
            var relatedContext = new RelatedEntitiesContext { RelationAttribute = "ATX_HAS_SECONDARY_CULTURES" };
            var cultures = relatedContext.Get(ContextToken.CreatePrivilegedMasterContextToken(context, facet.Type.Name, facet.DefaultFacetView.Key), ProxyBase.Get(context, user));

            // With no secondary cultures linked, every data culture except the primary one is
            // returned.
            if (cultures.IsEmpty() && fallbackToAllCultures)
            {
                return context.DataCultures.Except(user.GetPrimaryCulture(context).YieldThis());
            }

            if (cultures.IsEmpty())
            {
                return Enumerable.Empty<CultureInfo>();
            }

            // The primary culture is removed so it never appears among the secondary ones.
            return cultures
                .Select(c => CultureInfo.GetCultureInfo(c.PrimaryEntity.GetAttributeValue<int>("ATX_LCID", CultureInfo.InvariantCulture)))
                .Except(user.GetPrimaryCulture(context).YieldThis());
        }

        /// <summary>
        /// Returns the user's time zone.
        /// </summary>
        /// <param name="user">The user.</param>
        /// <seealso cref="System.TimeZoneInfo"/>
        /// <remarks>If <paramref name="user"/> is NULL or has not time zone preference, NULL is returned.</remarks>
        public static TimeZoneInfo GetTimeZone(this IUser user)
        {
            if (user == null)
            {
                return null;
            }

            var timeZoneId = user.GetAttributeValue<string>("ATX_LOCALE_TIMEZONE", null);
            if (string.IsNullOrEmpty(timeZoneId))
            {
                return null;
            }

            // An unknown or corrupt time zone id is logged and treated like no preference, so
            // callers only need to handle null.
            try
            {
                return TimeZoneInfo.FindSystemTimeZoneById(timeZoneId);
            }
            catch (TimeZoneNotFoundException tzNfe)
            {
                tzNfe.LogException<TimeZoneNotFoundException>(skipDetails: true);
                return null;
            }
            catch (InvalidTimeZoneException tziE)
            {
                tziE.LogException<InvalidTimeZoneException>(skipDetails: true);
                return null;
            }
        }

        /// <summary>
        /// The get valid.
        /// </summary>
        /// <param name="items">
        /// The filters.
        /// </param>
        /// <param name="token">
        /// The token.
        /// </param>
        /// <param name="editPermissionsRequired">The edit permissions required.</param>
        /// <param name="creationPermissionsRequired">The creation permissions required.</param>
        /// <param name="skipValidByRoles"></param>
        /// <typeparam name="TRoleFilters">
        /// </typeparam>
        public static IEnumerable<TRoleFilters> GetValid<TRoleFilters>(this IEnumerable<TRoleFilters> items, ContextToken token, bool editPermissionsRequired = false, bool creationPermissionsRequired = false, bool skipValidByRoles = false)
            where TRoleFilters : class, IRoleFilters, IFilters
        {
            // Tag filters compare case-insensitively and null entries are dropped; a null token
            // counts as no filters.
            var filters = new HashSet<string>((token?.Filters).CheckNull().ExcludeNullValues(), StringComparer.OrdinalIgnoreCase);
            // With no tag filters the token's role check alone decides, unless roles are skipped,
            // in which case every non-null item passes.
            if (filters.IsEmpty() && !skipValidByRoles)
            {
                return items.GetValidByRoles(token, editPermissionsRequired, creationPermissionsRequired);
            }

            return items
                .CheckNull()
                .ExcludeNullValues()
                .Where(i =>
                    UserUtility.IsValidByTagsPrivate(i, filters) &&
                    (skipValidByRoles || UserUtility.IsValidByRoles(i, token, editPermissionsRequired, creationPermissionsRequired)));
        }

        /// <summary>
        /// The get valid.
        /// </summary>
        /// <param name="items">
        /// The filters.
        /// </param>
        /// <param name="filters">
        /// The filters.
        /// </param>
        /// <param name="editPermissionsRequired">The edit permissions required.</param>
        /// <param name="creationPermissionsRequired">The creation permissions required.</param>
        /// <typeparam name="TRoleFilters">
        /// </typeparam>
        public static IEnumerable<TRoleFilters> GetValid<TRoleFilters>(this IEnumerable<TRoleFilters> items, IEnumerable<string> filters, bool editPermissionsRequired = false, bool creationPermissionsRequired = false)
            where TRoleFilters : class, IRoleFilters, IFilters
        {
            var filtersHash = new HashSet<string>(filters.CheckNull().ExcludeNullValues(), StringComparer.OrdinalIgnoreCase);
            // Without a current user nothing is returned, even items that have no role
            // restrictions.
            var user = ServiceLocator.Current.GetService<IUserService>()?.CurrentUserEntity;
            if (user == null)
            {
                return Enumerable.Empty<TRoleFilters>();
            }
            if (filtersHash.IsEmpty())
            {
                return items.GetValidByRoles(user, editPermissionsRequired, creationPermissionsRequired);
            }

            return items
                .CheckNull()
                .ExcludeNullValues()
                .Where(i =>
                    UserUtility.IsValidByTagsPrivate(i, filtersHash) &&
                    UserUtility.IsValidByRoles(i, user, editPermissionsRequired, creationPermissionsRequired));
        }

        /// <summary>
        /// The get valid by roles.
        /// </summary>
        /// <param name="items">
        /// The items.
        /// </param>
        /// <param name="editPermissionsRequired">
        /// The edit permissions required.
        /// </param>
        /// <param name="creationPermissionsRequired">
        /// The creation permissions required.
        /// </param>
        /// <typeparam name="TRoleFilters">
        /// </typeparam>
        public static IEnumerable<TRoleFilters> GetValidByRoles<TRoleFilters>(this IEnumerable<TRoleFilters> items, bool editPermissionsRequired = false, bool creationPermissionsRequired = false)
            where TRoleFilters : class, IRoleFilters
        {
            var user = ServiceLocator.Current.GetService<IUserService>()?.CurrentUserEntity;
            if (user == null)
            {
                return Enumerable.Empty<TRoleFilters>();
            }
            return items.GetValidByRoles(user, editPermissionsRequired, creationPermissionsRequired);
        }

        /// <summary>
        /// The get valid by roles.
        /// </summary>
        /// <param name="items">
        /// The roles.
        /// </param>
        /// <param name="token">
        /// The token.
        /// </param>
        /// <param name="editPermissionsRequired">The edit permissions required.</param>
        /// <param name="creationPermissionsRequired">The creation permissions required.</param>
        /// <typeparam name="TRoleFilters">
        /// </typeparam>
        public static IEnumerable<TRoleFilters> GetValidByRoles<TRoleFilters>(this IEnumerable<TRoleFilters> items, ContextToken token, bool editPermissionsRequired = false, bool creationPermissionsRequired = false)
            where TRoleFilters : class, IRoleFilters
        {
            // A null token falls back to the current user from the service locator.
            if (token == null)
            {
                return items.GetValidByRoles(editPermissionsRequired, creationPermissionsRequired);
            }
            return items.GetValidByRoles(token.User, editPermissionsRequired, creationPermissionsRequired);
        }

        /// <summary>
        /// The get valid by roles.
        /// </summary>
        /// <param name="items">
        /// The roles.
        /// </param>
        /// <param name="user">
        /// The user.
        /// </param>
        /// <param name="editPermissionsRequired">The edit permissions required.</param>
        /// <param name="creationPermissionsRequired">The creation permissions required.</param>
        /// <typeparam name="TRoleFilters">
        /// </typeparam>
        public static IEnumerable<TRoleFilters> GetValidByRoles<TRoleFilters>(this IEnumerable<TRoleFilters> items, IUser user, bool editPermissionsRequired = false, bool creationPermissionsRequired = false)
            where TRoleFilters : class, IRoleFilters
        {
            // A null user yields nothing, even for items whose role lists are empty.
            if (user == null)
            {
                return Enumerable.Empty<TRoleFilters>();
            }

            return items
                .CheckNull()
                .ExcludeNullValues()
                .Where(i => UserUtility.IsValidByRoles(i, user, editPermissionsRequired, creationPermissionsRequired));
        }

        /// <summary>
        /// The get valid by tags.
        /// </summary>
        /// <param name="items">
        /// The items.
        /// </param>
        /// <param name="filters">
        /// The filters.
        /// </param>
        /// <typeparam name="TFilters">
        /// </typeparam>
        public static IEnumerable<TFilters> GetValidByTags<TFilters>(this IEnumerable<TFilters> items, IEnumerable<string> filters)
            where TFilters : class, IFilters
        {
            var filtersHash = new HashSet<string>(filters.CheckNull().ExcludeNullValues(), StringComparer.OrdinalIgnoreCase);
            return items
                .CheckNull()
                .ExcludeNullValues()
                .Where(i => UserUtility.IsValidByTagsPrivate(i, filtersHash));
        }

        /// <summary>
        /// Returns if user has administrative access.
        /// </summary>
        /// <param name="user">
        /// The SAML administrator user.
        /// </param>
        /// <returns>
        /// true if
        ///  "UTX_ADMIN_SAML_USER".Equals(user?.Type, StringComparison.OrdinalIgnoreCase)
        /// </returns>
        public static bool HasAdministrativeAccess(this IUser user)
        {
            return "UTX_ADMIN_SAML_USER".Equals(user?.Type, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The is admin.
        /// </summary>
        /// <param name="user">
        /// The user.
        /// </param>
        /// <returns>
        /// The is admin.
        /// </returns>
        public static bool IsAdmin(this IUser user)
        {
            if (user == null)
            {
                return false;
            }

            return user.GetAttributeValue<bool>("ATX_ROLE_ADMINISTRATOR", null);
        }

        /// <summary>
        /// Returns if user can access a given role.
        /// </summary>
        /// <param name="entity">
        /// The user.
        /// </param>
        /// <param name="role">
        /// The role.
        /// </param>
        /// <returns>
        /// true if user can access a given role; and otherwise false.
        /// </returns>
        public static bool IsInRole(this IEntity entity, Role role)
        {
            if (entity == null)
            {
                return false;
            }

            switch (role)
            {
                // Access is granted to any non-null entity regardless of attributes.
                case Role.Access:
                    return true;

                case Role.Viewer:
                    return entity.GetAttributeValue<bool>("ATX_ROLE_VIEWER", null);

                case Role.Editor:
                    return entity.GetAttributeValue<bool>("ATX_ROLE_EDITOR", null);

                case Role.Approver:
                    return entity.GetAttributeValue<bool>("ATX_ROLE_APPROVER", null);

                case Role.Analyzer:
                    return entity.GetAttributeValue<bool>("ATX_ROLE_ANALYZER", null);

                case Role.Architect:
                    return entity.GetAttributeValue<bool>("ATX_ROLE_ARCHITECT", null);

                case Role.Administrator:
                    return entity.GetAttributeValue<bool>("ATX_ROLE_ADMINISTRATOR", null);

                case Role.Deactivated:
                    return entity.GetAttributeValue<bool>("ATX_ROLE_INACTIVE", null);

                default:
                    return false;
            }
        }

        /// <summary>
        /// Returns if user has a "permitted everywhere" preference whose value has not yet expired, or is <see cref="IUser.IsPrivileged">privileged</see>.
        /// </summary>
        /// <param name="user">
        /// The user.
        /// </param>
        /// <remarks>
        /// The "permitted everywhere" preference is a (not-necessarily-configured) attribute <see cref="UserUtility.USER_IS_EVERYWHERE_PERMITTED_UNTIL_ATTRIBUTE"/>.
        /// </remarks>
        public static bool IsPermittedEverywhereOrPrivileged(this IUser user)
        {
            if (user == null)
            {
                return false;
            }

            if (user.IsPrivileged)
            {
                return true;
            }

            var attribute = user.GetAttribute(UserUtility.USER_IS_EVERYWHERE_PERMITTED_UNTIL_ATTRIBUTE, CultureInfo.InvariantCulture);
            if (attribute == null)
            {
                return false;
            }

            var val = attribute.Value;
            // The preference only counts while its date is in the future, compared in local time;
            // values that are not DateTime are ignored.
            return val is DateTime date && date >= DateTime.Now;
        }

        /// <summary>
        /// The is valid.
        /// </summary>
        /// <param name="filter">
        /// The filter.
        /// </param>
        /// <param name="token">
        /// The token.
        /// </param>
        /// <param name="editPermissionsRequired">The edit permissions required.</param>
        /// <param name="creationPermissionsRequired">The creation permissions required.</param>
        /// <typeparam name="TRoleFilters">
        /// </typeparam>
        public static bool IsValid<TRoleFilters>(this TRoleFilters filter, ContextToken token, bool editPermissionsRequired = false, bool creationPermissionsRequired = false)
            where TRoleFilters : class, IRoleFilters, IFilters
        {
            // Unlike GetValid this throws on a null token, since token.Filters is read directly.
            return filter.IsValidByTags(token.Filters) && filter.IsValidByRoles(token, editPermissionsRequired, creationPermissionsRequired);
        }

        /// <summary>
        /// Checks that the rolefilter is valid by roles.
        /// </summary>
        /// <param name="roleFilters">
        /// </param>
        /// <param name="token">
        /// The token.
        /// </param>
        /// <param name="editPermissionsRequired">
        /// </param>
        /// <param name="creationPermissionsRequired">
        /// </param>
        /// <returns></returns>
        public static bool IsValidByRoles(this IRoleFilters roleFilters, ContextToken token, bool editPermissionsRequired = false, bool creationPermissionsRequired = false)
        {
            if (token == null)
            {
                return roleFilters.IsValidByRoles(editPermissionsRequired, creationPermissionsRequired);
            }
            return roleFilters.IsValidByRoles(token.User, editPermissionsRequired, creationPermissionsRequired);
        }

        /// <summary>
        /// The is valid by role.
        /// </summary>
        /// <param name="roleFilters">
        /// The roleFilter.
        /// </param>
        /// <param name="editPermissionsRequired">The edit permissions required.</param>
        /// <param name="creationPermissionsRequired">The creation permissions required.</param>
        public static bool IsValidByRoles(this IRoleFilters roleFilters, bool editPermissionsRequired = false, bool creationPermissionsRequired = false)
        {
            var user = ServiceLocator.Current.GetService<IUserService>()?.CurrentUserEntity;
            if (user == null)
            {
                return false;
            }
            return roleFilters.IsValidByRoles(user, editPermissionsRequired, creationPermissionsRequired);
        }

        /// <summary>
        /// The is valid by role.
        /// </summary>
        /// <param name="roleFilters">
        /// The roleFilter.
        /// </param>
        /// <param name="user">
        /// The user.
        /// </param>
        /// <param name="editPermissionsRequired">The edit permissions required.</param>
        /// <param name="creationPermissionsRequired">The creation permissions required.</param>
        public static bool IsValidByRoles(this IRoleFilters roleFilters, IUser user, bool editPermissionsRequired = false, bool creationPermissionsRequired = false)
        {
            if (roleFilters == null)
            {
                return false;
            }

            // An empty role list means no role restriction, so this returns true even for a null
            // user, before the user is checked.
            if (roleFilters.RoleFilters.IsEmpty())
            {
                return true;
            }

            if (user == null)
            {
                return false;
            }

            // Privileged users pass every non-empty role list without any per-role check.
            if (user.IsPrivileged)
            {
                return true;
            }

            // A role filter qualifies when the user holds its role, is not read-only if editing is
            // required, and does not disable creation if creating is required; one qualifying
            // filter is enough.
            return roleFilters.RoleFilters.Any(r => user.IsInRole(r.Role) && (editPermissionsRequired && !r.IsReadOnly || !editPermissionsRequired) && (creationPermissionsRequired && !r.IsCreationDisabled || !creationPermissionsRequired));
        }

        /// <summary>
        /// The is valid by role.
        /// </summary>
        /// <param name="roleFilters">
        /// The roleFilter.
        /// </param>
        /// <param name="role">
        /// The role.
        /// </param>
        /// <param name="editPermissionsRequired">The edit permissions required.</param>
        /// <param name="creationPermissionsRequired">The creation permissions required.</param>
        public static bool IsValidByRoles(this IRoleFilters roleFilters, Role role, bool editPermissionsRequired = false, bool creationPermissionsRequired = false)
        {
            if (roleFilters == null)
            {
                return false;
            }

            if (roleFilters.RoleFilters.IsEmpty())
            {
                return true;
            }

            // Same rule as the user overload but compares against a single role instead of the
            // user's roles, so no privilege shortcut applies.
            return roleFilters.RoleFilters.Any(r => role == r.Role && (editPermissionsRequired && !r.IsReadOnly || !editPermissionsRequired) && (creationPermissionsRequired && !r.IsCreationDisabled || !creationPermissionsRequired));
        }


        /// <summary>
        /// The is valid by tags.
        /// </summary>
        /// <param name="filter">
        /// The filter.
        /// </param>
        /// <param name="filters">
        /// The tags.
        /// </param>
        public static bool IsValidByTags(this IFilters filter, IEnumerable<string> filters)
        {
            return IsValidByTagsPrivate(filter, new HashSet<string>(filters.CheckNull().ExcludeNullValues(), StringComparer.OrdinalIgnoreCase));
        }

        /// <summary>
        /// The is valid by tags.
        /// </summary>
        /// <param name="filter">
        /// The filter.
        /// </param>
        /// <param name="filters">
        /// The tags.
        /// </param>
        public static bool IsValidByTags(this IFilters filter, HashSet<string> filters)
        {
            return IsValidByTagsPrivate(filter, filters);
        }

        /// <summary>
        /// The is viewer.
        /// </summary>
        /// <param name="user">
        /// The user.
        /// </param>
        /// <returns>
        /// The is viewer.
        /// </returns>
        public static bool IsViewer(this IUser user)
        {
            if (user == null)
            {
                return false;
            }

            // Any user without the editor flag counts as a viewer, including users with no role
            // flags at all.
            return !user.IsInRole(Role.Editor);
        }

        /// <summary>
        /// The resolve role attribute.
        /// </summary>
        /// <param name="role">
        /// The role.
        /// </param>
        public static string ResolveRoleAttribute(this Role role)
        {
            switch (role)
            {
                case Role.Deactivated:
                    return "ATX_ROLE_INACTIVE";

                case Role.Viewer:
                    return "ATX_ROLE_VIEWER";

                case Role.Editor:
                    return "ATX_ROLE_EDITOR";

                case Role.Approver:
                    return "ATX_ROLE_APPROVER";

                case Role.Analyzer:
                    return "ATX_ROLE_ANALYZER";

                case Role.Architect:
                    return "ATX_ROLE_ARCHITECT";

                case Role.Administrator:
                    return "ATX_ROLE_ADMINISTRATOR";

                default:
                    return null;
            }
        }

        /// <summary>
        /// The resolve users.
        /// </summary>
        /// <param name="entity">
        /// The entity.
        /// </param>
        /// <param name="userAttributes">
        /// The user attributes.
        /// </param>
        /// <returns>
        /// The resolve users.
        /// </returns>
        public static IEnumerable<IUser> ResolveUsers(this IEntity entity, IEnumerable<string> userAttributes)
        {
            if (entity == null || userAttributes == null || !userAttributes.Any())
            {
                return Enumerable.Empty<IUser>();
            }

            var currentMethod = entity.Storage.GetFromApplicationLayerStorage(als => als.Context.Method);
            if (currentMethod == null)
            {
                return Enumerable.Empty<IUser>();
            }

            var users = new List<IUser>();
            IAttributeType attributeType = null;
            foreach (var userAttribute in userAttributes)
            {
                // Attributes unknown to the method are still followed if they are application
                // attributes.
                if ((!currentMethod.TryGetAttributeType(userAttribute, out attributeType)) && (!userAttribute.IsApplicationAttribute()))
                {
                    continue;
                }

                // A known attribute is followed only when it links to entities; attributeType
                // keeps the value from the last lookup.
                if (attributeType != null && attributeType.DataType != AttributeDataType.LinkedEntity)
                {
                    continue;
                }

                foreach (var originKey in RelatedEntitiesContext.GetOriginKeys(entity, userAttribute))
                {
                    // Each origin key is tried first as a user and then as a group; a key matching
                    // neither is skipped.
                    var user = entity.Storage.LoadByOriginKey<IUser>(originKey);
                    if (user != null)
                    {
                        if (!users.Contains(user))
                        {
                            users.Add(user);
                        }

                        continue;
                    }

                    var userGroup = entity.Storage.LoadByOriginKey<IUserGroup>(originKey);
                    if (userGroup == null)
                    {
                        continue;
                    }

                    // Group members are merged and the whole list is deduplicated by OriginKey, so
                    // a user reached directly and through a group appears once.
                    var groupUsers = userGroup.GetUsers().DistinctBy(u => u.OriginKey).ToList();
                    users.AddRange(groupUsers);
                    users = users.DistinctBy(u => u.OriginKey).ToList();
                }
            }

            return users;
        }

        /// <summary>
        /// Searches the entity for the given users at the specified properties.
        /// </summary>
        /// <param name="entity">
        /// </param>
        /// <param name="userProperties">
        /// </param>
        /// <param name="user">
        /// </param>
        /// <param name="foundProperties">
        /// </param>
        public static IEnumerable<IUser> ResolveUsers(this IEntity entity, IEnumerable<string> userProperties, IUser user, out HashSet<string> foundProperties)
        {
            foundProperties = new HashSet<string>();
            if (entity == null || userProperties == null || !userProperties.Any())
            {
                return Enumerable.Empty<IUser>();
            }
            // The storage's own context is preferred; the ambient context is the fallback.
            var context = (entity.Storage as ApplicationLayerStorage)?.Context ?? ServiceLocator.Current.GetService<IContextService>()?.Current;
            if (context == null)
            {
                return Enumerable.Empty<IUser>();
            }
            var proxy = ProxyBase.Get(context, entity);
            var facet = context.Rules.Facets[proxy.FacetType.Name];
            // The Detail view is used when the facet defines one, otherwise the default view.
            var facetView = facet.Type.FacetViews.TryGetValue("Detail", out var view) ? view : facet.Type.DefaultView;
            ContextToken userContextToken = ContextToken.CreateContextTokenWithExtendedFilters(new ContextToken(context, Role.Editor, user, facet, facetView, CancellationToken.None), proxy);

            var editors = new List<IUser>();
            var groups = userContextToken.FacetView.DataSource.GetGroups(userContextToken).ToList();
            foreach (var propertyValue in userProperties)
            {
                // A property counts only when its group item is visible under the token's filters.
                var prop = groups.SelectMany(g => g.Properties).FirstOrDefault(p => p.GroupItem.Key == propertyValue && IsValidByTags(p.GroupItem, userContextToken.Filters));
                if (prop == null)
                {
                    continue;
                }
                // The property is reported as found even when it turns out not to hold users or is
                // empty.
                foundProperties.Add(propertyValue);

                if (!(prop.GroupItem is RelatedContextBase relatedContext))
                {
                    continue;
                }

                // Only user, user group, participant contexts, or related-entity contexts on the
                // Users or UserGroups facets can yield users.
                if (relatedContext is not UsersContext &&
                    relatedContext is not UserGroupsContext &&
                    relatedContext is not ParticipantsContext &&
                    (relatedContext is not RelatedEntitiesContext relatedEntitiesContext || !CommonUtility.In(relatedEntitiesContext.Facet, "Users", "UserGroups")))
                {
                    continue;
                }
                if (prop.IsEmpty(proxy, userContextToken))
                {
                    continue;
                }
                var items = relatedContext.Get(userContextToken, proxy).ToList();
                if (items.IsEmpty())
                {
                    continue;
                }
                IEnumerable<IUser> usersFromValueProp = items.Select(x => x.PrimaryEntity).OfType<IUser>().ExcludeNullValues();
                IEnumerable<IUserGroup> groupsFromValueProp = items.Select(x => x.PrimaryEntity).OfType<IUserGroup>().ExcludeNullValues();
                editors.AddRange(usersFromValueProp.DistinctBy(x => x.OriginKey));
                foreach (IUserGroup group in groupsFromValueProp)
                {
                    IEnumerable<IUser> groupUsers = group.GetUsers().DistinctBy(u => u.OriginKey);
                    editors.AddRange(groupUsers);
                }
            }
            // Users from several properties and groups are deduplicated by OriginKey.
            return editors.DistinctBy(x => x.OriginKey);
        }

        /// <summary>
        /// The set role.
        /// </summary>
        /// <param name="entity">
        /// The entity.
        /// </param>
        /// <param name="role">
        /// The role.
        /// </param>
        /// <typeparam name="T">
        /// </typeparam>
        /// <returns>
        /// The set role.
        /// </returns>
        public static T SetRole<T>(this T entity, Role role)
            where T : class, IEntity
        {
            if (entity == null)
            {
                return entity;
            }

            // Each case sets its own flag and clears the flag of the next higher role, so
            // assigning a role also demotes a user who held the role just above it; lower flags
            // set earlier are kept as they are.
            switch (role)
            {
                case Role.Deactivated:
                // Access shares the Deactivated branch, so assigning Access marks the entity
                // inactive and removes viewing.
                case Role.Access:
                    entity.SetAttributeValue("ATX_ROLE_INACTIVE", CultureInfo.InvariantCulture, true);
                    entity.SetAttributeValue("ATX_ROLE_VIEWER", CultureInfo.InvariantCulture, false);
                    break;

                case Role.Viewer:
                    entity.SetAttributeValue("ATX_ROLE_VIEWER", CultureInfo.InvariantCulture, true);
                    entity.SetAttributeValue("ATX_ROLE_EDITOR", CultureInfo.InvariantCulture, false);
                    break;

                case Role.Editor:
                    entity.SetAttributeValue("ATX_ROLE_EDITOR", CultureInfo.InvariantCulture, true);
                    entity.SetAttributeValue("ATX_ROLE_APPROVER", CultureInfo.InvariantCulture, false);
                    break;

                case Role.Approver:
                    entity.SetAttributeValue("ATX_ROLE_APPROVER", CultureInfo.InvariantCulture, true);
                    entity.SetAttributeValue("ATX_ROLE_ANALYZER", CultureInfo.InvariantCulture, false);
                    break;

                case Role.Analyzer:
                    entity.SetAttributeValue("ATX_ROLE_ANALYZER", CultureInfo.InvariantCulture, true);
                    entity.SetAttributeValue("ATX_ROLE_ARCHITECT", CultureInfo.InvariantCulture, false);
                    break;

                case Role.Architect:
                    entity.SetAttributeValue("ATX_ROLE_ARCHITECT", CultureInfo.InvariantCulture, true);
                    entity.SetAttributeValue("ATX_ROLE_ADMINISTRATOR", CultureInfo.InvariantCulture, false);
                    break;

                // Administrator is the top role and has no higher flag to clear.
                case Role.Administrator:
                    entity.SetAttributeValue("ATX_ROLE_ADMINISTRATOR", CultureInfo.InvariantCulture, true);
                    break;
            }

            return entity;
        }

        /// <summary>
        /// The update user attributes.
        /// </summary>
        /// <param name="user">
        /// The user.
        /// </param>
        public static void UpdateUserAttributes(IUser user)
        {
            if (user == null)
            {
                return;
            }

            var localTime = DateTime.Now;
            // The first login time is written only once and kept on later logins.
            if (user.GetAttributeValue("ATX_USER_FIRST_LOGIN", CultureInfo.InvariantCulture) == null)
            {
                user.SetAttributeValue("ATX_USER_FIRST_LOGIN", CultureInfo.InvariantCulture, localTime);
            }

            user.SetAttributeValue("ATX_USER_LAST_LOGIN", CultureInfo.InvariantCulture, localTime);
            // A missing login count starts from 0, so the first login stores 1.
            user.SetAttributeValue("ATX_USER_LOGIN_COUNT", CultureInfo.InvariantCulture, user.GetAttributeValue<int>("ATX_USER_LOGIN_COUNT", 0, CultureInfo.InvariantCulture) + 1);
        }

        #endregion

        #region Private methods

        /// <summary>
        /// The is valid by tags private.
        /// </summary>
        /// <param name="filter">
        /// The filter.
        /// </param>
        /// <param name="filters">
        /// The filters.
        /// </param>
        private static bool IsValidByTagsPrivate(IFilters filter, HashSet<string> filters)
        {
            // A null item counts as matching, so callers that must drop nulls do so before calling
            // this.
            if (filter == null)
            {
                // no filters to check.
                return true;
            }

            // An item with no filters of its own is visible whatever tags are requested.
            if (filter.Filters.IsEmpty())
            {
                return true;
            }

            // An item passes only when every Include key is among the given filters and no Exclude
            // key is; for example, Include {A,B} with Exclude {C} passes for {A,B,D} but fails for
            // {A,B,C} and for {A}.
            if (filters.IsSupersetOf(filter.Filters.Where(i => i.Mode == FilterMode.Include).Select(i => i.Key)) && !filter.Filters.Any(i => i.Mode == FilterMode.Exclude && filters.Contains(i.Key)))
            {
                // Any-mode entries are grouped by GroupKey and each group needs at least one key
                // present, so groups are ANDed and keys within a group are ORed; with no Any
                // entries, All over an empty sequence yields true.
                return filter.Filters.Where(f => f.Mode == FilterMode.Any).GroupBy(f => f.GroupKey).Select(g => g.AsEnumerable().Any(f => filters.Contains(f.Key))).All(f => f);
            }

            return false;
        }

        #endregion
    }
}
