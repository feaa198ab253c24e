/*
 * Root definitions element of the exported BPMN XML, which also serves as shared context for its
 * children while they are built. The full constructor first lays out the diagram, then copies the
 * target namespace and prefixes from the element factory. After that it has the factory create the
 * process and initializes it with the laid-out diagram. Children then call GetDisplayName, and
 * they pair origin keys with id prefixes through RegisterIdPrefixForOriginKey and
 * RetriveIdViaRegisteredOriginKey. The Order values write collaboration, process and BPMNDiagram
 * in that sequence.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Xml.Serialization;
using Evvitor.Base.Framework;
using Evvitor.Base.Framework.BusinessObjects;
using Evvitor.Base.Framework.Exceptions;
using Evvitor.Base.Framework.FrameworkServices.Configuration.LayoutConfiguration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Serialization;
using Evvitor.Base.Serialization.Bpml.Evvitor;
using Evvitor.Base.WebUtilities;

namespace Evvitor.Base.Serialization.Bpml.Bpml
{
	/// <summary>
	/// Written as the definitions root element in the BPMN 2.0 model namespace.
	/// </summary>
	[XmlRoot("definitions", Namespace = "http://www.omg.org/spec/BPMN/20100524/MODEL")]
	[DotNetFrameworkXmlSerializer(false)]
	public class BpmlDefinitions : BpmlBaseElement
	{
		[XmlNamespaceDeclarations]
		public XmlSerializerNamespaces Xmlns { get; } = new XmlSerializerNamespaces();

		#region Private Members

		/// <summary>
		/// Only the full constructor creates this map, so an instance from the parameterless
		/// constructor has none.
		/// </summary>
		private readonly Dictionary<string, string> _guidToPrefixDict;
		#endregion

		#region Public Methods

		public BpmlDefinitions()
			: base()
		{
			Process = null;

			SequenceFlowEdgeInformation = new SequenceFlowEdgeInformation(this);
			AssociationEdgeInformation = new AssociationEdgeInformation(this);

			TargetNamespace = "";

			PluginOptions = null;
		}

		public BpmlDefinitions(ContextToken token, PluginOptions options, LegacyProperties properties, BpmlElementFactory factory, IDiagram diagram, CultureInfo culture, bool exportEvvitorAttributes, string svgRenderMode = null, string bpmnLayout = "HorizontalBpmn")
			: this()
		{
			_guidToPrefixDict = new Dictionary<string, string>();
			
			// A null svgRenderMode skips SVG rendering; otherwise the SVG is added to the
			// process's extension elements at the very end.
			EvvitorSvg svg = svgRenderMode == null ? null : new EvvitorSvg(token, diagram, svgRenderMode, culture, properties, options?.EventLog);

			var layoutConfig = StorageUtility.GetObject<LayoutConfig>(diagram.Storage);

			// An unknown layout name is logged rather than thrown; layout then stays null and the
			// diagram is used unchanged below.
			if (!layoutConfig.Layouts.TryGetValue(bpmnLayout, out Layout layout))
			{
				LoggingUtility.LogError(options?.EventLog, 0, "The layout {bpmnLayout} could not be found.", bpmnLayout);
			}

			// A null anywhere in the chain (no layout, layouter or instance) falls back to the
			// original diagram.
			LayoutedDiagram = layout?.Layouter?.GetInstance()?.Layout(diagram, token, layout.Layouter?.Providers) ?? diagram;

			// Only the horizontal layout keeps scale 1; any other layout name uses the 96 DPI
			// factor.
			ResolutionScale = bpmnLayout == "HorizontalBpmn" ? 1.0f : OmgdcGeometry.SCALE_TO_RESOLUTION_96DPI;
			
			ObjectFactory = factory;
			TargetNamespace = factory.GetTargetNamesspace();
			foreach (Tuple<string, string> namespaceTuple in factory.GetNamespaces())
			{
				Xmlns.Add(namespaceTuple.Item1, namespaceTuple.Item2);
			}

			Culture = culture;
			PluginOptions = options;
			ContextToken = token;

			// Culture, options and token are assigned before this point, so they are already set
			// when the factory and Init receive this instance.
			Process = ObjectFactory.CreateProcess(LayoutedDiagram, this, PluginOptions);
			Process.Init(token, LayoutedDiagram, culture, exportEvvitorAttributes, layout?.Layouter);
			if (svg != null)
				Process.ExtensionElements.Elements.Add(svg);
		}

		/// <summary>
		/// Retrieves the registered Id prefix for the given Origin Key that was registered using <see cref="RegisterIdPrefixForOriginKey"/> and attaches the origin key with an underscore to the prefix.
		/// </summary>
		/// <param name="originKey">The origin key.</param>
		/// <returns>The Id if the registered origin key is known, "Unknown_OriginKey" if it is not registered</returns>
		public string RetriveIdViaRegisteredOriginKey(string originKey)
		{
			// A null originKey throws from ContainsKey.
			return _guidToPrefixDict.ContainsKey(originKey) ? _guidToPrefixDict[originKey] + "_" + originKey : "Unknown_" + originKey;
		}

		internal string GetDisplayName(IEntity entity)
		{
			if (entity == null)
			{
				throw new ParameterException(nameof(entity), nameof(GetDisplayName));
			}

			// A shape is replaced by its item, so the name comes from the underlying item.
			if (entity is IShape shape)
			{
				entity = shape.Item;
			}
			
			// The release behaviour may substitute a version entity for the token's role and user;
			// a null result keeps the original entity.
			entity = ContextToken.Context.Behaviours.ReleaseBehaviour.GetVersionEntity(entity, ContextToken.Role, ContextToken.User) ?? entity;
			
			// With a proxy, the name comes from it in the export culture; without one, the raw
			// AT_NAME attribute is read.
			ProxyBase proxy = ProxyBase.Get(ContextToken.Context, entity, null);
			return proxy != null
				? proxy.GetName(null, true, Culture)
				: StorageUtility.GetAttributeValue<string>(entity, "AT_NAME", Culture);

		}

		internal void RegisterIdPrefixForOriginKey(string originKey, string prefix)
		{
			// Because this uses indexer assignment, registering the same key again replaces the
			// earlier prefix instead of throwing.
			_guidToPrefixDict[originKey] = prefix;
		}

		#endregion

		#region Public Properties

		[XmlIgnore]
		public AssociationEdgeInformation AssociationEdgeInformation { get; private set; }

		[XmlElement("collaboration", Order = 1, Namespace = "http://www.omg.org/spec/BPMN/20100524/MODEL")]
		public BpmlCollaboration Collaboration { get; set; }

		[XmlIgnore]
		public IContextToken ContextToken { get; private set; }

		[XmlIgnore]
		public CultureInfo Culture { get; private set; }

		[XmlElement("BPMNDiagram", Order = 3, Namespace = "http://www.omg.org/spec/BPMN/20100524/DI")]
		public BpmnDiagram ExportDiagram { get; set; }

		[XmlElement("process", Order = 2, Namespace = "http://www.omg.org/spec/BPMN/20100524/MODEL")]
		public BpmlProcess Process { get; set; }

		[XmlIgnore]
		public SequenceFlowEdgeInformation SequenceFlowEdgeInformation { get; private set; }

		[XmlAttribute("targetNamespace")]
		public string TargetNamespace { get; set; }

		internal IDiagram LayoutedDiagram { get; private set; }

		internal BpmlElementFactory ObjectFactory { get; private set; }

		protected PluginOptions PluginOptions { get; set; }

    /// <summary>
    /// The full constructor sets this to 1.0 for the horizontal layout and to the 96 DPI factor for
    /// any other layout.
    /// </summary>
    internal float ResolutionScale { get; set; }

	#endregion
	}
}
