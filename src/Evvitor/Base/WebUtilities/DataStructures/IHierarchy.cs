using System.Collections;
using System.Collections.Generic;
using System.Web.UI;

namespace Evvitor.Base.WebUtilities.DataStructures
{
    /// <summary>
    /// Hierarchical data source exposed through typed expressions.
    /// </summary>
    public interface IHierarchyData<T> : IHierarchyData
    {
        /// <summary>
        /// Gets the strongly typed reference to wrapped item.
        /// </summary>
        T TypedItem { get; }

        /// <summary>
        /// Gets strongly typed hierarchical enumeration of children.
        /// </summary>
        IHierarchicalEnumerable<T> GetTypedChildren();

        /// <summary>
        /// Gets strongly typed hierarchical data descriptor of parent.
        /// </summary>
        IHierarchyData<T> GetTypedParent();
    }

    /// <summary>
    /// Supplies hierarchical sequence of strongly typed nodes.
    /// </summary>
    public interface IHierarchicalEnumerable<T> : IEnumerable<T>, IHierarchicalEnumerable
    {
        /// <summary>
        /// Gets an item capable of navigation to a subtree.
        /// </summary>
        IHierarchyData<T> GetTypedHierarchyData(T enumeratedItem);
    }

    /// <summary>
    /// Node structure visitor delegate.
    /// </summary>
    /// <param name="nodeData">The node data passed by caller.</param>
    public delegate void TreeVisitor<T>(T nodeData);
}
