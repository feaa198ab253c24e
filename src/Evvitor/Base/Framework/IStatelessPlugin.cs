namespace Evvitor.Base.Framework
{
    /// <summary>
    /// Marks a plugin that keeps no state between calls (all input comes with each call), so one
    /// instance of it serves every caller.
    /// </summary>
    public interface IStatelessPlugin
    {
    }
}
