/*
 * Tracks the changes made in one storage transaction so they can be committed or rolled back.
 * Storables report field changes through TrackValueChange and deletions through TrackDelete.
 * Commit notifies the handler with every affected storable and then forgets the tracked state,
 * while Rollback revives deleted storables and hands each tracked original value back to its
 * storable's UndoValueChange. Both operations run under the storage lock, make the transaction
 * inactive, and remove it from the storage.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using Evvitor.Base.Framework;

namespace Evvitor.Plugin.MemoryStorage
{
  [Serializable()]
  internal sealed class MemoryTransaction : ITransaction
  {
    private readonly int _threadId;
    /// <summary>
    /// Keyed by MemoryPrimaryKey through its IComparable implementation, so ordering and duplicate
    /// detection follow MemoryPrimaryKeyComparer.
    /// </summary>
    private SortedDictionary<MemoryPrimaryKey, MemoryStorable> _deletedStorables;
    private bool _isActive;
    private bool _isCommited;
    private StorageChangedEventHandler _storageChangedHandler;
    /// <summary>
    /// Per storable key and per field hint, holds the value from before the first change and the
    /// latest value.
    /// </summary>
    private SortedDictionary<MemoryPrimaryKey, SortedDictionary<string, ValuePair>> _trackedValueChanges;

    internal MemoryTransaction(MemoryStorage storage, int threadId, StorageChangedEventHandler storageChangedHandler)
    {
      this.Storage = storage;
      _threadId = threadId;
      _storageChangedHandler = storageChangedHandler;

      _isActive = true;
      _isCommited = false;
      _trackedValueChanges = new SortedDictionary<MemoryPrimaryKey, SortedDictionary<string, ValuePair>>();
      _deletedStorables = new SortedDictionary<MemoryPrimaryKey, MemoryStorable>();

      Id = Guid.NewGuid();
    }

    ////////////////////////////////////////////////////////////////////////////////

    public Guid Id { get; }

    public bool IsCommited
    {
      get
      {
        return _isCommited;
      }
    }

    IStorage ITransaction.Storage
    {
      get
      {
        return Storage;
      }
    }

    internal bool IsActive
    {
      get
      {
        lock (Storage)
        {
          return _isActive;
        }
      }
      private set
      {
        lock (Storage)
        {
          _isActive = value;
        }
      }
    }

    internal bool IsEmpty
    {
      get
      {
        lock (Storage)
        {
          return _deletedStorables.Count == 0 && _trackedValueChanges.Count == 0;
        }
      }
    }

    internal MemoryStorage Storage { get; }

    internal int ThreadId
    {
      get
      {
        return _threadId;
      }
    }

    ////////////////////////////////////////////////////////////////////////////////

    public void Commit()
    {
      lock (Storage)
      {
        // A transaction commits or rolls back once; a second attempt throws
        // InvalidOperationException.
        if (!IsActive)

          throw new InvalidOperationException();

        IsActive = false;
        // The handler runs before the tracked dictionaries are cleared, because it builds its list
        // of storables from them.
        OnTransactionCommit();
        _trackedValueChanges.Clear();
        _deletedStorables.Clear();
        _isCommited = true;
        Storage.RemoveTransaction(this);
      }
    }

    public void Dispose()
    {
      // After Commit or Rollback the transaction is inactive, so disposing then only removes it;
      // otherwise disposal rolls it back.
      Storage.RemoveTransaction(this);

      if (IsActive)
      {
        Rollback();
      }
    }

    public IEnumerable<IEntity> GetConsistencyCheckEntities()
    {
      return Enumerable.Empty<IEntity>();
    }

    public IEnumerable<IEntity> GetDeletedConsistencyCheckEntities()
    {
      return Enumerable.Empty<IEntity>();
    }

    public void Rollback()
    {
      lock (Storage)
      {
        if (!IsActive)

          throw new InvalidOperationException();

        IsActive = false;

        // Deleted storables are revived before any tracked values are undone.
        foreach (var storable in _deletedStorables.Values)
        {
          Storage.Revive(storable);
        }
        _deletedStorables.Clear();


        // Every tracked key is loaded and its storable receives each hint's original value.
        foreach (var pair1 in _trackedValueChanges)
        {
          MemoryStorable storable = pair1.Key.Load();

          foreach (var pair2 in pair1.Value)
          {
            storable.UndoValueChange(pair2.Key, pair2.Value.OriginalValue, pair2.Value.ChangedValue);
          }
        }
        _trackedValueChanges.Clear();

        OnTransactionRollback();
        Storage.RemoveTransaction(this);
      }
    }

    internal void TrackDelete(MemoryStorable storable)
    {
      lock (Storage)
      {
        if (storable == null)

          throw new ArgumentNullException(nameof(storable));

        if (storable.Storage != Storage)

          throw new ArgumentException(Properties.Resources.ObjectReferencesInvalidStorageError, nameof(storable));

        // The first deletion recorded for a key is kept; later ones for the same key are ignored.
        if (!_deletedStorables.ContainsKey(storable.PrimaryKey))
        {
          _deletedStorables[storable.PrimaryKey] = storable;
        }
      }
    }

    internal void TrackValueChange(MemoryStorable storable, string hint, object originalValue, object changedValue)
    {
      lock (Storage)
      {
        if (storable == null)

          throw new ArgumentNullException(nameof(storable));

        if (storable.Storage != Storage)

          throw new ArgumentException(Properties.Resources.ObjectReferencesInvalidStorageError, nameof(storable));

        if (hint == null)

          throw new ArgumentNullException(nameof(hint));

        // Changes to transient storables are not tracked, so rollback does not restore them.
        if (storable.IsPersistent)
        {
          if (!(_trackedValueChanges.ContainsKey(storable.PrimaryKey)))
          {
            _trackedValueChanges[storable.PrimaryKey] = new SortedDictionary<string, ValuePair>();
          }

          // The original is stored only on the first change of a field. Setting Value from A to B
          // and then to C leaves original A and changed C, so rollback restores A.
          if (!(_trackedValueChanges[storable.PrimaryKey].ContainsKey(hint)))
          {
            _trackedValueChanges[storable.PrimaryKey][hint] = new ValuePair();
            _trackedValueChanges[storable.PrimaryKey][hint].OriginalValue = originalValue;
          }

          // The latest value always overwrites the changed side, even when the original was
          // already recorded.
          _trackedValueChanges[storable.PrimaryKey][hint].ChangedValue = changedValue;
        }
      }
    }

    private void OnTransactionCommit()
    {
      if (_storageChangedHandler != null)
      {
        SortedDictionary<MemoryPrimaryKey, IStorable> storables = new SortedDictionary<MemoryPrimaryKey, IStorable>();

        foreach (MemoryPrimaryKey key in _trackedValueChanges.Keys)
        {
          MemoryStorable storable = key.Load();
          if (storable != null)
          {
            storables[storable.PrimaryKey] = storable;
          }
        }

        // Merged into the same map as the changed storables, so a storable that was both changed
        // and deleted is reported once, as the deleted instance.
        foreach (MemoryStorable storable in _deletedStorables.Values)
        {
          if (storable != null)
          {
            storables[storable.PrimaryKey] = storable;
          }
        }

        _storageChangedHandler(this, new StorageChangedEventArgs(StorageChangedAction.Commit, storables.Values));
      }
    }

    private void OnTransactionRollback()
    {
      if (_storageChangedHandler != null)
      {
        // Rollback notifications carry a null storable list instead of the affected storables.
        _storageChangedHandler(this, new StorageChangedEventArgs(StorageChangedAction.Rollback, (IEnumerable<IStorable>)null));
      }
    }

    private class ValuePair
    {
      public object ChangedValue;
      public object OriginalValue;
    }
  }
}
