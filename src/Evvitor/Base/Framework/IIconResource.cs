namespace Evvitor.Base.Framework
{
    /// <summary>
    /// Defines an interface for resolving an icon resource.
    /// </summary>
    public interface IIconResource
    {
        /// <summary>
        /// The icon resource string to be used by the plugin.
        /// nulls or empty string will not be evaluated as resource keys
        /// but the predefined icon resource defaults by the ui clients.
        /// </summary>
        string IconResourceString
        {
            // Null or empty makes clients use their default icon.
            get;
        }
    }
}
