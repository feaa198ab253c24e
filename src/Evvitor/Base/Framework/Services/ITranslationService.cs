/*
 * Translates text from one culture to another and lists the cultures it offers for translation.
 */
using System.Collections.Generic;
using System.Globalization;

namespace Evvitor.Base.Framework.Services
{
	public interface ITranslationService : IService
	{
		string Translate(string text, CultureInfo from, CultureInfo to);

		IEnumerable<CultureInfo> GetLanguagesForTranslation();
	}
}
