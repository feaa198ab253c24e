namespace Evvitor.Base.RegularExpressions
{
    using System.Text.RegularExpressions;

	/// <summary>
	/// A custom regular expression that matches <c>href</c> or <c>link</c> attributes
	/// pointing to a permanent link of the form <c>/go/{id}</c>.
	/// </summary>
	public class PermaLinkRegex : Regex
	{
		/// <summary>
		/// Initialize the <see cref="PermaLinkRegex"/> class instance.
		/// </summary>
		public PermaLinkRegex()
			: base("(?<pre>href|link)=\"(https?://|~|/)[^\"]*?/go/(?<id>[0123456789abcdefghkmnpqrstuvwxyz]{26})\"", RegexOptions.None, InfiniteMatchTimeout)
		{
		}

		/// <summary>
		/// Initialize the <see cref="PermaLinkRegex"/> class instance with a match timeout.
		/// </summary>
		public PermaLinkRegex(System.TimeSpan matchTimeout)
			: this()
		{
			// The pattern is already built with an infinite timeout by the chained constructor, so
			// only the timeout needs replacing here. An invalid value throws
			// ArgumentOutOfRangeException before the field changes.
			ValidateMatchTimeout(matchTimeout);
			// Overwriting the protected field means each match stops at this limit instead of
			// running unbounded.
			internalMatchTimeout = matchTimeout;
		}
	}
}
