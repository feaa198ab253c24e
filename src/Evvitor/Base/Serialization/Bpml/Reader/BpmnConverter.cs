/*
 * Imports a BPMN 2.0 XML document into the application's model and returns proxies for the
 * diagrams it creates. The XML is deserialized into Definitions, and every root element is first
 * passed to an item converter. The data inputs and outputs of callable elements go through item
 * converters as well. Diagrams are then built in one of two ways. If the document holds
 * collaborations, each collaboration gets a new sub-process diagram that takes in its
 * participants' processes, and its message flows are wired up as connections. Otherwise each root
 * element gets a diagram of its own.
 */
using Evvitor.Base.Framework;
using Evvitor.Base.Framework.BusinessObjects;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Serialization.Bpml.Reader.Converter;
using Evvitor.Base.Serialization.Bpml.Reader.Converter.Settings;
using System;
using System.IO;
using System.Xml.Serialization;
using Evvitor.Base.Serialization.Bpml.Bpmn20;
using System.Text.RegularExpressions;
using System.Reflection;
using System.Collections.Generic;
using System.Linq;
using System.Collections.ObjectModel;

namespace Evvitor.Base.Serialization.Bpml.Reader
{
    public class BpmnConverter
    {
        /// <summary>
        /// Optional settings; only FileName is read, and it is used to prefix or replace diagram
        /// names. A null value is tolerated everywhere it is read.
        /// </summary>
        private readonly BpmnConverterSettings _settings;

        /// <summary>
        /// Context, role, user and cancellation token handed to every converter; derived tokens
        /// copy these and swap only the facet and view.
        /// </summary>
        private readonly ContextToken _token;
        public BpmnConverter(ContextToken token
            , BpmnConverterSettings settings
            , IEventLog eventLog)
        {
            this._token = token;
            this._settings = settings;
            this.EventLog = eventLog;
        }

        protected IEventLog EventLog { get; set; }

        /// <summary>
        /// Reads a public property named exactly "name" by reflection. If the type has no such
        /// property, the element id is used instead. If the property exists but is empty or not a
        /// string, the result is null and the id is not used.
        /// </summary>
        public static string GetName(BaseElement baseElement)
        {
            var prop = baseElement.GetType().GetProperty("name");
            if (prop == null)
                return GetName(baseElement.id);
            var name = prop.GetValue(baseElement) as string;
            if (string.IsNullOrEmpty(name))
                return null;
            return GetName(name);
        }
        /// <summary>
        /// Matches a literal backslash, a "u" and four hex digits, as text escapes of UTF-16 code
        /// units.
        /// </summary>
        private static Regex _nameChangingRegex = new Regex(@"\\u(?<unicode>[\da-fA-F]{4})");
        public static string GetName(string name)
        {
            if (string.IsNullOrWhiteSpace(name))
                return null;

            foreach (Match match in _nameChangingRegex.Matches(name))
            {
                string hexValue = match.Groups["unicode"].Value;
                char character = (char)Convert.ToInt32(hexValue, 16);
                name = name.Replace(@"\u" + hexValue, character.ToString());
            }

            return name;

        }

        /// <summary>
        /// Opens the file as a StreamReader, delegates to the stream overload, and disposes the
        /// reader when that returns or throws.
        /// </summary>
        public void ConvertBPMN(string fileName, string originalFileName = null)
        {
            using (var stream = new StreamReader(fileName))
            {
                ConvertBPMN(stream);
            }
        }

        public ReadOnlyCollection<ProxyBase> ConvertBPMN(StreamReader xmlStream)
        {
            var result = new List<ProxyBase>();
            // A malformed document makes Deserialize throw, and the exception leaves this method
            // before any conversion runs.
            var s = new XmlSerializer(typeof(Definitions));
            var definitions = (Definitions)s.Deserialize(xmlStream);
            // A document with no root elements yields an empty sequence, so every pass below does
            // nothing and an empty collection is returned.
            var runtimeResources = definitions.Items
                ?? Enumerable.Empty<RootElement>();

            foreach (var runtimeResource in runtimeResources)
            {
                // The factory may return null for element kinds it has no converter for; those
                // elements are skipped.
                var converter = ConverterFactory.CreateItemConverter(runtimeResource, EventLog);
                converter?.Convert(_token);
            }

            var callableElements = runtimeResources
                .Where(r => r is CallableElement)
                .OfType<CallableElement>();

            // Callable elements without an ioSpecification are skipped, and missing input or
            // output arrays count as empty.
            foreach (var callableElement in callableElements)
            {
                var ioSpecification = callableElement.ioSpecification;
                if (ioSpecification == null)
                {
                    continue;
                }
                var datainputs = ioSpecification.dataInput ?? Array.Empty<DataInput>();
                var dataoutputs = ioSpecification.dataOutput ?? Array.Empty<DataOutput>();
                foreach (var datainput in datainputs)
                {
                    var converter = ConverterFactory.CreateItemConverter(datainput, EventLog);
                    converter?.Convert(_token);
                }

                foreach (var dataoutput in dataoutputs)
                {
                    var converter = ConverterFactory.CreateItemConverter(dataoutput, EventLog);
                    converter?.Convert(_token);
                }
            }
            var collaborations = runtimeResources
                .Where(r => r is Collaboration)
                .OfType<Collaboration>();

            // When at least one collaboration exists, root elements are drawn only through the
            // participants that reference them. The per-element diagram branch below is then not
            // used at all.
            if (collaborations.IsNotEmpty())
            {
                foreach (var collaboration in collaborations)
                {
                    var participants = collaboration.participant ?? Enumerable.Empty<Participant>();
                    // Collects the process ids referenced by participants; participants without a
                    // processRef drop out here.
                    var relevantIdsForSubdiagram = participants.Select(p => p.processRef?.Name)
                        .ExcludeNullValues()
                        .ToList();

                    // create Subprocess for collaboration
                    var processFacet = _token.Context.Facets["Processes"];
                    var processType = processFacet.Type;
                    var processView = processType.FacetViews["UnassignedTree"];

                    var filenameSuffix = GetName(collaboration);
                    var filenamePrefix = string.IsNullOrWhiteSpace(_settings?.FileName) ? null : _settings.FileName + ": ";
                    // With FileName "orders.bpmn" and collaboration name "Sales", the result is
                    // "orders.bpmn: Sales". Without a collaboration name it is "orders.bpmn: ",
                    // and with neither value it is "???".
                    string subprocessName = (!string.IsNullOrWhiteSpace(filenameSuffix)) ? (filenamePrefix + filenameSuffix) : (filenamePrefix ?? "???");

                    // Inserts go through the process facet's "UnassignedTree" view, so the token
                    // must name that facet and view. The converters below still receive the
                    // original _token.
                    var token = new ContextToken(_token.Context, _token.Role, _token.User, processFacet, processView, _token.CancellationToken);
                    var proxy = processView.DataSource.Insert(token, null, "SubProcessDiagram", subprocessName);


                    // If the insert fails or no diagram is mapped to the proxy, the collaboration
                    // is skipped and adds nothing to the result.
                    if (proxy != null)
                    {
                        var bpmnDiagram = proxy.GetMappedDiagram();

                        if (bpmnDiagram != null)
                        {
                            foreach (var runtimeResource in runtimeResources)
                            {
                                // Only processes referenced by this collaboration's participants
                                // are converted, each into the existing sub-process diagram.
                                if (relevantIdsForSubdiagram.Contains(runtimeResource.id))
                                {
                                    var setting = new DiagramConverterSettings() { ExistingDiagram = bpmnDiagram };
                                    var converter = ConverterFactory.CreateDiagramConverter(runtimeResource, setting, EventLog);
                                    converter?.Convert(_token);
                                }
                            }

                            // Keys are participant ids, so a duplicate or null participant id
                            // makes ToDictionary throw.
                            var participantDictionary = participants.ToDictionary(p => p.id, p => p);
                            var idShapeDictionary = new Dictionary<string, IShape>();
                            // Maps the BPMN id stored on each shape to that shape. When two shapes
                            // carry the same id, the first one found is kept.
                            foreach (var shape in bpmnDiagram.GetShapes())
                            {
                                var bpmnId = shape.Item.GetAttributeValue<string>(BpmnTypes.BPMN_APPLICATION_ID, System.Globalization.CultureInfo.InvariantCulture);
                                if (bpmnId != null && !idShapeDictionary.ContainsKey(bpmnId))
                                    idShapeDictionary.Add(bpmnId, shape);
                            }

                            // Each message flow is handled in one of three ways. Between two drawn
                            // shapes, the shapes are connected directly. Between a shape and a
                            // participant, the shape is connected to that participant's role
                            // container. Flows matching none of these are ignored.
                            foreach (var flow in collaboration.messageFlow ?? Enumerable.Empty<MessageFlow>())
                            {
                                var outId = flow.sourceRef?.Name;
                                var inId = flow.targetRef?.Name;
                                if (idShapeDictionary.ContainsKey(outId) && idShapeDictionary.ContainsKey(inId))
                                {
                                    ShapeUtility.Connect(idShapeDictionary[outId], idShapeDictionary[inId], out _);

                                }
                                else if (idShapeDictionary.ContainsKey(outId) && participantDictionary.ContainsKey(inId))
                                {
                                    var item = GetOrCreatePariticpantRoleContainer(_token, participantDictionary[inId]);
                                    if (item != null)
                                    {
                                        // Only edge types whose Name equals the given constant are
                                        // allowed for this connection.
                                        ShapeUtility.Connect(idShapeDictionary[outId], item, out _, out _, edge => edge.Name == "CT_MUST_BE_INFO_ABT_2");
                                    }
                                }
                                else if (participantDictionary.ContainsKey(outId) && idShapeDictionary.ContainsKey(inId))
                                {
                                    var item = GetOrCreatePariticpantRoleContainer(_token, participantDictionary[outId]);
                                    if (item != null)
                                    {
                                        // The drawn shape is passed first here too, so the
                                        // connection runs from the shape to the container even
                                        // though the message flows the other way.
                                        ShapeUtility.Connect(idShapeDictionary[inId], item, out _, out _, edge => edge.Name == "CT_MUST_BE_INFO_ABT_2");
                                    }
                                }
                            }

                            result.Add(proxy);
                        }
                    }
                }
            }
            else
            {
                foreach (var runtimeResource in runtimeResources)
                {
                    var setting = new DiagramConverterSettings();
                    // FileName, when set, names every diagram in this branch; otherwise the
                    // element's own name or id is used.
                    setting.AlternativeDiagramName = _settings?.FileName ?? GetName(runtimeResource);
                    var diagramConverter = ConverterFactory.CreateDiagramConverter(runtimeResource, setting, EventLog);
                    var diagram = diagramConverter?.Convert(_token);

                    if (diagram != null)
                    {
                        var proxy = ProxyBase.GetByPrimaryEntity(_token.Context, diagram, null);
                        // Diagrams that resolve to no proxy are left out of the result.
                        if (proxy == null)
                            continue;
                        result.Add(proxy);
                    }
                }
            }

            return result.AsReadOnly();
        }

        /// <summary>
        /// Finds the role container already linked to the participant's BPMN id, or creates one. It
        /// returns null when there is no "Roles" facet, the participant has no id, or any creation
        /// step yields nothing.
        /// </summary>
        private IItem? GetOrCreatePariticpantRoleContainer(ContextToken token, Participant participant)
        {
            if (!token.Context.Facets.ContainsKey("Roles"))
            {
                return null;
            }
            var roleFacet = token.Context.Facets["Roles"];
            var roleType = roleFacet.Type;
            var roleView = roleType.FacetViews["Grid"];

            var tokenrole = new ContextToken(token.Context, token.Role, token.User, roleFacet, roleView, token.CancellationToken);

            if (participant.id == null)
            {
                return null;
            }
            // Searches stored entities of the given type for one whose BPMN id attribute equals
            // the participant id.
            var entity = StorageFindEntitiesUtility.FindFirstEntity(token.Context.Storage
                , ["OTX_PERS_TYPE_CONTAINER"]
                , e =>
                    e.GetAttribute(BpmnTypes.BPMN_APPLICATION_ID, System.Globalization.CultureInfo.InvariantCulture)?.Value?.ToString()?.Equals(participant.id) == true);
            var proxy = (entity != null) ? ProxyBase.Get(token.Context, entity) : null;
            if (proxy == null)
            {
                // Inserts a new Role named after the participant through the "Grid" view of the
                // role facet.
                proxy = roleView.DataSource.Insert(tokenrole, null, "Role", GetName(participant));
                if (proxy == null)
                {
                    return null;
                }

                var roleReleaseBehaviour = token.Context.Behaviours?.ReleaseBehaviour;
                if (roleReleaseBehaviour == null)
                {
                    return null;
                }
                // The connection target is the role's element container taken from the release
                // behaviour, not the inserted role itself.
                entity = roleReleaseBehaviour.GetElementContainer(proxy.PrimaryEntity);
                proxy = (entity != null) ? ProxyBase.Get(token.Context, entity) : null;
                if (proxy == null)
                {
                    return null;
                }
                // Stamping the participant id on the container lets the search above find it, so
                // later flows to the same participant reuse it instead of creating another role.
                proxy.SetAttributeValue(BpmnTypes.BPMN_APPLICATION_ID, System.Globalization.CultureInfo.InvariantCulture, participant.id);
            }

            return proxy?.GetMappedItem();
        }
    }
}
