namespace Evvitor.Base.Framework.Services.ContextService;

/// <summary>
/// Event data for opening, closing or switching the active context. Either context may be null,
/// depending on the reason.
/// </summary>
public class ContextChangeEventArgs : System.EventArgs
{
    public ContextChangeEventArgs(IContext newContext, IContext oldContext)
    {
        NewContext = newContext;
        OldContext = oldContext;
    }

    /// <summary>
    /// Reason is left at its default of Open when the two-argument constructor is used.
    /// </summary>
    public ContextChangeEventArgs(IContext newContext, IContext oldContext, ContextChangeReason reason) : this(
        newContext, oldContext)
    {
        Reason = reason;
    }

    /// <summary>
    /// Handlers set this to mark the change as already processed.
    /// </summary>
    public bool Handled { get; set; }

    /// <summary>
    /// Gets or sets the new context.
    /// </summary>
    /// <value>The new context.</value>
    public IContext NewContext { get; set; }

    /// <summary>
    /// Gets or sets the old context.
    /// </summary>
    /// <value>The old context.</value>
    public IContext OldContext { get; set; }

    /// <summary>
    /// Gets or sets the reason.
    /// </summary>
    /// <value>A value indicating why the event occurred.</value>
    public ContextChangeReason Reason { get; set; }

    public enum ContextChangeReason
    {
        Open,
        Close,
        Switch
    }
}
