/*
 * Finds CSS selectors: SELECTOR captures a run without braces or commas that is followed by a
 * comma or a brace block, so "a, b{x}" yields "a" and " b".
 */
namespace Evvitor.Base.RegularExpressions;

using System;
using System.Text.RegularExpressions;

/// <summary>
/// CssSelectorRegex 用于匹配 CSS 文件中的选择器
/// </summary>
public class CssSelectorRegex : Regex
{
    public CssSelectorRegex()
        : base("(?<SELECTOR>[^\\{\\}\\,]+)(,|(\\{[^\\}]+?\\}))",
               RegexOptions.None,
               Regex.InfiniteMatchTimeout)
    {
        // Named group SELECTOR gets number 3, after the unnamed groups 0–2.
        System.Collections.Hashtable hashtable = new System.Collections.Hashtable(3);
        this.capnames = hashtable;
        hashtable.Add("2", 2);
        hashtable.Add("0", 0);
        hashtable.Add("1", 1);
        hashtable.Add("SELECTOR", 3);
        this.capslist = new string[4]
        {
            "0",
            "1",
            "2",
            "SELECTOR"
        };
        this.capsize = 4;
    }

    public CssSelectorRegex(TimeSpan matchTimeout)
        : this()
    {
        // Replaces the infinite timeout set by the chained constructor.
        ValidateMatchTimeout(matchTimeout);
        this.internalMatchTimeout = matchTimeout;
    }
}
