using NHunspell;
using System.Collections.Generic;
using System.Globalization;

namespace Evvitor.Base.Framework
{
    /// <summary>
    /// Get stopwords in a culture specific way, e.g. From Primary vs. Secondary database. Used for text extraction.
    /// </summary>
    public interface IGetStopwordsArgs : ICommandArgs
    {
        /// <summary>
        /// Cultures to fetch stopwords for; results are keyed by culture.
        /// </summary>
        IEnumerable<CultureInfo> Cultures { get; }

        Dictionary<CultureInfo, StopwordSet> Stopwords { get; set; }
    }
}
