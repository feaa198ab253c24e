/*
 * Splits a whole two-segment "a/b" path into EntityOriginKey and AttributeType groups.
 */
using System;
using System.Text.RegularExpressions;

namespace Evvitor.Base.RegularExpressions
{
  public class FolderAddressUriRegex : Regex
  {
    /// <summary>
    /// Exactly one slash with non-empty sides is required, so "a/b/c", "/b" and "a/" all fail.
    /// </summary>
    private const string FolderPattern = "^(?<EntityOriginKey>[^/]+)/(?<AttributeType>[^/]+)$";

    public FolderAddressUriRegex()
      : base(FolderPattern, RegexOptions.None, Regex.InfiniteMatchTimeout)
    {
    }

    public FolderAddressUriRegex(TimeSpan matchTimeout)
      : base(FolderPattern, RegexOptions.None, matchTimeout)
    {
    }
  }
}
