using System;
using System.Text.RegularExpressions;
namespace Evvitor.Base.RegularExpressions
{
	public class ReplaceRemoveLineBreaksRegex: Regex
	{
		/// <summary>
		/// A word character, a hyphen and a line break: replaced by the character (group 1), a word hyphenated at the end of a line is joined again.
		/// </summary>
		private const string MatchPattern = "(\\w)-(?:\\r\\n|\\r|\\n)";
		
		public ReplaceRemoveLineBreaksRegex()
			: base(MatchPattern, RegexOptions.None, Regex.InfiniteMatchTimeout)
		{
		}
		
		public ReplaceRemoveLineBreaksRegex(TimeSpan matchTimeout)
			: base(MatchPattern, RegexOptions.None, matchTimeout)
		{
		}
	}
}
