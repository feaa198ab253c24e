namespace Evvitor.Base.WebUtilities
{
    /// <summary>
    /// User notification enum type.
    /// </summary>
    public enum NotificationType
    {
        /// <summary>
        /// Information type.
        /// </summary>
        Information,
        /// <summary>
        /// Warning type.
        /// </summary>
        Warning,
        /// <summary>
        /// Error type.
        /// </summary>
        Error,
        /// <summary>
        /// Information type without ability to close.
        /// </summary>
        Permanent,
        /// <summary>
        /// Information type with ability to close.
        /// </summary>
        Closable,
    }
}
