/*
 * Turns a diagram, or an item that leads to one, into BPMN XML bytes. TryGetBpmn resolves the
 * diagram with GetDiagram and wraps the context, a fixed settings collection and the culture into
 * LegacyProperties. It then builds a BpmlDefinitions object graph with an element factory and
 * writes it with one shared XmlSerializer. A missing context, an unresolvable diagram and
 * exceptions while building or serializing all end in a false result.
 */
using System;
using System.IO;
using System.Linq;
using System.Configuration;
using System.Xml.Serialization;
using System.Globalization;

using Evvitor.Base.Framework;
using Evvitor.Base.Framework.Services.ContextService;
using Evvitor.Base.Framework.FrameworkServices;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.Utilities;
using Evvitor.Base.WebUtilities;

namespace Evvitor.Base.Serialization.Bpml;

public static class BpmlSerializationExtensions
{
    // This serializer constructor is not cached by the framework, so it is built once and reused.
    private static XmlSerializer _serializer;

    public static bool TryGetBpmn(this ContextToken contextToken, IEntity entity, CultureInfo culture, bool exportEvvitorAttributes, string svgRenderMode, out byte[] bpmn)
    {
        // This is set before the early returns, so bpmn stays null when no context or diagram is
        // found.
        bpmn = null;
        IContext context = contextToken?.Context;

        if (context == null)
        {
            return false;
        }

        IDiagram diagram = GetDiagram(contextToken, entity);

        if (diagram == null)
        {
            return false;
        }

        try
        {
            var cfg = CreateKeyValueConfig();

            var props = new LegacyProperties(() => context, () => cfg, () => culture);

            PluginOptions options = new PluginOptions(ExternalServices.SystemEventLog, null);

            Bpml.BpmlElementFactory factory = new(options);

            Bpml.BpmlDefinitions bpml = new(contextToken, options, props, factory, diagram, culture, exportEvvitorAttributes, svgRenderMode, "HorizontalBpmn");

            // The first call builds the serializer from its own factory's overrides, extra types,
            // root attribute and default namespace. Later calls reuse that serializer and never
            // read these settings from their own factory.
            XmlSerializer serializer = _serializer ??= new(typeof(Bpml.BpmlDefinitions), factory.GetXmlAttributeOverrides(), factory.GetAllTypes().ToArray(), factory.GetXmlRootAttribute(), factory.GetDefaultNamesspace());

            using (var stream = new MemoryStream())
            {
                serializer.Serialize(stream, bpml);
                bpmn = stream.ToByteArray();
            }
        }
        catch (Exception ex)
        {
            // The exception is logged and swallowed, so callers only see false.
            ex.LogException();
            return false;
        }

        return true;
    }

	/// <summary>
	/// Creates a new collection of fixed lane, display, colour and tailoring settings on every
	/// call, and reads nothing from application configuration.
	/// </summary>
	private static KeyValueConfigurationCollection CreateKeyValueConfig()
	{
		KeyValueConfigurationCollection cfg = new()
		{
			{ "LaneRelevantItemTypes", "MTX_MAIN_PROCESS:CT_IS_TECH_RESP_1 OT_ORG_UNIT;MTX_SUB_PROCESS:CT_EXEC_2 OT_PERS_TYPE,CT_EXEC_2 OTX_PERS_TYPE_CONTAINER;MTX_DETAIL_PROCESS:CT_EXEC_2 OT_PERS_TYPE,CT_EXEC_2 OTX_PERS_TYPE_CONTAINER;MTX_CUSTOMER_JOURNEY_MAP_DIAGRAM:CTX_HAS_PERSONA OTX_PERSONA,CTX_HAS_PERSONA OTX_PERSONA_CONTAINER" },
			{ "DiagramAttributeDisplay", "" },
			{ "CharacterPerLineInDiagram", "0" },
			{ "RemoveLineBreaks", "False" },
			{ "OpenExtLinkIfExistByOnClick", "False" },
			{ "MultiAssignmentPopupDisplayModelType", "True" },
			{ "InactiveColor", "#D9D9D9" },
			{ "InactiveFontColor", "#555555" },
			{ "TailoringEnabled", "True" },
			{ "TailoringAttributeName", "AT_STATE_1" },
			{ "TailoringAttributeValue", "AVT_IN_PROC AVTX_EXPIRED AVTX_HIDE AVTX_READY_FOR_RELEASE" },
			{ "TailoringEmptyModelWhitelist", "MT_ORG_CHRT MTX_MAIN_PROCESS" },
			{ "InactiveBorderColor", "transparent" },
		};

		return cfg;
	}

	/// <summary>
	/// Picks the diagram to export. A diagram is returned as given. For an item, the release
	/// behaviour's version entity is tried first, then the first linked diagram that is neither an
	/// association diagram nor a release-cycle diagram. Any other entity, including null, gives
	/// null.
	/// </summary>
	private static IDiagram GetDiagram(ContextToken contextToken, IEntity entity)
    {
        switch (entity)
        {
            // An entity matching both interfaces takes this case, because it is checked first.
            case IDiagram d:
                return d;
            case IItem i:
                var diagram = contextToken.Context.Behaviours.ReleaseBehaviour.GetVersionEntity(entity, contextToken.Role, contextToken?.User) as IDiagram;
                if (diagram is null)
                {
                    diagram = i
                        ?.GetLinkedDiagrams()
                        .ExcludeAssociationDiagrams()
                        .ExcludeReleaseCycleDiagrams()
                        .FirstOrDefault();
                }
                return diagram;
            default:
                return null;
        }
    }
}
