/*
 * Base key of the in-memory storage: it carries the owning storage, a fresh Guid, and the storable
 * type it refers to. Every equality check and ordering goes through MemoryPrimaryKeyComparer, and
 * Load resolves the key back to its storable through the owning storage.
 */
using System;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using Evvitor.Base.Framework;

namespace Evvitor.Plugin.MemoryStorage
{
  [DebuggerDisplay("{InternalId}")]
  [Serializable()]
  internal class MemoryPrimaryKey : IPrimaryKey, IEquatable<MemoryPrimaryKey>, IComparable<MemoryPrimaryKey>
  {
    private readonly MemoryStorage _storage;

    internal MemoryPrimaryKey(MemoryStorage storage, Type referencedStorableType)
    {
      _storage = storage ?? throw new ArgumentNullException(nameof(storage));

      // A new Guid per instance, so two plain keys are equal only when they are the same key.
      this.InternalId = Guid.NewGuid();
      this.ReferencedStorableType = referencedStorableType ?? throw new ArgumentNullException(nameof(referencedStorableType));
    }

    IStorage IPrimaryKey.Storage
    {
      get
      {
        return _storage;
      }
    }

    internal Guid InternalId { get; }

    internal Type ReferencedStorableType { get; }

    internal MemoryStorage Storage
    {
      get
      {
        return _storage;
      }
    }

    public virtual int CompareTo(MemoryPrimaryKey other)
    {
      return MemoryPrimaryKeyComparer.Compare(this, other);
    }

    public int CompareTo(IPrimaryKey other)
    {
      // Any non-MemoryPrimaryKey argument becomes null after the cast, and the comparer treats
      // null as a key with an empty Guid.
      return CompareTo(other as MemoryPrimaryKey);
    }

    public int CompareTo(object obj)
    {
      return CompareTo(obj as IPrimaryKey);
    }

    public override bool Equals(object obj)
    {
      return CompareTo(obj) == 0;
    }

    public bool Equals(MemoryPrimaryKey other)
    {
      return CompareTo(other) == 0;
    }

    public bool Equals(IPrimaryKey other)
    {
      return CompareTo(other) == 0;
    }

    public override int GetHashCode()
    {
      // Matches the comparer for plain keys; the attribute and display subclasses override this to
      // follow their own comparison parts.
      return InternalId.GetHashCode();
    }

    IStorable IPrimaryKey.Load()
    {
      return Storage.Load(this);
    }

    string IPrimaryKey.ToKeyString()
    {
      return string.Format(@"VolatileMemoryPrimaryKey:{0}", InternalId.ToString("n"));
    }

    public override string ToString()
    {
      return string.Format(@"PrimaryKey [{0}]", InternalId.ToString("N"));
    }

    internal MemoryStorable Load()
    {
      return Storage.Load(this);
    }
  }
}
