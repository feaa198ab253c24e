using System;
using System.Drawing;
using Evvitor.Base.Framework.Canvas;
using Evvitor.Base.Framework.FrameworkServices.Utilities;

namespace Evvitor.Base.Canvas.Base
{
    /// <summary>
    /// A symbol drawn by its symbol type
    /// </summary>
    public class TypedSymbol : SymbolBase, IFixed, IPlane
    {
        private readonly SymbolType _type;

        /// <summary>
        /// Constructs a new instance of a symbol
        /// </summary>
        /// <param name="canvas">Parent canvas</param>
        /// <param name="type">Symbol type</param>
        /// <param name="position">Symbol position</param>
        /// <param name="size">Symbol size</param>
        /// <param name="addToCanvas">Indicates if this symbol should be automatically added to the canvas</param>
        internal TypedSymbol(CanvasBase canvas, SymbolType type, PointF position, SizeF size, bool addToCanvas)
            : base(canvas, position, size, addToCanvas)
        {
            // A null type throws ArgumentNullException, since both drawing and Type depend on it.
            this._type = type ?? throw new ArgumentNullException();
        }

        public Fixation Fixation { get; set; }

        public PlaneTypes PlaneType { get; set; }

        /// <summary>
        /// Gets a symbol type description
        /// </summary>
        public string Type
        {
            get
            {
                return this._type.Name;
            }
        }

        /// <summary>
        /// There is no point list; drawing is left entirely to the symbol type.
        /// </summary>
        internal override PointF[] Points => new PointF[0];

        public override void DrawSymbol()
        {
            this._type.DrawSymbol(this);
        }
    }
}
