namespace Evvitor.Base.Canvas.Base
{
    /// <summary>
    /// The slots of a pen triple, in the order in which the canvas sets its default pens.
    /// </summary>
    internal enum PenIndex
    {
        OuterLine = 0,
        InnerLine = 1,
        Text = 2
    }
}
