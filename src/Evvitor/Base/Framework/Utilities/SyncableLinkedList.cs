using Evvitor.Base.Framework.Exceptions;
using System.Collections;
using System.Collections.Generic;

namespace Evvitor.Base.Framework.Utilities
{
    /// <summary>
    /// An ordered list (the XML "Ordered*" lists) whose lookups made by CreateDictionary,
    /// CreateGroupedDictionary, CreateMultiDictionary and CreateHashSet follow every Add, Remove
    /// and Clear.
    /// </summary>
    public class SyncableLinkedList<T> : SynchingBase<T>, ICollection<T>, IReadOnlyCollection<T>
    {
        private readonly LinkedList<T> _items = new LinkedList<T>();

        /// <summary>
        /// A position in the list; Next and Previous are null at the ends.
        /// </summary>
        public class SyncableLinkedListNode
        {
            private readonly LinkedListNode<T> _node;

            internal SyncableLinkedListNode(LinkedListNode<T> node)
            {
                _node = node;
            }

            public T Value => _node.Value;

            public SyncableLinkedListNode Next => Wrap(_node.Next);

            public SyncableLinkedListNode Previous => Wrap(_node.Previous);
        }

        private static SyncableLinkedListNode Wrap(LinkedListNode<T> node)
        {
            return node == null ? null : new SyncableLinkedListNode(node);
        }

        public SyncableLinkedListNode First => Wrap(_items.First);

        public SyncableLinkedListNode Last => Wrap(_items.Last);

        public int Count => _items.Count;

        public bool IsReadOnly => false;

        public virtual void Add(T item)
        {
            _items.AddLast(item);
            OnAdded(item);
        }

        /// <summary>
        /// Inserts item right before the first occurrence of existing.
        /// </summary>
        public virtual void AddBefore(T existing, T item)
        {
            _items.AddBefore(Find(existing, nameof(AddBefore)), item);
            OnAdded(item);
        }

        /// <summary>
        /// Inserts item right after the first occurrence of existing.
        /// </summary>
        public virtual void AddAfter(T existing, T item)
        {
            _items.AddAfter(Find(existing, nameof(AddAfter)), item);
            OnAdded(item);
        }

        public virtual bool Remove(T item)
        {
            if (!_items.Remove(item))
            {
                return false;
            }

            OnRemoved(item);
            return true;
        }

        public virtual void Clear()
        {
            _items.Clear();
            OnReset(_items);
        }

        public bool Contains(T item)
        {
            return _items.Contains(item);
        }

        public void CopyTo(T[] array, int arrayIndex)
        {
            _items.CopyTo(array, arrayIndex);
        }

        /// <summary>
        /// A new list with the same items in the same order; the items themselves are shared and
        /// the lookups of this list are not carried over.
        /// </summary>
        public SyncableLinkedList<T> Clone()
        {
            var clone = new SyncableLinkedList<T>();
            foreach (var item in _items)
            {
                clone.Add(item);
            }

            return clone;
        }

        public virtual IEnumerator<T> GetEnumerator()
        {
            return _items.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        private LinkedListNode<T> Find(T existing, string method)
        {
            var node = _items.Find(existing);
            if (node == null)
            {
                throw new ParameterException(nameof(existing), "The item is not in the list.", method);
            }

            return node;
        }
    }
}
