/*
 * Identifies a permission type for one user by copying the user's origin key, primary key and
 * runtime type at construction. Equality and hashing use only the primary key and the permission
 * type, so users differing only in origin key or type compare equal. The class also serves as its
 * own equality comparer.
 */
using System;
using System.Collections.Generic;
using Evvitor.Base.Framework.Exceptions;

namespace Evvitor.Base.Framework.FrameworkServices.Permissions
{
    public class PermissionTypeForUser : IEquatable<PermissionTypeForUser>, IEqualityComparer<PermissionTypeForUser>
    {
        public PermissionTypeForUser(IUser user, PermissionType permissionType)
        {
            // The user is read immediately, so a null user is rejected with ParameterException.
            if (user == null)
                throw new ParameterException(nameof(user), ".ctor");

            UserOriginKey = user.OriginKey;
            UserPrimaryKey = user.PrimaryKey;
            UserType = user.GetType();
            PermissionType = permissionType;
        }


        public PermissionType PermissionType { get; }

        public string UserOriginKey { get; }
        public IPrimaryKey UserPrimaryKey { get; }
        public Type UserType { get; }

        public virtual bool Equals(PermissionTypeForUser other)
        { return Equals(this, other); }
        public override bool Equals(object obj)
        { return Equals(obj as PermissionTypeForUser); }
        public bool Equals(PermissionTypeForUser x, PermissionTypeForUser y)
        {
            // Two nulls compare equal; a null compared with an instance does not.
            if (x == null)
                return y == null;
            if (y == null)
                return false;
            if (x.UserPrimaryKey.Equals(y.UserPrimaryKey))
                return x.PermissionType.Equals(y.PermissionType);

            return false;
        }
        public override int GetHashCode()
        {
            // Uses the same two fields as Equals, so instances that compare equal share a hash
            // code.
            return UserPrimaryKey.GetHashCode() ^ PermissionType.GetHashCode();
        }
        public int GetHashCode(PermissionTypeForUser obj)
        {
            return obj.GetHashCode();
        }
    }
}
