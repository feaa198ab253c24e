using System;

namespace Evvitor.Base.Framework.FrameworkServices.Plugins
{
	/// <summary>
	/// Marks types with an attached localized display name.
	/// </summary>
	[Serializable, AttributeUsage(AttributeTargets.Class, AllowMultiple = true, Inherited = true)]
	public sealed class LocalizedDisplayNameAttribute : Attribute
	{
		/// <summary>
		/// One attribute per locale; AllowMultiple lets a class carry a name for each language.
		/// </summary>
		private readonly string _locale;

		/// <summary>
		/// Initializes a new LocalizedDisplayNameAttribute instance with the specified locale key and display name.
		/// </summary>
		/// <param name="locale">The locale key.</param>
		/// <param name="displayName">The display name.</param>
		public LocalizedDisplayNameAttribute(string locale, string displayName)
		{
			_locale = locale;
			DisplayName = displayName;
		}

		/// <summary>
		/// Initializes a new LocalizedDisplayNameAttribute instance with the specified locale key, display name, and description.
		/// </summary>
		/// <param name="locale">The locale key.</param>
		/// <param name="displayName">The display name.</param>
		/// <param name="description">The description.</param>
		public LocalizedDisplayNameAttribute(string locale, string displayName, string description)
		: this(locale, displayName)
		{
			// A description is optional; with the two-argument constructor it stays null.
			Description = description;
		}

		/// <summary>
		/// Gets the optional description.
		/// </summary>
		public string Description { get; }

		/// <summary>
		/// Gets the display name.
		/// </summary>
		public string DisplayName { get; }

		/// <summary>
		/// Gets the locale key.
		/// </summary>
		public string Locale => _locale;
	}
}
