/*
 * Base for search expression tokens. Each one must produce its SQL fragment, and display text
 * depends on the culture only in tokens that override the context-aware ToString.
 */
namespace Evvitor.Base.Framework.Utilities.Search {
    using System.Globalization;
    using Services.ContextService;
    internal abstract class SearchTokenBase {
        #region Public Methods
        public abstract string ToSql();
        /// <summary>
        /// By default the context and culture are ignored, and the plain ToString text is used.
        /// </summary>
        public virtual string ToString(IContext context, CultureInfo culture) => ToString();
        #endregion
    }
}
