using Evvitor.Base.Framework.BusinessObjects;

namespace Evvitor.Base.Framework.FrameworkServices.Configuration
{
    /// <summary>
    /// Internal is the first member, so an unset field of this type reads as Internal.
    /// </summary>
    public enum ReleaseCycleTransitionExecutionMode
    {
        /// <summary>
        /// This transition is only allowed to be executed from the UI by a user
        /// </summary>
        Internal,
        /// <summary>
        /// THis transition is not allowed to be executed from the UI
        /// </summary>
        Manual,
        /// <summary>
        /// This transition will be automatically executed whenever possible
        /// </summary>
        Auto,
        /// <summary>
        /// This transition will be executed from another contained transition
        /// </summary>
        External,
        /// <summary>
        /// This transition is switched off: it is never offered and its states are not listed
        /// </summary>
        Disabled
    }
}
