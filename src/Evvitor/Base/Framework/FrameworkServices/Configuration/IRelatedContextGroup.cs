using System.Globalization;

namespace Evvitor.Base.Framework.FrameworkServices.Configuration
{
	/// <summary>
	/// A group of related proxies in a related context, e.g. all proxies of one entity type or one
	/// stereotype.
	/// </summary>
	public interface IRelatedContextGroup
	{
		/// <summary>
		/// Gets the identifier of the group.
		/// </summary>
		string Key { get; }

		/// <summary>
		/// Gets the localization key of the group's name.
		/// </summary>
		string TextKey { get; }

		/// <summary>
		/// Gets the displayed name of the group in the given culture.
		/// </summary>
		string GetDisplayName(CultureInfo culture);
	}
}
