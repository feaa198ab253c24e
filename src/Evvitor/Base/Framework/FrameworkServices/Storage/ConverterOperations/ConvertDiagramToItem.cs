/*
 * Converts a diagram into a new item of the configured type, connects it to the diagram's related
 * items, copies the diagram's attributes onto it and deletes the diagram. The constructor reads
 * the target item type, a list of linked item types and a list of displayed shape types. Each
 * listed type name is also looked up as its own setting key, whose value names the connection item
 * type. HandleLinkedItems and HandleDisplayedShapes apply the same three checks and skip an entry
 * with a warning when any check fails: a mapping exists, the connection type exists in the method,
 * and it allows a connection between the two types. Run returns false without changing storage
 * when the context is not a diagram or the item cannot be resolved or created.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Configuration.StorageConverter;
using Evvitor.Base.Framework.FrameworkServices.Storage.ApplicationLayer;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Method;

namespace Evvitor.Base.Framework.FrameworkServices.Storage.ConverterOperations;

public class ConvertDiagramToItem : CustomEntityOperationBase
{
    private readonly Dictionary<string, string> _displayedShapesConnectionMapping;
    private readonly IEnumerable<string> _displayedShapeTypes;
    private readonly string _itemType;
    private readonly Dictionary<string, string> _linkedItemsConnectionMapping;
    private readonly IEnumerable<string> _linkedItemTypes;

    public ConvertDiagramToItem(SettingsBase settings)
    {
        _itemType = settings.TryGetValue("ItemType", out var keyValPair) ? keyValPair.Value : null;
        // The list value is turned into a set of type names; a missing setting gives an empty
        // list, and that category is then never processed.
        _linkedItemTypes = settings.TryGetValue("LinkedItemTypes", out keyValPair)
            ? keyValPair.SplitValueToHashSet()
            : Enumerable.Empty<string>();

        _linkedItemsConnectionMapping = new Dictionary<string, string>();
        // For each listed type, the setting of the same name holds its connection type. A listed
        // type without such a setting gets no mapping and is later skipped with a "No mapping"
        // warning.
        foreach (var setting in _linkedItemTypes)
        {
            if (settings.TryGetValue(setting, out keyValPair))
            {
                _linkedItemsConnectionMapping[setting] = keyValPair.Value;
            }
        }

        _displayedShapeTypes = settings.TryGetValue("DisplayedShapeTypes", out keyValPair)
            ? keyValPair.SplitValueToHashSet()
            : Enumerable.Empty<string>();

        _displayedShapesConnectionMapping = new Dictionary<string, string>();
        foreach (var setting in _displayedShapeTypes)
        {
            if (settings.TryGetValue(setting, out keyValPair))
            {
                _displayedShapesConnectionMapping[setting] = keyValPair.Value;
            }
        }
    }

    public override bool Run(IEntity context, ConverterOptions options)
    {
        // only diagrams can be converted
        if (!(context is IDiagram diagram))
        {
            // A non-diagram context is logged and rejected before the storage is touched.
            LoggingUtility.LogWarning(context.GetEventLog(), 0,
                "ConvertDiagramToItem should only be called for IDiagram but was called for {Name}",
                context?.GetType().Name);
            return false;
        }

        var storage = context.Storage;

        // check the item type exists in the resulting storage
        var method = storage.GetFromApplicationLayerStorage(als => als.Context.Method);
        // The configured name is resolved through the method in the application layer context, and
        // a type the method does not know ends the run.
        var itemType = method.GetItemType(_itemType);

        if (itemType == null)
        {
            LoggingUtility.LogWarning(storage.GetEventLog(), 0, "ItemType {ItemType} doesn't exist in method",
                _itemType);
            return false;
        }

        // generate transient item of this type
        var newItem = storage.CreateTransientItem(itemType.DefaultKind);
        if (newItem == null)
        {
            LoggingUtility.LogWarning(storage.GetEventLog(), 0,
                "ConvertDiagramToItem could not create a new item of type {ItemType}", _itemType);
            return false;
        }

        newItem.Type = _itemType;
        storage.StoreWithDependencies(newItem);

        // Linked items are connected before displayed-shape items, and both happen before the
        // attributes are copied.
        HandleLinkedItems(diagram, method, newItem);
        HandleDisplayedShapes(diagram, method, newItem);

        // copy attributes of diagram to new item
        var origDiag = diagram is Evvitor.Base.Framework.FrameworkServices.Storage.ApplicationLayer.DiagramProxy proxy
            ? proxy.OriginDiagram
            : diagram;
        // For a diagram proxy, attributes are read from its origin diagram. Each attribute is
        // copied only when the new item allows that type and culture, and a failing copy is logged
        // without stopping the others.
        foreach (var attribute in origDiag.GetAttributes(null))
        {
            if (newItem.IsAttributePossible(attribute.Type, attribute.Culture))
            {
                try
                {
                    newItem.SetAttributeValue(attribute.Type, attribute.Culture, attribute.Value);
                }
                catch (Exception ex)
                {
                    LoggingUtility.LogException(ex);
                }
            }
        }

        // delete the original diagram
        storage.Delete(diagram.PrimaryKey);
        // Returns true once the diagram is deleted, even if some connections or attribute copies
        // were skipped or failed.
        return true;
    }


    /// <summary>
    /// Handles shapes whose type is in the displayed-shape list. The mapping is keyed by shape
    /// type, but the connection check uses the type of the item behind the shape. The connection is
    /// made from the new item toward the shape's item.
    /// </summary>
    private void HandleDisplayedShapes(IDiagram diagram, IMethod method, IItem newItem)
    {
        // iterate over all displayed shapes
        foreach (var shape in diagram.GetShapes().Where(s => s.Type.In(_displayedShapeTypes)))
        {
            var linkedItem = shape.Item;
            if (!_displayedShapesConnectionMapping.TryGetValue(shape.Type, out var connectionType))
            {
                LoggingUtility.LogWarning(diagram.GetEventLog(), 0, "No mapping for linked ItemType {Type}",
                    linkedItem.Type);
                continue;
            }

            var connectionItemType = method.GetItemType(connectionType);
            if (connectionItemType == null)
            {
                LoggingUtility.LogWarning(diagram.GetEventLog(), 0,
                    "Connection ItemType {ConnectionType} doesn't exist in method", connectionType);
                continue;
            }

            // validate the connection between the items
            var foundConnection = connectionItemType.OrderedConnections.Any(c =>
                (c.TargetKey == _itemType && c.SourceKey == linkedItem.Type) ||
                (c.TargetKey == linkedItem.Type && c.SourceKey == _itemType));
            // The connection type must list the new item's type and the other item's type as
            // source and target, in either order.
            if (!foundConnection)
            {
                LoggingUtility.LogWarning(diagram.GetEventLog(), 0,
                    "Connection ItemType {ConnectionType} cannot connect {ItemType1} and {ItemType2}",
                    connectionItemType, _itemType, linkedItem.Type);
                continue;
            }

            // connect items using preffered connection type
            if (!newItem.Connect(linkedItem, out _, out _, out _, out _, x => x.Equals(connectionItemType),
                    Direction.Both, false))
            {
                LoggingUtility.LogWarning(diagram.GetEventLog(), 0,
                    "Could not connect items \"{Item}\" and \"{NewItem}\"",
                    linkedItem.GetDebuggingName(true), newItem.GetDebuggingName(true));
            }
        }
    }

    /// <summary>
    /// Same procedure as for displayed shapes, but keyed by the linked item's own type, with the
    /// connection made from the linked item toward the new item.
    /// </summary>
    private void HandleLinkedItems(IDiagram diagram, IMethod method, IItem newItem)
    {
        // iterate over all linked items
        foreach (var linkedItem in diagram.GetLinkedItems().Where(i => i.Type.In(_linkedItemTypes)))
        {
            if (!_linkedItemsConnectionMapping.TryGetValue(linkedItem.Type, out var connectionType))
            {
                LoggingUtility.LogWarning(diagram.GetEventLog(), 0, "No mapping for linked ItemType " + linkedItem.Type);
                continue;
            }

            var connectionItemType = method.GetItemType(connectionType);
            if (connectionItemType == null)
            {
                LoggingUtility.LogWarning(diagram.GetEventLog(), 0,
                    "Connection ItemType {ConnectionType} doesn't exist in method", connectionType);
                continue;
            }

            var foundConnection = connectionItemType.OrderedConnections.Any(c =>
                (c.TargetKey == _itemType && c.SourceKey == linkedItem.Type) ||
                (c.TargetKey == linkedItem.Type && c.SourceKey == _itemType));
            if (!foundConnection)
            {
                LoggingUtility.LogWarning(diagram.GetEventLog(), 0,
                    "Connection ItemType {ConnectionType} cannot connect {ItemType1} and {ItemType2}", connectionType,
                    _itemType, linkedItem.Type);
                continue;
            }

            // connect items using preffered connection type
            if (!linkedItem.Connect(newItem, out _, out _, out _, out _, x => x.Equals(connectionItemType),
                    Direction.Both, false))
            {
                // A failed connection is only logged, and the loop goes on with the next linked
                // item.
                LoggingUtility.LogWarning(diagram.GetEventLog(), 0,
                    "Could not connect items \"{Item}\" and \"{NewItem}\"",
                    linkedItem.GetDebuggingName(true), newItem.GetDebuggingName(true));
            }
        }
    }
}
