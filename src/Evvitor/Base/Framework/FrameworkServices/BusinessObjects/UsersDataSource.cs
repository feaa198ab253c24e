/*
 * Manages user rows. Base insertion skips permission calculation, and permissions are recalculated
 * once for the created user afterwards. A user that any linked-entity attribute still points to is
 * only marked inactive, and removal reports failure; unreferenced users go to base removal.
 * Non-administrators see only users whose inactive flag is false, and element types are
 * consolidated only when both map to users.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Evvitor.Base.Framework.BusinessObjects;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Storage.ApplicationLayer;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Method;
using Evvitor.Base.Framework.Storage;

namespace Evvitor.Base.Framework.FrameworkServices.BusinessObjects
{
    public class UsersDataSource : GridDataSource
    {
        public UsersDataSource(SettingsBase settings)
            : base(settings)
        {
        }

        /// <summary>
        /// Pairs with the recalculation in Insert, which runs after the user exists.
        /// </summary>
        protected override bool DoNotCalculatePermissionsDuringInsert => true;

        public override ProxyBase Insert(ContextToken token, ProxyBase proxy, string type, string title)
        {
            var user = base.Insert(token, proxy, type, title);

            if (user?.PrimaryEntity is IUser createdUser)
            {
                // A null result or a non-user entity skips recalculation and is returned as is.
                PermissionHelper.RecalculatePermissionsForUser(createdUser, token.Context, false, -1, true);
            }

            return user;
        }

        public override bool Remove(ContextToken token, ProxyBase proxy)
        {
            if (!(proxy.PrimaryEntity is IUser user))
            {
                return false;
            }

            var storage = token.Context.Storage;
            var method = token.Context.Method;

            // One Or filter holds an equality test per linked-entity attribute type, so any
            // attribute holding the user's origin key makes a match.
            var entities = storage.FindEntities(
                Enumerable.Empty<OrderByAttribute>(),
                -1,
                null,
                null,
                new Or(method.AttributeTypes
                    .Values
                    .Where(a => a.DataType == AttributeDataType.LinkedEntity)
                    .Select(a => new ViewAttributeFilter(a.Key, user.OriginKey, ViewAttributeFilter.ViewAttributeFilterOperator.Equals))),
                CultureInfo.InvariantCulture,
                null,
                null,
                null,
                LastVersionStrategy.DetectFromRole,
                PermissionType.None);

            var userIsRelatedSomewhere = entities.IsNotEmpty();

            // A referenced user is deactivated instead of deleted, and false is returned even
            // though the inactive flag was set.
            if (userIsRelatedSomewhere)
            {
                user.SetAttributeValue("ATX_ROLE_INACTIVE", true);
                return false;
            }

            return base.Remove(token, proxy);
        }

        protected override bool CanConsolidateElementTypes(ElementType elementTypeA, ElementType elementTypeB)
        {
            return elementTypeA.PrimaryMapping.Type == ElementMappingType.User
                   && elementTypeB.PrimaryMapping.Type == ElementMappingType.User;
        }

        protected override bool? CanRemoveInternal(ContextToken token, ProxyBase proxy)
        {
            // Entities that are not users are never removable, whatever the base would decide.
            if (!(proxy.PrimaryEntity is IUser))
            {
                return false;
            }

            return base.CanRemoveInternal(token, proxy);
        }

        protected override IEnumerable<ProxyBase> GetProxiesInternal(ContextToken token, ProxyBase proxy, Paging paging, IEnumerable<OrderByAttribute> sorting, ViewFilter filter,
            LastVersionStrategy lastVersionStrategy = LastVersionStrategy.DetectFromRole)
        {
            var user = token.User;
            var isAdmin = UserUtility.IsInRole(user, Role.Administrator);

            // For non-administrators the caller's filter is wrapped in an And, so inactive users
            // are hidden on top of any existing filter.
            if (!isAdmin)
            {
                filter = new And(filter, new ViewAttributeFilter("ATX_ROLE_INACTIVE", false, ViewAttributeFilter.ViewAttributeFilterOperator.Equals));
            }

            return base.GetProxiesInternal(token, proxy, paging, sorting, filter, lastVersionStrategy);
        }
    }
}
