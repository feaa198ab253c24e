/*
 * Holds a shape's in-memory state: geometry, drawing styles, flags, and links to one diagram and
 * one item by key. Every member locks the owning storage, and value setters report the old and new
 * value to Storage.TrackValueChange before assigning, so UndoValueChange can restore a field by
 * its hint. The diagram and item links skip that tracking and update storage mappings instead.
 * Connections to other shapes and attribute displays are kept in the storage and reached through
 * it, and CascadeDelete uses those calls to detach the shape before the base deletion runs.
 */
namespace Evvitor.Plugin.MemoryStorage {
	using System;
	using System.Collections.Generic;
	using System.Diagnostics;
	using System.Drawing;
	using System.Linq;

	using Evvitor.Base.Framework;
	using Evvitor.Base.Framework.FrameworkServices.Utilities;

	[Serializable]
	[DebuggerDisplay("Shape (Type={Type}, Position={Position}, Size={Size})")]
	internal sealed class Shape: Entity, IShape {
		#region Hint Constants

		/// <summary>
		/// Each constant is both the tracking key given to TrackValueChange and the case label in
		/// UndoValueChange; two fields sharing a value would make undo restore the wrong one.
		/// </summary>
		private const string BrushHint = "Shape._brush";
		private const string HasShadowHint = "Shape._hasShadow";
		private const string IsActiveHint = "Shape._isActive";
		private const string IsVisibleHint = "Shape._isVisible";
		private const string PenHint = "Shape._pen";
		private const string PointsHint = "Shape._points";
		private const string PositionHint = "Shape._position";
		private const string SizeHint = "Shape._size";
		private const string SourceArrowHint = "Shape._sourceArrow";
		private const string TargetArrowHint = "Shape._targetArrow";

		#endregion

		#region Fields

		private BrushInfo _brush;
		/// <summary>
		/// The two key fields have no hints; changing them goes through the storage's mapping
		/// calls, not value tracking.
		/// </summary>
		private MemoryPrimaryKey _diagramKey;
		private bool _hasShadow;
		private bool _isActive;
		private bool _isVisible;
		private MemoryPrimaryKey _itemKey;
		private PenInfo _pen;
		private PointF[] _points;
		private PointF _position;
		private SizeF _size;
		private ArrowheadInfo _sourceArrow;
		private ArrowheadInfo _targetArrow;

		#endregion

		#region Constructors

		/// <summary>
		/// Shape constructor, initializes all fields to default values.
		/// </summary>
		/// <remarks>
		/// This constructor is only for use by the MemoryStorage.
		/// Use MemoryStorage.CreateShape to create a Shape.
		/// </remarks>
		/// <param name="storage">The MemoryStorage that contains this Shape instance.</param>
		/// <param name="primaryKey">The Shape instance's primary key.</param>
		/// <param name="isTransient">The Shape instance's persistence state.</param>
		/// <param name="originApp">The identifier of the application from which this Shape instance originates.</param>
		/// <param name="originKey">The string representation of this Shape instance's key in its origin application.</param>

		internal Shape(MemoryStorage storage, MemoryPrimaryKey primaryKey, bool isTransient, string originApp, string originKey): base(storage, primaryKey, isTransient, originApp, originKey) {
			// Set field default values
			this._diagramKey = null;
			this._itemKey = null;
			this._position = PointF.Empty;
			this._size = SizeF.Empty;
			this._points = new PointF[0];
			this._pen = PenInfo.Empty;
			this._brush = BrushInfo.Empty;
			this._sourceArrow = ArrowheadInfo.Empty;
			this._targetArrow = ArrowheadInfo.Empty;
			this._isActive = true;
			this._isVisible = true;
			this._hasShadow = false;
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
					// Loads the diagram anew from the key on each read; null when no key is set or
					// the loaded object is not an IDiagram.
					return (this.DiagramKey != null) ? this.DiagramKey.Load() as IDiagram : null;
				}
			}
			set {
				lock (Storage) {
					// Routed through DiagramKey for its validation and mapping; the nested lock on
					// Storage is fine since Monitor locks are re-entrant.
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

						// Keys that do not load to a Diagram throw ArgumentException before the
						// mapping or the field changes.
						if (relatedDiagram == null) throw new ArgumentException(Evvitor.Plugin.MemoryStorage.Properties.Resources.PrimaryKeyReferencesInvalidStorableTypeError);

						// When this shape is persistent but the diagram is still transient, the
						// diagram and its dependencies are stored first.
						if (this.IsPersistent && relatedDiagram.IsTransient) Storage.StoreWithDependencies(relatedDiagram);
					}

					// Old and new keys go to the mapping before the field is overwritten, since
					// the old key is lost afterwards; null as the new key clears the link.
					Storage.ChangeDiagramShapeMapping(this, this._diagramKey, value as MemoryPrimaryKey);
					this._diagramKey = value as MemoryPrimaryKey;
				}
			}
		}
		public bool HasShadow {
			get {
				lock (Storage) {
					return this._hasShadow;
				}
			}
			set {
				lock (Storage) {
					Storage.TrackValueChange(this, HasShadowHint, this._hasShadow, value);
					this._hasShadow = value;
				}
			}
		}
		public bool IsActive {
			get {
				lock (Storage) {
					return this._isActive;
				}
			}
			set {
				lock (Storage) {
					Storage.TrackValueChange(this, IsActiveHint, this._isActive, value);
					this._isActive = value;
				}
			}
		}
		public bool IsVisible {
			get {
				lock (Storage) {
					return this._isVisible;
				}
			}
			set {
				lock (Storage) {
					Storage.TrackValueChange(this, IsVisibleHint, this._isVisible, value);
					this._isVisible = value;
				}
			}
		}
		public IItem Item {
			get {
				lock (Storage) {
					return (this.ItemKey != null) ? this.ItemKey.Load() as IItem : null;
				}
			}
			set {
				lock (Storage) {
					this.ItemKey = (value != null) ? value.PrimaryKey : null;
				}
			}
		}
		public IPrimaryKey ItemKey {
			get {
				lock (Storage) {
					return this._itemKey;
				}
			}
			set {
				lock (Storage) {
					if (value != null) {
						// Same rules as DiagramKey: the key must load to an Item or
						// ArgumentException is thrown, and a transient item is stored first when
						// this shape is persistent.
						Item relatedItem = Storage.Load(value) as Item;

						if (relatedItem == null) throw new ArgumentException(Evvitor.Plugin.MemoryStorage.Properties.Resources.PrimaryKeyReferencesInvalidStorableTypeError);

						if (this.IsPersistent && relatedItem.IsTransient) Storage.StoreWithDependencies(relatedItem);
					}

					// Mapping first, then the field, so the storage still receives the previous
					// item key.
					Storage.ChangeItemShapeMapping(this, this._itemKey, value as MemoryPrimaryKey);
					this._itemKey = value as MemoryPrimaryKey;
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
		public PointF[] Points {
			get {
				lock (Storage) {
					// Hands out a copy, so editing the returned array cannot change the shape
					// without the setter and its tracking; a null field reads as an empty array.
					return (this._points != null) ? (PointF[]) this._points.Clone() : new PointF[0];
				}
			}
			set {
				lock (Storage) {
					// The input is copied so the caller's later edits do not reach the shape, and
					// null becomes an empty array. The old array is tracked as is and the copy as
					// the new value, e.g. setting null on a shape with two points records the
					// two-point array as original and an empty array as changed.
					PointF[] clonedValue = (value != null) ? (PointF[]) value.Clone() : new PointF[0];

					Storage.TrackValueChange(this, PointsHint, this._points, clonedValue);
					this._points = clonedValue;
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
		public ArrowheadInfo SourceArrow {
			get {
				lock (Storage) {
					return this._sourceArrow;
				}
			}
			set {
				lock (Storage) {
					Storage.TrackValueChange(this, SourceArrowHint, this._sourceArrow, value);
					this._sourceArrow = value;
				}
			}
		}
		public ArrowheadInfo TargetArrow {
			get {
				lock (Storage) {
					return this._targetArrow;
				}
			}
			set {
				lock (Storage) {
					Storage.TrackValueChange(this, TargetArrowHint, this._targetArrow, value);
					this._targetArrow = value;
				}
			}
		}
		public int ZIndex {
			get {
				lock (Storage) {
					// Kept as an application property named "ZIndex" rather than a field, so it
					// has no hint and no case in UndoValueChange.
					return this.GetApplicationProperty<int>("ZIndex");
				}
			}
			set {
				lock (Storage) {
					this.SetApplicationProperty<int>(value, "ZIndex");
				}
			}
		}

		#endregion

		public void AddSourceShape(IShape shape) {
			lock (Storage) {
				// AddShapeRelation takes the source first and the target second; here the given
				// shape is the source and this shape the target, and AddTargetShape reverses the
				// order.
				Storage.AddShapeRelation(shape as Shape, this);
			}
		}
		public void AddTargetShape(IShape shape) {
			lock (Storage) {
				Storage.AddShapeRelation(this, shape as Shape);
			}
		}
		public IAttributeDisplay GetAttributeDisplay(string type) {
			lock (Storage) {
				return Storage.GetCachedAttributeDisplay(this.PrimaryKey, type);
			}
		}
		public IEnumerable<IAttributeDisplay> GetAttributeDisplays(IEnumerable<string> types) {
			lock (Storage) {
				return Storage.GetCachedAttributeDisplays(this.PrimaryKey, types);
			}
		}
		public IEnumerable<IShape> GetSourceShapes() {
			lock (Storage) {
				return Storage.GetSourceShapes(this);
			}
		}
		public IEnumerable<IShape> GetSourceShapes(params string[] shapeTypes) {
			// Calls the parameterless overload, which C# prefers over the params form, so there is
			// no recursion. Filtering runs after the locked fetch: a null or empty shapeTypes
			// keeps every shape, otherwise only shapes whose Type is in the list.
			return this.GetSourceShapes().Where(
				delegate(IShape s) {
					return ((shapeTypes == null) || (shapeTypes.Length == 0) || s.Type.In(shapeTypes));
				}
			).AsReadOnly();
		}
		public IEnumerable<IShape> GetTargetShapes(params string[] shapeTypes) {
			return this.GetTargetShapes().Where(
				delegate(IShape s) {
					return ((shapeTypes == null) || (shapeTypes.Length == 0) || s.Type.In(shapeTypes));
				}
			).AsReadOnly();
		}
		public IEnumerable<IShape> GetTargetShapes() {
			lock (Storage) {
				return Storage.GetTargetShapes(this);
			}
		}
		public bool RemoveSourceShape(IShape shape) {
			lock (Storage) {
				// Uses the same source-then-target order as AddSourceShape; the bool comes
				// straight from the storage.
				return Storage.RemoveShapeRelation(shape as Shape, this);
			}
		}
		public bool RemoveTargetShape(IShape shape) {
			lock (Storage) {
				return Storage.RemoveShapeRelation(this, shape as Shape);
			}
		}

		internal override void CascadeDelete() {
			lock (Storage) {
				// Attribute displays of this shape are deleted first, using a null type list, then
				// links in both directions are removed, and only then does the base deletion run.
				foreach (IAttributeDisplay attributeDisplay in this.GetAttributeDisplays(null)) Storage.Delete(attributeDisplay.PrimaryKey);

				foreach (IShape sourceShape in this.GetSourceShapes()) RemoveSourceShape(sourceShape);
				foreach (IShape targetShape in this.GetTargetShapes()) RemoveTargetShape(targetShape);

				base.CascadeDelete();
			}
		}

		internal override void UndoValueChange(string hint, object originalValue, object changedValue) {
			lock (Storage) {
				switch (hint) {
					case PositionHint:
						this._position = (PointF) originalValue;
						break;
					case SizeHint:
						this._size = (SizeF) originalValue;
						break;
					case PointsHint:
						// The recorded original array is put back without copying; it is the array
						// this shape held before the change.
						this._points = (PointF[]) originalValue;
						break;
					case PenHint:
						this._pen = (PenInfo) originalValue;
						break;
					case BrushHint:
						this._brush = (BrushInfo) originalValue;
						break;
					case SourceArrowHint:
						this._sourceArrow = (ArrowheadInfo) originalValue;
						break;
					case TargetArrowHint:
						this._targetArrow = (ArrowheadInfo) originalValue;
						break;
					case IsActiveHint:
						this._isActive = (bool) originalValue;
						break;
					case IsVisibleHint:
						this._isVisible = (bool) originalValue;
						break;
					case HasShadowHint:
						this._hasShadow = (bool) originalValue;
						break;
					// Hints not listed above are passed to the Entity base class.
					default:
						base.UndoValueChange(hint, originalValue, changedValue);
						break;
				}
			}
		}
	}
}
