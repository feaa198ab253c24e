/*
 * Defines five Regex subclasses for whitespace and horizontal-rule style lines. Each keeps its
 * pattern and options in private constants and passes them to the base constructor, so callers
 * choose only whether to add a match timeout. The classes share no state.
 */
#pragma warning disable 1591

namespace Evvitor.Base.RegularExpressions
{
	using System;
	using System.Security.Permissions;
	using System.Text.RegularExpressions;

	public class ReplaceRunBlockGamutDashRegex : System.Text.RegularExpressions.Regex
	{
		/// <summary>
		/// IgnorePatternWhitespace drops the unbracketed space before the dash, so each repeat is
		/// an optional space, a dash and an optional space. With up to two leading spaces and three
		/// or more repeats filling the line, "- - -" and "---" match but "--" does not.
		/// </summary>
		private const string RegexPattern = @"^[ ]{0,2}([ ]? -[ ]?){3,}[ \t]*$";

		private const System.Text.RegularExpressions.RegexOptions RegexPatternOptions = System.Text.RegularExpressions.RegexOptions.IgnorePatternWhitespace | System.Text.RegularExpressions.RegexOptions.Multiline;
		
		public ReplaceRunBlockGamutDashRegex()
			: base(RegexPattern, RegexPatternOptions)
		{
		}
		
		/// <summary>
		/// The timeout bounds each match call; exceeding it throws RegexMatchTimeoutException.
		/// </summary>
		public ReplaceRunBlockGamutDashRegex(TimeSpan timeout)
			: base(RegexPattern, RegexPatternOptions, timeout)
		{
		}			
	}

	public class ReplaceRunBlockGamutUnderscoreRegex : System.Text.RegularExpressions.Regex
	{
		/// <summary>
		/// Same shape as the dash pattern with underscores, so "_ _ _" matches.
		/// </summary>
		private const string RegexPattern = @"^[ ]{0,2}([ ]? _[ ]?){3,}[ \t]*$";

		private const System.Text.RegularExpressions.RegexOptions RegexPatternOptions = System.Text.RegularExpressions.RegexOptions.IgnorePatternWhitespace | System.Text.RegularExpressions.RegexOptions.Multiline;
		
		public ReplaceRunBlockGamutUnderscoreRegex()
			: base(RegexPattern, RegexPatternOptions)
		{
		}
		
		public ReplaceRunBlockGamutUnderscoreRegex(TimeSpan timeout)
			: base(RegexPattern, RegexPatternOptions, timeout)
		{
		}			
	}

	public class ReplaceRunSpanGamutRegex : System.Text.RegularExpressions.Regex
	{
		/// <summary>
		/// Without the whitespace-ignoring option the spaces are literal: in "a  \nb" the two
		/// spaces and the newline match.
		/// </summary>
		private const string RegexPattern = " {2,}\n";

		private const System.Text.RegularExpressions.RegexOptions RegexPatternOptions = System.Text.RegularExpressions.RegexOptions.None;
		
		public ReplaceRunSpanGamutRegex()
			: base(RegexPattern, RegexPatternOptions)
		{
		}
		
		public ReplaceRunSpanGamutRegex(TimeSpan timeout)
			: base(RegexPattern, RegexPatternOptions, timeout)
		{
		}			
	}

	public class ReplaceSpaceExpressionRegex : System.Text.RegularExpressions.Regex
	{
		/// <summary>
		/// The C# escape yields [\s], so each match is one whitespace character.
		/// </summary>
		private const string RegexPattern = "[\\s]";

		private const System.Text.RegularExpressions.RegexOptions RegexPatternOptions = System.Text.RegularExpressions.RegexOptions.None;
		
		public ReplaceSpaceExpressionRegex()
			: base(RegexPattern, RegexPatternOptions)
		{
		}
		
		public ReplaceSpaceExpressionRegex(TimeSpan timeout)
			: base(RegexPattern, RegexPatternOptions, timeout)
		{
		}			
	}

	public class ReplaceSpacesAndTabsWithEmptyStringRegex : System.Text.RegularExpressions.Regex
	{
		/// <summary>
		/// Multiline makes ^ and $ bound each line, and + needs at least one space or tab, so an
		/// empty line is not matched.
		/// </summary>
		private const string RegexPattern = "^[ \t]+$";

		private const System.Text.RegularExpressions.RegexOptions RegexPatternOptions = System.Text.RegularExpressions.RegexOptions.Multiline;
		
		public ReplaceSpacesAndTabsWithEmptyStringRegex()
			: base(RegexPattern, RegexPatternOptions)
		{
		}
		
		public ReplaceSpacesAndTabsWithEmptyStringRegex(TimeSpan timeout)
			: base(RegexPattern, RegexPatternOptions, timeout)
		{
		}			
	}
}
#pragma warning restore 1591
