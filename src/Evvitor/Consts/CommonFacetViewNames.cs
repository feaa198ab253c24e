namespace Evvitor.Consts
{
    /// <summary>
    /// Names of the facet views (and view definitions) that every facet type offers.
    /// </summary>
    public static class CommonFacetViewNames
    {
        public const string Detail = "Detail";

        public const string SingleComparison = "SingleComparison";
    }
}
