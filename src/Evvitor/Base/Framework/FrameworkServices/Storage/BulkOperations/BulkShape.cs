using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Xml.Serialization;
using Evvitor.Base.Framework.FrameworkServices.Utilities;

namespace Evvitor.Base.Framework.FrameworkServices.Storage.BulkOperations
{
    /// <summary>
    /// A bulk shape class.
    /// </summary>
    public class BulkShape : BulkEntity, IShape
    {
        /// <summary>
        /// Contains the brush.
        /// </summary>
        private BrushInfo _brush;

        /// <summary>
        /// The diagram.
        /// </summary>
        private IDiagram _diagram;

        /// <summary>
        /// Contains the item.
        /// </summary>
        private IItem _Item;

        /// <summary>
        /// Contains the pen.
        /// </summary>
        private PenInfo _pen;

        /// <summary>
        /// Contains the position.
        /// </summary>
        private PointF _position;

        /// <summary>
        /// Contains the size.
        /// </summary>
        private SizeF _size;

        /// <summary>
        /// Contains the source arrow.
        /// </summary>
        private ArrowheadInfo _sourceArrow;

        /// <summary>
        /// Contains the target arrow.
        /// </summary>
        private ArrowheadInfo _targetArrow;

        /// <summary>
        /// Contains the visibility.
        /// </summary>
        private bool _isVisible = true;

        /// <summary>
        /// Gets or sets a value indicating whether this BulkShape is active.
        /// </summary>
        /// <value>
        /// true if this BulkShape is active, false if not.
        /// </value>
        [XmlAttribute("IsActive")]
        public bool IsActive { get; set; } = true;

        /// <summary>
        /// The parameterless constructor serves XML deserialization and leaves BulkData unset until
        /// it is assigned.
        /// </summary>
        public BulkShape() : base()
        {
            IsActive = true;
        }

        /// <summary>
        ///     Initializes a new instance of the <see cref="BulkShape"/> class.
        /// </summary>
        /// <param name="bulkData">Origin bulk instance reference.</param>
        public BulkShape(BulkData bulkData)
            : base(bulkData)
        {
            IsActive = true;
        }

        /// <summary>
        ///   Gets or sets the brush information
        /// </summary>
        [XmlIgnore]
        public BrushInfo Brush
        {
            get
            {
                return this._brush;
            }
            set
            {
                this._brush = value;
            }
        }


        /// <summary>
        /// Gets the color string.
        /// </summary>
        /// <value>
        /// The color string.
        /// </value>
        [XmlAttribute("BrushColor")]
        public string BrushColor
        {
            get
            {
                // The color is written as an HTML color string through ColorTranslator, either a
                // named color or #RRGGBB, and is parsed back the same way.
                return ColorTranslator.ToHtml(this._brush.Color);
            }
            set
            {
                this._brush.Color = ColorTranslator.FromHtml(value);
            }
        }

        /// <summary>
        ///     Gets or sets the diagram
        /// </summary>
        [XmlIgnore]
        public IDiagram Diagram
        {
            get
            {
                return this._diagram;
            }
            set
            {
                // Keeps the DiagramShapes index in sync: the shape is removed from the old
                // diagram's list and added to the new one's. A list is created on first use, and
                // the Contains checks keep the List free of duplicates.
                SetAndNotifyIfChanged("Diagram", ref this._diagram, value, oldValue =>
                {
                    if (oldValue != null)
                    {
                        if (this.BulkData.DiagramShapes.ContainsKey(oldValue.PrimaryKey) == true)
                        {
                            var list = this.BulkData.DiagramShapes[oldValue.PrimaryKey];
                            if (list.Contains(this) == true)
                            {
                                list.Remove(this);
                            }
                        }
                    }
                    if (value != null)
                    {
                        if (this.BulkData.DiagramShapes.ContainsKey(value.PrimaryKey) == false)
                        {
                            this.BulkData.DiagramShapes.Add(value.PrimaryKey, new List<BulkShape>());
                        }

                        var list = this.BulkData.DiagramShapes[value.PrimaryKey];
                        if (list.Contains(this) == false)
                        {
                            list.Add(this); // add reference to dependency list in storage
                        }
                    }

                    // Listeners are told that the key properties changed too, because they derive
                    // from Diagram.
                    Notify("DiagramKey");
                    Notify("DiagramOriginKey");
                });
            }
        }

        /// <summary>
        ///     Gets or sets the diagram primary
        /// </summary>
        [XmlIgnore]
        public IPrimaryKey DiagramKey
        {
            get
            {
                return this.Diagram?.PrimaryKey;
            }
            set
            {
                // A key not registered in DiagramsByPrimaryKey clears the diagram instead of
                // failing.
                if (this.BulkData.DiagramsByPrimaryKey.ContainsKey(value) == true)
                {
                    this.Diagram = this.BulkData.DiagramsByPrimaryKey[value];
                }
                else
                {
                    this.Diagram = null;
                }
            }
        }

        /// <summary>
        ///     Gets or sets the diagram origin key
        /// </summary>
        [XmlAttribute("DiagramOriginKey")]
        public string DiagramOriginKey
        {
            get
            {
                return this.Diagram?.OriginKey;
            }
            set
            {
                // An origin key that does not resolve to a BulkDiagram sets Diagram to null.
                this.Diagram = this.BulkData.GetEntityByOriginKey(value) as BulkDiagram;
            }
        }

        /// <summary>
        ///     Gets or sets a value indicating whether [enable shadow].
        /// </summary>
        /// <value><c>true</c> if [enable shadow]; otherwise, <c>false</c>.</value>
        [XmlAttribute("HasShadow")]
        public bool HasShadow { get; set; }

        /// <summary>
        ///     Gets or sets the height
        /// </summary>
        [XmlAttribute("Height")]
        public float Height
        {
            get
            {
                return this._size.Height;
            }
            set
            {
                this._size.Height = value;
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether this <see cref="BulkShape" /> is visible.
        /// </summary>
        [XmlAttribute("IsVisible")]
        public bool IsVisible
        {
            get
            {
                return this._isVisible;
            }
            set
            {
                this._isVisible = value;
            }
        }

        /// <summary>
        ///     Gets or sets the item
        /// </summary>
        [XmlIgnore]
        public IItem Item
        {
            get
            {
                return this._Item;
            }
            set
            {
                // The value is stored cast to BulkItem. ItemShapes holds a HashSet, so Add ignores
                // a shape that is already listed.
                SetAndNotifyIfChanged("Item", ref this._Item, value as BulkItem, oldValue =>
                {
                    if (oldValue != null)
                    {
                        if (this.BulkData.ItemShapes.ContainsKey(oldValue.PrimaryKey) == true)
                        {
                            var list = this.BulkData.ItemShapes[oldValue.PrimaryKey];
                            if (list.Contains(this) == true)
                            {
                                list.Remove(this);
                            }
                        }
                    }
                    if (value != null)
                    {
                        if (this.BulkData.ItemShapes.ContainsKey(value.PrimaryKey) == false)
                        {
                            this.BulkData.ItemShapes.Add(value.PrimaryKey, new HashSet<BulkShape>());
                        }

                        var list = this.BulkData.ItemShapes[value.PrimaryKey];
                        list.Add(this); // add reference to dependency list in storage
                    }
                    // Listeners are told that the key properties changed too, because they derive
                    // from Item.
                    Notify("ItemKey");
                    Notify("ItemOriginKey");
                });
            }
        }

        /// <summary>
        ///     Gets or sets the item primary key
        /// </summary>
        [XmlIgnore]
        public IPrimaryKey ItemKey
        {
            get
            {
                return this._Item?.PrimaryKey;
            }
            set
            {
                if (this.BulkData.ItemsByPrimaryKey.ContainsKey(value) == true)
                {
                    // This setter assigns through Item, so ItemShapes is updated and change
                    // notifications are raised.
                    this.Item = this.BulkData.ItemsByPrimaryKey[value];
                }
                else
                {
                    this.Item = null;
                }
            }
        }

        /// <summary>
        ///     Gets or sets the item origin key
        /// </summary>
        [XmlAttribute("ItemOriginKey")]
        public string ItemOriginKey
        {
            get
            {
                return this._Item?.OriginKey;
            }
            set
            {
                // This assigns through Item, with index updates and notifications. An
                // unresolved origin key, or one resolving to a non-item, gives null.
                this.Item = this.BulkData.GetEntityByOriginKey(value) as BulkItem;
            }
        }

        /// <summary>
        ///     Gets or sets the pen information
        /// </summary>
        [XmlIgnore]
        public PenInfo Pen
        {
            get
            {
                return this._pen;
            }
            set
            {
                this._pen = value;
            }
        }

        /// <summary>
        /// Gets the pen color.
        /// </summary>
        /// <value>
        /// The pen color.
        /// </value>
        [XmlAttribute("PenColor")]
        public string PenColor
        {
            get
            {
                return ColorTranslator.ToHtml(this._pen.Color);
            }
            set
            {
                this._pen.Color = ColorTranslator.FromHtml(value);
            }
        }

        /// <summary>
        ///     Gets or sets the points
        /// </summary>
        [XmlIgnore]
        public PointF[] Points { get; set; }

        /// <summary>
        /// Gets a json representation of the entity's points.
        /// </summary>
        [XmlAttribute("PointsString")]
        public string PointsString
        {
            get
            {
                // All points are held as a single JSON string inside one XML attribute.
                return SerializationUtility.ToJson(Points);
            }
            set
            {
                Points = SerializationUtility.FromJson<PointF[]>(value);
            }
        }

        /// <summary>
        ///     Gets or sets the position
        /// </summary>
        [XmlIgnore]
        public PointF Position
        {
            get
            {
                return this._position;
            }
            set
            {
                this._position = value;
            }
        }

        /// <summary>
        ///     Gets or sets the size
        /// </summary>
        [XmlIgnore]
        public SizeF Size
        {
            get
            {
                return this._size;
            }
            set
            {
                this._size = value;
            }
        }

        /// <summary>
        ///     Gets or sets the source arrow
        /// </summary>
        [XmlIgnore]
        public ArrowheadInfo SourceArrow
        {
            get
            {
                return this._sourceArrow;
            }
            set
            {
                this._sourceArrow = value;
            }
        }

        /// <summary>
        ///     Gets or sets the source arrow type
        /// </summary>
        [XmlAttribute("SourceArrowValue")]
        public int SourceArrowValue
        {
            get
            {
                // The arrowhead type is stored as its integer value. Reading it back casts the
                // integer without a range check.
                return (Int32)this._sourceArrow.Type;
            }
            set
            {
                this._sourceArrow.Type = (ArrowheadType)value;
            }
        }

        /// <summary>
        ///     Gets or sets the target arrow
        /// </summary>
        [XmlIgnore]
        public ArrowheadInfo TargetArrow
        {
            get
            {
                return this._targetArrow;
            }
            set
            {
                this._targetArrow = value;
            }
        }

        /// <summary>
        ///     Gets or sets the target arrow type
        /// </summary>
        [XmlAttribute("TargetArrowValue")]
        public int TargetArrowValue
        {
            get
            {
                return (Int32)this._targetArrow.Type;
            }
            set
            {
                this._targetArrow.Type = (ArrowheadType)value;
            }
        }

        /// <summary>
        ///     Gets or sets the width
        /// </summary>
        [XmlAttribute("Width")]
        public float Width
        {
            get
            {
                return this._size.Width;
            }
            set
            {
                this._size.Width = value;
            }
        }

        /// <summary>
        ///     Gets or sets the x
        /// </summary>
        [XmlAttribute("X")]
        public float X
        {
            get
            {
                return this._position.X;
            }
            set
            {
                this._position.X = value;
            }
        }

        /// <summary>
        ///     Gets or sets the y
        /// </summary>
        [XmlAttribute("Y")]
        public float Y
        {
            get
            {
                return this._position.Y;
            }
            set
            {
                this._position.Y = value;
            }
        }

        /// <summary>
        /// Gets or sets the zIndex
        /// </summary>
        [XmlAttribute("ZIndex")]
        public int ZIndex
        {
            get
            {
                // ZIndex is held as an application property rather than in a field.
                return this.GetApplicationProperty<Int32>("ZIndex");
            }
            set
            {
                this.SetApplicationProperty(value, "ZIndex");
            }
        }

        /// <summary>
        ///     Adds a source shape to this shape
        /// </summary>
        /// <param name="shape">Shape</param>
        public void AddSourceShape(IShape shape)
        {
            // The direct cast throws InvalidCastException for a shape that is not a BulkShape.
            // Null passes the cast and returns here.
            BulkShape bulkShape = (BulkShape)shape;
            if (bulkShape == null)
            {
                return;
            }

            // A relation is added only when none exists from the source to this shape, so repeated
            // calls create no duplicates.
            if (this.BulkData.AreRelatedShapes(bulkShape, this) == false)
            {
                this.BulkData.ShapeRelations.Add(new BulkRelation()
                {
                    Source = bulkShape,
                    Target = this
                });
            }
        }

        /// <summary>
        ///     Adds a target shape to this shape
        /// </summary>
        /// <param name="shape">Shape</param>
        public void AddTargetShape(IShape shape)
        {
            BulkShape bulkShape = (BulkShape)shape;
            if (bulkShape == null)
            {
                return;
            }

            if (this.BulkData.AreRelatedShapes(this, bulkShape) == false)
            {
                this.BulkData.ShapeRelations.Add(new BulkRelation()
                {
                    Target = bulkShape,
                    Source = this
                });
            }
        }

        /// <summary>
        ///     Gets the <see cref="IAttributeDisplay" /> for shape/type
        /// </summary>
        /// <param name="type">Type of the attribute display</param>
        /// <returns>Attribute display or null, if not found</returns>
        public IAttributeDisplay GetAttributeDisplay(string type)
        {
            // Attribute displays are looked up by this shape's group index and the type string
            // alone.
            var pk = new BulkPrimaryKey(this.BulkData, this.BulkPrimaryKey.KeyIndex, type);
            return (IAttributeDisplay)pk.Load();
        }

        /// <summary>
        ///     Gets the <see cref="IAttributeDisplay" />s of the given types
        /// </summary>
        /// <returns>Enumeration</returns>
        public IEnumerable<IAttributeDisplay> GetAttributeDisplays(IEnumerable<string> types)
        {
            if (this.BulkData.AttributeDisplaysByShape.ContainsKey(this.PrimaryKey) == false)
            {
                return Enumerable.Empty<IAttributeDisplay>();
            }
            // A null types filter returns every display of this shape.
            return this.BulkData.AttributeDisplaysByShape[this.PrimaryKey].Where(d => types == null || types.Contains(d.Type));
        }


        /// <summary>
        ///     Gets the <see cref="IShape"/>s
        /// </summary>
        /// <returns>Enumeration</returns>
        public IEnumerable<IShape> GetSourceShapes()
        {
            return this.BulkData.GetRelatedSourceShapes(this);
        }

        /// <summary>
        /// Gets the source shapes.
        /// </summary>
        /// <param name="shapeTypes">Type of the shapes.</param>
        /// <returns>
        /// The source shapes.
        /// </returns>
        public IEnumerable<IShape> GetSourceShapes(params string[] shapeTypes)
        {
            // A null or empty filter returns all shapes.
            return GetSourceShapes().Where(s => shapeTypes == null || shapeTypes.Length == 0 || s.Type.In(shapeTypes));
        }


        /// <summary>
        /// Gets the target shapes.
        /// </summary>
        /// <param name="shapeTypes">Type of the shapes.</param>
        /// <returns>
        /// The target shapes.
        /// </returns>
        public IEnumerable<IShape> GetTargetShapes(params string[] shapeTypes)
        {
            return GetTargetShapes().Where(s => shapeTypes == null || shapeTypes.Length == 0 || s.Type.In(shapeTypes));
        }

        /// <summary>
        ///     Gets the <see cref="IShape"/>s
        /// </summary>
        /// <returns>Enumeration</returns>
        public IEnumerable<IShape> GetTargetShapes()
        {
            return this.BulkData.GetRelatedTargetShapes(this);
        }

        /// <summary>
        ///     Removes a source shape from this shape
        /// </summary>
        /// <param name="shape">Shape</param>
        /// <returns>true - removed, false = could not be removed</returns>
        public bool RemoveSourceShape(IShape shape)
        {
            BulkShape bulkShape = (BulkShape)shape;
            if (bulkShape == null)
            {
                return false;
            }
            BulkRelation edge;
            if (this.BulkData.AreRelatedShapes(bulkShape, this, out edge) == false)
            {
                return false;
            }

            // Removes the exact relation instance that AreRelatedShapes found.
            return this.BulkData.ShapeRelations.Remove(edge);
        }

        /// <summary>
        ///     Removes a target shape from this shape
        /// </summary>
        /// <param name="shape">Shape</param>
        /// <returns>true - removed, false = could not be removed</returns>
        public bool RemoveTargetShape(IShape shape)
        {
            BulkShape bulkShape = (BulkShape)shape;
            if (bulkShape == null)
            {
                return false;
            }

            BulkRelation edge;
            if (this.BulkData.AreRelatedShapes(this, bulkShape, out edge) == false)
            {
                return false;
            }

            return this.BulkData.ShapeRelations.Remove(edge);
        }

        /// <summary>
        ///     Prepares the entity for deletion - deletes additionally AttributeDisplays.
        /// </summary>
        internal override void PrepareDelete()
        {
            base.PrepareDelete();
            if (this.BulkData.AttributeDisplaysByShape.ContainsKey(this.PrimaryKey))
            {
                // The list is copied first, so the loop is not affected if Delete changes that
                // collection.
                foreach (BulkAttributeDisplay attDisp in this.BulkData.AttributeDisplaysByShape[this.PrimaryKey].ToList())
                {
                    BulkData.Delete(attDisp.PrimaryKey);
                }
            }
            // Item and Diagram are cleared through their setters, so the shape leaves the
            // ItemShapes and DiagramShapes indexes.
            this.Item = null;
            this.Diagram = null;
        }
    }
}
