/*
 * A Regex that matches each run of two or more line-feed characters.
 */
using System;
using System.Text.RegularExpressions;

namespace Evvitor.Base.RegularExpressions {
	public class ListEvaluatorRegex : Regex {
		/// <summary>
		/// This is a normal C# string, so the pattern holds real line feeds; "\r\n\r\n" does not
		/// match because each "\r" splits the run.
		/// </summary>
		private const string ListEvaluatorPattern = "\n{2,}";

		public ListEvaluatorRegex()
			: base(ListEvaluatorPattern, RegexOptions.None, Regex.InfiniteMatchTimeout) {
		}
		public ListEvaluatorRegex(TimeSpan timeout)
			: base(ListEvaluatorPattern, RegexOptions.None, timeout) {
		}
	}
}
