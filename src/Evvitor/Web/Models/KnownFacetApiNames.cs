namespace Evvitor.Web.Models
{
    /// <summary>
    /// Api names of facets that the web application looks up in every storage's rules.
    /// </summary>
    public static class KnownFacetApiNames
    {
        /// <summary>
        /// The facet that holds the automation root and its auth tokens.
        /// </summary>
        public const string Automation = "Automation";
    }
}
