/*
 * Lists the cultures whose stopwords are requested. The answer is stored back as a dictionary from
 * each culture to its StopwordSet.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

using NHunspell;

namespace Evvitor.Base.Framework.FrameworkServices.Storage
{
    #region ARGS IMPLEMENTATIONS

    public class GetStopwordsArgs : IGetStopwordsArgs
    {
        public GetStopwordsArgs(IEnumerable<CultureInfo> cultures) => Cultures = cultures;

        public Type CommandType => typeof(IGetStopwordsArgs);

        public IEnumerable<CultureInfo> Cultures { get; }

        /// <summary>
        /// This stays null until the answer is assigned.
        /// </summary>
        public Dictionary<CultureInfo, StopwordSet> Stopwords { get; set; }

        public IEnumerable<Type> SupportedCommandTypes { get; set; }
    }

    #endregion ARGS IMPLEMENTATIONS
}
