using System;
using System.Linq;
using Evvitor.Base.Framework;
using Evvitor.Base.Framework.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.StorageConverter;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Method;
using Evvitor.Base.Framework.Services.ContextService;
using Evvitor.Base.Framework.Services;

namespace Evvitor.Plugin.AmlSerialization.Converter
{
  /// <summary>
  /// This operation merges items which are be feforehand loaded from an AML document or database.
  /// The operation here uses the origin keys of release cycle (I)tems, e.g. OriginKey 'releasecycle_system_20210203_804f2a_4140.1'. The version numbers of these items are not considered, but rather the origin key.
  /// The operation merges a release cycle item of a certain version with another release cycle item. When loading the first thing, an eventually corresponding sibling item with the same type and origin key needs to be present in the system.
  /// Of course other items linked via relation diagrams could be siblings, but such an operation would be much more complicated, because such items could also have container items for marked items, which would need to be transformed.
  /// This operation deals only with merging container items.
  /// </summary>
  public class MergeMarkedItemsToOneElementContainer : CustomEntityOperationBase
  {
    private const string GROUP__MERGE_MARKED_ITEMS_TO_ONE_ELEMENT_CONTAINER = "Merge marked items to one element container";

    private readonly string _markAttributeType;

    private readonly ReleaseCycleBehaviourBase _releaseBehaviour;

    /// <summary>
    /// Constructor.
    /// </summary>
    /// <param name="context">The Evvitor context.</param>
    /// <param name="settings">The AML operation settings come from AML package using AmlOperationSettingsBasedOnLocalMemory.</param>
    public MergeMarkedItemsToOneElementContainer(IContext context, AmlOperationSetting settings)
    {
      // A missing "MarkAttributeType" setting leaves the attribute type null, which is then used
      // as the lookup key for every item.
      this._markAttributeType = settings.TryGetValue("MarkAttributeType", out KeyValueSetting value) ? value.Value : null;
      // The release behaviour is read once here; all version, state and container lookups below go
      // through it.
      this._releaseBehaviour = context.Behaviours.ReleaseBehaviour;
    }

    /// <inheritdoc />
    public override bool Run(IEntity entity, ConverterOptions options)
    {
      // Only items that the release behaviour treats as version entities take part; everything
      // else is left unchanged.
      if (!(entity is IItem item) || !this._releaseBehaviour.IsVersionEntity(item))
      {
        return false;
      }

      // The first value of the mark attribute must be a string holding the sibling's origin key; a
      // non-string value counts as absent.
      var otherItemOriginKey = item?.GetAttributes(this._markAttributeType.YieldThis()).FirstOrDefault()?.Value as string;
      if (string.IsNullOrWhiteSpace(otherItemOriginKey))
      {
        return false;
      }

      // The sibling is found by origin key alone, and its version number plays no part in the
      // match.
      var otherItem = entity.Storage.LoadByOriginKey<IItem>(otherItemOriginKey);
      // A missing sibling is logged only as information and leaves both items unchanged.
      if (otherItem == null)
      {
        // Log each entity where there are problems with containers
        options?.ReportLog?.Log(
          ReportLogType.Information,
          GROUP__MERGE_MARKED_ITEMS_TO_ONE_ELEMENT_CONTAINER,
          $"The sibling of Item {item.TryGetDebuggingName(true)} of type '{item.Type}' with OriginKey '{item.OriginKey}' and sibling OriginKey '{otherItemOriginKey}' could not be found.",
          new ReportLogMessageProperty("Classification", "NoSiblingItem"),
          new ReportLogMessageProperty("RunTimeType", item.GetEntityTypeDebuggingName()),
          new ReportLogMessageProperty("EntityType", item.Type),
          new ReportLogMessageProperty("Kind", $"{item.Kind}"),
          !string.IsNullOrEmpty(item.OriginKey) ? new ReportLogMessageProperty("OriginKey", item.OriginKey) : null,
          !string.IsNullOrEmpty(item.OriginApp) ? new ReportLogMessageProperty("OriginApp", item.OriginApp) : null,
          new ReportLogMessageProperty("Name", item.GetDebuggingName(true)));

        return false;
      }

      // A sibling of another type is logged as an error, and nothing is merged.
      if (otherItem.Type != item.Type)
      {
        // Log each entity where there are problems with containers
        options?.ReportLog?.Log(
          ReportLogType.Error,
          GROUP__MERGE_MARKED_ITEMS_TO_ONE_ELEMENT_CONTAINER,
          $"The sibling of Item {item.TryGetDebuggingName(true)} of type '{item.Type}' with OriginKey '{item.OriginKey}' and sibling origin key '{otherItemOriginKey}' has the wrong type: '{otherItem.Type}'.",
          new ReportLogMessageProperty("Classification", "WrongSiblingItemType"),
          new ReportLogMessageProperty("RunTimeType", item.GetEntityTypeDebuggingName()),
          new ReportLogMessageProperty("EntityType", item.Type),
          new ReportLogMessageProperty("Kind", $"{item.Kind}"),
          !string.IsNullOrEmpty(item.OriginKey) ? new ReportLogMessageProperty("OriginKey", item.OriginKey) : null,
          !string.IsNullOrEmpty(item.OriginApp) ? new ReportLogMessageProperty("OriginApp", item.OriginApp) : null,
          new ReportLogMessageProperty("Name", item.GetDebuggingName(true)),
          new ReportLogMessageProperty("Details", $"Sibling item name '{otherItem.TryGetDebuggingName(true)}' with type '{otherItem.Type}' and origin key '{otherItem.OriginKey}'."));

        return false;
      }

      // Version numbers are adjusted only after the containers were joined, so a failed merge
      // leaves both versions untouched.
      var result = this.MergeContainers(item, otherItem, out IItem container);

      if (result)
      {
        this.AdjustVersionNumbersAndSetVersionAttributesOnContainer(item, otherItem, container);
      }

      return result;
    }
    
    private void AdjustVersionNumbersAndSetVersionAttributesOnContainer(IItem item, IItem otherItem, IItem container)
    {
      // When neither item is released while the other is in process, both keep this version and
      // the container maximum is set from it.
      Version version = this._releaseBehaviour.GetVersion(item);

      Version otherItemVersion = version;
      if (this._releaseBehaviour.IsInStateReleased(item) && this._releaseBehaviour.IsInStateInProcess(otherItem))
      {
        // The in-process sibling becomes the next minor of the released item, e.g. a released 2.3
        // turns the sibling into 2.4, with the minor number written separately.
        otherItemVersion = new Version(version.Major, version.Minor + 1);
        otherItem.SetAttributeValue(this._releaseBehaviour.AttributeMajorVersion, otherItemVersion.Major);
        otherItem.SetAttributeValue(this._releaseBehaviour.AttributeMinorVersion, otherItemVersion.Minor);
        container.SetAttributeValue("application/x-attribute.release-cycle.version-originkey-last-in-process-or-released", otherItem.OriginKey);
        container.SetAttributeValue("application/x-attribute.release-cycle.version-originkey-released", item.OriginKey);
        container.SetAttributeValue("application/x-attribute.release-cycle.version-originkey-released-or-last-in-process", item.OriginKey);
      }
      else if (this._releaseBehaviour.IsInStateReleased(otherItem) && this._releaseBehaviour.IsInStateInProcess(item))
      {
        // The roles are swapped: the released sibling supplies the base version and this item
        // becomes the next minor.
        version = this._releaseBehaviour.GetVersion(otherItem);
        otherItemVersion = new Version(version.Major, version.Minor + 1);
        item.SetAttributeValue(this._releaseBehaviour.AttributeMajorVersion, otherItemVersion.Major);
        item.SetAttributeValue(this._releaseBehaviour.AttributeMinorVersion, otherItemVersion.Minor);
        container.SetAttributeValue("application/x-attribute.release-cycle.version-originkey-last-in-process-or-released", item.OriginKey);
        container.SetAttributeValue("application/x-attribute.release-cycle.version-originkey-released", otherItem.OriginKey);
        container.SetAttributeValue("application/x-attribute.release-cycle.version-originkey-released-or-last-in-process", otherItem.OriginKey);
      }

      // The container maximum always comes from otherItemVersion, which holds the incremented
      // version only in the two branches above.
      container.SetAttributeValue("application/x-attribute.release-cycle.max-major-version", otherItemVersion.Major);
      container.SetAttributeValue("application/x-attribute.release-cycle.max-minor-version", otherItemVersion.Minor);
    }

    /// <summary>
    /// The container of the first item survives; the sibling's container, if any, is emptied into
    /// it and deleted.
    /// </summary>
    private bool MergeContainers(IItem version, IItem otherItem, out IItem container)
    {
      container = this._releaseBehaviour.GetElementContainer(version);
      var oldContainer = this._releaseBehaviour.GetElementContainer(otherItem);

      // Without a container on the first item nothing is merged and no version is adjusted.
      if (container == null)
      {
        return false;
      }

      if (oldContainer != null && Equals(oldContainer.PrimaryKey, container.PrimaryKey))
      {
        return true;
      }

      if (oldContainer != null)
      {
        // Each collection is copied with ToList before the loop, because relinking changes the
        // collection being enumerated.
        foreach (var shape in oldContainer.GetShapes().ToList())
        {
          shape.Item = container;
        }

        foreach (var outgoingItem in oldContainer.GetTargetItems().ToList())
        {
          outgoingItem.RemoveSourceItem(oldContainer);
          outgoingItem.AddSourceItem(container);
        }

        foreach (var incomingItem in oldContainer.GetSourceItems().ToList())
        {
          incomingItem.RemoveTargetItem(oldContainer);
          incomingItem.AddTargetItem(container);
        }

        foreach (var diagram in oldContainer.GetLinkedDiagrams().ToList())
        {
          oldContainer.RemoveLinkedDiagram(diagram);
          container.AddLinkedDiagram(diagram);
        }

        // The old container is deleted only after all shapes, relations and diagrams were moved
        // off it.
        version.Storage.Delete(oldContainer.PrimaryKey);
      }
      else
      {
        // With no old container, the sibling is connected to the surviving container through a
        // relation of the container relation type.
        if (!StorageUtility.Connect(
          container,
          otherItem,
          out IItem relationItemOfContainer,
          out IItem newElement,
          out IItem relationItemOfElementContainer,
          out IItemType relationType,
          it => it.Key == this._releaseBehaviour.ContainerRelationType))
        {
          return false;
        }
      }

      return true;
    }
  }
}
