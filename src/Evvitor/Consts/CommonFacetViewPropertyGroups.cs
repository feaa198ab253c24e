namespace Evvitor.Consts
{
    /// <summary>
    /// Keys of the property groups that facet views share.
    /// </summary>
    public static class CommonFacetViewPropertyGroups
    {
        public const string Translate = "Translate";
    }
}
