// Stands in for HyphenResult of NHunspell: the word with '=' at each hyphenation point.
namespace NHunspell
{
    public class HyphenResult
    {
        public HyphenResult(string hyphenatedWord)
        {
            HyphenatedWord = hyphenatedWord;
        }

        public string HyphenatedWord { get; }
    }
}
