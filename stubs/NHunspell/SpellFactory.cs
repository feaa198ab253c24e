// Stands in for SpellFactory of NHunspell: checks and suggests through WeCantSpell.Hunspell (the same .aff/.dic
// files) and hyphenates with the language's hyphenation patterns (see Hyphen).
using System.Collections.Generic;
using System.Linq;
using WeCantSpell.Hunspell;

namespace NHunspell
{
    public class SpellFactory
    {
        private readonly WordList _wordList;
        private readonly Hyphen _hyphen;

        public SpellFactory(LanguageConfig config)
        {
            _wordList = WordList.CreateFromFiles(config.HunspellDictFile, config.HunspellAffFile);
            _hyphen = string.IsNullOrEmpty(config.HyphenDictFile) ? null : new Hyphen(config.HyphenDictFile);
        }

        public bool Spell(string word) => _wordList.Check(word);

        public List<string> Suggest(string word) => _wordList.Suggest(word).ToList();

        public HyphenResult Hyphenate(string word) => _hyphen != null ? _hyphen.Hyphenate(word) : new HyphenResult(word);
    }
}
