/*
 * Holds how one attribute is drawn on a shape: port, order, alignment, flags, font style, offset,
 * rotation and size. It is identified by its owning shape key plus an attribute type taken from
 * MemoryAttributeDisplayPrimaryKey. Every mutable field is read and written under the storage
 * lock, and each setter reports the old and new value under a per-field hint. UndoValueChange then
 * maps each hint back to its field and casts the boxed original to that field's type.
 */
using System;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Security.Permissions;
using Evvitor.Base.Framework;
using Evvitor.Base.Framework.FrameworkServices;

namespace Evvitor.Plugin.MemoryStorage
{
  [DebuggerDisplay("AttributeDisplay (Type={Type}, Port={Port})")]
  [Serializable()]
  internal sealed class AttributeDisplay : MemoryStorable, IAttributeDisplay2
  {
    /// <summary>
    /// Each hint names exactly one field and must match its case label in UndoValueChange; an
    /// unmatched hint is passed to the base class.
    /// </summary>
    private const string AlignmentHint = "AttributeDisplay._alignment";
    private const string DisplayFlagsHint = "AttributeDisplay._displayFlags";
    private const string FontStyleKeyHint = "AttributeDisplay._fontStyleKey";
    private const string OffsetHint = "AttributeDisplay._offset";
    private const string OrderNumHint = "AttributeDisplay._orderNum";
    private const string PortHint = "AttributeDisplay._port";
    private const string RotationHint = "AttributeDisplay._rotation";
    private const string SizeHint = "AttributeDisplay._size";

    private AttributeDisplayAlignment _alignment;
    private AttributeDisplayFlags _displayFlags;
    private MemoryPrimaryKey _fontStyleKey;
    private System.Drawing.PointF _offset;
    private int _orderNum;
    private AttributeDisplayPort _port;
    private float _rotation;
    private System.Drawing.SizeF _size;

    internal AttributeDisplay(MemoryStorage storage, MemoryAttributeDisplayPrimaryKey primaryKey, bool isTransient)
      : base(storage, primaryKey, isTransient)
    {
      // A new display starts at the south port, order 0, centered, showing the value as text, with
      // no font style, zero rotation and an empty offset and size.
      _port = AttributeDisplayPort.South;
      _orderNum = 0;
      _alignment = AttributeDisplayAlignment.Center;
      _displayFlags = AttributeDisplayFlags.ValueAsText;
      _fontStyleKey = null;
      _offset = System.Drawing.PointF.Empty;
      _rotation = 0;
      _size = System.Drawing.SizeF.Empty;
    }

    ////////////////////////////////////////////////////////////////////////////////

    public AttributeDisplayAlignment Alignment
    {
      get
      {
        lock (Storage)
        {
          return _alignment;
        }
      }
      set
      {
        lock (Storage)
        {
          Storage.TrackValueChange(this, AttributeDisplay.AlignmentHint, _alignment, value);
          _alignment = value;
        }
      }
    }

    public AttributeDisplayFlags DisplayFlags
    {
      get
      {
        lock (Storage)
        {
          return _displayFlags;
        }
      }
      set
      {
        lock (Storage)
        {
          Storage.TrackValueChange(this, AttributeDisplay.DisplayFlagsHint, _displayFlags, value);
          _displayFlags = value;
        }
      }
    }

    public IFontStyle FontStyle
    {
      get
      {
        lock (Storage)
        {
          // The font style is loaded from its key on every read; a null key yields null rather
          // than a lookup.
          return FontStyleKey == null ? null : FontStyleKey.Load() as IFontStyle;
        }
      }
      set
      {
        lock (Storage)
        {
          // Routed through FontStyleKey so the validation, the dependency store and the change
          // tracking all happen in one place.
          FontStyleKey = value == null ? null : value.PrimaryKey;
        }
      }
    }

    public IPrimaryKey FontStyleKey
    {
      get
      {
        lock (Storage)
        {
          return _fontStyleKey;
        }
      }
      set
      {
        lock (Storage)
        {
          // A non-null key must load a FontStyle from this storage; any other storable type or a
          // missing object raises ArgumentException before any state changes.
          if (value != null)
          {
            var fontStyle = Storage.Load(value) as FontStyle;
            if (fontStyle == null)
            {
              throw new ArgumentException(Properties.Resources.PrimaryKeyReferencesInvalidStorableTypeError);
            }

            // A persistent display must not point at a transient font style, so the font style and
            // its dependencies are stored first. A transient display leaves the font style
            // transient.
            if (IsPersistent && fontStyle.IsTransient)
            {
              Storage.StoreWithDependencies(fontStyle);
            }
          }

          Storage.TrackValueChange(this, AttributeDisplay.FontStyleKeyHint, _fontStyleKey, value);
          // The tracked original is the previous MemoryPrimaryKey, which the FontStyleKeyHint case
          // in UndoValueChange casts back to that type.
          _fontStyleKey = value as MemoryPrimaryKey;
        }
      }
    }

    public System.Drawing.PointF Offset
    {
      get
      {
        lock (Storage)
        {
          return _offset;
        }
      }
      set
      {
        lock (Storage)
        {
          Storage.TrackValueChange(this, AttributeDisplay.OffsetHint, _offset, value);
          _offset = value;
        }
      }
    }

    public int OrderNum
    {
      get
      {
        lock (Storage)
        {
          return _orderNum;
        }
      }
      set
      {
        lock (Storage)
        {
          Storage.TrackValueChange(this, AttributeDisplay.OrderNumHint, _orderNum, value);
          _orderNum = value;
        }
      }
    }

    public AttributeDisplayPort Port
    {
      get
      {
        lock (Storage)
        {
          return _port;
        }
      }
      set
      {
        lock (Storage)
        {
          Storage.TrackValueChange(this, AttributeDisplay.PortHint, _port, value);
          _port = value;
        }
      }
    }

    public float Rotation
    {
      get
      {
        lock (Storage)
        {
          return _rotation;
        }
      }
      set
      {
        lock (Storage)
        {
          Storage.TrackValueChange(this, AttributeDisplay.RotationHint, _rotation, value);
          _rotation = value;
        }
      }
    }

    public IShape Shape
    {
      get
      {
        // Loaded through the storage on each access from the shape key held in the primary key.
        return Storage.Load(this.ShapeKey) as IShape;
      }
    }

    public IPrimaryKey ShapeKey
    {
      get
      {
        return this.PrimaryKey.ShapeKey;
      }
    }

    public System.Drawing.SizeF Size
    {
      get
      {
        lock (Storage)
        {
          return _size;
        }
      }
      set
      {
        lock (Storage)
        {
          Storage.TrackValueChange(this, AttributeDisplay.SizeHint, _size, value);
          _size = value;
        }
      }
    }

    public string Type
    {
      get
      {
        return PrimaryKey.Type ?? string.Empty;
      }
    }

    internal MemoryAttributeDisplayPrimaryKey PrimaryKey
    {
      get
      {
        return base.PrimaryKey as MemoryAttributeDisplayPrimaryKey;
      }
    }

    ////////////////////////////////////////////////////////////////////////////////

    internal override void UndoValueChange(string hint, object originalValue, object changedValue)
    {
      lock (Storage)
      {
        // Each case unboxes originalValue to the field's own type. This works because every setter
        // passes the current field value as the original, so the stored box always has the
        // matching type.
        switch (hint)
        {
          case PortHint:
          {
            _port = (AttributeDisplayPort)originalValue;
            break;
          }

          case OrderNumHint:
          {
            _orderNum = (int)originalValue;
            break;
          }

          case AlignmentHint:
          {
            _alignment = (AttributeDisplayAlignment)originalValue;
            break;
          }

          case DisplayFlagsHint:
          {
            _displayFlags = (AttributeDisplayFlags)originalValue;
            break;
          }

          case FontStyleKeyHint:
          {
            // A null original casts to null, so undoing the first font assignment clears the key
            // again.
            _fontStyleKey = (MemoryPrimaryKey)originalValue;
            break;
          }

          case OffsetHint:
          {
            _offset = (System.Drawing.PointF)originalValue;
            break;
          }

          case RotationHint:
          {
            _rotation = (float)originalValue;
            break;
          }

          case SizeHint:
          {
            _size = (System.Drawing.SizeF)originalValue;
            break;
          }

          default:
          {
            // Hints not owned by this class belong to the base storable.
            base.UndoValueChange(hint, originalValue, changedValue);
            break;
          }
        }
      }
    }
  }
}
