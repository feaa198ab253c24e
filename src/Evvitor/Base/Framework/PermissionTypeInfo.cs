/*
 * Caches every PermissionType value once at type initialisation, in the order Enum.GetValues
 * returns them, along with a second list that leaves out None.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Evvitor.Base.Framework
{
    public static class PermissionTypeInfo
    {
        public static readonly IReadOnlyList<PermissionType> AllPermissionTypes = Enum.GetValues(typeof(PermissionType)).Cast<PermissionType>().ToList();
        public static readonly IReadOnlyList<PermissionType> AllPermissionTypesExceptNone = Enum.GetValues(typeof(PermissionType)).Cast<PermissionType>().Where(pt => pt != PermissionType.None).ToList();
    }
}
