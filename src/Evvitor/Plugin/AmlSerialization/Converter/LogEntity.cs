/*
 * Writes one warning-level report log entry for each diagram or item handed to Run, giving the
 * number of linked items or diagrams and details of the first one. The constructor reads a message
 * type and a classification from the operation settings once. Run picks one of two PerformLog
 * overloads by runtime type, and both attach those two values to every entry they write.
 */
using System.Linq;
using Evvitor.Base.Framework;
using Evvitor.Base.Framework.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.StorageConverter;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Services.ContextService;

namespace Evvitor.Plugin.AmlSerialization.Converter
{
  /// <summary>
  /// This operation provides a log feature. After reading the AML document all entities are traversed and produce an informative log.
  /// </summary>
  class LogEntity : CustomEntityOperationBase
  {
    /// <summary>
    /// Placeholders: {0} diagram name, {1} diagram type, {2} linked item count, {3} and {4} name
    /// and type of the first linked item, or "[missing]" when there is none.
    /// </summary>
    private const string MESSAGE__DIAGRAM_AND_SUPERORDINATED_ITEMS = "Diagram '{0}' of type '{1}' with {2} (super-ordinated) linked item(s). Protocol first item '{3}' of type '{4}'.";

    /// <summary>
    /// Placeholders: {0} item name, {1} type, {2} kind, {3} linked diagram count, {4} and {5} name
    /// and type of the first linked diagram, or "[missing]" when there is none.
    /// </summary>
    private const string MESSAGE__ITEM_AND_LINKED_DIAGRAMS = "Item '{0}' of type '{1}' and kind '{2}' with {3} (sub-ordinated) linked diagram(s). Protocol first diagram '{4}' of type '{5}'.";

    private readonly string _protocolClassification;

    private readonly string _protocolMesageType;

    /// <summary>
    /// Constructor.
    /// </summary>
    /// <param name="context">The Evvitor context.</param>
    /// <param name="settings">The AML operation settings come from AML package using AmlOperationSettingsBasedOnLocalMemory.</param>
    public LogEntity(IContext context, AmlOperationSetting settings)
    {
      // With null settings both fields stay null and are logged as null. A present settings object
      // that lacks a key yields an empty string instead.
      if (settings != null)
      {
        _protocolMesageType = settings.TryGetValue("ProtocolMessageType", out KeyValueSetting protocolValue) ? protocolValue.Value : string.Empty;
        // Reuses the out variable declared on the previous line.
        _protocolClassification = settings.TryGetValue("ProtocolMessageClassification", out protocolValue) ? protocolValue.Value : string.Empty;
      }
    }

    /// <inheritdoc />
    public override bool Run(IEntity entity, ConverterOptions options)
    {
      // IDiagram is tested first, so an entity that implements both interfaces is logged only as a
      // diagram. Entities of any other kind produce no entry.
      if (entity is IDiagram)
      {
        this.PerformLog(entity as IDiagram, options);
      }
      else if (entity is IItem)
      {
        this.PerformLog(entity as IItem, options);
      }

      // False is returned in every case, whether or not an entry was written.
      return false;
    }

    private void PerformLog(IDiagram diagram, ConverterOptions options)
    {
      if (diagram == null)
      {
        return;
      }

      // The sequence is enumerated twice, once by FirstOrDefault and once by Count.
      var itemsShown = diagram.GetLinkedItems();
      var firstLinkedItem = itemsShown.FirstOrDefault();

      // Nothing is logged when options or its ReportLog is null. With no linked item, ItemType and
      // ItemKind carry the text "Diagram path" rather than being left out.
      options?.ReportLog?.Log(
        ReportLogType.Warning,
        this._protocolMesageType,
        string.Format(
          MESSAGE__DIAGRAM_AND_SUPERORDINATED_ITEMS,
          diagram.TryGetDebuggingName(true),
          diagram.Type,
          itemsShown.Count(),
          firstLinkedItem != null ? firstLinkedItem.TryGetDebuggingName(true) : "[missing]",
          firstLinkedItem != null ? firstLinkedItem.Type : "[missing]"),
        new ReportLogMessageProperty("Classification", this._protocolClassification),
        new ReportLogMessageProperty("RunTimeType", diagram.GetEntityTypeDebuggingName()),
        new ReportLogMessageProperty("EntityType", diagram.Type),
        new ReportLogMessageProperty("OriginKey", diagram.OriginKey),
        new ReportLogMessageProperty("OriginApp", diagram.OriginApp),
        new ReportLogMessageProperty("Name", diagram.TryGetDebuggingName(true)),
        new ReportLogMessageProperty("Diagram path", MountUnallocatedProcess.Path(diagram)),
        new ReportLogMessageProperty("ItemType", firstLinkedItem != null ? firstLinkedItem.Type : "Diagram path"),
        new ReportLogMessageProperty("ItemKind", firstLinkedItem != null ? firstLinkedItem.Kind.ToString() : "Diagram path"));

    }

    private void PerformLog(IItem item, ConverterOptions options)
    {
      if (item == null)
      {
        return;
      }

      // The linked diagrams are enumerated twice, once by FirstOrDefault and once by Count.
      var itemsShown = item.GetLinkedDiagrams();
      var firstLinkedDiagram = itemsShown.FirstOrDefault();

      // With no linked diagram, the five LinkedDiagram properties are passed as null arguments.
      // The Name property uses GetDebuggingName here, while the message text uses
      // TryGetDebuggingName.
      options?.ReportLog?.Log(
        ReportLogType.Warning,
        this._protocolMesageType,
        string.Format(
          MESSAGE__ITEM_AND_LINKED_DIAGRAMS,
          item.TryGetDebuggingName(true),
          item.Type,
          item.Kind.ToString(),
          itemsShown.Count(),
          firstLinkedDiagram != null ? firstLinkedDiagram.TryGetDebuggingName(true) : "[missing]",
          firstLinkedDiagram != null ? firstLinkedDiagram.Type : "[missing]"),

        new ReportLogMessageProperty("Classification", this._protocolClassification),
        new ReportLogMessageProperty("RunTimeType", item.GetEntityTypeDebuggingName()),
        new ReportLogMessageProperty("EntityType", item.Type),
        new ReportLogMessageProperty("Kind", item.Kind.ToString()),
        new ReportLogMessageProperty("OriginKey", item.OriginKey),
        new ReportLogMessageProperty("OriginApp", item.OriginApp),
        new ReportLogMessageProperty("Name", item.GetDebuggingName(true)),
        firstLinkedDiagram != null ? new ReportLogMessageProperty("LinkedDiagramType", firstLinkedDiagram.Type) : null,
        firstLinkedDiagram != null ? new ReportLogMessageProperty("LinkedDiagramOriginKey", firstLinkedDiagram.OriginKey) : null,
        firstLinkedDiagram != null ? new ReportLogMessageProperty("LinkedDiagramOriginApp", firstLinkedDiagram.OriginApp) : null,
        firstLinkedDiagram != null ? new ReportLogMessageProperty("LinkedDiagramName", firstLinkedDiagram.TryGetDebuggingName(true)) : null,
        firstLinkedDiagram != null ? new ReportLogMessageProperty("LinkedDiagram path", MountUnallocatedProcess.Path(firstLinkedDiagram)) : null);
    }
  }
}
