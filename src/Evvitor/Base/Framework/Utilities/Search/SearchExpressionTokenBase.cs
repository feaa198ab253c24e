namespace Evvitor.Base.Framework.Utilities.Search {
    /// <summary>
    /// A search term (as opposed to the AND/OR operators between terms); each group of terms between
    /// ORs becomes an AND of the terms' view filters.
    /// </summary>
    internal abstract class SearchExpressionTokenBase : SearchTokenBase {
    }
}
