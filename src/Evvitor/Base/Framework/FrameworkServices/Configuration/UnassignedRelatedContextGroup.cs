using System.Globalization;
using static Evvitor.FrameworkServicesLocalizationUtility;
using Evvitor.Base.Framework.Storage;

namespace Evvitor.Base.Framework.FrameworkServices.Configuration
{
	/// <summary>
	/// Represents an unassigned-related group of an given stereotype.
	/// </summary>
	public class UnassignedRelatedContextGroup : IRelatedContextGroup
	{
		private readonly IStorage _storage;

		/// <summary>
		/// Initializes a new instance of the <see cref="UnassignedRelatedContextGroup"/>
		/// class using a storage object.
		/// </summary>
		/// <param name="storage">
		/// The <see cref="IStorage"/> object.
		/// </param>
		public UnassignedRelatedContextGroup(IStorage storage)
		{
			_storage = storage;
		}

		/// <summary>
		/// Gets the identifier of the group.
		/// </summary>
		public string Key => nameof(UnassignedRelatedContextGroup);

		/// <summary>
		/// Gets the text. If the text is available as a resource, the text key
		/// can be used to lookup the localized text with the
		/// <see cref="M:IResourceProvider.GetLocalizedString"/> method.
		/// This can be useful to manage the text in resource files in order to
		/// support multiple languages.
		/// </summary>
		public string TextKey => "UnassignedRelatedGroup";

		/// <summary>
		/// Gets the displayed name of an entity.
		/// </summary>
		/// <param name="culture">
		/// The user culture to adapt texts.
		/// </param>
		/// <returns>
		/// The displayed name of a entity.
		/// </returns>
		public string GetDisplayName(CultureInfo culture)
		{
			// The text key is looked up in the storage's resources, so the label follows the
			// caller's culture.
			return TextKey.AsLocalizable().GetLocalizedDisplayName(_storage, culture);
		}
	}
}
