using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Serialization;
using Evvitor.Base.Framework.FrameworkServices.Services;
using Evvitor.Base.Framework.FrameworkServices.Storage.ApplicationLayer;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Method;
using Evvitor.Base.Framework.Serialization;
using Evvitor.Base.Framework.Services;
using Evvitor.Base.Framework.Services.ContextService;
using Evvitor.Base.Framework.Storage;

namespace Evvitor.Base.Framework.FrameworkServices
{
    /// <summary>
    /// What the framework takes from its surroundings: the system event log, the cultures, region
    /// and time zone of the machine and request, the serializer for stored values, the configuration
    /// templates in the data folders, and properties that the hosting application supplies.
    /// </summary>
    public static class ExternalServices
    {
        /// <summary>
        /// The folders below the application base folder that hold the configuration templates.
        /// </summary>
        private static readonly string[] TemplateFolders = { "App_Data", "Data" };

        private static Func<string, string> _fallbackPropertyProvider;

        /// <summary>
        /// Serializes stored values: by the serializer attribute of their type, by their own
        /// serialization behaviour, a method as MXML, or else as XML.
        /// </summary>
        public static ISerializer Serializer { get; } = CreateSerializer();

        /// <summary>
        /// The event log of the application.
        /// </summary>
        public static IEventLog SystemEventLog { get; } = new SerilogEventLog();

        /// <summary>
        /// All specific cultures.
        /// </summary>
        public static IEnumerable<CultureInfo> GetAllCultures()
        {
            return CultureInfo.GetCultures(CultureTypes.SpecificCultures);
        }

        /// <summary>
        /// The data culture of the current request or thread.
        /// </summary>
        public static CultureInfo GetDataCulture()
        {
            return ServiceLocator.Current.GetService<ICultureService>()?.DataCulture ?? CultureInfo.CurrentCulture;
        }

        /// <summary>
        /// The default data culture of a storage: the one of its context, else the culture configured
        /// as default in the storage, else the current data culture.
        /// </summary>
        public static CultureInfo GetDefaultDataCulture(IStorage storage)
        {
            return (storage as ApplicationLayerStorage)?.Context?.DefaultDataCulture
                   ?? storage?.LoadDataCultures().Values.FirstOrDefault(c => c.IsDefault)?.Culture
                   ?? GetDataCulture();
        }

        public static RegionInfo GetDefaultRegion()
        {
            return RegionInfo.CurrentRegion;
        }

        public static TimeZoneInfo GetDefaultTimeZone()
        {
            return TimeZoneInfo.Local;
        }

        /// <summary>
        /// The configuration templates (*.sytx) in the data folders of the application; a template's
        /// name is its file name without extension.
        /// </summary>
        public static IEnumerable<EvvitorConfigurationTemplate> GetEvvitorConfigurationTemplates()
        {
            return TemplateFolders
                .Select(folder => Path.Combine(ApplicationPaths.AppBaseFolderPath, folder))
                .Where(Directory.Exists)
                .SelectMany(folder => Directory.EnumerateFiles(folder, "*.sytx"))
                .Select(file => new EvvitorConfigurationTemplate(Path.GetFileName(file)))
                .ToList();
        }

        /// <summary>
        /// A property that the hosting application supplies; null if there is none.
        /// </summary>
        public static string GetFallbackProperty(string propertyKey)
        {
            return _fallbackPropertyProvider?.Invoke(propertyKey);
        }

        /// <summary>
        /// The storage attribute of the given type that the storage of the current context registers.
        /// </summary>
        public static StorageAttribute GetStorageAttribute(string type)
        {
            return (ServiceLocator.Current.GetService<IContextService>()?.Current?.Storage?.BackingStorage as IStorageAttributeProvider)?.RegisterAttributes()?.FirstOrDefault(a => a.Name == type);
        }

        public static void SetFallbackPropertyProvider(Func<string, string> fallbackPropertyProvider)
        {
            _fallbackPropertyProvider = fallbackPropertyProvider;
        }

        private static ISerializer CreateSerializer()
        {
            var serializer = new AttributeBasedSerializer<DotNetFrameworkXmlSerializerAttribute>();
            serializer.RegisterSerializer(SerializationBehaviourSerializer.IsSerializable, new SerializationBehaviourSerializer());
            // A storage keeps its method (read back as IMethod) as MXML text.
            serializer.RegisterSerializer(type => typeof(IMethod).IsAssignableFrom(type), new MethodSerializer());
            return serializer;
        }
    }
}
