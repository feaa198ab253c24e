/*
 * Replaces an entered value with the text that a configured regular expression extracts from it.
 * The constructor reads the pattern, its options and an optional group name from the handler
 * settings once. OnValueChange converts the input to a string and concatenates every match, or
 * only the named group of each match. Without a pattern, or when nothing matches, the input string
 * is returned as it is.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

using Evvitor.Base.Framework.Method;
using Evvitor.Base.Framework.Services.ContextService;

namespace Evvitor.Base.Framework.FrameworkServices {
    public class TextExtractionChangingEventHandler : IAttributeChangingEventHandler{
        private readonly IContext _context;
        private readonly Regex _regex;
        private readonly string _regexGroup;
        private readonly RegexOptions _regexOption;
        private readonly AttributeChangingEventHandlerDefinition _settings;

        public TextExtractionChangingEventHandler(IContext context, AttributeChangingEventHandlerDefinition settings) {
            _context = context;
            _settings = settings;

            if (_settings != null) {
                // Parsed with Enum.TryParse, so a value such as "IgnoreCase, Multiline" combines
                // flags, and a blank or unparseable value falls back to None. It is read before
                // the pattern because the Regex is built with it.
                _regexOption = _settings.TryGetValue("RegexOption", out var optionSetting)
                               && !string.IsNullOrWhiteSpace(optionSetting.Value)
                               && RegexOptions.TryParse(optionSetting.Value, out RegexOptions option)
                                   ? option
                                   : RegexOptions.None;

                // A blank or missing pattern leaves _regex null, which makes OnValueChange a
                // pass-through.
                _regex = _settings.TryGetValue("Regex", out var reg)
                         && !string.IsNullOrWhiteSpace(reg.Value)
                             ? new Regex(reg.Value, _regexOption) : null;

                _regexGroup = _settings.TryGetValue("RegexGroup", out var groupSetting)
                               && !string.IsNullOrWhiteSpace(groupSetting.Value)
                                   ? groupSetting.Value : null;
            }
        }

        public object OnValueChange(IEntity entity, string type, CultureInfo culture, object oldValue,
                                    object inputValue, HashSet<IEntity> changedEntities = null) {
            // Interpolation turns a null input into an empty string rather than null.
            var result = $"{inputValue}";

            if (_regex == null) {
                return result;
            }

            var matches = _regex.Matches(result);

            if (matches.Count == 0) {
                return result;
            }

            var sb = new StringBuilder();
            foreach (Match match in matches) {
                if (match.Success) {
                    if (string.IsNullOrWhiteSpace(_regexGroup)) {
                        sb.Append(match.Value);
                    } else {
                        // An unknown group name yields an unsuccessful group, so such matches add
                        // nothing. For example, pattern (?<d>\d+) with group d on "a12b3" gives
                        // "123".
                        var group = match.Groups[_regexGroup];
                        if (group != null && group.Success) {
                            sb.Append(group.Value);
                        }
                    }
                }
            }

            // If every match is skipped, the result is an empty string rather than the input.
            return sb.ToString();
        }
    }
}
