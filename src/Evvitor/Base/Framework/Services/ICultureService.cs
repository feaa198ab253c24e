using System;
using System.Collections.ObjectModel;
using System.Globalization;
using Evvitor.Base.Framework.Services.ContextService;

namespace Evvitor.Base.Framework.Services
{
	/// <summary>
	/// Tracks the data culture used for stored values separately from the UI culture used for
	/// display text. DataCultureChanging is raised before DataCultureChanged, so handlers of the
	/// first still see the old culture. AvailableDataCultures is keyed by culture name, the same
	/// string SetDataCulture(string) accepts. UpdateAvailableDataCultures may change DataCulture,
	/// so callers should expect both change events along with AvailableDataCulturesChanged.
	/// </summary>
	public interface ICultureService
	{
		/// <summary>
		/// Occurs when the list of available data <see cref="CultureInfo"/>s changed.
		/// </summary>
		event EventHandler AvailableDataCulturesChanged;

		/// <summary>
		/// Occurs when the data <see cref="CultureInfo"/> changed.
		/// </summary>
		event EventHandler<CultureChangedEventArgs> DataCultureChanged;

		/// <summary>
		/// Occurs when the data <see cref="CultureInfo"/> is trying to change.
		/// </summary>
		event EventHandler<CultureChangedEventArgs> DataCultureChanging;

		/// <summary>
		/// Gets the dictionary of available data <see cref="CultureInfo"/>s.
		/// </summary>
		ReadOnlyDictionary<string, CultureInfo> AvailableDataCultures { get; }

		/// <summary>
		/// Gets the data <see cref="CultureInfo"/>.
		/// </summary>
		CultureInfo DataCulture { get; }

		/// <summary>
		/// Gets the user interface <see cref="CultureInfo"/>.
		/// </summary>
		CultureInfo UICulture { get; }

		/// <summary>
		/// Set the data <see cref="CultureInfo"/> over a cultureName passed as string
		/// </summary>
		/// <param name="cultureName">the name of the culture to use</param>
		void SetDataCulture(string cultureName);

		/// <summary>
		/// Set new data <see cref="CultureInfo"/>
		/// </summary>
		/// <param name="culture">new data <see cref="CultureInfo"/></param>
		void SetDataCulture(CultureInfo culture);

		/// <summary>
		/// Updates the list of available data <see cref="CultureInfo"/>s.
		/// If the UI <see cref="CultureInfo"/> is available, it will be set to the data culture.
		/// The first available culture for the dynamic tenant member attribute group <see cref="MemberAttribute.EditCulture" /> will be the new data culture.
		/// </summary>
		/// <param name="context">The context to use.</param>
		void UpdateAvailableDataCultures(IContext context);
	}
}
