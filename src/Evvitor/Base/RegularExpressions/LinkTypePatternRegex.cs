/*
 * Each class is a Regex with a fixed pattern, matching relative .html link paths and exposing
 * named groups; the timeout constructor limits how long a match may run.
 */
using System;
using System.Text.RegularExpressions;

namespace Evvitor.Base.RegularExpressions {
	public class LinkTypePatternRegex : Regex {
		/// <summary>
		/// For "./page_1033.html", LinkType first grabs "page_1033" and then gives back "_1033",
		/// since the LCID part is required; any GUID part must come before it.
		/// </summary>
		private const string LinkTypePattern = @"\./(?<LinkType>\w+)(?:_(?<GUID>\w{8}-\w{4}-\w{4}-\w{4}-\w{12}))?(?:_(?<LCID>[0-9]+))\.html";

		public LinkTypePatternRegex()
			: base(LinkTypePattern, RegexOptions.None, Regex.InfiniteMatchTimeout) {
		}
		public LinkTypePatternRegex(TimeSpan timeout)
			: base(LinkTypePattern, RegexOptions.None, timeout) {
		}
	}
}
