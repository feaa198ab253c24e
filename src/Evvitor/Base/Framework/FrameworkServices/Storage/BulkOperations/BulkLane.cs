/*
 * Represents a lane placed on a diagram. The Diagram setter keeps BulkData.DiagramLanes, a map
 * from diagram key to lane list that BulkDiagram.GetLanes reads, in step with the lane's owner.
 * Geometry is held as a PointF and a SizeF and serialized through the scalar X, Y, Width and
 * Height attributes. Brush, pen and orientation are marked XmlIgnore and are not written.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Xml.Serialization;

namespace Evvitor.Base.Framework.FrameworkServices.Storage.BulkOperations
{
    public class BulkLane : BulkEntity, ILane
    {
        private BrushInfo _brush;
        private IDiagram _diagram;
        private PenInfo _pen;
        private PointF _position;
        private SizeF _size;


        public BulkLane()
        {
        }

        public BulkLane(BulkData bulkData)
            : base(bulkData)
        {
        }


        [XmlIgnore]
        public BrushInfo Brush
        {
            get => _brush;
            set => _brush = value;
        }

        [XmlIgnore]
        public IDiagram Diagram
        {
            get => _diagram;
            set
            {
                SetAndNotifyIfChanged(nameof(Diagram), ref _diagram, value, oldValue =>
                {
                    // When a lane moves from diagram D1 to D2, the callback drops it from D1's
                    // list, creates D2's list if it is missing, and adds the lane there. Assigning
                    // null only does the removal. The Contains checks keep each lane in a list
                    // once.
                    if (oldValue != null && BulkData.DiagramLanes.ContainsKey(oldValue.PrimaryKey))
                    {
                        var lanes = BulkData.DiagramLanes[oldValue.PrimaryKey];
                        if (lanes.Contains(this)) lanes.Remove(this);
                    }

                    if (value != null)
                    {
                        if (!BulkData.DiagramLanes.ContainsKey(value.PrimaryKey))
                            BulkData.DiagramLanes.Add(value.PrimaryKey, new List<BulkLane>());
                        var lanes = BulkData.DiagramLanes[value.PrimaryKey];
                        if (!lanes.Contains(this)) lanes.Add(this);
                    }

                    // DiagramKey and DiagramOriginKey are derived from Diagram, so their change is
                    // announced here too.
                    Notify(nameof(DiagramKey));
                    Notify(nameof(DiagramOriginKey));
                });
            }
        }

        [XmlIgnore]
        public IPrimaryKey DiagramKey
        {
            get => Diagram?.PrimaryKey;
            // An unknown key sets Diagram to null, which removes the lane from its old diagram's
            // list.
            set => Diagram = BulkData.DiagramsByPrimaryKey.ContainsKey(value)
                ? BulkData.DiagramsByPrimaryKey[value]
                : null;
        }

        [XmlAttribute]
        public string DiagramOriginKey
        {
            get => Diagram?.OriginKey;
            // A key that does not resolve to a BulkDiagram fails the as-cast and detaches the
            // lane.
            set => Diagram = BulkData.GetEntityByOriginKey(value) as BulkDiagram;
        }

        [XmlAttribute]
        public float Height
        {
            get => _size.Height;
            // Writes straight into the struct field; size and position changes raise no property
            // notification.
            set => _size.Height = value;
        }

        [XmlIgnore]
        public LaneOrientation Orientation { get; set; }

        [XmlIgnore]
        public PenInfo Pen
        {
            get => _pen;
            set => _pen = value;
        }

        [XmlIgnore]
        public PointF Position
        {
            get => _position;
            set => _position = value;
        }

        [XmlIgnore]
        public SizeF Size
        {
            get => _size;
            set => _size = value;
        }

        [XmlAttribute]
        public float Width
        {
            get => _size.Width;
            set => _size.Width = value;
        }

        [XmlAttribute]
        public float X
        {
            get => _position.X;
            set => _position.X = value;
        }

        [XmlAttribute]
        public float Y
        {
            get => _position.Y;
            set => _position.Y = value;
        }
    }
}
