// Stands in for Hyphen of NHunspell (the native libhyphen): reads a hyphenation pattern file (hyph_*.dic: the
// charset on the first line, then Liang patterns such as ".ab1c" and the LEFTHYPHENMIN/RIGHTHYPHENMIN settings)
// and hyphenates with Liang's algorithm; an odd value between two letters is a hyphenation point.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace NHunspell
{
    public class Hyphen
    {
        private readonly Dictionary<string, int[]> _patterns = new Dictionary<string, int[]>();
        private readonly int _maxPatternLength;
        private readonly int _leftMin = 2;
        private readonly int _rightMin = 2;

        public Hyphen(string patternFile)
        {
            var lines = File.ReadAllLines(patternFile, GetEncoding(File.ReadLines(patternFile, Encoding.ASCII).FirstOrDefault()));
            foreach (var raw in lines.Skip(1))
            {
                var line = raw.Trim();
                if (line.Length == 0 || line[0] == '%' || line[0] == '#')
                    continue;
                var words = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                if (words.Length == 2 && int.TryParse(words[1], out var number))
                {
                    // Only these two settings take effect in this stub. Libhyphen also reads
                    // COMPOUNDLEFTHYPHENMIN and COMPOUNDRIGHTHYPHENMIN, which fall through here
                    // unused, and a NEXTLEVEL line, which is skipped below as an all-uppercase
                    // line, so the patterns of both levels end up in one table.
                    if (words[0] == "LEFTHYPHENMIN") _leftMin = number;
                    else if (words[0] == "RIGHTHYPHENMIN") _rightMin = number;
                    continue;
                }
                if (words.Length != 1 || line.All(char.IsUpper))
                    continue;
                // Non-standard patterns ("c1k/k=k,1,2") keep only their standard part.
                var pattern = line.Split('/')[0];
                var letters = new StringBuilder();
                var values = new List<int> { 0 };
                foreach (var c in pattern)
                {
                    if (char.IsDigit(c))
                        values[values.Count - 1] = c - '0';
                    else
                    {
                        letters.Append(char.ToLowerInvariant(c));
                        values.Add(0);
                    }
                }
                _patterns[letters.ToString()] = values.ToArray();
                _maxPatternLength = Math.Max(_maxPatternLength, letters.Length);
            }
        }

        public HyphenResult Hyphenate(string word)
        {
            if (string.IsNullOrEmpty(word))
                return new HyphenResult(word);
            var text = "." + word.ToLowerInvariant() + ".";
            var points = new int[text.Length + 1];
            for (var start = 0; start < text.Length; start++)
            {
                for (var length = 1; length <= _maxPatternLength && start + length <= text.Length; length++)
                {
                    if (!_patterns.TryGetValue(text.Substring(start, length), out var values))
                        continue;
                    for (var k = 0; k < values.Length; k++)
                        points[start + k] = Math.Max(points[start + k], values[k]);
                }
            }
            // points[i + 1] is the value before word[i] (text has the leading dot).
            var result = new StringBuilder();
            for (var i = 0; i < word.Length; i++)
            {
                if (i >= _leftMin && word.Length - i >= _rightMin && points[i + 1] % 2 == 1)
                    result.Append('=');
                result.Append(word[i]);
            }
            return new HyphenResult(result.ToString());
        }

        private static Encoding GetEncoding(string name)
        {
            try
            {
                return string.IsNullOrWhiteSpace(name) ? Encoding.UTF8 : Encoding.GetEncoding(name.Trim().Replace("ISO8859", "ISO-8859"));
            }
            catch (ArgumentException)
            {
                return Encoding.UTF8;
            }
        }
    }
}
