/*
 * Holds how an attribute is shown on a bulk shape: alignment, flags, port, offset, size, rotation,
 * order and font style. For XML these are flattened into plain attributes: each enum is written as
 * its int through a matching Value property, the offset point and size are split into their
 * components, and the linked shape and font style are written by origin key. Built with a shape,
 * the display gets its own primary key from the shape's key index and its Type.
 */
using System;
using System.Drawing;
using System.Xml.Serialization;
using Evvitor.Base.Framework.Storage;

namespace Evvitor.Base.Framework.FrameworkServices.Storage.BulkOperations
{
    public class BulkAttributeDisplay : BulkStorable, IAttributeDisplay2
    {
        private readonly BulkPrimaryKey _primaryKey;
        private readonly BulkShape _shape;

        private BulkFontStyle _bulkFontStyle;
        /// <summary>
        /// Kept as fields rather than auto-properties so OffsetX, OffsetY, Width and Height can
        /// change one component in place; a struct returned by a property getter is a copy and its
        /// members cannot be assigned.
        /// </summary>
        private PointF _offset;
        private SizeF _size;

        public BulkAttributeDisplay()
        {
        }

        public BulkAttributeDisplay(BulkShape shape, string type)
            : base(shape.BulkData)
        {
            _shape = shape;
            Type = type;

            // Type is set first because the key is built from it; unlike BulkAttribute no culture
            // name is part of this key.
            _primaryKey = new BulkPrimaryKey(shape.BulkData, this, shape.BulkPrimaryKey.KeyIndex, Type);
        }

        [XmlIgnore]
        public AttributeDisplayAlignment Alignment { get; set; }

        [XmlAttribute]
        public int AlignmentValue
        {
            get { return (int)Alignment; }
            // The cast is unchecked: any int is accepted, including one with no named member.
            set { Alignment = (AttributeDisplayAlignment)value; }
        }

        [XmlIgnore]
        public AttributeDisplayFlags DisplayFlags { get; set; }

        [XmlAttribute]
        public int DisplayFlagsValue
        {
            get { return (int)DisplayFlags; }
            set { DisplayFlags = (AttributeDisplayFlags)value; }
        }

        [XmlIgnore]
        public IFontStyle FontStyle
        {
            get { return _bulkFontStyle; }
            // The as-cast keeps only bulk font styles; any other IFontStyle is stored as null, so
            // FontStyle then reads back null.
            set { _bulkFontStyle = value as BulkFontStyle; }
        }

        [XmlIgnore]
        public IPrimaryKey FontStyleKey
        {
            get
            {
                return _bulkFontStyle?.PrimaryKey;
            }
            // A key is resolved through Load and kept only if the result is a BulkFontStyle; a
            // null key clears the font style.
            set { _bulkFontStyle = value?.Load() as BulkFontStyle; }
        }

        [XmlAttribute]
        public string FontStyleOriginKey
        {
            get { return _bulkFontStyle?.OriginKey; }
            set
            {
                // The value only renames an already linked font style; with no font style set it
                // is discarded.
                if (_bulkFontStyle != null)
                    _bulkFontStyle.OriginKey = value;
            }
        }

        [XmlAttribute]
        public float Height
        {
            get { return _size.Height; }
            // Changes only Height inside _size; Width keeps its value.
            set { _size.Height = value; }
        }

        [XmlIgnore]
        public PointF Offset
        {
            get { return _offset; }
            set { _offset = value; }
        }

        [XmlAttribute]
        public float OffsetX
        {
            get { return _offset.X; }
            set { _offset.X = value; }
        }

        [XmlAttribute]
        public float OffsetY
        {
            get { return _offset.Y; }
            set { _offset.Y = value; }
        }

        [XmlAttribute]
        public int OrderNum { get; set; }

        [XmlIgnore]
        public AttributeDisplayPort Port { get; set; }

        [XmlAttribute]
        public int PortValue
        {
            get { return (int)Port; }
            set { Port = (AttributeDisplayPort)value; }
        }

        [XmlAttribute]
        public float Rotation { get; set; }

        [XmlIgnore]
        public IShape Shape
        {
            get { return _shape; }
        }

        [XmlIgnore]
        public IPrimaryKey ShapeKey
        {
            get { return _shape.PrimaryKey; }
        }

        [XmlAttribute]
        public string ShapeOriginKey
        {
            // Reads and writes the shape's own OriginKey, so it requires an instance built with a
            // shape.
            get { return _shape.OriginKey; }
            set { _shape.OriginKey = value; }
        }

        [XmlIgnore]
        public SizeF Size
        {
            get { return _size; }
            set { _size = value; }
        }

        [XmlAttribute]
        public string Type { get; set; }

        [XmlAttribute]
        public float Width
        {
            get { return _size.Width; }
            set { _size.Width = value; }
        }

        /// <summary>
        /// Left out of XML; the key is rebuilt from the shape when constructed.
        /// </summary>
        [XmlIgnore]
        internal override BulkPrimaryKey BulkPrimaryKey
        {
            get { return _primaryKey; }
        }
    }
}
