/*
 * Four Regex subclasses each fix one pattern and its options, so callers only construct and match;
 * every parameterless constructor runs without a match timeout, and the other constructor takes
 * the caller's timeout.
 */
using System;
using System.Text.RegularExpressions;

namespace Evvitor.Base.RegularExpressions
{
	public class ReplaceCRLFWithBRRegex : Regex
	{
		/// <summary>
		/// The alternation matches CRLF, a lone CR or a lone LF as one break each, so "a\r\nb"
		/// yields one match.
		/// </summary>
		public ReplaceCRLFWithBRRegex()
			: base("\r\n?|\n", RegexOptions.None, Regex.InfiniteMatchTimeout)
		{
		}

		public ReplaceCRLFWithBRRegex(TimeSpan matchTimeout)
			: base("\r\n?|\n", RegexOptions.None, matchTimeout)
		{
		}
	}

	public class ReplaceDetabRegex : Regex
	{
		/// <summary>
		/// Multiline makes ^ match at each line start, and the lazy group captures text before that
		/// line's first tab only.
		/// </summary>
		public ReplaceDetabRegex()
			: base("^(.*?)\t", RegexOptions.Multiline, Regex.InfiniteMatchTimeout)
		{
		}

		public ReplaceDetabRegex(TimeSpan matchTimeout)
			: base("^(.*?)\t", RegexOptions.Multiline, matchTimeout)
		{
		}
	}

	public class ReplaceDiagramEditorLinkClickRegex : Regex
	{
		/// <summary>
		/// The origin key is captured lazily, so it stops at the first following &amp;quot;) pair.
		/// </summary>
		public ReplaceDiagramEditorLinkClickRegex()
			: base("javascript:parent.DiagramEditor_LinkClick\\(&quot;(?<originkey>.*?)&quot;\\)", RegexOptions.None, Regex.InfiniteMatchTimeout)
		{
		}

		public ReplaceDiagramEditorLinkClickRegex(TimeSpan matchTimeout)
			: base("javascript:parent.DiagramEditor_LinkClick\\(&quot;(?<originkey>.*?)&quot;\\)", RegexOptions.None, matchTimeout)
		{
		}
	}

	public class ReplaceDoAutoLinksRegex : Regex
	{
		/// <summary>
		/// Group 1 holds the http, https or ftp URL without its angle brackets, ending before any
		/// quote, &gt; or whitespace.
		/// </summary>
		public ReplaceDoAutoLinksRegex()
			: base("<((https?|ftp):[^'\">\\s]+)>", RegexOptions.None, Regex.InfiniteMatchTimeout)
		{
		}

		public ReplaceDoAutoLinksRegex(TimeSpan matchTimeout)
			: base("<((https?|ftp):[^'\">\\s]+)>", RegexOptions.None, matchTimeout)
		{
		}
	}
}
