using System;
using System.Text.RegularExpressions;
namespace Evvitor.Base.RegularExpressions
{
	public class ReplaceQuoteExpressionRegex: Regex
	{
		/// <summary>
		/// One typographic double quote or guillemet inside a quoted search phrase.
		/// </summary>
		private const string MatchPattern = "[\\u201C\\u201D\\u201E\\u201F\\u00AB\\u00BB]";
		
		public ReplaceQuoteExpressionRegex()
			: base(MatchPattern, RegexOptions.None, Regex.InfiniteMatchTimeout)
		{
		}
		
		public ReplaceQuoteExpressionRegex(TimeSpan matchTimeout)
			: base(MatchPattern, RegexOptions.None, matchTimeout)
		{
		}
	}
}
