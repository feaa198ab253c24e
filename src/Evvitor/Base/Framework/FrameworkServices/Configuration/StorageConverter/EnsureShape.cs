/*
 * Creates or updates a diagram shape and links it to an item, a diagram, or both, using origin
 * keys to find the objects involved. If OriginKey finds an existing shape it is reused; otherwise
 * a transient shape is created. SetShapeFromProperties then applies Type, calls the method's
 * SetShapeFromShapeType and applies any explicit colors, size and z-order, after which the shape
 * is stored with StoreWithDependencies. With a context entity, the kind of entity decides the
 * link: an item becomes the shape's item and a diagram becomes its diagram. With only a storage,
 * ItemOriginKey, DiagramOriginKey and OriginKey are tried in that order.
 */
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Method;
using Evvitor.Base.Framework.Utilities;
using System;
using System.ComponentModel;
using System.Drawing;
using System.Globalization;
using System.Xml.Serialization;

namespace Evvitor.Base.Framework.FrameworkServices.Configuration.StorageConverter
{
    public class EnsureShape : ConverterEntry, IConverterBox
    {
        /// <summary>
        /// Color in hexadecimal ARGB notation like "FF0000FF".
        /// </summary>
        [XmlAttribute("BrushColor")]
        public String BrushColorString { get; set; }

        /// <summary>
        /// Import: Shape.Brush.Color = ...
        /// </summary>
        [XmlIgnore]
        public Color? BrushColor => !String.IsNullOrEmpty(BrushColorString) ? ParseColor(BrushColorString) : (Color?)null;

        /// <summary>
        /// Identifies the diagram (->Shape.Diagram) to be ensured (by its origin key).
        /// </summary>
        [XmlAttribute]
        public String DiagramOriginKey { get; set; }

        /// <summary>
        /// Gets or sets the optional height.
        /// </summary>
        [XmlAttribute]
        [DefaultValue(-1)]
        public Single Height { get; set; }

        /// <summary>
        /// Identifies the item (->Shape.Item) to be ensured (by its origin key).
        /// </summary>
        [XmlAttribute]
        public String ItemOriginKey { get; set; }

        /// <summary>
        /// Ensures the shape with the specified id.
        /// </summary>
        [XmlAttribute]
        public String OriginKey { get; set; }

        /// <summary>
        /// Color in hexadecimal ARGB notation like "FF0000FF".
        /// </summary>
        [XmlAttribute("PenColor")]
        public String PenColorString { get; set; }

        /// <summary>
        /// Import: Shape.Pen.Color = ...
        /// </summary>
        [XmlIgnore]
        public Color? PenColor => !String.IsNullOrEmpty(PenColorString) ? ParseColor(PenColorString) : (Color?)null;

        /// <summary>
        /// Gets or sets the optional type.
        /// </summary>
        [XmlAttribute]
        public String Type { get; set; }

        /// <summary>
        /// Gets or sets the optional width.
        /// </summary>
        [XmlAttribute]
        [DefaultValue(-1)]
        public Single Width { get; set; }

        /// <summary>
        /// Gets or sets the ZIndex.
        /// </summary>
        [XmlAttribute]
        [DefaultValue(-1)]
        public Int32 ZIndex { get; set; }

        [XmlElement("AmlEntityOperation", typeof(AmlOperation))]
        [XmlElement("ConversionGroup", typeof(ConversionGroup))]
        [XmlElement("ConvertAttribute", typeof(ConvertAttribute))]
        [XmlElement("ConvertDiagram", typeof(ConvertDiagram))]
        [XmlElement("ConvertItem", typeof(ConvertItem))]
        [XmlElement("ConvertShape", typeof(ConvertShape))]
        [XmlElement("CustomEntityOperation", typeof(CustomOperation))]
        [XmlElement("DropAttribute", typeof(DropAttribute))]
        [XmlElement("DropDiagram", typeof(DropDiagram))]
        [XmlElement("DropItem", typeof(DropItem))]
        [XmlElement("DropShape", typeof(DropShape))]
        [XmlElement("EnsureItem", typeof(EnsureItem))]
        [XmlElement("SelectDiagram", typeof(SelectDiagram))]
        [XmlElement("SelectItem", typeof(SelectItem))]
        [XmlElement("SelectWithAttribute", typeof(SelectWithAttribute))]
        [XmlElement("SelectShape", typeof(SelectShape))]
        [XmlElement("SetAttributeValue", typeof(SetAttributeValue))]
        [XmlElement("SetAttributeValueInDefaultCulture", typeof(SetAttributeValueInDefaultCulture))]
        [XmlElement("ConvertDisplayedAttribute", typeof(ConvertDisplayedAttribute))]
        [XmlElement("DropAttributeDisplay", typeof(DropAttributeDisplay))]
        [XmlElement("SelectRelated", typeof(SelectRelated))]
        public SyncableLinkedList<ConverterEntry> OrderedEntries { get; } = new SyncableLinkedList<ConverterEntry>();

        /// <summary>
        /// XmlSerializer does not apply DefaultValue to properties, so the constructor sets the -1
        /// values itself. A negative Width, Height or ZIndex means that SetShapeFromProperties
        /// leaves the shape's value unchanged. DefaultValue(-1) only stops the serializer from
        /// writing attributes that are still at -1.
        /// </summary>
        public EnsureShape()
        {
            this.ZIndex = -1;
            this.Height = -1;
            this.Width = -1;
        }

        /// <summary>
        /// Performs the conversion.
        /// </summary>
        public override Boolean Run(IEntity entity, ConverterOptions options)
        {
            // A null entity gives a null storage and method, fails both type checks below and
            // returns false.
            IStorage storage = entity?.Storage;

            IMethod method = storage?.GetFromApplicationLayerStorage((als) => als.Context.Method);

            IShape shape = null;
            if (!String.IsNullOrEmpty(this.OriginKey))
            {
                // A null result here, like an empty OriginKey, leads to a new transient shape
                // being created below.
                shape = storage?.LoadByOriginKey<IShape>(this.OriginKey);
            }
            if (entity is IItem item)
            {
                shape = shape ?? storage.CreateTransientShape();
                // The configured OriginKey is always written, so a newly created shape gets the
                // key that later runs use to find it.
                shape.OriginKey = this.OriginKey;
                this.SetShapeFromProperties(method, shape);
                shape.Item = item;
                // A diagram key that resolves to nothing leaves the shape's current diagram as it
                // is.
                if (!String.IsNullOrEmpty(this.DiagramOriginKey))
                {
                    IDiagram diagram = storage.LoadByOriginKey<IDiagram>(this.DiagramOriginKey);
                    if (diagram != null)
                    {
                        shape.Diagram = diagram;
                    }
                }
                storage.StoreWithDependencies(shape);
                // True is returned whenever a shape was stored, whether or not any of its values
                // actually changed.
                return true;
            }

            if (entity is IDiagram parentDiagram)
            {
                shape = shape ?? storage.CreateTransientShape();
                shape.OriginKey = this.OriginKey;
                this.SetShapeFromProperties(method, shape);
                // In this branch the context diagram is always assigned, while the item is only
                // replaced when ItemOriginKey resolves to one.
                shape.Diagram = parentDiagram;
                if (!String.IsNullOrEmpty(this.ItemOriginKey))
                {
                    IItem childItem = storage.LoadByOriginKey<IItem>(this.ItemOriginKey);
                    if (childItem != null)
                    {
                        shape.Item = childItem;
                    }
                }
                storage.StoreWithDependencies(shape);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Works without a context entity, so at least one key must be set; if ItemOriginKey,
        /// DiagramOriginKey and OriginKey are all empty, the call returns false. Example: when
        /// ItemOriginKey and DiagramOriginKey are both set, the first branch is taken, which links
        /// the item and also the diagram if it is found.
        /// </summary>
        public override Boolean Run(IStorage storage, ConverterOptions options)
        {
            IMethod method = storage.GetFromApplicationLayerStorage((als) => als.Context.Method);

            IShape shape = null;
            if (!String.IsNullOrEmpty(this.OriginKey))
            {
                shape = storage.LoadByOriginKey<IShape>(this.OriginKey);
            }
            if (!String.IsNullOrEmpty(this.ItemOriginKey))
            {
                IItem item = storage.LoadByOriginKey<IItem>(this.ItemOriginKey);

                shape = shape ?? storage.CreateTransientShape();
                shape.OriginKey = this.OriginKey;
                this.SetShapeFromProperties(method, shape);
                shape.Item = item;
                if (!String.IsNullOrEmpty(this.DiagramOriginKey))
                {
                    IDiagram diagram = storage.LoadByOriginKey<IDiagram>(this.DiagramOriginKey);
                    if (diagram != null)
                    {
                        shape.Diagram = diagram;
                    }
                }
                storage.StoreWithDependencies(shape);
                return true;
            }
            // Reached only when ItemOriginKey is empty, so the shape is linked to the diagram
            // alone.
            if (!String.IsNullOrEmpty(this.DiagramOriginKey))
            {
                IDiagram diagram = storage.LoadByOriginKey<IDiagram>(this.DiagramOriginKey);

                shape = shape ?? storage.CreateTransientShape();
                shape.OriginKey = this.OriginKey;
                this.SetShapeFromProperties(method, shape);
                shape.Diagram = diagram;
                storage.StoreWithDependencies(shape);
                return true;
            }
            // With only OriginKey set, an existing shape is restyled without changing its links;
            // if none exists, a new shape is created with no links.
            if (!String.IsNullOrEmpty(this.OriginKey))
            {
                shape = shape ?? storage.CreateTransientShape();
                shape.OriginKey = this.OriginKey;
                this.SetShapeFromProperties(method, shape);
                storage.StoreWithDependencies(shape);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Exactly eight hex digits are read as ARGB. Int32.TryParse with HexNumber accepts all 32
        /// bits, so "FF0000FF" becomes alpha FF, red 00, green 00, blue FF, which is an opaque
        /// blue. Any other text, such as "#FF0000" or a color name, is passed to
        /// ColorTranslator.FromHtml.
        /// </summary>
        private static Color ParseColor(String value)
        {
            if (value.Length == 8 && Int32.TryParse(value, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out Int32 argb))
            {
                return Color.FromArgb(argb);
            }
            return ColorTranslator.FromHtml(value);
        }

        /// <summary>
        /// Type is assigned first and SetShapeFromShapeType runs next, so the explicit colors, size
        /// and z-order applied afterwards override whatever that call set.
        /// </summary>
        private void SetShapeFromProperties(IMethod method, IShape shape)
        {
            shape.EnsureOriginKey().Type = this.Type;
            method.SetShapeFromShapeType(shape);
            if (this.BrushColor != null)
            {
                // Brush, pen and size are read, changed and assigned back, so the change reaches
                // the shape even if the property returns a copy.
                var brush = shape.Brush;
                brush.Color = this.BrushColor.Value;
                shape.Brush = brush;
            }
            if (this.PenColor != null)
            {
                var pen = shape.Pen;
                pen.Color = this.PenColor.Value;
                shape.Pen = pen;
            }
            // Width and height are applied separately, so setting only one keeps the other
            // dimension of the current size; a value of 0 counts as a real setting.
            if (this.Width >= 0)
            {
                var size = shape.Size;
                size.Width = this.Width;
                shape.Size = size;
            }
            if (this.Height >= 0)
            {
                var size = shape.Size;
                size.Height = this.Height;
                shape.Size = size;
            }
            if (this.ZIndex >= 0)
            {
                shape.ZIndex = this.ZIndex;
            }
        }
    }
}
