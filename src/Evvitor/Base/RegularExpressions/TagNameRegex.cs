/*
 * A case-sensitive regex that matches a run of ASCII letters, digits, spaces, underscores, hyphens
 * and umlauts, including an empty run.
 */
using System.Text.RegularExpressions;
namespace Evvitor.Base.RegularExpressions
{
public class TagNameRegex : System.Text.RegularExpressions.Regex {
    public TagNameRegex()
        : base("[a-zA-Z0-9 _\\-äöüÄÖÜ]*",
               System.Text.RegularExpressions.RegexOptions.None,
               System.Text.RegularExpressions.Regex.InfiniteMatchTimeout) {}
    /// <summary>
    /// The timeout limits each match attempt, whereas the parameterless constructor sets no limit.
    /// </summary>
    public TagNameRegex(System.TimeSpan timeout)
        : base("[a-zA-Z0-9 _\\-äöüÄÖÜ]*",
               System.Text.RegularExpressions.RegexOptions.None,
               timeout) {}
    }}
