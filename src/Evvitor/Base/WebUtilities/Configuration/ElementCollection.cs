/*
 * Adapts the non-generic ConfigurationElementCollection to ICollection<T> so that a keyed
 * configuration element type can be read, enumerated and edited as a typed collection. When the
 * configuration system reads child entries, CreateNewElement builds each new T and GetElementKey
 * takes its key from IKeyed.Key. The generic members pass their work to the base BaseAdd,
 * BaseIndexOf, BaseRemoveAt and BaseClear methods. The nested enumerator wraps the base enumerator
 * and casts its items to T.
 */
using System.Collections;
using System.Collections.Generic;
using System.Configuration;

namespace Evvitor.Base.WebUtilities.Configuration
{
    public class ElementCollection<T> : ConfigurationElementCollection, ICollection<T>
        where T : ConfigurationElement, IKeyed, new()
    {
        private class Enumerator : IEnumerator<T>
        {
            private IEnumerator _backing;
            internal Enumerator(IEnumerator backing)
            {
                _backing = backing;
            }

            #region Implementation of IDisposable
            public void Dispose()
            {
            }
            #endregion

            #region Implementation of IEnumerator
            object IEnumerator.Current => _backing.Current;
            #endregion

            #region Implementation of IEnumerator<out T>
            /// <summary>
            /// The cast throws InvalidCastException if the base collection yields an element that
            /// is not a T.
            /// </summary>
            public T Current => (T)_backing.Current;
            public bool MoveNext()
            {
                return _backing.MoveNext();
            }

            public void Reset()
            {
                _backing.Reset();
            }
            #endregion
        }

        public T this[object key]
        {
            get
            {
                // BaseGet returns null for an unknown key, so this indexer gives null rather than
                // throwing.
                return BaseGet(key) as T;
            }
        }

        #region ICollection<T> Members

        int ICollection<T>.Count
        {
            get { return Count; }
        }

        bool ICollection<T>.IsReadOnly
        {
            get { return base.IsReadOnly(); }
        }

        void ICollection<T>.Add(T item)
        {
            BaseAdd(item);
        }

        void ICollection<T>.Clear()
        {
            BaseClear();
        }

        bool ICollection<T>.Contains(T item)
        {
            return BaseIndexOf(item) >= 0;
        }

        void ICollection<T>.CopyTo(T[] array, int arrayIndex)
        {
            // Array covariance lets the typed array be passed where the base CopyTo expects
            // ConfigurationElement[], with no copy in between.
            ConfigurationElement[] a = array;
            CopyTo(a, arrayIndex);
        }

        bool ICollection<T>.Remove(T item)
        {
            // Removal is by position, so the item is first located by BaseIndexOf; false means it
            // was not in the collection.
            int index = BaseIndexOf(item);

            if (index >= 0)
            {
                BaseRemoveAt(index);
                return true;
            }
            return false;
        }
        #endregion
        #region IEnumerable<T> Members
        IEnumerator<T> IEnumerable<T>.GetEnumerator()
        {
            return new Enumerator(GetEnumerator());
        }
        #endregion
        #region IEnumerable Members 
        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
        #endregion
        protected override ConfigurationElement CreateNewElement()
        {
            return new T();
        }
        protected override object GetElementKey(ConfigurationElement element)
        {
            // The key comes from IKeyed.Key, which the entry types in this namespace tie to their
            // IsKey attribute.
            return ((T)element).Key;
        }
    }
}
