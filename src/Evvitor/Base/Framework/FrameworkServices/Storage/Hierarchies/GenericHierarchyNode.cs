using Evvitor.Base.Framework.Exceptions;
using System;

namespace Evvitor.Base.Framework.FrameworkServices.Storage.Hierarchies
{
    /// <summary>
    /// A generic implementation of a hierarchy node. 
    /// </summary>
    public sealed class GenericHierarchyNode : IHierarchyNode
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="GenericHierarchyNode" /> class.
        /// </summary>
        /// <param name="primaryKey">The primary key associated the node to be constructed.</param>
        /// <param name="hierarchyName">The name of the hierarchy to be constructed.</param>
        /// <param name="parentPrimaryKey">The parent primary key.</param>
        /// <exception cref="ParameterException">parameter primaryKey</exception>
        /// <exception cref="ParameterException">parameter hierarchyName</exception>
        public GenericHierarchyNode(IPrimaryKey primaryKey, string hierarchyName, IPrimaryKey parentPrimaryKey)
        {
            // The key and the hierarchy name are required. The parent key may be null, which marks
            // a root node.
            this.Key = primaryKey ?? throw new ParameterException(nameof(primaryKey), ".ctor");
            this.ParentKey = parentPrimaryKey;
            this.HierarchyName = (hierarchyName ?? throw new ParameterException(nameof(hierarchyName), ".ctor"));
        }

        /// <summary>
        /// Gets the hierarchy name.
        /// </summary>
        /// <returns>
        /// The name of the hierarchy.
        /// </returns>
        public string HierarchyName { get; private set; }

        /// <summary>
        /// Gets the primary key.
        /// </summary>
        /// <returns>
        /// The primary key.
        /// </returns>
        public IPrimaryKey Key { get; private set; }

        /// <summary>
        /// Gets the primary key of the parent entity.
        /// </summary>
        /// <returns>
        /// The primary key of the parent or null, if none.
        /// </returns>
        public IPrimaryKey ParentKey { get; set; }

        /// <summary>
        /// Indicates whether the current object is equal to another object of the same type.
        /// </summary>
        /// <param name="other">An object to compare with this object.</param>
        /// <returns>
        /// true if the current object is equal to the <paramref name="other" /> parameter; otherwise, false.
        /// </returns>
        public bool Equals(IHierarchyNode other)
        {
            // Equality uses the hierarchy name, compared ordinally and case-sensitively, together
            // with the key. The parent key is not compared.
            return this.HierarchyName.Equals(other.HierarchyName) && this.Key.Equals(other.Key);
        }

        /// <summary>
        /// Determines whether two hierarchy nodes are equal.
        /// </summary>
        /// <param name="x">The 1st hierarchy node.</param>
        /// <param name="y">The 2nd hierarchy node.</param>
        /// <returns>
        /// true if both nodes are null or equal; otherwise, false.
        /// </returns>
        public bool Equals(IHierarchyNode x, IHierarchyNode y)
        {
            // Two null nodes are equal, and one null node is never equal to a non-null one.
            if (x == null && y == null)
            {
                return true;
            }

            if (x == null || y == null)
            {
                return false;
            }

            return x.Equals(y);
        }

        /// <summary>
        /// Returns a hashcode for a hierarchy node.
        /// </summary>
        /// <param name="obj">The hierarchy node.</param>
        /// <returns>
        /// The hash code.
        /// </returns>
        public int GetHashCode(IHierarchyNode obj)
        {
            return (HierarchyName, Key).GetHashCode();
        }
    }
}
