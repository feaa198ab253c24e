using System;

namespace Evvitor.Base.Framework
{
    /// <summary>
    /// Defines the display alignment of an <see cref="IAttributeDisplay"/>.
    /// </summary>
    public enum AttributeDisplayAlignment
    {
        /// <summary>
        /// Left.
        /// </summary>
        Left = 0,

        /// <summary>
        /// Center.
        /// </summary>
        Center = 1,

        /// <summary>
        /// Right.
        /// </summary>
        Right = 2
    }

    /// <summary>
    /// Defines the display flags of an <see cref="IAttributeDisplay"/>.
    /// </summary>
    [Flags]
    public enum AttributeDisplayFlags
    {
        /// <summary>
        /// None.
        /// </summary>
        None = 0,

        /// <summary>
        /// Show the attribute type name.
        /// </summary>
        TypeName = 1,

        /// <summary>
        /// Show the attribute value as text.
        /// </summary>
        ValueAsText = 2,

        /// <summary>
        /// Show the attribute value as symbol.
        /// </summary>
        ValueAsSymbol = 4,

        /// <summary>
        /// Show the attribute value as post-it.
        /// </summary>
        PostItNote = 8,

        /// <summary>
        /// Show the attribute value as image.
        /// </summary>
        Image = 16,

        /// <summary>
        /// Draw a separator line above the attribute value.
        /// </summary>
        SeparatorTop = 32
    }

    /// <summary>
    /// Defines the display port of an <see cref="IAttributeDisplay"/>.
    /// </summary>
    public enum AttributeDisplayPort
    {
        /// <summary>
        /// Center.
        /// </summary>
        Center = 0,

        /// <summary>
        /// North.
        /// </summary>
        North = 1,

        /// <summary>
        /// North East.
        /// </summary>
        NorthEast = 3,

        /// <summary>
        /// East.
        /// </summary>
        East = 5,

        /// <summary>
        /// South East.
        /// </summary>
        SouthEast = 7,

        /// <summary>
        /// South.
        /// </summary>
        South = 9,

        /// <summary>
        /// South West.
        /// </summary>
        SouthWest = 11,

        /// <summary>
        /// West.
        /// </summary>
        West = 13,

        /// <summary>
        /// North West.
        /// </summary>
        NorthWest = 15,

        /// <summary>
        /// None.
        /// </summary>
        None = 17,

        /// <summary>
        /// Top.
        /// </summary>
        UpperMiddle = 18,

        /// <summary>
        /// Left top.
        /// </summary>
        UpperLeft = 19,

        /// <summary>
        /// Right top.
        /// </summary>
        UpperRight = 20,

        /// <summary>
        /// Left.
        /// </summary>
        Left = 24,

        /// <summary>
        /// Right.
        /// </summary>
        Right = 25,

        /// <summary>
        /// Bottom.
        /// </summary>
        LowerMiddle = 26,

        /// <summary>
        /// Left bottom.
        /// </summary>
        LowerLeft = 27,

        /// <summary>
        /// Right bottom.
        /// </summary>
        LowerRight = 28,

        /// <summary>
        /// Free.
        /// </summary>
        Free = 34,

        /// <summary>
        /// Top centre, second row of a label stack.
        /// </summary>
        TopCenter2 = 35,

        /// <summary>
        /// Bottom centre, second row of a label stack.
        /// </summary>
        BottomCenter2 = 36,

        /// <summary>
        /// Top left, second row of a label stack.
        /// </summary>
        TopLeft2 = 37,

        /// <summary>
        /// Right side, at the top.
        /// </summary>
        RightTop = 38,

        /// <summary>
        /// Right side, centred.
        /// </summary>
        RightCenter = 39,

        /// <summary>
        /// Right side, at the bottom.
        /// </summary>
        RightBottom = 40,

        /// <summary>
        /// Left side, centred.
        /// </summary>
        LeftCenter = 41,

        /// <summary>
        /// Left side, at the bottom.
        /// </summary>
        LeftBottom = 42,

        /// <summary>
        /// Above a connection, at its source end.
        /// </summary>
        TopSource = 43,

        /// <summary>
        /// Below a connection, at its source end.
        /// </summary>
        BottomSource = 44,

        /// <summary>
        /// Header of a chart or lane.
        /// </summary>
        Header = 45,

        /// <summary>
        /// On the symbol itself.
        /// </summary>
        Symbol = 46,

        /// <summary>
        /// Low band.
        /// </summary>
        Low = 47,

        /// <summary>
        /// High band.
        /// </summary>
        High = 48,

        /// <summary>
        /// Inside the symbol, right.
        /// </summary>
        InsideRight = 49,

        /// <summary>
        /// Inside the symbol, centre.
        /// </summary>
        InsideCenter = 50,

        /// <summary>
        /// Inside the symbol, right top.
        /// </summary>
        InsideTopRight = 51,

        /// <summary>
        /// Inside the symbol, right bottom.
        /// </summary>
        InsideBottomRight = 52,

        /// <summary>
        /// Ports above zero and below this one (the compass ports) lie outside the symbol's bounding box.
        /// </summary>
        SymbolBoundingBoxOffset = 16
    }
}
