/*
 * Holds a fixed key, title and optional thumbnail for one facet view filter choice, with the title
 * either passed in or looked up as the key's localized display name.
 */
namespace Evvitor.Base.Framework.FrameworkServices.Configuration.Rules
{
	public class FacetViewFilterCandidate
	{
		public FacetViewFilterCandidate(string key, string title, string thumbnail = null)
		{
			Key = key;
			Title = title;
			Thumbnail = thumbnail;
		}

		/// <summary>
		/// The key must also implement ILocalizedDisplayName, or the cast throws
		/// InvalidCastException.
		/// </summary>
		public FacetViewFilterCandidate(IKey<string> key, IStorage storage, string thumbnail = null)
		{
			Key = key.Key;
			// The title is resolved once here, so the stored text keeps the localization in effect
			// at construction.
			Title = FrameworkServicesLocalizationUtility.GetLocalizedDisplayName((ILocalizedDisplayName)key, storage);
			Thumbnail = thumbnail;
		}

		public string Key { get; }

		public string Thumbnail { get; }

		public string Title { get; }
	}
}
