namespace Evvitor.Base.Framework.Services.Hooks
{
    /// <summary>
    /// Handles web hook within the base framework.
    /// </summary>
    public class InternalWebHook : WebHook
    {
        /// <summary>
        /// This key must differ from every other registered hook's key, because the metadata cache
        /// loads items by these type keys.
        /// </summary>
        private const string TYPE = "OTX_WEB_HOOK_INTERNAL";

        /// <summary>
        /// Gets the hook type key.
        /// </summary>
        public override string ConfigurationEntityType => TYPE;

        /// <summary>
        /// Initializes new instance of the class.
        /// </summary>
        public InternalWebHook()
        {
        }
    }
}
