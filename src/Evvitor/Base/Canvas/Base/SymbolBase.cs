using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using Evvitor.Base.Canvas.Utilities;
using Evvitor.Base.Framework;

namespace Evvitor.Base.Canvas.Base
{
    public abstract class SymbolBase : Evvitor.Base.Framework.Canvas.ISymbol
    {
        private List<BrushInfo> _brushes;
        private List<PenInfo> _pens;
        private PointF _position;
        private SizeF _size;

        /// <summary>
        /// Gets the first brush info if any
        /// </summary>
        protected internal BrushInfo FirstBrush
        {
            get
            {
                // Returns BrushInfo.Empty when no brush is set.
                if (this._brushes.Count > 0)
                {
                    return this._brushes[0];
                }

                return BrushInfo.Empty;
            }
        }

        /// <summary>
        /// Gets the first pen info if any
        /// </summary>
        protected internal PenInfo FirstPen
        {
            get
            {
                if (this._pens.Count > 0)
                {
                    return this._pens[0];
                }

                return PenInfo.Empty;
            }
        }

        internal int Id { get; }
        internal int IdRecursive
        {
            get
            {
                // A symbol not added to the canvas keeps Id -1 and reports the nearest ancestor's
                // Id instead.
                if (this.Id < 0 && this.ParentSymbol != null)
                    return this.ParentSymbol.IdRecursive;
                else
                    return this.Id;
            }
        }

        internal abstract PointF[] Points { get; }
        internal ProtectedLabelList LabelList { get; }
        internal SymbolBase ParentSymbol { get; set; }
        internal PointF PositionRecursive
        {
            get
            {
                // Returns the outermost ancestor's Position, not a sum of offsets.
                if (this.ParentSymbol != null)
                    return this.ParentSymbol.PositionRecursive;
                else
                    return this.Position;
            }
        }

        protected CanvasBase Canvas { get; }

        /// <summary>
        /// Constructs a new instance
        /// </summary>
        /// <param name="canvas">Parent canvas</param>
        /// <param name="position">Position of the symbol</param>
        /// <param name="size">Size of the symbol</param>
        /// <param name="addToCanvas">Indicates if this symbol should be added to the canvas regarding to the given parameters</param>
        protected SymbolBase(CanvasBase canvas, PointF position, SizeF size, bool addToCanvas)
        {
            this.Canvas = canvas;

            // The fields are set directly, so the constructor itself raises no Position or Size
            // event.
            this._position = position;
            this._size = size;
            this._pens = new List<PenInfo>();
            this._brushes = new List<BrushInfo>();

            this.LabelList = new ProtectedLabelList(this.HandleBeforeRemoveLabel);

            this.IsActive = true;

            this.HasShadow = false;

            this.Tag = null;

            // -1 marks a symbol that was not added to the canvas.
            this.Id = -1;

            if (addToCanvas)
            {
                // The Id is taken before AddSymbol. The canvas starts listening only after the
                // symbol is added and the bounds are invalidated.
                this.Id = this.Canvas.NextId;
                this.Canvas.AddSymbol(this);
                this.Canvas.InvalidateBounds();
                this.PropertyChanged += this.Canvas.HandleSymbolPropertyChangedEvent;
            }
        }

        public abstract void DrawSymbol();

        /// <summary>
        /// Adds a new label to the label list
        /// </summary>
        /// <returns></returns>
        public Framework.Canvas.ILabel CreateLabel()
        {
            // The label is added and Labels raised before subscribing. After that, any change to
            // the label is reported as Labels on this symbol.
            LabelBase label = Canvas.CreateLabel();
            this.LabelList.__Add(label);
            this.OnPropertyChanged("Labels");
            label.PropertyChanged += this.HandleLabelPropertyChangedEvent;
            return label;
        }

        public bool RemoveLabel(Framework.Canvas.ILabel label)
        {
            // Only LabelBase instances can be held, so anything else returns false. The
            // before-remove callback detaches the handler.
            var labelBase = label as LabelBase;
            if (labelBase == null)
            {
                return false;
            }

            return this.LabelList.Remove(labelBase);
        }

        public void SortLabels(Comparison<Framework.Canvas.ILabel> comparison)
        {
            this.LabelList.Sort(comparison);
        }

        private void HandleBeforeRemoveLabel(Framework.Canvas.ILabel label)
        {
            var labelBase = label as LabelBase;
            if (labelBase != null)
            {
                // Detaching stops a removed label from raising Labels on this symbol.
                labelBase.PropertyChanged -= this.HandleLabelPropertyChangedEvent;
                this.OnPropertyChanged("Labels");
            }
        }

        private void HandleLabelPropertyChangedEvent(object sender, PropertyChangedEventArgs e)
        {
            if (sender is LabelBase)
            {
                this.OnPropertyChanged("Labels");
            }
        }

        internal event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Fires a property changed event
        /// </summary>
        /// <param name="propertyName">Name of the property that changed</param>
        protected internal void OnPropertyChanged(string propertyName)
        {
            if (this.PropertyChanged != null)
            {
               // The handlers run synchronously on the calling thread, before this method returns.
               this.PropertyChanged.Invoke(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        /// <summary>
        /// Set or gets all brush informations contained in this symbol
        /// </summary>
        public BrushInfo[] Brushes
        {
            get
            {
                // Returns a copy, so editing the array doesn't change the symbol. Setting null
                // clears all brushes.
                return this._brushes.ToArray();
            }

            set
            {
                this._brushes.Clear();
                if (value != null)
                {
                    this._brushes.AddRange(value);
                }
            }
        }

        /// <summary>
        /// Indicates if this symbol has a shadow
        /// </summary>
        public bool HasShadow { get; set; }

        /// <summary>
        /// Indicates if this symbol is active
        /// </summary>
        public bool IsActive { get; set; }

        public IEnumerable<Framework.Canvas.ILabel> Labels
        {
            get
            {
                return this.LabelList;
            }
        }

        /// <summary>
        /// Set or gets all pen informations contained in this symbol
        /// </summary>
        public PenInfo[] Pens
        {
            get
            {
                // Returns a copy. Setting null clears all pens.
                return this._pens.ToArray();
            }

            set
            {
                this._pens.Clear();
                if (value != null)
                {
                    this._pens.AddRange(value);
                }
            }
        }

        /// <summary>
        /// Set or gets the position of the symbol
        /// </summary>
        public virtual PointF Position
        {
            get
            {
                return this._position;
            }
           
            set
            {
                // Raises Position on every set, even when the value is unchanged.
                this._position = value;
                this.OnPropertyChanged("Position");
            }
        }

        /// <summary>
        /// Set or gets the size of the symbol
        /// </summary>
        public virtual SizeF Size
        {
            get
            {
                return this._size;
            }
            
            set
            {
                this._size = value;
                this.OnPropertyChanged("Size");
            }
        }

        /// <summary>
        /// General purpose field. Can be used as a pointer to another object.
        /// </summary>
        public object Tag { get; set; }

        internal class ProtectedLabelList : ProtectedList<LabelBase>
        {
            private Action<LabelBase> _beforeRemoveAction;

            internal ProtectedLabelList(Action<LabelBase> beforeRemoveAction)
            {
                this._beforeRemoveAction = beforeRemoveAction;
            }

            protected internal override void OnBeforeClear()
            {
                // Runs the callback for each label before clearing, so every label is detached.
                if (this._beforeRemoveAction != null)
                {
                    foreach (var item in this)
                    {
                        this._beforeRemoveAction(item);
                    }
                }
                    
                base.OnBeforeClear();
            }

            protected internal override void OnBeforeRemove(LabelBase item)
            {
                if (this._beforeRemoveAction != null)
                {
                    this._beforeRemoveAction(item);
                }

                base.OnBeforeRemove(item);
            }
        }
    }
}
