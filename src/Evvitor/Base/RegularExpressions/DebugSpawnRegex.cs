using System;
using System.Text.RegularExpressions;
namespace Evvitor.Base.RegularExpressions
{
	public class DebugSpawnRegex: Regex
	{
		/// <summary>
		/// A title of the form "debug spawn COUNT [TITLE]" asks for COUNT faked elements; TITLE is
		/// optional and may hold the three 0/1 fake flags instead of a name.
		/// </summary>
		private const string MatchPattern = "^debug spawn (?<COUNT>[0-9]+)(?: (?<TITLE>.*))?$";
		
		public DebugSpawnRegex()
			: base(MatchPattern, RegexOptions.None, Regex.InfiniteMatchTimeout)
		{
		}
		
		public DebugSpawnRegex(TimeSpan matchTimeout)
			: base(MatchPattern, RegexOptions.None, matchTimeout)
		{
		}
	}
}
