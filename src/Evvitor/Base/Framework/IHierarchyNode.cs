/*
 * A node in a named hierarchy, identified by a key, with a settable parent key. The node also
 * serves as an equality comparer for nodes.
 */
using System;
using System.Collections.Generic;

namespace Evvitor.Base.Framework
{
    public interface IHierarchyNode : IEquatable<IHierarchyNode>, IEqualityComparer<IHierarchyNode>
    {
        string HierarchyName { get; }

        IPrimaryKey Key { get; }

        IPrimaryKey ParentKey { get; set; }
    }
}
