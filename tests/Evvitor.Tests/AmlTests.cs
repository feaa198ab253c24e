using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using DorlaNia.Common.AmlSerialization;
using Evvitor;
using Evvitor.Base.Framework;
using Evvitor.Base.Framework.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Plugins;
using Evvitor.Base.Framework.FrameworkServices.Services;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Services.ContextService;
using Evvitor.Base.Framework.Utilities;
using Evvitor.Plugin.AmlSerialization;
using Evvitor.Plugin.MemoryStorage;
using Xunit;

namespace Evvitor.Tests
{
    // AML import (012) and its converter operations (013). The engine and the conversion are tested below the licence
    // check (the importers' constructors that take their creator's licence); created the program's way they are refused.
    public class AmlTests : IDisposable
    {
        private const string FuncKey = "0c1b6a55-6f34-4a0e-9f5e-1d0f5d7c2a01";
        private const string EventKey = "0c1b6a55-6f34-4a0e-9f5e-1d0f5d7c2a02";
        private const string ModelKey = "0c1b6a55-6f34-4a0e-9f5e-1d0f5d7c2a03";

        // Two objects, one connection between them, and a model showing both with the connection.
        private const string Aml =
            "<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n<!DOCTYPE AML SYSTEM \"ARIS-Export.dtd\">\n<AML>" +
            "<Header-Info ArisExeVersion=\"100\"/><Language LocaleId=\"1033\"><LanguageName>English</LanguageName></Language>" +
            "<Group Group.ID=\"Group.Root\">" +
            "<ObjDef ObjDef.ID=\"ObjDef.F\" TypeNum=\"OT_FUNC\" SymbolNum=\"ST_FUNC\"><GUID>" + FuncKey + "</GUID>" +
            "<CxnDef CxnDef.ID=\"CxnDef.1\" CxnDef.Type=\"CT_CRT_1\" ToObjDef.IdRef=\"ObjDef.E\"/></ObjDef>" +
            "<ObjDef ObjDef.ID=\"ObjDef.E\" TypeNum=\"OT_EVT\" SymbolNum=\"ST_EV\"><GUID>" + EventKey + "</GUID></ObjDef>" +
            "<Model Model.ID=\"Model.1\" Model.Type=\"MT_EEPC\"><GUID>" + ModelKey + "</GUID>" +
            "<ObjOcc ObjOcc.ID=\"ObjOcc.F\" ObjDef.IdRef=\"ObjDef.F\" SymbolNum=\"ST_FUNC\"><Position Pos.X=\"100\" Pos.Y=\"100\"/><Size Size.dX=\"200\" Size.dY=\"100\"/>" +
            "<CxnOcc CxnOcc.ID=\"CxnOcc.1\" CxnDef.IdRef=\"CxnDef.1\" ToObjOcc.IdRef=\"ObjOcc.E\"><Position Pos.X=\"200\" Pos.Y=\"200\"/><Position Pos.X=\"200\" Pos.Y=\"300\"/></CxnOcc></ObjOcc>" +
            "<ObjOcc ObjOcc.ID=\"ObjOcc.E\" ObjDef.IdRef=\"ObjDef.E\" SymbolNum=\"ST_EV\"><Position Pos.X=\"100\" Pos.Y=\"300\"/><Size Size.dX=\"200\" Size.dY=\"100\"/></ObjOcc>" +
            "</Model></Group></AML>";

        // One 013 operation on the imported functions (a converter keys its entries by their Id).
        private const string Configuration =
            "<Converter xmlns=\"http://schemas.vendor.example/configuration/v3\"><SelectItem Id=\"functions\" Type=\"OT_FUNC\">" +
            "<AmlEntityOperation Id=\"origin\"><Settings Implementation=\"SetOriginApp\"><Setting key=\"Value\" value=\"AML-TEST\"/></Settings></AmlEntityOperation>" +
            "</SelectItem></Converter>";

        private readonly string _folder = Path.Combine(Path.GetTempPath(), "aml-tests-" + Guid.NewGuid().ToString("N"));

        public AmlTests()
        {
            Directory.CreateDirectory(_folder);
            PluginManager.RegisterPlugin(typeof(MemoryStorageProvider));
            PluginManager.RegisterPlugin(typeof(AmlConvertingImporter));
            PluginManager.RegisterPlugin(typeof(AmlImporter));
        }

        public void Dispose()
        {
            try { Directory.Delete(_folder, true); } catch (IOException) { }
        }

        [Fact]
        public void AmlFile_ReadIntoFileStorage_GivesItemsDiagramAndShapes()
        {
            var storage = PluginExtensions.CreateFileStorage(Path.Combine(_folder, "aml.symx"), noBackup: true);
            StorageConfiguration.Configure(storage);
            using (ThreadManager.CreateCurrentThreadContext())
            using (var context = new FixedContext(storage))
            {
                Assert.True(Import(context, new AmlImporter((License)null), AmlUtility.CreateImporterSettings(Write("model.aml", Aml))));

                Assert.Equal("OT_FUNC", storage.LoadByOriginKey<IItem>(FuncKey).Type);
                Assert.Equal("OT_EVT", storage.LoadByOriginKey<IItem>(EventKey).Type);
                var diagram = storage.LoadByOriginKey<IDiagram>(ModelKey);
                Assert.Equal("MT_EEPC", diagram.Type);
                var shapes = storage.GetAllEntities().OfType<IShape>().Where(s => s.Diagram?.OriginKey == ModelKey).ToList();
                Assert.Equal(3, shapes.Count);
                Assert.Contains(shapes, s => s.Item?.OriginKey == FuncKey);
                Assert.Contains(shapes, s => s.Item?.OriginKey == EventKey);
            }
        }

        [Fact]
        public void AmlFile_OfUnsupportedVersion_FailsTheImport()
        {
            var storage = PluginExtensions.CreateFileStorage(Path.Combine(_folder, "old.symx"), noBackup: true);
            StorageConfiguration.Configure(storage);
            using (ThreadManager.CreateCurrentThreadContext())
            using (var context = new FixedContext(storage))
            {
                var settings = AmlUtility.CreateImporterSettings(Write("old.aml", Aml.Replace("ArisExeVersion=\"100\"", "ArisExeVersion=\"50\"")));
                Assert.Throws<AmlImporterException>(() => Import(context, new AmlImporter((License)null), settings));
            }
        }

        [Fact]
        public void ConvertingImport_RunsTheConverterConfigurationBeforeCopying()
        {
            var storage = PluginExtensions.CreateFileStorage(Path.Combine(_folder, "converted.symx"), noBackup: true);
            StorageConfiguration.Configure(storage);
            using (ThreadManager.CreateCurrentThreadContext())
            using (var context = new FixedContext(storage))
            {
                var importer = new AmlConvertingImporter((License)null);
                var builder = new SettingsBuilder();
                builder.FromXml(importer.GetDefaultSettings());
                var settings = builder.ToSettingCollection();
                settings.GetSetting("ImportFilePath").Value = SettingType.EncodeFilePaths(new[] { Write("model.aml", Aml) });
                settings.GetSetting("ConverterConfigFilePath").Value = SettingType.EncodeFilePaths(new[] { Write("converter.xml", Configuration) });
                builder.FromSettingCollection(settings);

                Assert.True(Import(context, importer, builder.ToXml(importer.GetPluginName())));
                Assert.Equal("AML-TEST", storage.LoadByOriginKey<IItem>(FuncKey).OriginApp);
                Assert.Equal("ARIS", storage.LoadByOriginKey<IItem>(EventKey).OriginApp);
            }
        }

        [Fact]
        public void Importers_CreatedAsPlugins_AreRefusedWithoutLicence()
        {
            Assert.Null(PluginManager.GetInstance().Plugins["AmlImporter"].GetInstance());
            Assert.Null(PluginManager.GetInstance().Plugins["AmlConvertingImporter"].GetInstance());
        }

        private string Write(string name, string content)
        {
            var path = Path.Combine(_folder, name);
            File.WriteAllText(path, content);
            return path;
        }

        // As the plugin behaviour runs an importer: begun on the context, whose thread then runs against that context.
        private static bool Import(FixedContext context, IImporter importer, string settings)
        {
            return context.EndImport(importer, context.BeginImport(Token(context), importer, null, settings, Options(), null, null));
        }

        private static ContextToken Token(FixedContext context)
        {
            var user = context.Storage.CreateTransientUser("tester");
            context.Storage.StoreWithDependencies(user);
            // As the program's background operations do: the import runs under a context service for its context.
            ServiceLocator.Current.RegisterInstance<IContextService>(new FixedContextService(context, () => Role.Administrator));
            return new ContextToken(context, Role.Administrator, user, null, null);
        }

        private static PluginOptions Options() => new PluginOptions(new NullEventLog(), null);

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
