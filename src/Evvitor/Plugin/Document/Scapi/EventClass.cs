namespace Evvitor.Plugin.Document.Scapi
{
    /// <summary>
    /// The event ids the interpreter logs its events with.
    /// </summary>
    internal static class EventClass
    {
        /// <summary>
        /// Events of the template run in general.
        /// </summary>
        internal const int General = 0;
    }
}
