using System.Collections.Generic;
using System.Globalization;

namespace Evvitor.Base.Framework.Services
{
	/// <summary>
	/// Defines a service with spell checking and hyphenating functions.
	/// </summary>
	public interface ISpellCheckService
	{
		/// <summary>
		/// culture defaults to null, leaving the language choice to the implementation.
		/// </summary>
		HyphenateResult Hyphenate(string word, CultureInfo culture = null);
		HyphenateResult HyphenateParagraph(string paragraph, CultureInfo culture = null);
		/// <summary>
		/// The bool gives the check result; suggestions are returned through the out parameter.
		/// </summary>
		bool SpellCheck(string word, out IEnumerable<string> suggestions, CultureInfo culture = null);
	}
}
