/*
 * The AND operator between search terms: SQL and plain text use the fixed keyword, and the
 * culture-aware ToString shows the resource text stored under that keyword.
 */
namespace Evvitor.Base.Framework.Utilities.Search {
    using System.Globalization;
    using Services.ContextService;

    internal class SearchAndToken : SearchTokenBase {
        #region State
        private const string AND = "AND";
        #endregion
        #region Public Methods 
        public override string ToSql() => AND;
        public override string ToString(IContext context, CultureInfo culture) => Resources.ResourceManager.GetString(AND, culture);
        #endregion
        public override string ToString() => AND;
    }
}
