/*
 * Holds a set of permission types as bits of one int, where each enum value sets the bit at its
 * numeric position, plus an IsDefault flag that stays true only while no rule has assigned any
 * permission. Holders combine by OR through Aggregate, where the result is default only if both
 * inputs were, and by AND through LimitTo, whose result is never default. Equality and hashing
 * read only the bits, so two holders with equal bits but different IsDefault compare equal.
 * DebuggerDisplay turns the bits back into short permission names for inspection.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

using Evvitor.Base.Framework;

namespace Evvitor.Base.Framework.FrameworkServices.Permissions
{
    /// <summary>
    /// Stores flags which permissions are permitted and which are forbidden.
    /// Combinable by aggregation as well as by limiting to another holder.
    /// </summary>
    [DebuggerDisplay("Permissions: {DebuggerDisplay}")]
    public struct PermissionsHolder : IEquatable<PermissionsHolder>, IEqualityComparer<PermissionsHolder>
    {
        /// <remarks>
        /// Zero means, noone is permitted or forbidden (FALSE), one means the corresponding flags
        /// are set (TRUE) for each permitted/forbidden flag.
        /// </remarks>
        private int _bits;

        public PermissionsHolder(params PermissionType[] permissions)
            : this((IEnumerable<PermissionType>)permissions)
        {
        }

        /// <summary>
        /// IsDefault comes from whether the sequence is empty, so an empty list yields a default
        /// holder with no bits and any non-empty list yields a non-default one.
        /// </summary>
        public PermissionsHolder(IEnumerable<PermissionType> permissions)
            : this(0, permissions.IsEmpty())
        {
            foreach (var perm in permissions)
            {
                // A value of 3 sets 1 << 3 = 8; C# uses only the low five bits of an int shift
                // count, so values must stay below 32 to get distinct bits.
                this._bits |= 1 << (int)perm;
            }
        }

        public PermissionsHolder(PermissionsHolder source)
            : this(source._bits, source.IsDefault)
        {
        }

        private PermissionsHolder(int bitmask, bool isDefault)
        {
            this._bits = bitmask;
            this.IsDefault = isDefault;
        }

        public string DebuggerDisplay
        {
            get
            {
                // Lambdas inside a struct cannot capture this, so the holder is copied into a
                // local for the Where filter.
                var holder = this;
                // Lists the short name of every permitted type except None, joined by commas.
                var bitnamesList = string.Join(",", PermissionTypeInfo.AllPermissionTypesExceptNone.Where(pt => holder.IsPermitted(pt)).Select(pt => ToShortString(pt)));
                // With no permitted bits the display reads "0=None" instead of "0=".
                if (string.IsNullOrWhiteSpace(bitnamesList))
                {
                    bitnamesList = PermissionType.None.ToString();
                }

                return $"{_bits}={bitnamesList}";
            }
        }

        /// <summary>
        /// IsDefault is TRUE IFF there is no rule in place defining a permType, i.e. if there is no association
        /// between principal and permission type.
        /// </summary>
        public bool IsDefault { get; private set; }

        /// <summary>
        /// p1 is a struct copy, so only the copy is changed and both arguments stay as passed.
        /// </summary>
        public static PermissionsHolder Aggregate(PermissionsHolder p1, PermissionsHolder p2)
        {
            var res = p1;
            res.Aggregate(p2);
            return res;
        }

        public static PermissionsHolder LimitTo(PermissionsHolder p, PermissionsHolder limit)
        {
            // Keeps only bits set in both, e.g. bits 6 limited to 3 give 2; the result is never
            // default, even when both inputs were.
            return new PermissionsHolder(p._bits & limit._bits, false);
        }

        /// <summary>
        /// Calls to this method are compiled only into DEBUG builds, so the throw can never happen
        /// in release builds.
        /// </summary>
        [Conditional("DEBUG")]
        private static void CheckForbiddenPermissionTypeNone(PermissionType permission)
        {
            if (permission == PermissionType.None)
            {
                throw new InvalidOperationException("Use of invalid PermissionType.None");
            }
        }

        /// <summary>
        /// Short names are used only by DebuggerDisplay; values not listed show as "???".
        /// </summary>
        private static string ToShortString(PermissionType pt)
        {
            switch (pt)
            {
                case PermissionType.None:
                    return "None";
                case PermissionType.NewElement:
                    return "New";
                case PermissionType.EditElement:
                    return "Edit";
                case PermissionType.DeleteElement:
                    return "Delete";
                case PermissionType.ShowElement:
                    return "Show";
                case PermissionType.ApproveElement:
                    return "Approve";
                case PermissionType.OpenElement:
                    return "Open";
                case PermissionType.NewArchitecturalElement:
                    return "NewArch";
                case PermissionType.EditArchitecturalElement:
                    return "EditArch";
                case PermissionType.DeleteArchitecturalElement:
                    return "DeleteArch";
                default:
                    return "???";
            }
        }

        /// <summary>
        /// OR of the bits, and the holder stays default only if both holders were default.
        /// </summary>
        public void Aggregate(PermissionsHolder other)
        {
            _bits |= other._bits;
            IsDefault &= other.IsDefault;
        }

        /// <summary>
        /// IsDefault is ignored, so a default holder and a non-default holder with the same bits
        /// are equal.
        /// </summary>
        public bool Equals(PermissionsHolder other)
        {
            return _bits.Equals(other._bits);
        }

        public bool Equals(PermissionsHolder x, PermissionsHolder y)
        {
            return x.Equals(y);
        }

        public int GetHashCode(PermissionsHolder obj)
        {
            // The raw bits serve as the hash, which matches Equals because both use only the bits.
            return obj._bits;
        }

        public bool IsPermitted(PermissionType permission)
        {
            return ((_bits & (1 << (int)permission)) != 0);
        }

        public void SetPermitted(PermissionType permission, bool isPermittedValue)
        {
            // Any call, even one that clears a bit that was never set, makes the holder
            // non-default.
            var permissionMask = (1 << (int)permission);
            if (isPermittedValue)
            {
                _bits |= permissionMask;
            }
            else
            {
                _bits &= ~permissionMask;
            }
            IsDefault = false;
        }
    }
}
