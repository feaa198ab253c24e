using System;
using System.Globalization;
using System.Linq;
using Evvitor.Base.Framework.FrameworkServices.Utilities;

namespace Evvitor.Base.Framework.FrameworkServices.Plugins
{
	/// <summary>
	/// Knows the plugins of the application (importers, exporters, storage providers, services and
	/// web plugins). A plugin type is registered once under the name of its
	/// <see cref="DiscoverablePluginAttribute"/>, with the texts of its
	/// <see cref="LocalizedDisplayNameAttribute"/>s.
	/// </summary>
	public sealed class PluginManager
	{
		private static readonly PluginManager _instance = new PluginManager();

		private PluginManager()
		{
		}

		/// <summary>
		/// Gets the registered plugins by their unique name.
		/// </summary>
		public PluginDictionary Plugins { get; } = new PluginDictionary();

		/// <summary>
		/// Gets the plugin manager of the application.
		/// </summary>
		public static PluginManager GetInstance()
		{
			return _instance;
		}

		/// <summary>
		/// Registers a plugin type; a plugin registered earlier under the same name is replaced.
		/// </summary>
		/// <param name="type">A type that carries a <see cref="DiscoverablePluginAttribute"/>.</param>
		/// <returns>The registered plugin.</returns>
		public static Plugin RegisterPlugin(Type type)
		{
			if (type == null)
				throw new ArgumentNullException(nameof(type));
			var discoverable = type.GetCustomAttributes(typeof(DiscoverablePluginAttribute), true).OfType<DiscoverablePluginAttribute>().FirstOrDefault();
			if (discoverable == null)
				throw new ArgumentException($"The type {type.FullName} is no discoverable plugin.", nameof(type));

			var displayNames = new LocalizedStrings();
			var descriptions = new LocalizedStrings();
			foreach (var localized in type.GetCustomAttributes(typeof(LocalizedDisplayNameAttribute), true).OfType<LocalizedDisplayNameAttribute>())
			{
				var culture = CultureInfo.GetCultureInfo(localized.Locale);
				displayNames[culture] = localized.DisplayName;
				if (localized.Description != null)
					descriptions[culture] = localized.Description;
			}

			var plugin = new Plugin(discoverable.UniquePluginName, type, displayNames, descriptions, discoverable.IsInternal);
			_instance.Plugins.AddOrUpdate(plugin.Name, plugin, (name, replaced) => plugin);
			return plugin;
		}

		/// <summary>
		/// Gets the names of the available (licensed) importers, exporters and storage providers.
		/// </summary>
		public void GetPluginNames(out string[] importerNames, out string[] exporterNames, out string[] storageProviderNames)
		{
			var available = Plugins.Values.Where(p => p.IsAvailable).OrderBy(p => p.Name).ToList();
			importerNames = available.Where(p => p.IsImporter).Select(p => p.Name).ToArray();
			exporterNames = available.Where(p => p.IsExporter).Select(p => p.Name).ToArray();
			storageProviderNames = available.Where(p => p.IsStorageProvider).Select(p => p.Name).ToArray();
		}
	}
}
