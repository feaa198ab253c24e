/*
 * Extracts single-quoted values into group v.
 */
using System;
using System.Text.RegularExpressions;

namespace Evvitor.Base.RegularExpressions
{
  public class FilterValueRegex : Regex
  {
    /// <summary>
    /// At least one non-quote character must sit inside the quotes, so 'ab' gives v "ab" while ''
    /// fails.
    /// </summary>
    private const string ValuePattern = "'(?<v>[^']+)'";

    public FilterValueRegex()
      : base(ValuePattern, RegexOptions.None, Regex.InfiniteMatchTimeout)
    {
    }

    public FilterValueRegex(TimeSpan matchTimeout)
      : base(ValuePattern, RegexOptions.None, matchTimeout)
    {
    }
  }
}
