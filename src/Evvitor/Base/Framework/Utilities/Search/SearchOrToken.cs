/*
 * Represents the OR operator in a search expression. It emits the literal OR for SQL and for plain
 * text, and uses the same text as the resource key for the localized display form.
 */
namespace Evvitor.Base.Framework.Utilities.Search {
    using System.Globalization;
    using Services.ContextService;

    internal class SearchOrToken : SearchTokenBase {
        #region State
        private const string OR = "OR";
        #endregion
        #region Public Methods 
        public override string ToSql() => OR;
        /// <summary>
        /// The culture-specific text comes from the resource entry named "OR".
        /// </summary>
        public override string ToString(IContext context, CultureInfo culture) => Resources.ResourceManager.GetString(OR, culture);
        #endregion
        public override string ToString() => OR;
    }
}
