/*
 * Presents a Tree<T> as ASP.NET hierarchical data, so that each node is both a data item and the
 * enumerable of its own children. Enumerating a node yields the Data of its direct children.
 * GetHierarchyData maps such an item back to its child node, and Path joins the parent's path with
 * an identity hash of the node. Tree.AddChild creates children with the parent's runtime type, so
 * the children of a Hierarchy are Hierarchy nodes as well.
 */
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Web.UI;

namespace Evvitor.Base.WebUtilities.DataStructures
{
    public class Hierarchy<T>: Tree<T>, IHierarchyData<T>, IHierarchicalEnumerable<T> where T: class
    {
        private sealed class Enumerator: IEnumerator<T>
        {
            private IEnumerator<Tree<T>> _enumerator;
            internal Enumerator(IEnumerator<Tree<T>> enumerator)
            {
                _enumerator = enumerator;
            }
            #region Implementation of IEnumerator
            object System.Collections.IEnumerator.Current => _enumerator.Current?.Data;
            #endregion

            #region Implementation of IEnumerator<T>
            public void Dispose()
            {
                
            }

            /// <summary>
            /// Yields the child's data rather than the child node; before the first MoveNext there
            /// is no current node, so this gives null.
            /// </summary>
            T IEnumerator<T>.Current => _enumerator.Current == null? default(T) : _enumerator.Current.Data;
            public bool MoveNext()
            {
                return _enumerator.MoveNext();
            }

            public void Reset()
            {
                _enumerator.Reset();
            }
            #endregion
        }
        public Hierarchy(T data): base(data)
        {
        }

        #region Implementation of IHierarchyData
        public bool HasChildren => Children.Count > 0;

        public object Item => TypedItem;

        /// <summary>
        /// A root gives something like "/123" and its child "/123/456"; RuntimeHelpers.GetHashCode
        /// is based on object identity, is not guaranteed to be unique, and changes between runs.
        /// </summary>
        public string Path => $"{GetParent()?.Path ?? string.Empty}/{RuntimeHelpers.GetHashCode(this)}";

        public string Type => typeof(T).FullName;

        public T TypedItem => Data;
        #endregion

        #region Implementation of IHierarchyData<T>
        public IHierarchicalEnumerable GetChildren()
        {
            return GetTypedChildren();
        }

        public IEnumerator GetEnumerator()
        {
            return ((IEnumerable<T>) this).GetEnumerator();
        }

        public IHierarchyData GetHierarchyData(object enumeratedItem)
        {
            // Items that are not a T give null.
            return enumeratedItem is T ? GetTypedHierarchyData((T) enumeratedItem) : null;
        }

        public IHierarchyData GetParent()
        {
            return GetTypedParent();
        }

        public IHierarchicalEnumerable<T> GetTypedChildren()
        {
            // The node itself is its child enumerable, so enumerating it yields the children's
            // data, not its own.
            return this;
        }
        public IHierarchyData<T> GetTypedHierarchyData(T enumeratedItem)
        {
            // The loop casts each child to Hierarchy<T>, so a plain Tree<T> child would throw
            // InvalidCastException; the match uses reference equality, because T is only
            // constrained to class.
            foreach (Hierarchy<T> hierarchy in Children)
            {
                if(hierarchy.TypedItem == enumeratedItem)
                {
                    return hierarchy;
                }
            }
            return null;
        }
        public IHierarchyData<T> GetTypedParent()
        {
            return Parent as Hierarchy<T>;
        }
        #endregion

        #region Implementation of IEnumerable<T>
        IEnumerator<T> IEnumerable<T>.GetEnumerator()
        {
            return  new Enumerator(Children.GetEnumerator());
        }
        #endregion
    }
}
