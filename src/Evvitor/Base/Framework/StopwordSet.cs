/*
 * A set of stopwords compared case-insensitively under a given culture, used to filter those words
 * out of a sequence.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Evvitor.Base.Framework
{
    public class StopwordSet : HashSet<string>
    {
        /// <summary>
        /// A null culture throws before the base set is built; otherwise the comparer ignores case
        /// by that culture's rules.
        /// </summary>
        public StopwordSet(CultureInfo culture) : base(StringComparer.Create(culture ?? throw new ArgumentNullException("culture"), true))
        {
            this.Culture = culture;
        }

        public CultureInfo Culture { get; }

        public IEnumerable<string> ExcludeStopwords(IEnumerable<string> words)
        {
            if (words.IsEmpty())
            {
                return Enumerable.Empty<string>();
            }
            // Filtering is deferred, so words added to or removed from the set before enumeration
            // change the result.
            return words.Where(x => !Contains(x));
        }
    }
}
