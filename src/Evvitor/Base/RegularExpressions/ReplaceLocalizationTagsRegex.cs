using System.Text.RegularExpressions;

namespace Evvitor.Base.RegularExpressions
{
    /// <summary>
    /// Matches the localization tags "[ATX_NAME:originKey]" that a diagram's fixed drawing and editor
    /// markup hold for free texts: the attribute type (AT_ or ATX_ followed by capitals, digits and
    /// underscores) and the origin key (hex digits and dashes), in the groups attributeType and originKey,
    /// like ReplaceValueSourcesRegex does for the value-source attributes.
    /// </summary>
    public class ReplaceLocalizationTagsRegex : Regex
    {
        public ReplaceLocalizationTagsRegex()
            : base("\\[(?<attributeType>ATX?_[A-Z0-9_]+):(?<originKey>[a-fA-F0-9\\-]+)\\]", RegexOptions.None)
        {
        }
    }
}
