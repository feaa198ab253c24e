/*
 * Reads named settings as strings, with or without a culture; the fallback parameter defaults to
 * null.
 */
using System.Globalization;

namespace Evvitor.Base.Framework.Services
{
	public interface ISettingsService : IService
	{
		string GetValue(string name, CultureInfo culture, string fallback = null);
		string GetValue(string name, string fallback = null);
	}
}
