using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using Evvitor;
using Evvitor.Base.Framework;
using Evvitor.Base.Framework.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Plugins;
using Evvitor.Base.Framework.FrameworkServices.Services;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Serialization.BasicXml;
using Evvitor.Base.Framework.Services.ContextService;
using Evvitor.Base.Framework.Utilities;
using Evvitor.Plugin.MemoryStorage;
using Evvitor.Plugin.XmlSerialization;
using Xunit;

namespace Evvitor.Tests
{
    // BasicXml (002): the data the XML exporter writes, read back by the XmlImporter plugin through a stylesheet.
    public class XmlSerializationTests : IDisposable
    {
        private const string Stylesheet =
            "<xsl:stylesheet version=\"1.0\" xmlns:xsl=\"http://www.w3.org/1999/XSL/Transform\">" +
            "<xsl:template match=\"@*|node()\"><xsl:copy><xsl:apply-templates select=\"@*|node()\"/></xsl:copy></xsl:template>" +
            "<xsl:template match=\"Entity/@type[.='OT_FUNC']\"><xsl:attribute name=\"type\">OT_EVT</xsl:attribute></xsl:template>" +
            "</xsl:stylesheet>";

        private readonly string _folder = Path.Combine(Path.GetTempPath(), "basicxml-tests-" + Guid.NewGuid().ToString("N"));

        public XmlSerializationTests()
        {
            Directory.CreateDirectory(_folder);
            PluginManager.RegisterPlugin(typeof(MemoryStorageProvider));
            PluginManager.RegisterPlugin(typeof(XmlImporter));
        }

        public void Dispose()
        {
            try { Directory.Delete(_folder, true); } catch (IOException) { }
        }

        [Fact]
        public void ExportedXml_ImportedThroughStylesheet_GivesTransformedEntities()
        {
            var source = PluginExtensions.LoadStorage("MemoryStorageProvider", $"temporary=true;identity={Guid.NewGuid()}");
            var order = source.CreateTransientItem(ItemKind.OBJ);
            order.Type = "OT_FUNC";
            order.OriginKey = "order";
            var invoice = source.CreateTransientItem(ItemKind.OBJ);
            invoice.Type = "OT_INFO";
            invoice.OriginKey = "invoice";
            source.StoreWithDependencies(new IStorable[] { order, invoice });

            var xml = Path.Combine(_folder, "export.xml");
            using (var stream = File.Create(xml))
            {
                DataUtility.CreateInstance(new IEntity[] { order, invoice }, expandSelection: false).Serialize(stream);
            }
            var xslt = Path.Combine(_folder, "rename.xslt");
            File.WriteAllText(xslt, Stylesheet);

            var target = PluginExtensions.LoadStorage("MemoryStorageProvider", $"temporary=true;identity={Guid.NewGuid()}");
            StorageConfiguration.Configure(target);
            using (ThreadManager.CreateCurrentThreadContext())
            using (var context = new FixedContext(target))
            {
                ServiceLocator.Current.RegisterInstance<IContextService>(new FixedContextService(context, () => Role.Administrator));
                var importer = (IImporter)PluginManager.GetInstance().Plugins["XmlImporter"].GetInstance();
                var builder = new SettingsBuilder();
                builder.FromXml(importer.GetDefaultSettings());
                var settings = builder.ToSettingCollection();
                settings.GetSetting("InputFilePath").Value = xml;
                settings.GetSetting("TransformationFilePath").Value = xslt;
                builder.FromSettingCollection(settings);

                var user = context.Storage.CreateTransientUser("tester");
                context.Storage.StoreWithDependencies(user);
                var token = new ContextToken(context, Role.Administrator, user, null, null);

                Assert.True(importer.Import(token, builder.ToXml(importer.GetPluginName()), context.Storage, new PluginOptions(new NullEventLog(), null)));
                Assert.Equal("OT_EVT", context.Storage.LoadByOriginKey<IItem>("order").Type);
                Assert.Equal("OT_INFO", context.Storage.LoadByOriginKey<IItem>("invoice").Type);
            }
        }

        private sealed class NullEventLog : IEventLog
        {
            public void LogEvent(object eventSource, TraceEventType eventType, int eventId, string messageTemplate, params object[] propertyValues)
            {
            }

            public void LogEvent(object eventSource, TraceEventType eventType, int eventId, Exception exception, string messageTemplate, params object[] propertyValues)
            {
            }
        }
    }
}
