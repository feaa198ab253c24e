using System;
using System.Text.RegularExpressions;
namespace Evvitor.Base.RegularExpressions
{
	public class ReplaceToXhtmlRegex: Regex
	{
		/// <summary>
		/// Group chr captures the reference without the escaped ampersand; the hex form is #x.
		/// </summary>
		private const string MatchPattern = "&amp;(?<chr>#[0-9]+|#x[0-9a-fA-F]+|[a-zA-Z]{1,6});";
		
		public ReplaceToXhtmlRegex()
			: base(MatchPattern, RegexOptions.None, Regex.InfiniteMatchTimeout)
		{
		}
		
		public ReplaceToXhtmlRegex(TimeSpan matchTimeout)
			: base(MatchPattern, RegexOptions.None, matchTimeout)
		{
		}
	}
}
