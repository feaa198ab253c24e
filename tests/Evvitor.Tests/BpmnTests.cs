/*
 * Tests the BPMN side in two ways: first by reading an inline BPMN document through the same XML
 * model the converter uses and checking the reader's type codes, then by a round trip through
 * plugins. For the round trip, a memory storage is built with a small process method and rule set,
 * and a four-node order diagram is stored in it. BpmlExporter writes that diagram to a .bpmn file
 * in a fresh temporary folder, and BpmnImporter reads the file into a second new storage. Failing
 * imports are judged by a recording event log and by the storage's change events. Each storage
 * gets a new identity, but plugin registrations and service locator entries are process-wide.
 */
using System;
using System.Collections.Generic;
using TraceEventType = System.Diagnostics.TraceEventType;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Serialization;
using Evvitor.Base.Framework;
using Evvitor.Base.Framework.Configuration;
using Evvitor.Base.Framework.FrameworkServices;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.LayoutConfiguration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Localization;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Method;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Services;
using Evvitor.Base.Framework.FrameworkServices.Plugins;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Method;
using Evvitor.Base.Framework.Serialization;
using Evvitor.Base.Framework.Services;
using Evvitor.Base.Framework.Services.ContextService;
using Evvitor.Base.Framework.Utilities;
using Evvitor.Base.Serialization.Bpml.Bpmn20;
using Evvitor.Base.Serialization.Bpml.Reader;
using Evvitor.Plugin.BpmlSerialization;
using Evvitor.Plugin.BpmnSerialization;
using Evvitor.Plugin.MemoryStorage;
using Evvitor.Web.PluginManagement;
using Xunit;
using MethodDefinition = Evvitor.Base.Framework.FrameworkServices.Configuration.Method.Method;

namespace Evvitor.Tests
{
    public class BpmnTests
    {
        /// <summary>
        /// One process whose lane holds the start event and the task, plus a sequential
        /// multi-instance user task, a timer boundary event on it with cancelActivity false,
        /// exclusive and parallel gateways and three sequence flows; the parallel gateway is left
        /// unconnected. Other tests edit this exact text (dropping cancelActivity, dropping the
        /// collaboration), so changing it can silently turn those edits into no-ops.
        /// </summary>
        private const string OrderProcess = @"<?xml version=""1.0"" encoding=""utf-8""?>
<definitions xmlns=""http://www.omg.org/spec/BPMN/20100524/MODEL"" xmlns:bpmndi=""http://www.omg.org/spec/BPMN/20100524/DI"" targetNamespace="""">
  <collaboration id=""Collaboration_1"" name=""Orders""><participant id=""Partcipant_1"" name=""Shop"" processRef=""Process_1"" /></collaboration>
  <process id=""Process_1"" name=""Order"">
    <laneSet id=""LaneSet_1""><lane id=""Lane_1"" name=""Clerk""><flowNodeRef>StartEvent_1</flowNodeRef><flowNodeRef>UserTask_1</flowNodeRef></lane></laneSet>
    <startEvent id=""StartEvent_1"" name=""Order received""><outgoing>SequenceFlow_1</outgoing><messageEventDefinition /></startEvent>
    <userTask id=""UserTask_1"" name=""Check order""><multiInstanceLoopCharacteristics isSequential=""true"" /></userTask>
    <exclusiveGateway id=""ExclusiveGateway_1"" name=""Complete?"" />
    <parallelGateway id=""ParallelGateway_1"" />
    <boundaryEvent id=""BoundaryEvent_1"" attachedToRef=""UserTask_1"" cancelActivity=""false""><timerEventDefinition /></boundaryEvent>
    <endEvent id=""EndEvent_1"" name=""Order done"" />
    <sequenceFlow id=""SequenceFlow_1"" sourceRef=""StartEvent_1"" targetRef=""UserTask_1"" />
    <sequenceFlow id=""SequenceFlow_2"" sourceRef=""UserTask_1"" targetRef=""ExclusiveGateway_1"" />
    <sequenceFlow id=""SequenceFlow_3"" name=""yes"" sourceRef=""ExclusiveGateway_1"" targetRef=""EndEvent_1"" />
  </process>
  <bpmndi:BPMNDiagram id=""Diagram_1"" />
</definitions>";

        /// <summary>
        /// XmlSerializer throws on XML it cannot read, which the malformed-file test relies on to
        /// get the converter's own error.
        /// </summary>
        private static Definitions Read(string bpmn)
        {
            // The same deserialization that BpmnConverter.ConvertBPMN runs on its stream.
            return (Definitions)new XmlSerializer(typeof(Definitions)).Deserialize(new StringReader(bpmn));
        }

        // A BPMN file gives its pool, lanes, tasks, events, gateways and flows, and the reader's type codes for them.
        [Fact]
        public void BpmnFile_GivesItsTasksEventsGatewaysAndFlows()
        {
            var definitions = Read(OrderProcess);
            var process = definitions.Items.OfType<Process>().Single();
            var items = process.Items;

            // The collaboration's participant must point at the process, and the imported-import
            // test removes exactly this link to make the converter fail.
            Assert.Equal("Process_1", definitions.Items.OfType<Collaboration>().Single().participant.Single().processRef.Name);
            Assert.Equal(new[] { "StartEvent_1", "UserTask_1" }, process.laneSet.Single().lane.Single().flowNodeRef);
            Assert.Equal("AVTX_FUNC_TYPE_USER", items.OfType<UserTask>().Single().ToFuncType());
            // isSequential="true" on the multi-instance loop is what selects the sequential marker
            // rather than a parallel one.
            Assert.Equal("AVTX_FUNC_MARKER_SEQ_MI", items.OfType<UserTask>().Single().ToFuncMarker());
            Assert.Equal("AVTX_EV_TYPE_MESSAGE", items.OfType<StartEvent>().Single().ToEventType());
            // The same start event with the argument true gives the interrupting sub trigger in
            // the defaults test, so the flag alone decides between these two codes here.
            Assert.Equal("AVTX_EV_TRIGGER_STD", items.OfType<StartEvent>().Single().ToStartEventTrigger(false));
            Assert.Equal("AVTX_EV_TYPE_NONE", items.OfType<EndEvent>().Single().ToEventType());
            // cancelActivity="false" is what makes this boundary event non-interrupting; removing
            // it gives the interrupting code.
            Assert.Equal("AVTX_EV_TRIGGER_NON_INT_BOUNDARY", items.OfType<BoundaryEvent>().Single().ToIntermediateEventTrigger());
            Assert.Equal("UserTask_1", items.OfType<BoundaryEvent>().Single().attachedToRef.Name);
            Assert.Equal("AVTX_RULE_TYPE_XOR", items.OfType<ExclusiveGateway>().Single().ToRuleType());
            Assert.Equal("AVTX_RULE_TYPE_AND", items.OfType<ParallelGateway>().Single().ToRuleType());
            // Flows are compared as "source>target" pairs in document order, so reordering the
            // sequenceFlow elements breaks this.
            Assert.Equal(new[] { "StartEvent_1>UserTask_1", "UserTask_1>ExclusiveGateway_1", "ExclusiveGateway_1>EndEvent_1" },
                items.OfType<SequenceFlow>().Select(f => f.sourceRef + ">" + f.targetRef));
        }

        // BPMN defaults left out of a file: a start event interrupts, a boundary event cancels its activity.
        [Fact]
        public void BpmnFile_OmittedFlagsTakeTheBpmnDefaults()
        {
            // If the attribute text ever stops matching exactly, Replace changes nothing and only
            // the boundary assertion below fails.
            var items = Read(OrderProcess.Replace(@" cancelActivity=""false""", "")).Items.OfType<Process>().Single().Items;

            Assert.Equal("AVTX_EV_TRIGGER_INT_SUB", items.OfType<StartEvent>().Single().ToStartEventTrigger(true));
            Assert.Equal("AVTX_EV_TRIGGER_INT_BOUNDARY", items.OfType<BoundaryEvent>().Single().ToIntermediateEventTrigger());
        }

        // The method of the test storages: a process diagram with start and end events, tasks, XOR gateways and
        // the control flow between them.
        private const string METHOD = @"<MXML xmlns=""http://schemas.minofen.example/configuration/v3"">
  <AttributeTypes><AttributeType Key=""AT_NAME"" DataType=""SingleLineText"" /><AttributeType Key=""AT_STATE_1"" DataType=""SingleLineText"" /></AttributeTypes>
  <DiagramTypes><DiagramType Key=""MTX_SUB_PROCESS"" /></DiagramTypes>
  <ItemTypes>
    <ItemType Key=""OTX_EV_START"" Kind=""OBJ""><AttributeTypes><AttributeType Key=""AT_NAME"" Kind=""Name"" /></AttributeTypes><DiagramMapping DiagramKey=""MTX_SUB_PROCESS""><Shape Key=""STX_EV_START"" IsStructureBuilding=""true"" /></DiagramMapping></ItemType>
    <ItemType Key=""OT_FUNC"" Kind=""OBJ""><AttributeTypes><AttributeType Key=""AT_NAME"" Kind=""Name"" /></AttributeTypes><DiagramMapping DiagramKey=""MTX_SUB_PROCESS""><Shape Key=""ST_FUNC"" IsStructureBuilding=""true"" /></DiagramMapping></ItemType>
    <ItemType Key=""OTX_RULE_XOR"" Kind=""OBJ""><AttributeTypes><AttributeType Key=""AT_NAME"" Kind=""Name"" /></AttributeTypes><DiagramMapping DiagramKey=""MTX_SUB_PROCESS""><Shape Key=""STX_RULE_XOR"" IsStructureBuilding=""true"" /></DiagramMapping></ItemType>
    <ItemType Key=""OTX_EV_END"" Kind=""OBJ""><AttributeTypes><AttributeType Key=""AT_NAME"" Kind=""Name"" /></AttributeTypes><DiagramMapping DiagramKey=""MTX_SUB_PROCESS""><Shape Key=""STX_EV_END"" IsStructureBuilding=""true"" /></DiagramMapping></ItemType>
    <ItemType Key=""CT_ACTIV_1"" Kind=""CXN"">
      <DiagramMapping DiagramKey=""MTX_SUB_PROCESS""><Shape Key=""ETX_FLOW"" /></DiagramMapping>
      <Connections>
        <Connection Source=""OTX_EV_START"" Target=""OT_FUNC"" /><Connection Source=""OT_FUNC"" Target=""OTX_RULE_XOR"" />
        <Connection Source=""OTX_RULE_XOR"" Target=""OTX_EV_END"" /><Connection Source=""OT_FUNC"" Target=""OTX_EV_END"" />
      </Connections>
    </ItemType>
  </ItemTypes>
  <ShapeTypes>
    <ShapeType Key=""STX_EV_START"" /><ShapeType Key=""ST_FUNC"" /><ShapeType Key=""STX_RULE_XOR"" /><ShapeType Key=""STX_EV_END"" /><ShapeType Key=""ETX_FLOW"" />
  </ShapeTypes>
</MXML>";

        // Imported processes become diagrams of the process facet's unassigned tree.
        private const string RULE_SET = @"<RuleSet xmlns=""http://schemas.vendor.example/configuration/v3"">
  <FacetTypes>
    <FacetType Name=""Processes"" DefaultView=""UnassignedTree"">
      <FacetViews><FacetView Key=""UnassignedTree"" Type=""Grid""><DataSource Implementation=""UnassignedDataSource"" /></FacetView></FacetViews>
      <ElementTypes>
        <ElementType Name=""SubProcessDiagram""><Mappings><Mapping EntityTypeString=""MTX_SUB_PROCESS"" Type=""Diagram"" /></Mappings></ElementType>
      </ElementTypes>
    </FacetType>
  </FacetTypes>
</RuleSet>";

        /// <summary>
        /// Builds an isolated storage: a temporary memory storage with a new Guid identity, the
        /// method and rule set above, empty layout, views and behaviours, and the API-name strings;
        /// both the export source and the import target are made this way.
        /// </summary>
        private static IStorage CreateStorage()
        {
            PluginManager.RegisterPlugin(typeof(MemoryStorageProvider));
            var storage = PluginExtensions.LoadStorage("MemoryStorageProvider", $"temporary=true;identity={Guid.NewGuid()}");
            var method = (MethodDefinition)new DotNetFrameworkXmlSerializer().Deserialize(METHOD, typeof(MethodDefinition));
            storage.SetMethod(method);
            var ruleSet = (RuleSet)new DotNetFrameworkXmlSerializer().Deserialize(RULE_SET, typeof(RuleSet));
            storage.SetObject(ruleSet);
            storage.SetObject(new LayoutConfig());
            storage.SetObject(new Views());
            storage.SetObject(new Behaviours());
            // Every method type, facet and element type has its API name in the storage's invariant strings.
            var strings = new Strings();
            // Attribute, diagram, item and shape types, facets and every facet's element types all
            // go into one sequence, so none lacks an API name.
            foreach (var entry in method.OrderedAttributeTypes.Cast<ILocalizedDisplayName>().Concat(method.OrderedDiagramTypes).Concat(method.OrderedItemTypes).Concat(method.OrderedShapeTypes)
                .Concat(ruleSet.OrderedFacetTypes).Concat(ruleSet.OrderedFacetTypes.SelectMany(f => f.OrderedElementTypes)))
            {
                // The API name is the text key's part after its last dot, so a key "A.B" gets the
                // string "A.B.ApiName" with the value "B".
                strings.TryAddString(entry.TextKey + ".ApiName", entry.TextKey.Split('.').Last());
            }
            // The invariant culture's two-letter name is "iv", so the strings are stored for that
            // language.
            storage.SetObject(CultureInfo.InvariantCulture.TwoLetterISOLanguageName, strings);
            return storage;
        }

        /// <summary>
        /// Makes a transient shape with a new OBJ item of the given types, named in the data
        /// culture, placed at x on a row at y 100 with size 100 by 60; nothing is stored here, the
        /// caller stores the shapes with their dependencies.
        /// </summary>
        private static IShape AddNode(IStorage storage, IDiagram diagram, string itemType, string shapeType, string name, float x)
        {
            var shape = storage.CreateTransientShape();
            shape.Type = shapeType;
            shape.Item = storage.CreateTransientItem(ItemKind.OBJ);
            shape.Item.Type = itemType;
            shape.Item.EnsureOriginKey();
            shape.Item.SetAttributeValue("AT_NAME", ExternalServices.GetDataCulture(), name);
            shape.EnsureOriginKey();
            shape.Diagram = diagram;
            shape.Position = new System.Drawing.PointF(x, 100);
            shape.Size = new System.Drawing.SizeF(100, 60);
            return shape;
        }

        /// <summary>
        /// A flow is a CXN item under an ETX_FLOW shape joined to one source and one target shape;
        /// it has no position of its own.
        /// </summary>
        private static IShape AddFlow(IStorage storage, IDiagram diagram, IShape source, IShape target)
        {
            var shape = storage.CreateTransientShape();
            shape.Type = "ETX_FLOW";
            shape.Item = storage.CreateTransientItem(ItemKind.CXN);
            shape.Item.Type = "CT_ACTIV_1";
            shape.Item.EnsureOriginKey();
            shape.EnsureOriginKey();
            shape.Diagram = diagram;
            shape.AddSourceShape(source);
            shape.AddTargetShape(target);
            return shape;
        }

        // Order received -> Check order -> Complete? -> Order done.
        private static IDiagram BuildOrderDiagram(IStorage storage)
        {
            var diagram = storage.CreateTransientDiagram();
            diagram.Type = "MTX_SUB_PROCESS";
            diagram.EnsureOriginKey();
            diagram.SetAttributeValue("AT_NAME", ExternalServices.GetDataCulture(), "Order");
            var start = AddNode(storage, diagram, "OTX_EV_START", "STX_EV_START", "Order received", 0);
            var task = AddNode(storage, diagram, "OT_FUNC", "ST_FUNC", "Check order", 200);
            // The function type is what the exporter turns into a userTask and the importer brings
            // back, as both round-trip tests check.
            task.Item.SetAttributeValue("ATX_FUNC_TYPE", CultureInfo.InvariantCulture, "AVTX_FUNC_TYPE_USER");
            var gateway = AddNode(storage, diagram, "OTX_RULE_XOR", "STX_RULE_XOR", "Complete?", 400);
            var end = AddNode(storage, diagram, "OTX_EV_END", "STX_EV_END", "Order done", 600);
            // Storing all shapes in one call keeps the diagram, items and flows together; the
            // flows are built after the nodes because they need their source and target shapes.
            var storables = new List<IStorable> { diagram, start, task, gateway, end,
                AddFlow(storage, diagram, start, task), AddFlow(storage, diagram, task, gateway), AddFlow(storage, diagram, gateway, end) };
            storage.StoreWithDependencies(storables);
            return diagram;
        }

        /// <summary>
        /// Registers a context service for this context with the administrator role, so plugin code
        /// that resolves IContextService sees the same context and role as the returned token.
        /// </summary>
        private static ContextToken Token(IContext context)
        {
            ServiceLocator.Current.RegisterInstance<IContextService>(new FixedContextService(context, () => Role.Administrator));
            return new ContextToken(context, Role.Administrator, context.Storage.GetSystemUser(), null, null);
        }

        /// <summary>
        /// Starts from the plugin's default settings XML, overrides one named setting and writes
        /// the XML back under the plugin's name, which is the form Export and Import take their
        /// settings in.
        /// </summary>
        private static string WithSetting(IPlugin plugin, string settingName, string value)
        {
            var builder = new SettingsBuilder();
            builder.FromXml(plugin.GetDefaultSettings());
            var settings = builder.ToSettingCollection();
            settings.GetSetting(settingName).Value = value;
            builder.FromSettingCollection(settings);
            return builder.ToXml(plugin.GetPluginName());
        }

        /// <summary>
        /// Exports the order diagram from a fresh storage into the given folder and returns the one
        /// .bpmn file found there; the folder must be new and empty, otherwise Single throws.
        /// </summary>
        private static string Export(string folder)
        {
            PluginManager.RegisterPlugin(typeof(BpmlExporter));
            // The thread context and the fixed context are disposed before the file is read, so
            // the export must be complete when Export returns.
            using (ThreadManager.CreateCurrentThreadContext())
            using (var context = new FixedContext(CreateStorage()))
            {
                var diagram = BuildOrderDiagram(context.Storage);
                var exporter = (IExporter)PluginManager.GetInstance().Plugins["BpmlExporter"].GetInstance();
                var log = new RecordingEventLog();
                // The log messages become the assertion message, so a failed export shows why.
                Assert.True(exporter.Export(Token(context), WithSetting(exporter, "ExportTargetFolderPath", folder), new IEntity[] { diagram }, new PluginOptions(log, null)),
                    string.Join("\n", log.Messages));
            }
            return Directory.GetFiles(folder, "*.bpmn").Single();
        }

        // BpmlExporter writes a diagram of a file storage to a .bpmn file with its events, task, gateway and flows.
        [Fact]
        public void BpmlExporter_WritesTheDiagramsTasksEventsGatewaysAndFlows()
        {
            // Each run uses its own folder under the temp path, deleted with its contents in
            // finally even when an assertion fails.
            var folder = Path.Combine(Path.GetTempPath(), "bpmn-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            try
            {
                var process = Read(File.ReadAllText(Export(folder))).Items.OfType<Process>().Single();
                // Nodes are keyed by their BPMN id as "Type:Name"; the values keep insertion order
                // here, which is what the assertion below compares against.
                var nodes = process.Items.OfType<FlowNode>().ToDictionary(n => n.id, n => n.GetType().Name + ":" + BpmnConverter.GetName(n));

                Assert.Equal(new[] { "StartEvent:Order received", "UserTask:Check order", "ExclusiveGateway:Complete?", "EndEvent:Order done" }, nodes.Values);
                // Flow ends are turned back into node type names by splitting the dictionary value
                // at its colon, so the check does not depend on the generated ids.
                Assert.Equal(new[] { "StartEvent>UserTask", "UserTask>ExclusiveGateway", "ExclusiveGateway>EndEvent" },
                    process.Items.OfType<SequenceFlow>().Select(f => nodes[f.sourceRef].Split(':')[0] + ">" + nodes[f.targetRef].Split(':')[0]));
            }
            finally
            {
                Directory.Delete(folder, true);
            }
        }

        /// <summary>
        /// Imports the file into the target storage and returns the importer's result; errors are
        /// expected in the log, not as exceptions.
        /// </summary>
        private static bool Import(IStorage target, string file, RecordingEventLog log)
        {
            // BpmnImporter has to be registered before it is looked up by name below.
            WebPluginManager.RegisterFrameworkPlugins();
            using (ThreadManager.CreateCurrentThreadContext())
            {
                // The compilation the web application registers (ServicesConfig), which initializes the facet views' data sources.
                ServiceLocator.Current.RegisterType<IContextCompilation, GenerateAutoElementTypesContextCompilation>();
                using (var context = new FixedContext(target))
                {
                    var importer = (IImporter)PluginManager.GetInstance().Plugins["BpmnImporter"].GetInstance();
                    return importer.Import(Token(context), WithSetting(importer, "InputFilePath", file), context.Storage, new PluginOptions(log, null));
                }
            }
        }

        // The exported file, imported by BpmnImporter into an empty file storage, gives a diagram with the same
        // events, task, gateway and flows.
        [Fact]
        public void BpmnImporter_ReadsTheExportedFileIntoAnEmptyStorage()
        {
            var folder = Path.Combine(Path.GetTempPath(), "bpmn-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            try
            {
                var target = CreateStorage();
                var log = new RecordingEventLog();
                // The export runs against its own storage, so the target starts empty and
                // everything found in it comes from the file.
                Assert.True(Import(target, Export(folder), log), string.Join("\n", log.Messages));

                var diagram = target.FindEntities<IDiagram>(typeStringFilter: new[] { "MTX_SUB_PROCESS" }, permissionType: PermissionType.None).Single();
                // Ordinal sorting puts "OT_FUNC" last because '_' sorts after 'X', which is why
                // the expected order is not alphabetical by word.
                Assert.Equal(new[] { "OTX_EV_END:Order done", "OTX_EV_START:Order received", "OTX_RULE_XOR:Complete?", "OT_FUNC:Check order" },
                    diagram.GetShapes().Where(s => s.Item.Kind != ItemKind.CXN)
                        .Select(s => s.Item.Type + ":" + s.Item.GetAttributeValue<string>("AT_NAME", ExternalServices.GetDataCulture())).OrderBy(v => v, StringComparer.Ordinal));
                // Checks that the function type survives the round trip and not only the item
                // type.
                Assert.Equal("AVTX_FUNC_TYPE_USER", diagram.GetShapes().Single(s => s.Item.Type == "OT_FUNC").Item.GetAttributeValue<string>("ATX_FUNC_TYPE", CultureInfo.InvariantCulture));
                // Each flow is checked as exactly one source and one target shape, sorted
                // ordinally like the nodes.
                Assert.Equal(new[] { "OTX_EV_START>OT_FUNC", "OTX_RULE_XOR>OTX_EV_END", "OT_FUNC>OTX_RULE_XOR" },
                    diagram.GetShapes().Where(s => s.Item.Kind == ItemKind.CXN)
                        .Select(s => s.GetSourceShapes().Single().Item.Type + ">" + s.GetTargetShapes().Single().Item.Type).OrderBy(f => f, StringComparer.Ordinal));
            }
            finally
            {
                Directory.Delete(folder, true);
            }
        }

        // A file that is no BPMN document is refused with the converter's error, and nothing is imported.
        [Fact]
        public void BpmnImporter_RefusesAMalformedFile_WithTheConvertersError()
        {
            var file = Path.Combine(Path.GetTempPath(), "bpmn-tests-" + Guid.NewGuid().ToString("N") + ".bpmn");
            // The process element is never closed, so the document cannot be parsed.
            File.WriteAllText(file, "<definitions xmlns=\"http://www.omg.org/spec/BPMN/20100524/MODEL\"><process id=\"P\">");
            try
            {
                // The converter is run directly only to capture its exception message, which the
                // importer is then expected to write to the log.
                var error = Assert.ThrowsAny<Exception>(() => new BpmnConverter(null, null, null).ConvertBPMN(new StreamReader(file)));
                var target = CreateStorage();
                var log = new RecordingEventLog();

                Assert.False(Import(target, file, log));
                Assert.Contains(error.Message, log.Messages);
                // The failed import must leave no diagram at all in the target storage.
                Assert.Empty(target.FindEntities<IDiagram>(permissionType: PermissionType.None));
            }
            finally
            {
                File.Delete(file);
            }
        }

        // A process without a collaboration is refused by the converter after it has stored the process's diagram:
        // the import fails with the converter's error, and its transaction ends rolled back, not committed (the
        // commits before it are the context's, when it compiles).
        [Fact]
        public void BpmnImporter_RefusedFile_IsRolledBackNotCommitted()
        {
            var file = Path.Combine(Path.GetTempPath(), "bpmn-tests-" + Guid.NewGuid().ToString("N") + ".bpmn");
            // "." does not match a newline, and the collaboration sits on one line, so only that
            // element is removed.
            File.WriteAllText(file, Regex.Replace(OrderProcess, "<collaboration.*</collaboration>", ""));
            try
            {
                var target = CreateStorage();
                var actions = new List<StorageChangedAction>();
                // Every storage change action is recorded in order, so the transaction's final
                // outcome can be found.
                target.StorageChanged += (sender, args) => actions.Add(args.Action);
                var log = new RecordingEventLog();

                Assert.False(Import(target, file, log));
                Assert.Contains(log.Messages, m => m.StartsWith("The parameter 'entity' of 'GetOrCreate' is invalid."));
                // Only the last commit or rollback counts; commits made earlier, while the context
                // compiles, are expected and ignored.
                Assert.Equal(StorageChangedAction.Rollback, actions.Last(a => a == StorageChangedAction.Commit || a == StorageChangedAction.Rollback));
                // A storage still in a transaction would mean the rollback did not end it.
                Assert.False(target.IsInTransaction);
            }
            finally
            {
                File.Delete(file);
            }
        }

        /// <summary>
        /// An event log that keeps every message as a string, so tests can assert on the text the
        /// plugins log.
        /// </summary>
        private sealed class RecordingEventLog : IEventLog
        {
            public List<string> Messages { get; } = new List<string>();

            public void LogEvent(object eventSource, TraceEventType eventType, int eventId, string messageTemplate, params object[] propertyValues)
            {
                // Placeholders are not filled in; values are appended after " | ", so template "X"
                // with values 1 and 2 becomes "X | 1, 2", and a template alone stays unchanged.
                Messages.Add(propertyValues != null && propertyValues.Length > 0 ? messageTemplate + " | " + string.Join(", ", propertyValues) : messageTemplate);
            }

            public void LogEvent(object eventSource, TraceEventType eventType, int eventId, Exception exception, string messageTemplate, params object[] propertyValues)
            {
                // The exception's text is appended to the template, so its message can be found
                // with Contains or StartsWith.
                LogEvent(eventSource, eventType, eventId, messageTemplate + " " + exception, propertyValues);
            }
        }
    }
}
