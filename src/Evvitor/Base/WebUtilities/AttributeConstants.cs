namespace Evvitor.Base.WebUtilities
{
    /// <summary>
    /// The XML attribute constants class.
    /// </summary>
    public static class AttributeConstants
    {
        /// <summary>
        /// Name attribute.
        /// </summary>
        public const string Name = "AT_NAME";

        /// <summary>
        /// Description attribute.
        /// </summary>
        public const string Description = "AT_DESC";
    }
}
