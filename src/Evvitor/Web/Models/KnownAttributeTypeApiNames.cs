namespace Evvitor.Web.Models
{
    /// <summary>
    /// Attribute types that the web application reads by name.
    /// </summary>
    public static class KnownAttributeTypeApiNames
    {
        /// <summary>
        /// The token value of an automation auth token (UTX_AUTH_TOKEN), by which the token
        /// authorization finds its user.
        /// </summary>
        public const string ATAutomationToken = "AT_ID";
    }
}
