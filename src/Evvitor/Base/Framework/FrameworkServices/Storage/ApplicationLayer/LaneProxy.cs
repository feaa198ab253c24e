/*
 * Wraps a lane from the underlying storage so application-layer callers get proxies. Reads forward
 * to OriginLane, wrapping a returned diagram or diagram key, and writes go through TrySet,
 * unwrapping proxies first. Setting Type checks the length and, inside one transaction, stores it
 * and creates attributes, telling CreateAttributes whether this is the lane's first type.
 */
using System.Diagnostics;
using System.Drawing;
using System.Linq.Expressions;

namespace Evvitor.Base.Framework.FrameworkServices.Storage.ApplicationLayer
{
    [DebuggerDisplay("EntityProxy Type={Type}")]
    internal class LaneProxy : EntityProxy, ILane
    {
        internal LaneProxy(ApplicationLayerStorage storage, ILane lane) : base(storage, lane)
        {
            OriginLane = lane;
        }

        #region ILane

        /// <summary>
        /// Gets or sets the brush.
        /// </summary>
        public BrushInfo Brush
        {
            get { return OriginLane.Brush; }
            set
            {
                // Value settings such as brush, orientation, pen, position and size pass straight
                // to the origin lane through TrySet with no conversion.
                TrySet(() => Brush, () => { OriginLane.Brush = value; });
            }
        }

        /// <summary>
        /// Gets or sets the diagram.
        /// </summary>
        public IDiagram Diagram
        {
            get
            {
                // A new DiagramProxy on every read; compare diagrams by key, not by reference.
                return OriginLane.Diagram != null
                    ? new DiagramProxy(_storage, OriginLane.Diagram)
                    : null;
            }
            set
            {
                TrySet(() => Diagram, () =>
                {
                    // Proxies are unwrapped so the origin lane holds origin-layer diagrams; other
                    // values pass through unchanged.
                    if (value == null)
                        OriginLane.Diagram = null;
                    else if (value is DiagramProxy)
                        OriginLane.Diagram = (value as DiagramProxy).OriginDiagram;
                    else
                        OriginLane.Diagram = value;
                });
            }
        }

        /// <summary>
        /// Gets or sets the diagram key.
        /// </summary>
        /// <value>
        /// The diagram key.
        /// </value>
        public IPrimaryKey DiagramKey
        {
            // Get returns the cached PrimaryKeyProxy for the origin key, so repeated reads share
            // one proxy.
            get { return OriginLane.DiagramKey != null ? PrimaryKeyProxy.Get(_storage, OriginLane.DiagramKey) : null; }
            set
            {
                TrySet(() => DiagramKey, () =>
                {
                    // Same unwrapping as Diagram: a PrimaryKeyProxy gives way to its origin key
                    // before it reaches the lane.
                    if (value == null)
                        OriginLane.DiagramKey = null;
                    else if (value is PrimaryKeyProxy)
                        OriginLane.DiagramKey = (value as PrimaryKeyProxy).OriginPrimaryKey;
                    else
                        OriginLane.DiagramKey = value;
                });
            }
        }

        /// <summary>
        /// Gets or sets the orientation.
        /// </summary>
        public LaneOrientation Orientation
        {
            get { return OriginLane.Orientation; }
            set
            {
                TrySet(() => Orientation, () => { OriginLane.Orientation = value; });
            }
        }

        /// <summary>
        /// Gets or sets the pen.
        /// </summary>
        public PenInfo Pen
        {
            get { return OriginLane.Pen; }
            set
            {
                TrySet(() => Pen, () => { OriginLane.Pen = value; });
            }
        }

        /// <summary>
        /// Gets or sets the position.
        /// </summary>
        public PointF Position
        {
            get { return OriginLane.Position; }
            set
            {
                TrySet(() => Position, () => { OriginLane.Position = value; });
            }
        }

        /// <summary>
        /// Gets or sets the size.
        /// </summary>
        public SizeF Size
        {
            get { return OriginLane.Size; }
            set
            {
                TrySet(() => Size, () => { OriginLane.Size = value; });
            }
        }
        #endregion

        #region IEntityStorable
        public override string Type
        {
            get { return OriginLane.Type; }
            set
            {
                TrySet(() => Type, () =>
                    {
                        // Lengths of 255 or more throw, so 254 characters is the most; null is
                        // accepted.
                        if (value != null && value.Length >= 255)
                            throw new System.ApplicationException("The type cannot be longer than 255 characters!");

                        using (var scope = new TransactionScope(_storage))
                        {
                            // Read before the assignment; a blank previous type means first
                            // creation. Unlike items, lanes resolve no entity type, kind or
                            // initial version here.
                            var initialCreation = string.IsNullOrWhiteSpace(OriginLane.Type);
                            OriginLane.Type = value;
                            _storage.CreateAttributes(this, initialCreation);
                            // Reached only when the assignment and attribute creation both
                            // succeed.
                            scope.Commit();
                        }
                    }
                );
            }
        }
        #endregion

        #region Self-references

        /// <summary>
        /// Every ILane member delegates to this lane, which is set only in the constructor.
        /// </summary>
        internal ILane OriginLane { get; }
        #endregion
    }
}
