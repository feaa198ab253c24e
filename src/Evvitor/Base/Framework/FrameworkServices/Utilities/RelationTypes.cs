using System;

namespace Evvitor.Base.Framework.FrameworkServices.Utilities
{
    /// <summary>
    /// A bitmask type that governs how methods logically treat supplemental relations (shapes and attribute display).
    /// </summary>
    [Flags]
    public enum RelationTypes
    {
        /// <summary>
        /// Bits can be combined, for example Predecessor | Successor = 3.
        /// </summary>
        Predecessor = 1 << 0,      // 0001
        Successor = 1 << 1,        // 0010
        Superior = 1 << 2,         // 0100
        Inferior = 1 << 3,         // 1000
        Container = 1 << 4,        // 0001 0000
        Content = 1 << 5,          // 0010 0000
        None = 0,
        Both = Predecessor | Successor,
    }
}
