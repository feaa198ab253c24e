/*
 * Represents one stored attribute value of an entity inside the in-memory storage. Its identity
 * (owning entity, type and culture) lives entirely in its MemoryAttributePrimaryKey, while the
 * mutable Value and PlainTextValue are held here under the storage lock. Each setter first reports
 * the old and new value to the storage under a hint string, and UndoValueChange later uses that
 * same hint to put the original back when a transaction rolls back.
 */
using System;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Security.Permissions;
using Evvitor.Base.Framework;
using Evvitor.Base.Framework.FrameworkServices;

namespace Evvitor.Plugin.MemoryStorage
{
  [DebuggerDisplay("Attribute (Type={Type}, Culture={Culture}, Value={Value})")]
  [Serializable()]
  internal sealed class Attribute : MemoryStorable, IAttribute
  {
    /// <summary>
    /// Hint strings tie each setter to its branch in UndoValueChange; they must stay unique among
    /// this type's hints and match exactly on both sides, or an undo falls through to the base
    /// class.
    /// </summary>
    private const string PlainTextValueHint = "Attribute._plainTextValue";
    private const string ValueHint = "Attribute._value";

    private string _plainTextValue;
    private object _value;

    internal Attribute(MemoryStorage storage, MemoryAttributePrimaryKey primaryKey, bool isTransient)
      : this(storage, primaryKey, isTransient, null)
    {
    }

    internal Attribute(MemoryStorage storage, MemoryAttributePrimaryKey primaryKey, bool isTransient, object value)
      : base(storage, primaryKey, isTransient)
    {
      _value = value;
    }

    ////////////////////////////////////////////////////////////////////////////////

    public CultureInfo Culture
    {
      get
      {
        return PrimaryKey.Culture;
      }
    }

    public IEntity Entity
    {
      get
      {
        // Resolved through the storage on every read rather than cached, so it reflects whatever
        // object the entity key currently maps to.
        return Storage.Load(this.EntityKey) as IEntity;
      }
    }

    public string PlainTextValue
    {
      get
      {
        lock (Storage)
        {
          return _plainTextValue;
        }
      }
      set
      {
        lock (Storage)
        {
          // Reported before the assignment so the transaction can capture the value still in the
          // field as the original.
          Storage.TrackValueChange(this, PlainTextValueHint, _plainTextValue, value);
          _plainTextValue = value;
        }
      }
    }

    public string Type
    {
      get
      {
        // Read from the immutable key, so it needs no lock, unlike the mutable values.
        return PrimaryKey.Type ?? string.Empty;
      }
    }

    public object Value
    {
      get
      {
        lock (Storage)
        {
          return _value;
        }
      }
      set
      {
        lock (Storage)
        {
          Storage.TrackValueChange(this, ValueHint, _value, value);
          _value = value;
        }
      }
    }

    IPrimaryKey IAttribute.EntityKey
    {
      get
      {
        return EntityKey;
      }
    }

    internal MemoryPrimaryKey EntityKey
    {
      get
      {
        return PrimaryKey.EntityKey;
      }
    }

    internal MemoryAttributePrimaryKey PrimaryKey
    {
      get
      {
        return base.PrimaryKey as MemoryAttributePrimaryKey;
      }
    }

    ////////////////////////////////////////////////////////////////////////////////

    internal override void UndoValueChange(string hint, object originalValue, object changedValue)
    {
      lock (Storage)
      {
        // Only the original value is restored here; changedValue matters only for hints passed on
        // to the base class.
        if (hint == ValueHint)
        {
          _value = originalValue;
        }
        else if (hint == PlainTextValueHint)
        {
          _plainTextValue = originalValue as string;
        }
        else
        {
          base.UndoValueChange(hint, originalValue, changedValue);
        }
      }
    }
  }
}
