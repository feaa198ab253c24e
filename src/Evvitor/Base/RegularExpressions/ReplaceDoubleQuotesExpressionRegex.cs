using System;
using System.Text.RegularExpressions;
namespace Evvitor.Base.RegularExpressions
{
	public class ReplaceDoubleQuotesExpressionRegex: Regex
	{
		/// <summary>
		/// One straight double quote of a quoted search phrase.
		/// </summary>
		private const string MatchPattern = "\"";
		
		public ReplaceDoubleQuotesExpressionRegex()
			: base(MatchPattern, RegexOptions.None, Regex.InfiniteMatchTimeout)
		{
		}
		
		public ReplaceDoubleQuotesExpressionRegex(TimeSpan matchTimeout)
			: base(MatchPattern, RegexOptions.None, matchTimeout)
		{
		}
	}
}
