namespace Evvitor.Base.RegularExpressions
{
    using System.Text.RegularExpressions;

	/// <summary>
	/// A regular expression that matches comments in the HTML that name a
	/// group path and include the width and height.
	/// </summary>
	public class PrecedingGroupNavRegex : Regex
	{
		/// <summary>
		/// Initialize the <see cref="PrecedingGroupNavRegex"/> class instance.
		/// </summary>
		public PrecedingGroupNavRegex()
			: base("<!-- ([a-zA-Z0-9_/-]+) /W:[0-9]+ /H:[0-9]+ -->", RegexOptions.None, InfiniteMatchTimeout)
		{
		}

		/// <summary>
		/// Initialize the <see cref="PrecedingGroupNavRegex"/> class instance with a match timeout.
		/// </summary>
		public PrecedingGroupNavRegex(System.TimeSpan matchTimeout)
			: this()
		{
			// Validation runs after the pattern is parsed. A zero, negative or too large timeout
			// throws, unless it is InfiniteMatchTimeout.
			ValidateMatchTimeout(matchTimeout);
			// Only group 1, the path, is captured. Width and height must be present but are not
			// returned.
			internalMatchTimeout = matchTimeout;
		}
	}
}
