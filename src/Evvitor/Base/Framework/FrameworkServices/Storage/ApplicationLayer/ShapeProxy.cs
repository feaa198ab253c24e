/*
 * Wraps a stored shape for the application layer storage. Most reads and writes go straight to
 * OriginShape, proxy arguments are unwrapped before they reach it, and every shape, diagram, item,
 * key or attribute display it returns is wrapped in a fresh proxy on the same storage. When the
 * storage's ForceValidation flag is set, the shape type found in the method's ShapeTypes is cached
 * in _shapeType. Brush, pen, size and arrowhead reads then come from that type's defaults, and
 * their setters do nothing. Changing Diagram, Item or Type also triggers permission,
 * release-version and attribute updates, and the key setters reach the same paths whenever the key
 * loads an entity.
 */
#nullable enable

namespace Evvitor.Base.Framework.FrameworkServices.Storage.ApplicationLayer
{
    using Evvitor.Base.Framework.Exceptions;
    using Evvitor.Base.Framework.FrameworkServices.Utilities;
    using Evvitor.Base.Framework.Method;
    using Evvitor.Base.Framework.Services.ContextService;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Drawing;
    using System.Linq;
    using System.Linq.Expressions;

    [DebuggerDisplay("{" + nameof(DebuggerDisplay) + ",nq}")]
    internal class ShapeProxy : EntityProxy, IShape
    {
        /// <summary>
        /// Holds the shape type matched by the shape's Type, looked up only while ForceValidation
        /// is set. When there is no type, no match, or validation is off, it stays null and the
        /// default-reading getters return default(T).
        /// </summary>
        private IShapeType? _shapeType;

        internal ShapeProxy(ApplicationLayerStorage storage, IShape shape)
            : base(storage, shape)
        {
            // OriginShape is assigned first because the condition reads the type through it. The
            // null-forgiving operator on shape.Type relies on that check, since both refer to the
            // same object.
            this.OriginShape = shape;

            if (storage.ForceValidation && this.OriginShape.Type is not null)
            {
                storage.Context.Method.ShapeTypes.TryGetValue(shape.Type!, out this._shapeType);
            }
        }

        public BrushInfo Brush
        {
            get
            {
                if (this._storage.ForceValidation is false)
                {
                    return this.OriginShape.Brush;
                }

                // Under validation the shape type's first default brush wins over whatever the
                // stored shape holds. For example, defaults [B1, B2] give B1, and a missing type
                // or an empty list gives default(BrushInfo).
                return this._shapeType?.DefaultBrushes.CheckNull().FirstOrDefault() ?? default;
            }
            set
            {
                // With validation on, the assignment is dropped without error, so type defaults
                // cannot be overridden through this proxy.
                if (this._storage.ForceValidation is false)
                {
                    this.TrySet(() => this.Brush, () => this.OriginShape.Brush = value);
                }
            }
        }

        public IDiagram? Diagram
        {
            // Each read builds a new DiagramProxy, so two reads never return the same reference.
            get => this.OriginShape.Diagram is not null ? new DiagramProxy(this._storage, this.OriginShape.Diagram) : null;
            set => this.TrySet(
                () => this.Diagram,
                () =>
                {
                    // The previous diagram must be captured before the origin changes, because
                    // afterwards this.Diagram already returns the new one. It is needed both for
                    // moving permission redirects and for refreshing the old diagram's attributes.
                    var oldDiagram = this.Diagram;

                    // A DiagramProxy is unwrapped so the stored shape references the origin
                    // diagram, not a proxy of this storage.
                    if (value is DiagramProxy dp)
                    {
                        this.OriginShape.Diagram = dp.OriginDiagram;
                    }
                    else
                    {
                        this.OriginShape.Diagram = value;
                    }

                    // This call sits outside the try block, so its failures propagate to the
                    // caller, while failures in the later steps are only logged.
                    PermissionHelper.UpdatePermissionRedirectsOfShape(this, oldDiagram, this.Context);

                    try
                    {
                        // A center shape without a type stops here. Its diagram is already set and
                        // its permissions updated, but no diagram attributes are refreshed and no
                        // release version is marked.
                        if (string.IsNullOrWhiteSpace(this.Type) && this.IsCenterShape())
                        {
                            return;
                        }

                        // Both the diagram being left and the one being joined get their
                        // attributes recreated. UpdateDiagram ignores null, so moving from or to
                        // no diagram refreshes only one side.
                        this.UpdateDiagram(oldDiagram);
                        this.UpdateDiagram(this.Diagram);

                        // Marks this shape, then its item if it has one, using the context's
                        // release behaviour, which may itself be null.
                        this.TrySetReleaseVersionEntity(this.Context.Behaviours?.ReleaseBehaviour, this.Context.Method);

                        if (this.Item is not { } item)
                        {
                            return;
                        }

                        item.TrySetReleaseVersionEntity(this.Context.Behaviours?.ReleaseBehaviour, this.Context.Method);
                    }
                    catch (System.Exception e)
                    {
                        // A failure in the refresh steps is logged as a warning only, and the new
                        // diagram assignment stays in place.
                        LoggingUtility.LogWarning(this.EventLog, 0, "Updating diagram by setting diagram on shape has failed: {Message}", e.Message);
                    }
                });
        }

        public IPrimaryKey? DiagramKey
        {
            get => this.OriginShape.DiagramKey is not null ? PrimaryKeyProxy.Get(this._storage, this.OriginShape.DiagramKey) : null;
            set => this.TrySet(
                () => this.DiagramKey,
                () =>
                {
                    // A null key clears the diagram through the Diagram setter, so permission and
                    // attribute updates still run for the old diagram.
                    if (value is null)
                    {
                        this.Diagram = null;
                        return;
                    }

                    // A key that loads a diagram goes through the full Diagram setter. A key that
                    // loads anything else is stored raw on the shape, with no permission,
                    // attribute or release updates.
                    if (value.Load() is IDiagram diagram)
                    {
                        this.Diagram = diagram;
                        return;
                    }

                    if (value is PrimaryKeyProxy pk)
                    {
                        this.OriginShape.DiagramKey = pk.OriginPrimaryKey;
                    }
                    else
                    {
                        this.OriginShape.DiagramKey = value;
                    }
                });
        }

        public bool HasShadow
        {
            get => this.OriginShape.HasShadow;
            set => this.TrySet(() => this.HasShadow, () => this.OriginShape.HasShadow = value);
        }

        public bool IsActive
        {
            get => this.OriginShape.IsActive;
            set => this.TrySet(() => this.IsActive, () => this.OriginShape.IsActive = value);
        }

        public bool IsVisible
        {
            get => this.OriginShape.IsVisible;
            set => this.TrySet(() => this.IsVisible, () => this.OriginShape.IsVisible = value);
        }

        public IItem? Item
        {
            get => this.OriginShape.Item is not null ? new ItemProxy(this._storage, this.OriginShape.Item) : null;
            set => this.TrySet(
                () => this.Item,
                () =>
                {
                    // Captured before the assignment so that permission redirects can be moved
                    // away from the old item.
                    var oldItem = this.Item;

                    if (value is ItemProxy ip)
                    {
                        this.OriginShape.Item = ip.OriginItem;
                    }
                    else
                    {
                        this.OriginShape.Item = value;
                    }

                    // Unlike in the Diagram setter, nothing here is inside a try block. A failure
                    // propagates to the caller after the item has already been changed.
                    PermissionHelper.UpdatePermissionRedirectsOfShape(this, oldItem, this.Context);
                    this.TrySetReleaseVersionEntity(this.Context.Behaviours?.ReleaseBehaviour, this.Context.Method);

                    if (this.Item is not { } item)
                    {
                        return;
                    }

                    item.TrySetReleaseVersionEntity(this.Context.Behaviours?.ReleaseBehaviour, this.Context.Method);
                });
        }

        public IPrimaryKey? ItemKey
        {
            get => this.OriginShape.ItemKey is not null ? PrimaryKeyProxy.Get(this._storage, this.OriginShape.ItemKey) : null;
            set => this.TrySet(
                () => this.ItemKey,
                () =>
                {
                    // A null key, or a key that loads an item, goes through the Item setter. Any
                    // other key is stored directly, with no permission or release updates.
                    if (value is null)
                    {
                        this.Item = null;
                        return;
                    }

                    if (value.Load() is IItem item)
                    {
                        this.Item = item;
                        return;
                    }

                    if (value is PrimaryKeyProxy pk)
                    {
                        this.OriginShape.ItemKey = pk.OriginPrimaryKey;
                    }
                    else
                    {
                        this.OriginShape.ItemKey = value;
                    }
                });
        }

        public IShape OriginShape { get; }

        public PenInfo Pen
        {
            get
            {
                if (this._storage.ForceValidation is false)
                {
                    return this.OriginShape.Pen;
                }

                // Under validation this is the shape type's first default pen, or default(PenInfo)
                // when there is none.
                return this._shapeType?.DefaultPens.CheckNull().FirstOrDefault() ?? default;
            }
            set
            {
                // The pen write is silently ignored under validation, as are the size and
                // arrowhead writes below.
                if (this._storage.ForceValidation is false)
                {
                    this.TrySet(() => this.Pen, () => this.OriginShape.Pen = value);
                }
            }
        }

        public PointF[] Points
        {
            get => this.OriginShape.Points;
            set => this.TrySet(() => this.Points, () => this.OriginShape.Points = value);
        }

        public PointF Position
        {
            get => this.OriginShape.Position;
            set => this.TrySet(() => this.Position, () => this.OriginShape.Position = value);
        }

        public SizeF Size
        {
            get
            {
                if (this._storage.ForceValidation is false)
                {
                    return this.OriginShape.Size;
                }

                // Always use the default value, because shapes on-the-fly lines cannot be changed
                return this._shapeType?.DefaultSize ?? default;
            }
            set
            {
                if (this._storage.ForceValidation is false)
                {
                    this.TrySet(() => this.Size, () => this.OriginShape.Size = value);
                }
            }
        }

        public ArrowheadInfo SourceArrow
        {
            get
            {
                if (this._storage.ForceValidation is false)
                {
                    return this.OriginShape.SourceArrow;
                }

                // Always use the default value, because shapes on-the-fly lines cannot be changed
                return this._shapeType?.DefaultSourceArrow ?? default;
            }
            set
            {
                if (this._storage.ForceValidation is false)
                {
                    this.TrySet(() => this.SourceArrow, () => this.OriginShape.SourceArrow = value);
                }
            }
        }

        public ArrowheadInfo TargetArrow
        {
            get
            {
                if (this._storage.ForceValidation is false)
                {
                    return this.OriginShape.TargetArrow;
                }

                // Always use the default value, because shapes on-the-fly lines cannot be changed
                return this._shapeType?.DefaultTargetArrow ?? default;
            }
            set
            {
                if (this._storage.ForceValidation is false)
                {
                    this.TrySet(() => this.TargetArrow, () => this.OriginShape.TargetArrow = value);
                }
            }
        }

        public override string? Type
        {
            get => this.OriginShape.Type;
            set => this.TrySet(() => this.Type, () =>
            {
                // This check runs before anything changes, so a rejected value leaves the type,
                // cached shape type and attributes untouched. For example, a 254-character value
                // passes and a 255-character one throws.
                if (value is not null && value.Length >= 255)
                {
                    throw new ParameterException(nameof(value), "The type cannot be longer than 255 characters!");
                }

                // Read before the origin type is overwritten. A blank or whitespace previous type
                // counts as new, and that flag is passed to CreateAttributes.
                var isTypeNew = string.IsNullOrWhiteSpace(this.OriginShape.Type);

                // Under validation, a non-null value re-resolves the cached shape type so the
                // default-based getters follow the new type.
                if (this._storage.ForceValidation is true && value is not null)
                {
                    this._storage.Context.Method.ShapeTypes.TryGetValue(value, out this._shapeType);
                }

                this.OriginShape.Type = value;
                // The order matters: the origin type is set first, the entity type is recomputed
                // from it, and only then are attributes created.
                this._entityType = MethodHelper.FindEntityType(this._storage.Context.Method, this.OriginShape);
                this._storage.CreateAttributes(this, isTypeNew);
            });
        }

        public int ZIndex
        {
            get => this.OriginShape.ZIndex;
            set => this.TrySet(() => this.ZIndex, () => this.OriginShape.ZIndex = value);
        }

        private string DebuggerDisplay => $"ShapeProxy {this.Type} {this.OriginShape?.GetDebuggingName(true)} (ZIndex: {this.ZIndex})";

        public void AddSourceShape(IShape shape)
        {
            // Proxies are unwrapped so that links are always stored between origin shapes.
            var s = shape is ShapeProxy shapeProxy ? shapeProxy.OriginShape : shape;
            this.OriginShape.AddSourceShape(s);
        }

        public void AddTargetShape(IShape shape)
        {
            var s = shape is ShapeProxy shapeProxy ? shapeProxy.OriginShape : shape;
            this.OriginShape.AddTargetShape(s);
        }

        public IAttributeDisplay? GetAttributeDisplay(string type)
        {
            var ad = this.OriginShape.GetAttributeDisplay(type);
            return ad is not null ? new AttributeDisplayProxy(this._storage, ad) : null;
        }

        public IEnumerable<IAttributeDisplay> GetAttributeDisplays(IEnumerable<string> types)
        {
            return this.OriginShape
                .GetAttributeDisplays(types)
                .Select(attributeDisplay => new AttributeDisplayProxy(this._storage, attributeDisplay));
        }

        /// <summary>
        /// Select is deferred, so each enumeration of the result creates new ShapeProxy instances,
        /// one per linked shape; the same holds for the other shape getters.
        /// </summary>
        public IEnumerable<IShape> GetSourceShapes(params string[] shapeTypes)
        {
            return this.OriginShape
                .GetSourceShapes(shapeTypes)
                .Select(shape => new ShapeProxy(this._storage, shape));
        }

        public IEnumerable<IShape> GetSourceShapes()
        {
            return this.OriginShape
                .GetSourceShapes()
                .Select(shape => new ShapeProxy(this._storage, shape));
        }

        public IEnumerable<IShape> GetTargetShapes(params string[] shapeTypes)
        {
            return this.OriginShape
                .GetTargetShapes(shapeTypes)
                .Select(shape => new ShapeProxy(this._storage, shape));
        }

        public IEnumerable<IShape> GetTargetShapes()
        {
            return this.OriginShape
                .GetTargetShapes()
                .Select(shape => new ShapeProxy(this._storage, shape));
        }

        public bool RemoveSourceShape(IShape shape)
        {
            var s = shape is ShapeProxy shapeProxy ? shapeProxy.OriginShape : shape;
            // The unwrapped shape is passed so the origin compares against its own objects, and
            // the origin's result is returned unchanged.
            return this.OriginShape.RemoveSourceShape(s);
        }

        public bool RemoveTargetShape(IShape shape)
        {
            var s = shape is ShapeProxy shapeProxy ? shapeProxy.OriginShape : shape;
            return this.OriginShape.RemoveTargetShape(s);
        }

        private void UpdateDiagram(IDiagram? diagram)
        {
            if (diagram is null)
            {
                return;
            }

            // When the given diagram resolves to an association entity, that entity is
            // refreshed in place of the given diagram. The call resolves from the parameter.
            if (diagram.TryGetEntityFromAssociationDiagram(out var en))
            {
                diagram = en as IDiagram;
            }

            // When the association entity is not a diagram, the cast gives null and no attributes
            // are created.
            if (diagram is not null)
            {
                this.Storage.CreateAttributes(diagram, continueOnError: true);
            }
        }
    }
}
