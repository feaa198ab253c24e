namespace Evvitor.Base.RegularExpressions
{
    using System.Text.RegularExpressions;

	/// <summary>
	/// Matches the contents of a <c>{key}</c>.
	/// </summary>
	public class PropertyRegex : Regex
	{
		/// <summary>
		/// Initialize the <see cref="PropertyRegex"/> class instance.
		/// </summary>
		public PropertyRegex()
			: base("{(?<PROPERTY>[^{]+)}", RegexOptions.None, InfiniteMatchTimeout)
		{
		}

		/// <summary>
		/// Initialize the <see cref="PropertyRegex"/> class instance with a match timeout.
		/// </summary>
		public PropertyRegex(System.TimeSpan matchTimeout)
			: this()
		{
			// The check runs before assignment, so a rejected timeout leaves nothing half-set.
			ValidateMatchTimeout(matchTimeout);
			// With nested braces, "{a{b}}" yields only "{b}", because the captured text may not
			// contain '{'.
			internalMatchTimeout = matchTimeout;
		}
	}
}
