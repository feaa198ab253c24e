namespace Evvitor.Base.RegularExpressions;

using System;
using System.Text.RegularExpressions;

/// <summary>
/// Matches the localization tags "[attributeType:originKey]" that free-text elements leave in
/// the diagram editor XML; the groups are named as in <see cref="ReplaceValueSourcesRegex"/>.
/// </summary>
public class ReplaceLocalizationTagsRegex : Regex
{
    public ReplaceLocalizationTagsRegex()
        : base("\\[(?<attributeType>ATX?_[A-Z0-9_]+):(?<originKey>[a-fA-F0-9\\-]+)\\]",
               RegexOptions.None,
               Regex.InfiniteMatchTimeout)
    {
    }

    public ReplaceLocalizationTagsRegex(TimeSpan matchTimeout)
        : this()
    {
        ValidateMatchTimeout(matchTimeout);
        this.internalMatchTimeout = matchTimeout;
    }
}
