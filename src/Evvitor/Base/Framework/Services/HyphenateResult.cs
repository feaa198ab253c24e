#pragma warning disable SA1649 // File name must match first type name

namespace Evvitor.Base.Framework.Services
{
    using System.Collections.Generic;
    using System.Linq;
    using System.Text;

    /// <summary>
    /// Hyphenation result.
    /// </summary>
    public class HyphenateResult
    {
        private const string HYPHEN = "-";
        private const string SPACE = " ";

        /// <summary>
        /// Each Cut is one syllable. A cut whose syllable is a single space separates words and is
        /// not counted as a suggestion.
        /// </summary>
        private List<Cut> _cutList = new List<Cut>();

        /// <summary>
        /// Initializes a new instance of the <see cref="HyphenateResult"/> class.
        /// Default Constructor.
        /// </summary>
        public HyphenateResult()
        {
            this.Word = string.Empty;
            this._cutList = new List<Cut>();
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="HyphenateResult"/> class.
        /// Initializes a Hyphenate Result for a word without cuts.
        /// </summary>
        /// <param name="word">Word without any cuts.</param>
        public HyphenateResult(string word)
        {
            this.Word = word;
            this._cutList = new List<Cut>();
            if (!string.IsNullOrEmpty(word))
            {
                // A whole word becomes one cut with no trailing hyphen. A null or empty word
                // leaves the list empty.
                this._cutList.Add(new Cut(word, false));
            }
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="HyphenateResult"/> class.
        /// Initializes a Hyphenate Result for a word with the given cuts.
        /// </summary>
        /// <param name="word">String object.</param>
        /// <param name="splits">List of splits.</param>
        public HyphenateResult(string word, IEnumerable<string> splits)
        {
            this.Word = word;
            // splits must not be null. Every syllable needs a following hyphen except the last.
            this._cutList = new List<Cut>(splits.Select(s => new Cut(s)));

            var last = this._cutList.LastOrDefault();
            if (last != null)
            {
                // The word's last syllable takes no hyphen. With "hy","phen","ate", suggestion 1
                // gives "hyphen-" and "ate".
                last.NeedsFollowingHyphen = false;
            }
        }

        /// <summary>
        /// Gets the cuts.
        /// </summary>
        public IEnumerable<string> Cuts => this._cutList.Select(c => c.Syllable);

        /// <summary>
        /// Gets the Suggestion count.
        /// </summary>
        public int SuggestionCount => this._cutList.Count - this._cutList.Where(hr => hr.Syllable.Equals(SPACE)).Count();

        /// <summary>
        /// Gets the Word.
        /// </summary>
        public string Word { get; private set; }

        /// <summary>
        /// Add word hyphenation result to current result.
        /// </summary>
        /// <param name="nextWordHyphenResult">Next word hyphenate result to be added.</param>
        /// <returns>Returns current hyphenate result.</returns>
        public HyphenateResult Add(HyphenateResult nextWordHyphenResult)
        {
            this.Word += nextWordHyphenResult.Word;
            // Cuts are appended as they stand, so a space separator must arrive as its own result.
            // The Cut objects are shared with the other result.
            this._cutList.AddRange(nextWordHyphenResult._cutList);
            return this;
        }

        /// <summary>
        /// Add word hyphenation result to current result.
        /// </summary>
        /// <param name="word">Word without any cuts.</param>
        /// <param name="splits">Words of possible combinations of cuts.</param>
        /// <returns>Returns current hyphenate result.</returns>
        public HyphenateResult Add(string word, IEnumerable<string> splits)
        {
            this.Word += word;
            this._cutList.AddRange(splits.Select(s => new Cut(s)));

            // With empty splits, the previous word's last cut loses its hyphen flag instead.
            var last = this._cutList.LastOrDefault();
            if (last != null)
            {
                last.NeedsFollowingHyphen = false;
            }

            return this;
        }

        /// <summary>
        /// Get Suggestion based on the index.
        /// </summary>
        /// <param name="index">Index of the suggestion.</param>
        /// <returns>Returns Suggestion.</returns>
        public System.Tuple<string, string> GetSuggestion(int index)
        {
            // An index past the end is clamped to the last cut. A negative index, or an empty
            // list, returns two empty strings.
            if (index >= this.SuggestionCount)
            {
                index = this.SuggestionCount - 1;
            }

            if (index < 0)
            {
                return new System.Tuple<string, string>(string.Empty, string.Empty);
            }

            var preceding = new StringBuilder();
            var following = new StringBuilder();

            // Each space cut moves index one further, so index counts only syllables. Index 2 over
            // "a","b"," ","c","d" stops at "c" and gives "ab c-" and "d".
            for (var i = 0; i <= index; i++)
            {
                if (this._cutList[i].Syllable.Equals(SPACE))
                {
                    index++;
                    if (i == index)
                    {
                        continue;
                    }
                }

                preceding.Append(this._cutList[i].Syllable);
            }

            // A word-final cut gets no hyphen, so a split between words just breaks at the space.
            if (this._cutList[index].NeedsFollowingHyphen)
            {
                preceding.Append(HYPHEN);
            }

            for (var i = index + 1; i < this._cutList.Count; i++)
            {
                // The space right after the split point is dropped so the following part does not
                // start with one.
                if (i != index + 1 || !this._cutList[i].Syllable.Equals(SPACE))
                {
                    following.Append(this._cutList[i].Syllable);
                }
            }

            return new System.Tuple<string, string>(preceding.ToString(), following.ToString());
        }

        private class Cut
        {
            public Cut(string syllable)
            {
                this.Syllable = syllable;
                this.NeedsFollowingHyphen = true;
            }

            public Cut(string cut, bool needsFollowingHyphen)
                : this(cut)
            {
                this.NeedsFollowingHyphen = needsFollowingHyphen;
            }

            internal bool NeedsFollowingHyphen { get; set; }

            internal string Syllable { get; private set; }
        }
    }
}
