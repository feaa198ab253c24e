/*
 * A Regex that finds data-pz-link-id attributes and captures each value as originKey.
 */
using System;
using System.Text.RegularExpressions;

namespace Evvitor.Base.RegularExpressions {
	public class LinkedOriginKeysRegex : Regex {
		/// <summary>
		/// The value must follow "=" directly, so a quoted value such as data-pz-link-id="ab12"
		/// does not match, while data-pz-link-id=ab12-cd captures "ab12-cd".
		/// </summary>
		private const string LinkedOriginKeysPattern = @"(?<attributeType>data\-pz\-link\-id)=(?<originKey>[a-fA-F0-9\-]+)";

		public LinkedOriginKeysRegex()
			: base(LinkedOriginKeysPattern, RegexOptions.None, Regex.InfiniteMatchTimeout) {
		}
		public LinkedOriginKeysRegex(TimeSpan timeout)
			: base(LinkedOriginKeysPattern, RegexOptions.None, timeout) {
		}
	}
}
