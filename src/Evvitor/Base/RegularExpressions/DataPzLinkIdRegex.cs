/*
 * Matches data-pz-link-id="…" with a 36-character hex-or-hyphen value, group 1 holding the name
 * and group 2 the value.
 */
namespace Evvitor.Base.RegularExpressions;

using System;
using System.Text.RegularExpressions;

public class DataPzLinkIdRegex : Regex
{
    public DataPzLinkIdRegex()
        : base("(data-pz-link-id)=\"([0-9a-fA-F\\-]{36})\"",
               RegexOptions.None,
               Regex.InfiniteMatchTimeout)
    {
        // Counts group 0 plus both captures.
        this.capsize = 3;
    }

    public DataPzLinkIdRegex(TimeSpan matchTimeout)
        : this()
    {
        ValidateMatchTimeout(matchTimeout);
        this.internalMatchTimeout = matchTimeout;
    }
}
