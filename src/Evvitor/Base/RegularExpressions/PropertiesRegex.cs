namespace Evvitor.Base.RegularExpressions
{
    using System.Text.RegularExpressions;

	/// <summary>
	/// Matches property values like <c>'##key:value'</c>
	/// </summary>
	public class PropertiesRegex : Regex
	{
		/// <summary>
		/// Initialize the <see cref="PropertiesRegex"/> class instance.
		/// </summary>
		public PropertiesRegex()
			: base("'##(?<name>[^:']+)(:(?<default>[^']+))?'", RegexOptions.None, InfiniteMatchTimeout)
		{
		}

		/// <summary>
		/// Initialize the <see cref="PropertiesRegex"/> class instance with a match timeout.
		/// </summary>
		public PropertiesRegex(System.TimeSpan matchTimeout)
			: this()
		{
			// Same rule as the other patterns: only positive, in-range timeouts or
			// InfiniteMatchTimeout pass.
			ValidateMatchTimeout(matchTimeout);
			// Matches without a ':value' part leave the "default" group unsuccessful, so callers
			// must check Success.
			internalMatchTimeout = matchTimeout;
		}
	}
}
