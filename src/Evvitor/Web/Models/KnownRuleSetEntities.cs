namespace Evvitor.Web.Models
{
    /// <summary>
    /// Origin keys of the entities that every storage's rule set creates.
    /// </summary>
    public static class KnownRuleSetEntities
    {
        /// <summary>
        /// The root of the Automation facet; the automation auth tokens are its children.
        /// </summary>
        public const string RootElementOriginKey = "771799E7-04F5-4532-B5FC-81375E994BB0";
    }
}
