/*
 * Identifies an attribute by the owning entity key, attribute type and culture rather than by its
 * own generated id. All three are required, and the entity key must come from the same storage as
 * this key.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using Evvitor.Base.Framework;

namespace Evvitor.Plugin.MemoryStorage
{
  [Serializable()]
  internal sealed class MemoryAttributePrimaryKey : MemoryPrimaryKey
  {
    private readonly string _type;

    internal MemoryAttributePrimaryKey(MemoryStorage storage, MemoryPrimaryKey entityKey, string type, CultureInfo culture)
      : base(storage, typeof(Attribute))
    {
      if (entityKey == null)

        throw new ArgumentNullException(nameof(entityKey));

      if (entityKey.Storage != storage)

        throw new ArgumentException(Properties.Resources.ObjectReferencesInvalidStorageError, nameof(entityKey));

      this.EntityKey = entityKey;
      _type = type ?? throw new ArgumentNullException(nameof(type));

      this.Culture = culture ?? throw new ArgumentNullException(nameof(culture));
    }

    internal CultureInfo Culture { get; }

    internal MemoryPrimaryKey EntityKey { get; }

    internal string Type
    {
      get
      {
        return _type;
      }
    }

    public override int GetHashCode()
    {
      // Uses the same three parts that MemoryPrimaryKeyComparer compares, so keys built separately
      // for one entity, type and culture have equal hashes and are equal.
      return EntityKey.InternalId.GetHashCode() + Type.GetHashCode() + Culture.GetHashCode();
    }

    public override string ToString()
    {
      return string.Format(@"PrimaryKey [{0}, {1}, {2}]", EntityKey.InternalId.ToString("N"), Type, Culture);
    }
  }
}
