/*
 * Identifies an attribute display by its owning shape key and attribute type instead of by its own
 * generated id. Both parts are required, and the shape key must belong to the same storage.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using Evvitor.Base.Framework;

namespace Evvitor.Plugin.MemoryStorage
{
  [Serializable()]
  internal sealed class MemoryAttributeDisplayPrimaryKey : MemoryPrimaryKey
  {
    private readonly string _type;

    internal MemoryAttributeDisplayPrimaryKey(MemoryStorage storage, MemoryPrimaryKey shapeKey, string type)
      : base(storage, typeof(AttributeDisplay))
    {
      if (shapeKey == null)

        throw new ArgumentNullException(nameof(shapeKey));

      if (shapeKey.Storage != storage)

        throw new ArgumentException(Properties.Resources.ObjectReferencesInvalidStorageError, nameof(shapeKey));

      if (type == null)

        throw new ArgumentNullException(nameof(type));

      this.ShapeKey = shapeKey;
      _type = type;
    }

    internal MemoryPrimaryKey ShapeKey { get; }

    internal string Type
    {
      get
      {
        return _type;
      }
    }

    public override int GetHashCode()
    {
      // Combines only the shape id and type, matching MemoryPrimaryKeyComparer, which ignores this
      // key's own InternalId. Two separately created keys for the same shape and type therefore
      // compare equal and hash alike.
      return ShapeKey.InternalId.GetHashCode() + Type.GetHashCode();
    }

    public override string ToString()
    {
      return string.Format(@"PrimaryKey [{0}, {1}]", ShapeKey.InternalId.ToString("N"), Type);
    }
  }
}
