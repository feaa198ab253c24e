// Stands in for SpellEngine of NHunspell: one SpellFactory per language code, loaded from the language's files.
using System;
using System.Collections.Concurrent;

namespace NHunspell
{
    public class SpellEngine : IDisposable
    {
        private readonly ConcurrentDictionary<string, SpellFactory> _languages = new ConcurrentDictionary<string, SpellFactory>(StringComparer.OrdinalIgnoreCase);

        public SpellFactory this[string language] => _languages[language];

        public void AddLanguage(LanguageConfig config)
        {
            if (config == null)
                throw new ArgumentNullException(nameof(config));
            _languages[config.LanguageCode] = new SpellFactory(config);
        }

        public void Dispose()
        {
            _languages.Clear();
        }
    }
}
