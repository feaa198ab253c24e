// Stands in for LanguageConfig of NHunspell: the files of one language that SpellEngine.AddLanguage loads.
namespace NHunspell
{
    public class LanguageConfig
    {
        public string LanguageCode { get; set; }

        public string HunspellAffFile { get; set; }

        public string HunspellDictFile { get; set; }

        public string HyphenDictFile { get; set; }
    }
}
