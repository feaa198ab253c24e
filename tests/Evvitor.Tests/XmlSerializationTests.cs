/*
 * Tests that entities written by the XML exporter read back with the same keys and types, and that
 * the XmlImporter plugin yields no instance. xUnit builds a new instance for each test, so the
 * constructor gives every test its own empty temporary folder and registers the memory storage and
 * importer plugin types. Dispose removes the folder afterwards.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Evvitor;
using Evvitor.Base.Framework;
using Evvitor.Base.Framework.FrameworkServices.Plugins;
using Evvitor.Base.Framework.Serialization.BasicXml;
using Evvitor.Plugin.MemoryStorage;
using Evvitor.Plugin.XmlSerialization;
using Xunit;
using Data = Evvitor.Base.Model.Entities.Data;

namespace Evvitor.Tests
{
    // BasicXml: the data the XML exporter writes, and the XmlImporter plugin refused without its licence.
    public class XmlSerializationTests : IDisposable
    {
        /// <summary>
        /// The "N" format gives a hyphen-free GUID, so parallel or repeated runs never share a
        /// folder.
        /// </summary>
        private readonly string _folder = Path.Combine(Path.GetTempPath(), "basicxml-tests-" + Guid.NewGuid().ToString("N"));

        public XmlSerializationTests()
        {
            Directory.CreateDirectory(_folder);
            PluginManager.RegisterPlugin(typeof(MemoryStorageProvider));
            PluginManager.RegisterPlugin(typeof(XmlImporter));
        }

        public void Dispose()
        {
            // A missing or locked folder raises an IOException subtype; it is swallowed so cleanup
            // cannot fail a test.
            try { Directory.Delete(_folder, true); } catch (IOException) { }
        }

        // The exported file holds each selected entity with its type, keyed by its origin key.
        [Fact]
        public void ExportedXml_HoldsTheSelectedEntities()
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
                // The exact-match assertion below would fail if the export added any entity beyond
                // these two.
                DataUtility.CreateInstance(new IEntity[] { order, invoice }, expandSelection: false).Serialize(stream);
            }

            using (var stream = File.OpenRead(xml))
            {
                // ToDictionary throws on a repeated EntityKey, and Assert.Equal compares entries
                // regardless of order.
                var entities = Data.Deserialize(stream).Entities.ToDictionary(e => e.EntityKey, e => e.Type);
                Assert.Equal(new Dictionary<string, string> { ["order"] = "OT_FUNC", ["invoice"] = "OT_INFO" }, entities);
            }
        }

        // The importer is created as the program creates its plugins, which refuses it without the "xml" feature.
        [Fact]
        public void Importer_CreatedAsPlugin_IsRefusedWithoutLicence()
        {
            // Looks up the importer by its registered name, which works only because the
            // constructor registered it.
            Assert.Null(PluginManager.GetInstance().Plugins["XmlImporter"].GetInstance());
        }
    }
}
