/*
 * Holds a lane's in-memory display state (orientation, position, size, pen, brush) and links it to
 * one diagram by key. Every property access locks the owning storage, so reads and writes on
 * entities of one storage run one thread at a time. Value setters pass the old and new value to
 * Storage.TrackValueChange before assigning, and UndoValueChange later restores the old value by
 * the same hint string. The diagram link is not tracked that way; its setter validates the key and
 * updates the storage's diagram-to-lane mapping instead.
 */
namespace Evvitor.Plugin.MemoryStorage {
	using System;
	using System.Diagnostics;
	using System.Drawing;

	using Evvitor.Base.Framework;

	[Serializable]
	[DebuggerDisplay("Lane (Type={Type}, Orientation={Orientation})")]
	internal sealed class Lane: Entity, ILane {
		#region Hint Constants

		/// <summary>
		/// Each hint is both the key given to TrackValueChange and the case label in
		/// UndoValueChange, so the values must stay distinct or an undo would write the wrong
		/// field.
		/// </summary>
		private const string BrushHint = "Lane._brush";
		private const string OrientationHint = "Lane._orientation";
		private const string PenHint = "Lane._pen";
		private const string PositionHint = "Lane._position";
		private const string SizeHint = "Lane._size";

		#endregion

		#region Fields

		private BrushInfo _brush;
		/// <summary>
		/// Has no hint because changes go through ChangeDiagramLaneMapping, and UndoValueChange has
		/// no case for it.
		/// </summary>
		private MemoryPrimaryKey _diagramKey;
		private LaneOrientation _orientation;
		private PenInfo _pen;
		private PointF _position;
		private SizeF _size;

		#endregion

		#region Constructors

		/// <summary>
		/// Lane constructor, initializes all fields to default values.
		/// </summary>
		/// <remarks>
		/// This constructor is only for use by the MemoryStorage.
		/// Use MemoryStorage.CreateLane to create a Lane.
		/// </remarks>
		/// <param name="storage">The MemoryStorage that contains this Lane instance.</param>
		/// <param name="primaryKey">The Lane instance's primary key.</param>
		/// <param name="isTransient">The Lane instance's persistence state.</param>
		/// <param name="originApp">The identifier of the application from which this Lane instance originates.</param>
		/// <param name="originKey">The string representation of this Lane instance's key in its origin application.</param>

		internal Lane(MemoryStorage storage, MemoryPrimaryKey primaryKey, bool isTransient, string originApp, string originKey): base(storage, primaryKey, isTransient, originApp, originKey) {
			// Set field default values
			this._diagramKey = null;
			this._orientation = LaneOrientation.RowLike;
			this._position = PointF.Empty;
			this._size = SizeF.Empty;
			this._pen = PenInfo.Empty;
			this._brush = BrushInfo.Empty;
		}

		#endregion

		#region Properties

		public BrushInfo Brush {
			get {
				lock (Storage) {
					return this._brush;
				}
			}
			set {
				lock (Storage) {
					Storage.TrackValueChange(this, BrushHint, this._brush, value);
					this._brush = value;
				}
			}
		}

		public IDiagram Diagram {
			get {
				lock (Storage) {
					// Resolves the key on every read and yields null when no key is set or the
					// loaded object is not an IDiagram.
					return (this.DiagramKey != null) ? this.DiagramKey.Load() as IDiagram : null;
				}
			}
			set {
				lock (Storage) {
					// Routed through DiagramKey so a diagram set by object gets the same
					// validation and mapping update; the nested lock on Storage is allowed because
					// Monitor locks are re-entrant.
					this.DiagramKey = (value != null) ? value.PrimaryKey : null;
				}
			}
		}
		public IPrimaryKey DiagramKey {
			get {
				lock (Storage) {
					return this._diagramKey;
				}
			}
			set {
				lock (Storage) {
					if (value != null) {
						Diagram relatedDiagram = Storage.Load(value) as Diagram;

						// A key that does not load to a Diagram throws ArgumentException before
						// any state changes.
						if (relatedDiagram == null) throw new ArgumentException(Evvitor.Plugin.MemoryStorage.Properties.Resources.PrimaryKeyReferencesInvalidStorableTypeError);

						// When this lane is persistent but the diagram is still transient, the
						// diagram and its dependencies are stored before the link is made.
						if (this.IsPersistent && relatedDiagram.IsTransient) Storage.StoreWithDependencies(relatedDiagram);
					}

					// The mapping gets the old key before the field is overwritten; swapping these
					// lines would pass the new key as both old and new. Null is passed as the new
					// key when the link is cleared.
					Storage.ChangeDiagramLaneMapping(this, this._diagramKey, value as MemoryPrimaryKey);
					this._diagramKey = value as MemoryPrimaryKey;
				}
			}
		}
		public LaneOrientation Orientation {
			get {
				lock (Storage) {
					return this._orientation;
				}
			}
			set {
				lock (Storage) {
					Storage.TrackValueChange(this, OrientationHint, this._orientation, value);
					this._orientation = value;
				}
			}
		}
		public PenInfo Pen {
			get {
				lock (Storage) {
					return this._pen;
				}
			}
			set {
				lock (Storage) {
					Storage.TrackValueChange(this, PenHint, this._pen, value);
					this._pen = value;
				}
			}
		}
		public PointF Position {
			get {
				lock (Storage) {
					return this._position;
				}
			}
			set {
				lock (Storage) {
					Storage.TrackValueChange(this, PositionHint, this._position, value);
					this._position = value;
				}
			}
		}
		public SizeF Size {
			get {
				lock (Storage) {
					return this._size;
				}
			}
			set {
				lock (Storage) {
					Storage.TrackValueChange(this, SizeHint, this._size, value);
					this._size = value;
				}
			}
		}

		#endregion

		/// <summary>
		/// Reverses one tracked change by restoring originalValue into the field named by hint;
		/// each cast relies on TrackValueChange having recorded that field's own type, and unlisted
		/// hints go to the base class.
		/// </summary>
		internal override void UndoValueChange(string hint, object originalValue, object changedValue) {
			lock (Storage) {
				switch (hint) {
					case OrientationHint:
						this._orientation = (LaneOrientation) originalValue;
						break;
					case PositionHint:
						this._position = (PointF) originalValue;
						break;
					case SizeHint:
						this._size = (SizeF) originalValue;
						break;
					case PenHint:
						this._pen = (PenInfo) originalValue;
						break;
					case BrushHint:
						this._brush = (BrushInfo) originalValue;
						break;
					default:
						base.UndoValueChange(hint, originalValue, changedValue);
						break;
				}
			}
		}
	}
}
