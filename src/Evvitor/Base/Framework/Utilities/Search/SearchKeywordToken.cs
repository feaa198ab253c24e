namespace Evvitor.Base.Framework.Utilities.Search {
    using System;
    using Services.ContextService;

    /// <summary>
    /// The words of a search without an attribute prefix; they become one keyword filter over the
    /// searchable text attributes (every word must occur).
    /// </summary>
    internal class SearchKeywordToken : SearchExpressionTokenBase {
        #region Init
        internal SearchKeywordToken(IContext context, string[] words) {
            Context = context;
            Words = words ?? new string[0];
        }
        #endregion
        #region Properties
        public IContext Context { get; }
        public string[] Words { get; }
        #endregion
        #region Public Methods
        /// <summary>
        /// Keyword search runs through view filters only; the SQL search of a storage has no keyword form.
        /// </summary>
        public override string ToSql() {
            throw new NotSupportedException();
        }

        public override string ToString() => string.Join(" ", Words);
        #endregion
    }
}
