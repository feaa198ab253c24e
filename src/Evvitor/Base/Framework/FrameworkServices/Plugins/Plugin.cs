using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using Evvitor.Base.Framework.Configuration;
using Evvitor.Base.Framework.FrameworkServices.BusinessObjects;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Services;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Services;

namespace Evvitor.Base.Framework.FrameworkServices.Plugins
{
	/// <summary>
	/// Describes a plugin.
	/// </summary>
	public sealed class Plugin : ILocalizedDisplayName
	{
		/// <summary>
		/// Describes one plugin type; the constructor creates a trial instance to read its
		/// capabilities and never throws for a faulty plugin, only logs it.
		/// </summary>
		private readonly LocalizedStrings _localizedDescriptions;
		private readonly LocalizedStrings _localizedDisplayNames;
		private readonly object _lockObject;
		private readonly Type _type;
		private IPlugin _instance;

		//authorized internal access only

		internal Plugin(string name, Type type, LocalizedStrings localizedDisplayNames, LocalizedStrings localizedDescriptions)
		{
			if (string.IsNullOrWhiteSpace(name))
				throw new ArgumentException("name");
			if (type == null)
				throw new ArgumentNullException("type");
			if (localizedDisplayNames == null)
				throw new ArgumentNullException("localizedDisplayNames");
			_lockObject = new object();
			_type = type;
			// Both string sets are copied; a missing description set becomes an empty one.
			_localizedDisplayNames = new LocalizedStrings(localizedDisplayNames);
			_localizedDescriptions = localizedDescriptions != null ? new LocalizedStrings(localizedDescriptions) : new LocalizedStrings();
			Name = name;
			try
			{
				// An unlicensed or failing plugin leaves _instance null, so IsAvailable is false.
				_instance = GetInstance();
				IsAvailable = _instance != null;
				var importPlugin = _instance as IImporter;
				if (importPlugin != null)
				{
					IsParallelImportSupported = importPlugin.IsParallelImportSupported;
					IsUpdateImportSupported = importPlugin.IsUpdateImportSupported;
				}
				var exportPlugin = _instance as IExporter;
				if (exportPlugin != null)
				{
					IsMultiStorageExportSupported = exportPlugin.IsMultiStorageExportSupported;
					IsParallelExportSupported = exportPlugin.IsParallelExportSupported;
				}
				var servicesPlugin = _instance as IServicesPlugin;
				if (servicesPlugin != null)
				{
					foreach (var service in servicesPlugin.Services.ToList())
					{
						if (service == null)
							continue;
						foreach (var @interface in service.GetType().GetInterfaces())
						{
							// Each service is registered under every interface it implements, so a
							// later plugin that registers the same interface can replace it.
							ServiceLocator.Current.RegisterInstance(@interface,service); 
						}
					}
					
				}

			}
			catch (Exception exception)
			{
				ExternalServices.SystemEventLog.LogEvent(GetType(), TraceEventType.Error, 0, "Error evaluating plugin: {0}", exception.Message);
			}
		}
		internal Plugin(string name, Type type, LocalizedStrings localizedDisplayNames, LocalizedStrings localizedDescriptions, bool isInternal) : this(name, type, localizedDisplayNames, localizedDescriptions)
		{
			IsInternal = isInternal;
		}

		/// <summary>
		/// Gets whether the plugin is available for use. This depends on whether the required unlocking code is present.
		/// </summary>
		public bool IsAvailable { get; }

		/// <summary>
		/// Gets whether the plugin supports bulk import (imports useful entities only).
		/// </summary>
		public bool IsBulkImporter => _type != null && typeof(IBulkImporter).IsAssignableFrom(_type);

		/// <summary>
		/// Gets whether the plugin is an exporter.
		/// </summary>
		public bool IsExporter => _type != null && typeof(IExporter).IsAssignableFrom(_type);

		/// <summary>
		/// Gets whether the plugin is an importer.
		/// </summary>
		public bool IsImporter => _type != null && typeof(IImporter).IsAssignableFrom(_type);

		/// <summary>
		/// Gets whether the plugin is an internal implementation.
		/// </summary>
		public bool IsInternal { get; }

		/// <summary>
		/// Gets whether the plugin support exporting multiple stores at once.
		/// </summary>
		public bool IsMultiStorageExportSupported { get; }

		/// <summary>
		/// Gets whether the plugin supports parallel exporting.
		/// </summary>
		public bool IsParallelExportSupported { get; }

		/// <summary>
		/// Gets whether the plugin supports parallel importing.
		/// </summary>
		public bool IsParallelImportSupported { get; }

		/// <summary>
		/// Gets whether the plugin is a services plugin.
		/// </summary>
		public bool IsServicesPlugin => _type != null && typeof(IServicesPlugin).IsAssignableFrom(_type);

		/// <summary>
		/// Gets whether the plugin supports stateless exporting.
		/// </summary>
		public bool IsStatelessExporter => _type != null && typeof(IStatelessExporter).IsAssignableFrom(_type);

		/// <summary>
		/// Gets whether the plugin supports stateless importing.
		/// </summary>
		public bool IsStatelessImporter => _type != null && typeof(IStatelessImporter).IsAssignableFrom(_type);

		/// <summary>
		/// Gets whether the plugin is a storage provider.
		/// </summary>
		public bool IsStorageProvider => _type != null && typeof(IStorageProvider).IsAssignableFrom(_type);

		/// <summary>
		/// Gets whether the plugin supports update importing.
		/// </summary>
		public bool IsUpdateImportSupported { get; }

		/// <summary>
		/// Gets whether the plugin is a web plugin.
		/// </summary>
		public bool IsWebPlugin => _type != null && typeof(IWebPlugin).IsAssignableFrom(_type);

		/// <summary>
		/// Gets the name of the plugin.
		/// </summary>
		public string Name { get; }

		/// <summary>
		/// Gets the text key of the plugin name.
		/// </summary>
		public string TextKey => string.Format("Plugin.{0}", Name);

		/// <summary>
		/// Gets a plugin instance. See documentation of each plugin interface for more details.
		/// </summary>
		/// <returns>The plugin instance.</returns>
		public IPlugin GetInstance()
		{
			try
			{
				// Stateless plugins reuse one shared instance; every other plugin type gets a new
				// instance on each call.
				if (typeof(IStatelessPlugin).IsAssignableFrom(_type))
				{
					// The null check sits outside the lock, so two threads can each create an
					// instance and the last one stored wins.
					if (_instance == null)
					{
						lock (_lockObject)
						{
							_instance = CreateInstance();
						}
					}
					return _instance;
				}
				return CreateInstance();
			}
			catch (Exception exception)
			{
				ExternalServices.SystemEventLog.LogEvent(GetType(), TraceEventType.Error, 0, "Error creating plugin instance: {0}", exception.Message);
				return null;
			}
		}
		/// <summary>
		/// Gets a localized description of the plugin.
		/// </summary>
		/// <param name="culture">The CultureInfo object of the locale.</param>
		/// <returns>The description for the specified locale.</returns>
		public string GetLocalizedDescription(CultureInfo culture)
		{
			return _localizedDescriptions.GetLocalizedString(culture);
		}

		/// <summary>
		/// Gets a localized display name of the plugin.
		/// </summary>
		/// <param name="culture">The CultureInfo object of the locale.</param>
		/// <returns>The display name for the specified locale.</returns>
		public string GetLocalizedDisplayName(CultureInfo culture)
		{
			return _localizedDisplayNames.GetLocalizedString(culture);
		}
		private IPlugin CreateInstance()
		{
			if (typeof(IPlugin).IsAssignableFrom(_type))
			{
				try
				{
					// Creation goes through the license manager, so a missing license throws
					// LicenseException, which is logged as information and turns into null.
					return LicenseManager.CreateWithContext(_type, new EvvitorLicenseContext()) as IPlugin;
				}
				catch (LicenseException exception)
				{
					ExternalServices.SystemEventLog.LogEvent(GetType(), TraceEventType.Information, 0, "Unlicensed plugin: {0}", exception.Message);
				}
			}
			return null;
		}
	}

}
