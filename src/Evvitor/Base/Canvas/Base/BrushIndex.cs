namespace Evvitor.Base.Canvas.Base
{
    /// <summary>
    /// The slots of a brush triple, in the order in which the canvas sets its default brushes.
    /// </summary>
    internal enum BrushIndex
    {
        OuterBackground = 0,
        InnerBackground = 1,
        Text = 2
    }
}
