/*
 * Wraps one fixed pattern for non-empty double-quoted text as a Regex, optionally with a match
 * timeout.
 */
using System;
using System.Text.RegularExpressions;
namespace Evvitor.Base.RegularExpressions
{
	public class ReplaceTextUnderDoubleQuotesRegex: Regex
	{
		/// <summary>
		/// An empty pair of quotes does not match, since at least one non-quote character must sit
		/// between the quotes.
		/// </summary>
		private const string MatchPattern = "\"[^\"]+\"";
		
		public ReplaceTextUnderDoubleQuotesRegex()
			: base(MatchPattern, RegexOptions.None, Regex.InfiniteMatchTimeout)
		{
		}
		
		public ReplaceTextUnderDoubleQuotesRegex(TimeSpan matchTimeout)
			: base(MatchPattern, RegexOptions.None, matchTimeout)
		{
		}
	}
}
