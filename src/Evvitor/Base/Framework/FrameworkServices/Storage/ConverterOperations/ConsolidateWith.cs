using System.Collections.Generic;
using System.Linq;
using Evvitor.Base.Framework.FrameworkServices.Configuration.StorageConverter;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Method;
using Evvitor.Base.Framework.Serialization.BasicXml;
using Evvitor.Base.Framework.Services;

namespace Evvitor.Base.Framework.FrameworkServices.Storage.ConverterOperations
{
  /// <summary>
  /// <para>
  /// Consolidates an item or diagram with one or more other item(s)/diagram(s)
  /// that are considered to be duplicates. The duplicates are reassigned as if
  /// they were the master item/diagram that, like the diagram/item bound to this operation,
  /// may contain duplicates itself.
  /// </para>
  ///
  /// <note type="caution">
  /// <para>
  /// This happens:
  /// </para>
  /// <list type="number">
  /// <item>
  /// for an item: no matter whether the item types are compatible or not, so use only when you know what you are doing
  /// </item>
  /// <item>
  /// for a diagram: no matter whether there are connectors/links on the diagram, so use only when you know what you are doing
  /// </item>
  /// </list>
  /// </note>
  /// </summary>
  /// <code language="xml">
  ///  &lt;!-- files -->
  ///  &lt;Entity Type="File"&gt;
  ///    &lt;Convert&gt;
  ///      &lt;Operation type="Evvitor.Base.Framework.FrameworkServices.Storage.ConverterOperations.ConsolidateWith"&gt;
  ///        &lt;Setting key="SlaveOriginKeys" value="f549ee8743b04b9ca471b736420af226, 910eb1a3664a41188b642e36cda45cb5, 16b463c6b1054cd4a82b8e54fa8b4f03"/&gt;
  ///      &lt;/&gt;
  ///    &lt;/&gt;
  ///  &lt;/&gt;
  ///
  ///  &lt;!-- diagrams -->
  ///  &lt;Entity Type="ObjectDiagram"&gt;
  ///    &lt;Convert&gt;
  ///      &lt;Operation type="Evvitor.Base.Framework.FrameworkServices.Storage.ConverterOperations.ConsolidateWith"&gt;
  ///        &lt;Setting key="SlaveOriginKeys" value="uuoc987fddb2b54207a15648d9a29875"/&gt;
  ///      &lt;/&gt;
  ///    &lt;/&gt;
  ///  &lt;/&gt;
  /// </code>
  internal class ConsolidateWith : CustomEntityOperationBase
  {
    // the origin keys of the items to be replaced by the item the operation is bound to
    private readonly HashSet<string> _slaveKeys;

    /// <summary>
    /// An absent or empty SlaveOriginKeys setting is rejected when the operation is loaded.
    /// </summary>
    public ConsolidateWith(OperationSetting settings)
    {
      _slaveKeys = settings.TryGetValue("SlaveOriginKeys", out var setting) ? setting.SplitValueToHashSet() : null;

      if (_slaveKeys.IsEmpty())
      {
        throw new System.ArgumentException("SlaveOriginKeys must not be null or empty! " + nameof(ConsolidateWith));
      }
    }

    public override bool Run(IEntity entity, ConverterOptions options)
    {
      // Read before consolidation; it may be null, in which case container attributes are not
      // reset.
      ReleaseCycleBehaviourBase releaseCycleBehaviour = entity.Storage.GetFromApplicationLayerStorage(als => als.Context.Behaviours)?.ReleaseBehaviour;
      bool ok = false;
      if (entity is IItem item)
      {
        ok = ConsolidateItems(item);
      }
      else if (entity is IDiagram diagram)
      {
        ok = ConsolidateDiagrams(diagram);
      }
      else
      {
        // return because no reset is needed
        return false;
      }

      // the init is necessary because there are new shapes on the item/diagram, the old ones may have been deleted without reset
      // but by the reassigned shapes they are not. Therefore, resetting all container attributes that have changed by adding new
      // underlying shapes is safe and simple.
      releaseCycleBehaviour?.ResetAllContainerOriginKeyAttributes(entity);
      return ok;
    }

    /// <summary>
    /// Returns true when at least one slave diagram was merged into the master.
    /// </summary>
    private bool ConsolidateDiagrams(IDiagram diagram)
    {
      IStorage storage = diagram.Storage;
      bool ok = false;
      // Unknown keys are skipped, and the list is materialized before anything is deleted.
      foreach (IDiagram slave in _slaveKeys.Select(k => storage.LoadByOriginKey<IDiagram>(k)).ExcludeNullValues().ToList())
      {
        // The master may be listed among its own slaves; deleting it would lose the target.
        if (slave.Equals(diagram))
        {
          continue;
        }

        // Linked items are captured before the slave is changed or deleted.
        List<IItem> affectedItems = slave.GetLinkedItems().ToList();
        if (slave.TryGetAssociationDiagram(out var associationDiagram))
        {
          storage.Delete(associationDiagram.PrimaryKey);
        }

        // delete corona entities on structure building shapes because they contain coordinates that are relative to the structure building anyway
        storage.Delete(slave.GetShapes().Where(s => s.IsStructureBuilding()).SelectMany(s =>
        {
          var entities = new List<IEntity>();
          foreach (IEntity ent in s.GetCoronaEntitiesToDelete())
          {
            entities.Add(ent);
          }

          entities.Add(s);
          return entities;
        }));

        // re-link items and diagrams
        foreach (IItem item in affectedItems)
        {
          // Adding before removing keeps each item linked to at least one diagram at all times.
          item.AddLinkedDiagram(diagram);
          item.RemoveLinkedDiagram(slave);
        }

        //do not forget to delete slave
        storage.Delete(slave.PrimaryKey);
        ok = true;
      }

      return ok;
    }

    /// <summary>
    /// Every shape, diagram link and connector of each slave is moved to the master before the
    /// slave is deleted.
    /// </summary>
    private bool ConsolidateItems(IItem item)
    {
      // get environment
      IStorage storage = item.Storage;
      bool ok = false;

      // unwrap item type from item
      IItemType itemType = storage
        .GetFromApplicationLayerStorage(als => als.Context.Method)
        .GetItemType(item);

      // iterate and consolidate all slaves
      foreach (IItem slave in _slaveKeys.Select(k => storage.LoadByOriginKey<IItem>(k)).ExcludeNullValues().ToList())
      {
        if (slave.Equals(item))
        {
          continue;
        }

        // unwrap associated association diagram
        if (slave.TryGetAssociationDiagram(out var associationDiagram))
        {
          storage.Delete(associationDiagram.PrimaryKey);
        }

        // relink diagrams
        IEnumerable<IDiagram> linkedDiagrams = slave.GetLinkedDiagrams().ToList();
        foreach (IDiagram diagram in linkedDiagrams)
        {
          diagram.AddLinkedItem(item);
          diagram.RemoveLinkedItem(slave);
        }

        // relink shapes and check item type
        foreach (IShape itemShape in slave.GetShapes().ToList())
        {
          // The shape moves to the master; shapes without a matching shape reference keep their
          // old type.
          itemShape.Item = item;

          // make sure the item type is equal between slave and item shapes
          if (storage
              .GetFromApplicationLayerStorage(als => als.Context.Method)
              .TryGetInterfaceShapeReference(itemType, itemShape.Diagram.Type, out var shapeRef))
          {
            itemShape.Type = shapeRef.Key;
          }
        }

        // relink outgoing connectors
        foreach (IItem itemToConnect in slave.GetSourceItems().ToList())
        {
          // Items that point at the slave are made to point at the master instead.
          itemToConnect.AddTargetItem(item);
          itemToConnect.RemoveTargetItem(slave);
        }

        // relink incoming connectors
        foreach (IItem itemToConnect in slave.GetTargetItems().ToList())
        {
          // The master now points at the slave's targets; the old link is removed from the target
          // side.
          item.AddTargetItem(itemToConnect);
          itemToConnect.RemoveSourceItem(slave);
        }

        // Deleted last, after all references to it have been moved.
        storage.Delete(slave.PrimaryKey);

        ok = true;
      }

      return ok;
    }
  }
}
