using System.Globalization;

namespace Evvitor.Base.Framework
{
	/// <summary>
	/// Localized description text.
	/// </summary>
	public interface IDescription
    {
        /// <summary>
        /// Gets the description.
        /// </summary>
        /// <param name="culture">The culture.</param>
        string GetDescription(CultureInfo culture);
    }
}
