/*
 * Wraps an NHunspell SpellEngine so that words and paragraphs can be spell-checked, given
 * suggestions and split into hyphenation pieces per culture. The static constructor runs once for
 * the type: it points Hunspell at its native library folder, creates the shared engine, and
 * registers every culture whose .aff, .dic and .hyph files are all found in the SpellCheckService
 * data folder. Each public method resolves a null culture to the data culture and then consults
 * _cultures before it touches the engine, so unregistered cultures get the input back unchanged or
 * a false result.
 */
using NHunspell;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Services;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace Evvitor.Base.Framework.FrameworkServices.Services
{
    public class SpellCheckService : ISpellCheckService
    {
        #region Constants & Statics 
        private const string AFF_FILE_EXTENSION = ".aff";
        private const string DATA_DIRECTORY = "SpellCheckService";
        private const string DATA_FILEPROTOCOL_KEY = "Data";
        private const string DIC_FILE_EXTENSION = ".dic";
        private const char HYPHEN = '=';
        private const string HYPH_FILE_EXTENSION = ".hyph";
        /// <summary>
        /// Holds only cultures whose three dictionary files were added to _spellEngine; the public
        /// methods use it to decide whether _spellEngine may be indexed with culture.Name.
        /// </summary>
        private static readonly HashSet<CultureInfo> _cultures;
        private static readonly SpellEngine _spellEngine;
        #endregion Constants & Statics

        #region Constructors

        static SpellCheckService()
        {
            _cultures = new HashSet<CultureInfo>();
            try
            {
                // Prefers a "bin" subfolder of the application base folder for the native Hunspell
                // library and falls back to the base folder itself; the path must be set before
                // the SpellEngine is created.
                var path = Path.Combine(ApplicationPaths.AppBaseFolderPath, "bin");
                if (!Directory.Exists(path))
                    path = ApplicationPaths.AppBaseFolderPath;

                Hunspell.NativeDllPath = path;
                _spellEngine = new SpellEngine();
                InitializeSpellEngine();
            }
            catch (Exception exc)
            {
                // The exception is logged and not rethrown, so type initialization still completes
                // and any cultures registered before the failure stay usable.
                exc.LogException<Exception>();
            }
        }
        #endregion Constructors

        #region Static Functions

        private static void InitializeSpellEngine()
        {
            var files = Directory.GetFiles(Path.Combine(ApplicationPaths.DataFolder, DATA_DIRECTORY), "*.*");
            // Groups files by name without extension, so "de-DE.aff", "de-DE.dic" and "de-DE.hyph"
            // form one group with key "de-DE".
            foreach (var cf in files.GroupBy(f => { return Path.GetFileNameWithoutExtension(f); }))
            {
                var cultureKey = cf.Key;
                CultureInfo culture;
                try
                {
                    culture = CultureInfo.GetCultureInfo(cultureKey);
                }
                catch
                {
                    // A group whose key is not a known culture name is skipped instead of aborting
                    // the whole scan.
                    continue;
                }

                if (TryGetDictionaryFilenames(
                    culture,
                    files,
                    out var affFilename,
                    out var dicFilename,
                    out var hyphFilename))
                {
                    var language = new LanguageConfig
                    {
                        LanguageCode = cultureKey,
                        HunspellAffFile = affFilename,
                        HunspellDictFile = dicFilename,
                        HyphenDictFile = hyphFilename
                    };
                    _spellEngine.AddLanguage(language);
                    _cultures.Add(culture);
                }
            }
        }
        private static bool TryGetDictionaryFilenames(CultureInfo culture, IEnumerable<string> files, out string affFilename, out string dicFilename, out string hyphFilename)
        {
            affFilename = null;
            dicFilename = null;
            hyphFilename = null;
            if (culture == null)
            { 
                return false;
            }

            // The name check is an ordinal, case-sensitive comparison with culture.Name, so a file
            // must carry the exact casing of the culture name to be found.
            var aff = files.FirstOrDefault(f => { return (Path.GetExtension(f) == AFF_FILE_EXTENSION) && (Path.GetFileNameWithoutExtension(f) == culture.Name); });
            if (aff == null)
            {
                return false;
            }

            var dic = files.FirstOrDefault(f => { return (Path.GetExtension(f) == DIC_FILE_EXTENSION) && (Path.GetFileNameWithoutExtension(f) == culture.Name); });
            if (dic == null)
            {
                return false;
            }

            var hyph = files.FirstOrDefault(f => { return (Path.GetExtension(f) == HYPH_FILE_EXTENSION) && (Path.GetFileNameWithoutExtension(f) == culture.Name); });
            if (hyph == null)
            {
                // All three files are required; if any one is missing, the culture is not
                // registered at all, even when spell checking alone could work.
                return false;
            }

            affFilename = Path.Combine(ApplicationPaths.DataFolder, aff);
            dicFilename = Path.Combine(ApplicationPaths.DataFolder, dic);
            hyphFilename = Path.Combine(ApplicationPaths.DataFolder, hyph);

            return true;
        }
        #endregion Static Functions

        #region ISpellCheckService Implementation 
        public HyphenateResult Hyphenate(string word, CultureInfo culture = null)
        {
            if (culture == null)
            {
                culture = ExternalServices.GetDataCulture();
            }
            if (_cultures.Contains(culture) == false)
            {
                return new HyphenateResult(word);
            }
            if (string.IsNullOrEmpty(word))
            {
                return new HyphenateResult(word);
            }

            // The engine marks break points with '=', so a hyphenated word of "Sil=be" splits into
            // "Sil" and "be".
            var hwords = _spellEngine[culture.Name].Hyphenate(word).HyphenatedWord.Split(HYPHEN);
            return new HyphenateResult(word, hwords);
        }
        public HyphenateResult HyphenateParagraph(string paragraph, CultureInfo culture = null)
        {
            if (culture == null)
            {
                culture = ExternalServices.GetDataCulture();
            }
            // Empty pieces the regex split may produce are skipped in the loop below.
            var words = SplitAtWordDelimiterRegex.Value.Split(paragraph);
            var result = new HyphenateResult();
            foreach (var word in words)
            {
                if (!string.IsNullOrEmpty(word))
                {
                    // Words shorter than two characters, or any word in an unregistered culture,
                    // are added whole as a single piece.
                    if (_cultures.Contains(culture) && word.Length >= 2)
                    {
                        var stdEncodeing = Encoding.UTF8;
                        var hunspellEncodeing = Encoding.GetEncoding(28591);
                        // Unlike Hyphenate, this path re-reads the word's UTF-8 bytes as
                        // ISO-8859-1 (code page 28591): "ü" becomes the two characters "Ã¼". Each
                        // piece is converted back the same way in reverse before it is stored.
                        var convertedWord = hunspellEncodeing.GetString(stdEncodeing.GetBytes(word));
                        var hwords = _spellEngine[culture.Name].Hyphenate(convertedWord).HyphenatedWord.Split(HYPHEN);
                        result.Add(word, hwords.Select(hs => stdEncodeing.GetString(hunspellEncodeing.GetBytes(hs))));
                    }
                    else
                    {
                        result.Add(word, word.YieldThis());
                    }
                }
            }
            return result;
        }

        public bool SpellCheck(string word, out IEnumerable<string> suggestions, CultureInfo culture = null)
        {
            suggestions = null;
            if (culture == null)
            {
                culture = ExternalServices.GetDataCulture();
            }
            if (_cultures.Contains(culture) == false)
            {
                // Returns false with suggestions left null for an unregistered culture, whereas a
                // misspelled word returns false with suggestions set, so callers can tell the two
                // cases apart only through suggestions.
                return false;
            }
            if (!_spellEngine[culture.Name].Spell(word))
            {
                suggestions = _spellEngine[culture.Name].Suggest(word);
                return false;
            }
            return true;
        }
        #endregion ISpellCheckService Implementation 

        #region Properties

        /// <summary>
        /// Each instance builds the regex on first use by HyphenateParagraph and then reuses it.
        /// </summary>
        public Lazy<Regex> SplitAtWordDelimiterRegex { get; } = new Lazy<Regex>(() => { return new Evvitor.Base.RegularExpressions.SplitAtWordDelimiterRegex(); });

        #endregion Properties
    }
}
