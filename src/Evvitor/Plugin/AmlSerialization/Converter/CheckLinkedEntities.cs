/*
 * Checks the hierarchy links between diagrams and the items that link to them, and writes each
 * finding as an error entry to the converter's report log instead of stopping. Run sends a diagram
 * to one check and an item to another. Both checks read the settings and release behaviour stored
 * once by the constructor, and both return false on every path. The diagram check walks its linked
 * items and flags several cases: repeated container types that may appear only once, linked items
 * that lead to several diagrams, shapes of linked items placed inside the diagram itself, and
 * linked items with or without shapes on other diagrams. Each kind of finding goes through its own
 * Report helper, which attaches a fixed set of properties.
 */
using Evvitor.Base.Framework;
using Evvitor.Base.Framework.Configuration;
using Evvitor.Base.Framework.Services;
using Evvitor.Base.Framework.Services.ContextService;
using Evvitor.Base.Framework.FrameworkServices.Configuration.StorageConverter;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using System;
using System.Collections.Generic;
using System.Linq;

// ReSharper disable ParameterHidesMember
// ReSharper disable UseStringInterpolation
// ReSharper disable PossibleMultipleEnumeration
namespace Evvitor.Plugin.AmlSerialization.Converter
{
  /// <summary>
  /// Checks (super-ordinated) linked entities for hierarchy
  /// </summary>
  internal class CheckLinkedEntities : CustomEntityOperationBase
  {
    /// <summary>
    /// Group titles used as log groups, each prefixed by the configured protocol prefix when one is
    /// set. The first title is used only in the constructor's exception text.
    /// </summary>
    private static string GROUP__CHECK_LINKED_ENTITIEIS = "Check the (super-ordinated) linked entities";
    private static string GROUP__CHECK_LINKED_ENTITIEIS_FOR_DIAGRAM = "Check the (super-ordinated) linked items, available for a diagram, including their shapes";
    private static string GROUP__CHECK_LINKED_ENTITIEIS_FOR_ITEM = "Check item (sub-ordinated) linked diagrams";
    /// <summary>
    /// Placeholders are {0} diagram name, {1} diagram type, {2} to {4} the name, type and kind of
    /// the linking item, {5} the number of its linked diagrams and {6} that number minus one. With
    /// 3 linked diagrams the text recommends 2 additional items.
    /// </summary>
    private static string MESSAGE__DIAGRAM_WITH_LINKED_ITEM_WITH_MULTIPLE_LINKED_DIAGRAMS = "Diagram '{0}' of type '{1}' has the (super-ordinated) linking item '{2}' of type '{3}' and kind '{4}' with {5} (subordinated) linked diagrams. RECOMMENDATION: Create {6} additional super-ordinated items within the diagram of the level directly above and link every super-ordinated item to only one of the diagram.";
    /// <summary>
    /// Item-side variant of the message above without the diagram: {3} is the linked-diagram count
    /// and {4} the count minus one.
    /// </summary>
    private static string MESSAGE__LINKED_ITEM_WITH_MULTIPLE_LINKED_DIAGRAMS = "The (super-ordinated) linking item '{0}' of type '{1}' and kind '{2}' has {3} (subordinated) linked diagrams. RECOMMENDATION: Create {4} additional super-ordinated items within the diagram of the level directly above and link every super-ordinated item to only one of the diagrams.";
    /// <summary>
    /// {2} receives the number of problematic linked items collected by the diagram check, not the
    /// total number of linked items.
    /// </summary>
    private static string MESSAGE__MULTIPLE_LINKED_ITEM = "Diagram '{0}' of type '{1}' has {2} problematic - because multiple - (super-ordinated) linking items. RECOMMENDATION: Consolidate the super-ordinated items OR delete all links to the diagram except one link.";
    private static string MESSAGE__NO_LINKED_ITEM = "Diagram '{0}' of type '{1}' has no (super-ordinated) linking item. NOTE: The diagram may also have lost the link from it's original (super-ordinated) linking item, if that item had multiple links. RECOMMENDATION: Create a (own, if the NOTE applies) super-ordinated item within the diagram of the level directly above and link it to the diagram.";
    private static string MESSAGE__NO_OUT_REFERENCING_SHAPES = "Diagram '{0}' of type '{1}' has no shape outside this diagram, that represents the (super-ordinated) linking item. Consequently the diagram is not part of the hierarchy! RECOMMENDATION: Place a shape of the super-ordinated item within the diagram of the level directly above.";
    private static string MESSAGE__OUTSIDE_SHAPES = "Diagram '{0}' of type '{1}' has {2} shape(s) outside the diagram, that (super-ordinated) link it.";
    private static string MESSAGE__SELF_REFERENCING_SHAPES = "Diagram '{0}' of type '{1}' has {2} shape(s) inside the diagram, that (super-ordinated) link it. Consequently there is a/are self-referencing loop(s)! RECOMMENDATION: Check whether self-referencing loop(s) are acceptable for this diagram.";

    /// <summary>
    /// Prefixed to every group title. When no settings are given it stays null, and the
    /// IsNullOrWhiteSpace test at each use turns that into no prefix.
    /// </summary>
    private readonly string _protocolPrefix;
    private readonly ReleaseCycleBehaviourBase _releaseBehaviour;
    /// <summary>
    /// Decides which outcome the outside-shape report fires on; see the comparison in the diagram
    /// check.
    /// </summary>
    private readonly bool _reportCompleteOutsideShapeEvaluation;
    /// <summary>
    /// When set, linked version containers skip both outside-shape evaluations in the diagram
    /// check.
    /// </summary>
    private readonly bool _suppressVersionContainerShapeEvaluation;

    public CheckLinkedEntities(IContext context, AmlOperationSetting settings)
    {
      // With null settings all three settings fields keep their default values: a null prefix and
      // both flags false.
      if (settings != null)
      {
        // A missing ProtocolPrefix key yields an empty prefix.
        _protocolPrefix = settings.TryGetValue("ProtocolPrefix", out KeyValueSetting protocolPrefix) ? protocolPrefix.Value : string.Empty;

        _suppressVersionContainerShapeEvaluation = settings.GetValueBool("SuppressVersionContainerShapeEvaluation", true);
        _reportCompleteOutsideShapeEvaluation = settings.GetValueBool("ReportCompleteOutsideShapeEvaluation", true);
      }

      #region Behaviours

      // Required, because the diagram check sorts linked items into element and version containers
      // through it. Construction fails with MissingMemberException when it is absent, so a built
      // instance always holds one.
      _releaseBehaviour = context.Behaviours.ReleaseBehaviour;

      if (_releaseBehaviour == null)
        throw new MissingMemberException(GROUP__CHECK_LINKED_ENTITIEIS + ". Unable to determine essential release behavior!");

      #endregion Behaviours
    }

    /// <summary>
    /// Logs one outside shape of a linked item. linkedDiagram is the diagram under check, while the
    /// Details property describes the diagram the shape actually sits on, including its path. A
    /// null shape, or a shape without a diagram, produces "[missing]" details and null item
    /// properties rather than a failure.
    /// </summary>
    private static void ReportLinkedItemOutsideShape(ConverterOptions options, IDiagram linkedDiagram, string group, IShape shape, string message, int count)
    {
      var diagram = shape?.Diagram;

      // The "Type" part prints the diagram object itself, so it shows whatever the diagram's
      // ToString returns.
      var details = diagram != null ? $"Type: {diagram}; {nameof(diagram.OriginKey)}: {diagram.OriginKey}; {nameof(diagram.OriginApp)}: {diagram.OriginApp}; Name: {diagram.TryGetDebuggingName()}; Diagram path: {MountUnallocatedProcess.Path(diagram)}" : "[missing]";

      options?.ReportLog?.Log(ReportLogType.Error,
                              group,
                              message,
                              new ReportLogMessageProperty("Classification", $"LinkedItemOutsideShapes_{count}"),
                              new ReportLogMessageProperty("RunTimeType", shape?.Item?.GetEntityTypeDebuggingName()),
                              new ReportLogMessageProperty("EntityType", shape?.Item?.Type),
                              new ReportLogMessageProperty("Kind", shape?.Item?.Kind.ToString()),
                              new ReportLogMessageProperty("OriginKey", shape?.Item?.OriginKey),
                              new ReportLogMessageProperty("OriginApp", shape?.Item?.OriginApp),
                              new ReportLogMessageProperty("Name", shape?.Item?.GetDebuggingName()),
                              new ReportLogMessageProperty("ShapeType", shape?.Type),
                              new ReportLogMessageProperty("LinkedDiagramType", linkedDiagram.Type),
                              new ReportLogMessageProperty("LinkedDiagramOriginKey", linkedDiagram.OriginKey),
                              new ReportLogMessageProperty("LinkedDiagramOriginApp", linkedDiagram.OriginApp),
                              new ReportLogMessageProperty("LinkedDiagramName", linkedDiagram.TryGetDebuggingName()),
                              new ReportLogMessageProperty("LinkedDiagram path", MountUnallocatedProcess.Path(linkedDiagram)),
                              new ReportLogMessageProperty("Details", details));
    }

    /// <summary>
    /// Logs one of several diagrams reached through the same linked item; here linkedDiagram is
    /// that reached diagram. count is its 1-based position, so each entry gets its own
    /// Classification, such as LinkedItemWithMultipleLinkedDiagrams_2.
    /// </summary>
    private static void ReportLinkedItemWithMultipleLinkedDiagrams(ConverterOptions options, IDiagram linkedDiagram, string group, IItem linkedItem, string message, int count)
    {
      options?.ReportLog?.Log(ReportLogType.Error,
                              group,
                              message,
                              new ReportLogMessageProperty("Classification", $"LinkedItemWithMultipleLinkedDiagrams_{count}"),
                              new ReportLogMessageProperty("RunTimeType", linkedItem.GetEntityTypeDebuggingName()),
                              new ReportLogMessageProperty("EntityType", linkedItem.Type),
                              new ReportLogMessageProperty("Kind", linkedItem.Kind.ToString()),
                              new ReportLogMessageProperty("OriginKey", linkedItem.OriginKey),
                              new ReportLogMessageProperty("OriginApp", linkedItem.OriginApp),
                              new ReportLogMessageProperty("Name", linkedItem.GetDebuggingName()),
                              new ReportLogMessageProperty("LinkedDiagramType", linkedDiagram.Type),
                              new ReportLogMessageProperty("LinkedDiagramOriginKey", linkedDiagram.OriginKey),
                              new ReportLogMessageProperty("LinkedDiagramOriginApp", linkedDiagram.OriginApp),
                              new ReportLogMessageProperty("LinkedDiagramName", linkedDiagram.TryGetDebuggingName()),
                              new ReportLogMessageProperty("LinkedDiagram path", MountUnallocatedProcess.Path(linkedDiagram)));
    }

    /// <summary>
    /// Logs a linked item that has no shape outside the checked diagram. The Classification has no
    /// count suffix because only one entry is written per item.
    /// </summary>
    private static void ReportLinkedItemWithoutOutsideShapes(ConverterOptions options, IDiagram linkedDiagram, string group, IItem linkedItem, string message)
    {
      options?.ReportLog?.Log(ReportLogType.Error,
                              group,
                              message,
                              new ReportLogMessageProperty("Classification", "LinkedItemWithoutOutsideShapes"),
                              new ReportLogMessageProperty("RunTimeType", linkedItem.GetEntityTypeDebuggingName()),
                              new ReportLogMessageProperty("EntityType", linkedItem.Type),
                              new ReportLogMessageProperty("Kind", linkedItem.Kind.ToString()),
                              new ReportLogMessageProperty("OriginKey", linkedItem.OriginKey),
                              new ReportLogMessageProperty("OriginApp", linkedItem.OriginApp),
                              new ReportLogMessageProperty("Name", linkedItem.GetDebuggingName()),
                              new ReportLogMessageProperty("LinkedDiagramType", linkedDiagram.Type),
                              new ReportLogMessageProperty("LinkedDiagramOriginKey", linkedDiagram.OriginKey),
                              new ReportLogMessageProperty("LinkedDiagramOriginApp", linkedDiagram.OriginApp),
                              new ReportLogMessageProperty("LinkedDiagramName", linkedDiagram.TryGetDebuggingName()),
                              new ReportLogMessageProperty("LinkedDiagram path", MountUnallocatedProcess.Path(linkedDiagram)));
    }

    /// <summary>
    /// Logs one shape of a linked item that is placed inside the checked diagram itself. shape must
    /// not be null here; only its Item may be.
    /// </summary>
    private static void ReportLinkedItemWithSelfReferencingShapes(ConverterOptions options, IDiagram linkedDiagram, string group, IShape shape, string message, int count)
    {
      options?.ReportLog?.Log(ReportLogType.Error,
                              group,
                              message,
                              new ReportLogMessageProperty("Classification", $"LinkedItemWithSelfReferencingShapes_{count}"),
                              new ReportLogMessageProperty("RunTimeType", shape.Item?.GetEntityTypeDebuggingName()),
                              new ReportLogMessageProperty("EntityType", shape.Item?.Type),
                              new ReportLogMessageProperty("Kind", shape.Item?.Kind.ToString()),
                              new ReportLogMessageProperty("OriginKey", shape.Item?.OriginKey),
                              new ReportLogMessageProperty("OriginApp", shape.Item?.OriginApp),
                              new ReportLogMessageProperty("Name", shape.Item?.GetDebuggingName()),
                              new ReportLogMessageProperty("ShapeType", shape.Type),
                              new ReportLogMessageProperty("LinkedDiagramType", linkedDiagram.Type),
                              new ReportLogMessageProperty("LinkedDiagramOriginKey", linkedDiagram.OriginKey),
                              new ReportLogMessageProperty("LinkedDiagramOriginApp", linkedDiagram.OriginApp),
                              new ReportLogMessageProperty("LinkedDiagramName", linkedDiagram.TryGetDebuggingName()),
                              new ReportLogMessageProperty("LinkedDiagram path", MountUnallocatedProcess.Path(linkedDiagram)));
    }

    /// <summary>
    /// Logs one problematic linked item against the diagram. The entity properties describe the
    /// diagram, with Kind fixed to "[missing]", and the Item properties describe the linked item.
    /// </summary>
    private static void ReportMultipleOrExceptionalLinkedItems(ConverterOptions options, IDiagram diagram, string group, IItem linkedItem, string message, int count)
    {
      options?.ReportLog?.Log(ReportLogType.Error,
                              group,
                              message,
                              new ReportLogMessageProperty("Classification", $"MultipleOrExceptionalLinkedItems_{count}"),
                              new ReportLogMessageProperty("RunTimeType", diagram.GetEntityTypeDebuggingName()),
                              new ReportLogMessageProperty("EntityType", diagram.Type),
                              new ReportLogMessageProperty("Kind", "[missing]"),
                              new ReportLogMessageProperty("OriginKey", diagram.OriginKey),
                              new ReportLogMessageProperty("OriginApp", diagram.OriginApp),
                              new ReportLogMessageProperty("Name", diagram.GetDebuggingName()),
                              new ReportLogMessageProperty("Diagram path", MountUnallocatedProcess.Path(diagram)),
                              new ReportLogMessageProperty("ItemType", linkedItem.Type),
                              new ReportLogMessageProperty("ItemKind", linkedItem.Kind.ToString()),
                              new ReportLogMessageProperty("ItemOriginKey", linkedItem.OriginKey),
                              new ReportLogMessageProperty("ItemName", linkedItem.TryGetDebuggingName()));
    }

    /// <summary>
    /// Builds its own message from MESSAGE__NO_LINKED_ITEM, unlike the other helpers, which receive
    /// a preformatted message.
    /// </summary>
    private static void ReportNoLinkedItem(ConverterOptions options, IDiagram diagram, string group)
    {
      options?.ReportLog?.Log(ReportLogType.Error,
                              group,
                              string.Format(MESSAGE__NO_LINKED_ITEM, diagram.TryGetDebuggingName(), diagram.Type),
                              new ReportLogMessageProperty("Classification", "NoLinkedItem"),
                              new ReportLogMessageProperty("RunTimeType", diagram.GetEntityTypeDebuggingName()),
                              new ReportLogMessageProperty("EntityType", diagram.Type),
                              new ReportLogMessageProperty("Kind", "[missing]"),
                              new ReportLogMessageProperty("OriginKey", diagram.OriginKey),
                              new ReportLogMessageProperty("OriginApp", diagram.OriginApp),
                              new ReportLogMessageProperty("Name", diagram.GetDebuggingName()),
                              new ReportLogMessageProperty("Diagram path", MountUnallocatedProcess.Path(diagram)));
    }

    /// <summary>
    /// The diagram test comes first, so an entity that is both a diagram and an item is checked
    /// only as a diagram. Any other entity is ignored, and every path returns false.
    /// </summary>
    public override bool Run(IEntity entity, ConverterOptions options)
    {
      if (entity is IDiagram)
        return PerformCheck(entity as IDiagram, options);

      if (entity is IItem)
        return PerformCheck(entity as IItem, options);

      return false;
    }

    /// <summary>
    /// Runs the checks below one after another. Each check that finds something logs under the
    /// diagram group, and no finding stops the later checks.
    /// </summary>
    private bool PerformCheck(IDiagram diagram, ConverterOptions options)
    {
      // note: references to via linked item - shared exact one-to-many

      var linkedItems = diagram.GetLinkedItems();

      // A diagram without linked items gets a single report and skips all later checks, since each
      // of them starts from the linked items.
      if (linkedItems.IsEmpty())
      {
        // Prefix and group title are joined directly, with no separator between them.
        var group = (string.IsNullOrWhiteSpace(_protocolPrefix) ? "" : _protocolPrefix) + GROUP__CHECK_LINKED_ENTITIEIS_FOR_DIAGRAM;
        ReportNoLinkedItem(options, diagram, group);

        return false;
      }

      // Where is deferred, so these and the following sequences are re-evaluated against the
      // release behaviour each time they are counted, enumerated or searched with Contains.
      var linkedElementContainers = _releaseBehaviour != null ? linkedItems.Where(i => _releaseBehaviour.IsElementContainer(i.Type)) : new List<IItem>();
      var linkedVersionContainers = _releaseBehaviour != null ? linkedItems.Where(i => _releaseBehaviour.IsVersionContainer(i.Type)) : new List<IItem>();

      // Items that are neither element nor version containers. Any such item counts as
      // problematic, even when it is the only linked item.
      var otherLinkedItems = linkedItems.Where(i => !linkedElementContainers.Contains(i) && !linkedVersionContainers.Contains(i));

      var problematicLinkedItems = new List<IItem>();

      // A single element container and a single version container are both accepted, but more than
      // one of either kind makes all items of that kind problematic. For example, one element
      // container, two version containers and one other item give 0 + 2 + 1 = 3 problematic items.
      if (linkedElementContainers.Count() > 1)
        problematicLinkedItems.AddRange(linkedElementContainers);

      if (linkedVersionContainers.Count() > 1)
        problematicLinkedItems.AddRange(linkedVersionContainers);

      if (otherLinkedItems.IsNotEmpty())
        problematicLinkedItems.AddRange(otherLinkedItems);

      if (problematicLinkedItems.Count > 0)
      {
        var group = (string.IsNullOrWhiteSpace(_protocolPrefix) ? "" : _protocolPrefix) + GROUP__CHECK_LINKED_ENTITIEIS_FOR_DIAGRAM;
        // The message is built once with the total and repeated in each entry, while count numbers
        // the entries 1 to N in list order.
        var message = string.Format(MESSAGE__MULTIPLE_LINKED_ITEM, diagram.TryGetDebuggingName(), diagram.Type, problematicLinkedItems.Count);

        var count = 0;
        foreach (var problematicLinkedItem in problematicLinkedItems)
        {
          count++;
          ReportMultipleOrExceptionalLinkedItems(options, diagram, group, problematicLinkedItem, message, count);
        }
      }

      foreach (var linkedItem in linkedItems)
      {
        // Association and release cycle diagrams are removed before counting, so they never count
        // as competing targets of the linked item.
        var linkedDiagrams = linkedItem.GetLinkedDiagrams().ExcludeAssociationDiagrams().ExcludeReleaseCycleDiagrams();
        // For example, a linked item leading to 3 diagrams yields one message naming 3 diagrams
        // and recommending 2 more items. That message is logged three times, with counts 1 to 3,
        // each entry against one of those diagrams.
        if (linkedDiagrams.Count() > 1)
        {
          var message = string.Format(MESSAGE__DIAGRAM_WITH_LINKED_ITEM_WITH_MULTIPLE_LINKED_DIAGRAMS, diagram.TryGetDebuggingName(), diagram.Type, linkedItem.TryGetDebuggingName(), linkedItem.Type, linkedItem.Kind, linkedDiagrams.Count(), linkedDiagrams.Count() - 1);

          var count = 0;
          foreach (var linkedDiagram in linkedDiagrams)
          {
            count++;
            var group = (string.IsNullOrWhiteSpace(_protocolPrefix) ? "" : _protocolPrefix) + GROUP__CHECK_LINKED_ENTITIEIS_FOR_DIAGRAM;
            ReportLinkedItemWithMultipleLinkedDiagrams(options, linkedDiagram, group, linkedItem, message, count);
          }
        }
      }

      // Selects shapes of the linked items that sit on this very diagram, found by comparing each
      // shape's DiagramKey with the diagram's PrimaryKey. Such a shape means the diagram contains
      // an item that links down to the diagram itself.
      var referencingShapes = linkedItems.SelectMany(i => i.GetShapes())
                                         .Where(s => s.DiagramKey.Equals(diagram.PrimaryKey));
      if (!referencingShapes.IsEmpty())
      {
        var group = (string.IsNullOrWhiteSpace(_protocolPrefix) ? "" : _protocolPrefix) + GROUP__CHECK_LINKED_ENTITIEIS_FOR_DIAGRAM;
        var message = string.Format(MESSAGE__SELF_REFERENCING_SHAPES, diagram.TryGetDebuggingName(), diagram.Type, referencingShapes.Count());

        var count = 0;
        foreach (var referencingShape in referencingShapes)
        {
          count++;
          ReportLinkedItemWithSelfReferencingShapes(options, diagram, group, referencingShape, message, count);
        }
      }

      // Runs independently of the problematic-item report, so items already reported above are
      // evaluated here as well.
      foreach (var linkedItem in linkedItems)
      {
        if (_suppressVersionContainerShapeEvaluation && linkedVersionContainers.Contains(linkedItem))
          continue;

        // The complement of the self-referencing selection: shapes of this item on any other
        // diagram.
        var referencedShapes = linkedItem.GetShapes()
                                         .Where(s => !s.DiagramKey.Equals(diagram.PrimaryKey));
        // When the flag is true, entries are written whenever outside shapes exist, one per shape,
        // with counts 1 to N. When the flag is false the condition holds only for an empty
        // sequence, so the loop runs zero times and nothing is logged.
        if (_reportCompleteOutsideShapeEvaluation == referencedShapes.IsNotEmpty())
        {
          var group = (string.IsNullOrWhiteSpace(_protocolPrefix) ? "" : _protocolPrefix) + GROUP__CHECK_LINKED_ENTITIEIS_FOR_DIAGRAM;
          var message = string.Format(MESSAGE__OUTSIDE_SHAPES, diagram.TryGetDebuggingName(), diagram.Type, referencedShapes.Count());

          var count = 0;
          foreach (var referencedShape in referencedShapes)
          {
            count++;
            ReportLinkedItemOutsideShape(options, diagram, group, referencedShape, message, count);
          }
        }

        // Does not depend on the flag. Every evaluated item with no shape on another diagram gets
        // the NO_OUT_REFERENCING_SHAPES report.
        if (!referencedShapes.IsNotEmpty())
        {
          var group = (string.IsNullOrWhiteSpace(_protocolPrefix) ? "" : _protocolPrefix) + GROUP__CHECK_LINKED_ENTITIEIS_FOR_DIAGRAM;
          var message = string.Format(MESSAGE__NO_OUT_REFERENCING_SHAPES, diagram.TryGetDebuggingName(), diagram.Type);

          ReportLinkedItemWithoutOutsideShapes(options, diagram, group, linkedItem, message);
        }
      }

      return false;
    }

    /// <summary>
    /// Unlike the diagram check, this item check counts linked diagrams without excluding
    /// association or release cycle diagrams.
    /// </summary>
    private bool PerformCheck(IItem item, ConverterOptions options)
    {
      // note: references to via linked diagram - shared exact one-to-many
      var linkedDiagrams = item.GetLinkedDiagrams();
      // Reports only when the item has more than one linked diagram; an item with none or one
      // passes.
      if (!linkedDiagrams.OneOrEmpty())
      {
        // Uses the same count arithmetic as the diagram check: 4 linked diagrams give a count of 4
        // and a recommendation of 3 more items.
        var message = string.Format(MESSAGE__LINKED_ITEM_WITH_MULTIPLE_LINKED_DIAGRAMS, item.TryGetDebuggingName(), item.Type, item.Kind, linkedDiagrams.Count(), linkedDiagrams.Count() - 1);

        foreach (var linkedDiagram in linkedDiagrams)
        {
          var group = (string.IsNullOrWhiteSpace(_protocolPrefix) ? "" : _protocolPrefix) + GROUP__CHECK_LINKED_ENTITIEIS_FOR_ITEM;
          // Logged inline, one entry per linked diagram. The Classification has no count suffix
          // and there are no item properties, so the item appears only in the message text.
          options?.ReportLog?.Log(ReportLogType.Error,
                                  group,
                                  message,
                                  new ReportLogMessageProperty("Classification", "LinkedItemWithMultipleLinkedDiagrams"),
                                  new ReportLogMessageProperty("RunTimeType", linkedDiagram.GetEntityTypeDebuggingName()),
                                  new ReportLogMessageProperty("EntityType", linkedDiagram.Type),
                                  new ReportLogMessageProperty("OriginKey", linkedDiagram.OriginKey),
                                  new ReportLogMessageProperty("OriginApp", linkedDiagram.OriginApp),
                                  new ReportLogMessageProperty("Name", linkedDiagram.TryGetDebuggingName()),
                                  new ReportLogMessageProperty("Diagram path", MountUnallocatedProcess.Path(linkedDiagram)));
        }
      }

      // Like the diagram check, the item check only reports findings and returns false.
      return false;
    }
  }
}
