/*
 * Wraps a List<T> so that public IList callers can read, insert and remove items. Add and the
 * indexer setter throw NotSupportedException, so assembly code adds or replaces items through the
 * double-underscore methods. Clear and removal call overridable hooks first, so a subclass sees
 * each item before it leaves.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;

namespace Evvitor.Base.Canvas.Utilities
{
  /// <summary>
  /// A list whose items can only be added or replaced by the owning assembly.
  /// </summary>
  [DebuggerDisplay("Count = {Count}")]
  internal class ProtectedList<T> : IList<T>
  {
    #region Fields
    private List<T> _innerList;
    #endregion
    #region C'tor
    internal ProtectedList()
    {
      _innerList = new List<T>();
    }
    #endregion
    #region Properties
    public int Count
    {
      get { return _innerList.Count; }
    }

    public bool IsReadOnly
    {
      get { return false; }
    }

    public T this[int index]
    {
      get { return _innerList[index]; }
      // Code inside the assembly replaces an item through __SetAt instead.
      set { throw new NotSupportedException(); }
    }
    #endregion
    #region Methods
    public void Add(T item)
    {
      throw new NotSupportedException();
    }

    public void Clear()
    {
      OnBeforeClear();
      _innerList.Clear();
    }

    public bool Contains(T item)
    {
      return _innerList.Contains(item);
    }

    public void CopyTo(T[] array, int arrayIndex)
    {
      _innerList.CopyTo(array, arrayIndex);
    }

    public IEnumerator<T> GetEnumerator()
    {
      return _innerList.GetEnumerator();
    }

    public int IndexOf(T item)
    {
      return _innerList.IndexOf(item);
    }

    public void Insert(int index, T item)
    {
      _innerList.Insert(index, item);
    }

    /// <summary>
    /// The hook is called even when the item is not in the list; Remove then returns false.
    /// </summary>
    public bool Remove(T item)
    {
      OnBeforeRemove(item);
      return _innerList.Remove(item);
    }

    /// <summary>
    /// The hook runs only for an index in range. An out-of-range index still reaches the inner
    /// list, whose RemoveAt throws ArgumentOutOfRangeException.
    /// </summary>
    public void RemoveAt(int index)
    {
      if(0 <= index && index < Count)
        OnBeforeRemove(this[index]);
      _innerList.RemoveAt(index);
    }

    IEnumerator IEnumerable.GetEnumerator()
    {
      return GetEnumerator();
    }

    internal void Sort(Comparison<T> comparison)
    {
      _innerList.Sort(comparison);
    }

    internal void __Add(T item)
    {
      _innerList.Add(item);
    }

    internal void __Insert(int index, T item)
    {
      _innerList.Insert(index, item);
    }

    internal void __SetAt(int index, T item)
    {
      _innerList[index] = item;
    }

    /// <summary>
    /// Both hooks are empty here, and any override runs before the inner list changes.
    /// </summary>
    protected internal virtual void OnBeforeClear()
    {
    }

    protected internal virtual void OnBeforeRemove(T item)
    {
    }
    #endregion
  }
}
