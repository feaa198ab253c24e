/*
 * Repairs connection items of kind CXN, and their shapes, whose source or target link is missing.
 * The item pass runs first. A missing source or target item is taken from the single source or
 * target shape of the item's only shape. An item that has no shape or no such endpoint is deleted
 * and removed from the working list, and an ambiguous item is logged and skipped. The shape pass
 * follows on the remaining items' shapes. A missing source or target shape is taken from the one
 * shape that the single source or target item has in the same diagram. A shape that cannot be
 * repaired, or whose source and target are the same shape, is deleted. Both Run overloads return
 * true when either pass changed anything.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Evvitor.Base.Framework.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.StorageConverter;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Storage;

namespace Evvitor.Base.Framework.FrameworkServices.Storage.ConverterOperations
{
    internal class FixUnconnectedConnection : CustomOperationBase
    {
        /// <summary>
        /// When empty or whitespace, every CXN item is considered; otherwise only items of exactly
        /// this type. It stays null without settings, which IsNullOrWhiteSpace treats like empty.
        /// </summary>
        private readonly string _connectionItemType;
        public FixUnconnectedConnection(OperationSetting settings)
        {
            if (settings != null)
            {
                _connectionItemType = settings.TryGetValue("ConnectionItemType", out var svalue) ? svalue.Value : string.Empty;
            }
        }

        /// <summary>
        /// Takes a mutable list because deleted items are removed from it. The storage-level Run
        /// builds its shape list from this list afterwards, so shapes of deleted items are not
        /// revisited there. Returns true if at least one source or target item was added or one
        /// item was deleted.
        /// </summary>
        private static bool FixCxnItems(IEventLog log, List<IItem> connectionItems)
        {
            int addedSourceItems = 0;
            int addedTargetItems = 0;
            int deletedItems = 0;

            // Iterates over a ToList copy because deleted items are removed from connectionItems
            // inside the loop. Removing from the list being enumerated would throw.
            foreach (IItem itemNext in connectionItems.ToList())
            {
                // Entries that are not of kind CXN are left untouched.
                if (itemNext.Kind == ItemKind.CXN)
                {
                    bool deleteItem = false;

                    if (itemNext.GetSourceItems().IsEmpty())
                    {
                        // More than one shape is ambiguous. The continue skips the whole item,
                        // including its target check, and nothing is changed.
                        if (itemNext.GetShapes().Count() > 1)
                        {
                            LoggingUtility.LogInformation(log,0,"Cxn-Item ohne Source hat mehr als ein Shape. Item Origin Key: {0}", itemNext.OriginKey);
                            continue;
                        }
                        // With exactly one shape, its number of source shapes decides the outcome.
                        // Several are ambiguous and the item is skipped, one supplies the missing
                        // source item, and none marks the item for deletion.
                        if (itemNext.GetShapes().Count() == 1)
                        {
                            IShape shape = itemNext.GetShapes().FirstOrDefault();
                            if (shape.GetSourceShapes().Count() > 1)
                            {
                                LoggingUtility.LogInformation(log,0,"Cxn-Shape hat mehr als ein Source Shape. Item Origin Key: {0}", itemNext.OriginKey);
                                continue;
                            }
                            if (shape.GetSourceShapes().Count() == 1)
                            {
                                LoggingUtility.LogInformation(log, 0, "Connection Source ergänzt. Item Origin Key {0} ({1} in {2})", itemNext.OriginKey, StorageUtility.GetDebuggingName(itemNext, true), StorageUtility.GetDebuggingName(shape.Diagram, true));
                                IShape sourceShape = shape.GetSourceShapes().FirstOrDefault();
                                // The added source item is the item behind the connection shape's
                                // source shape.
                                itemNext.AddSourceItem(sourceShape.Item);
                                addedSourceItems++;
                            }
                            else
                            {
                                LoggingUtility.LogInformation(log,0, "Shape hat kein Source. Item Origin Key {0} ({1} in {2})", itemNext.OriginKey, StorageUtility.GetDebuggingName(itemNext, true), StorageUtility.GetDebuggingName(shape.Diagram, true));
                                deleteItem = true;
                            }
                        }
                        else
                        {
                            // With no shape there is nothing to take the source from, so the item
                            // is marked for deletion.
                            LoggingUtility.LogInformation(log,0, "Item ohne Source hat kein Shape. Item Origin Key {0}  ({1})", itemNext.OriginKey, StorageUtility.GetDebuggingName(itemNext, true));
                            deleteItem = true;
                        }
                    }

                    // Runs only when the source step did not already mark the item for deletion. A
                    // repaired item can still be deleted here. For example, one shape with one
                    // source shape and no target shapes first adds a source item (addedSourceItems
                    // 1), then marks the item for deletion in this branch, so both counters rise.
                    if ((!deleteItem) && (itemNext.GetTargetItems().IsEmpty()))
                    {
                        if (itemNext.GetShapes().Count() > 1)
                        {
                            LoggingUtility.LogInformation(log,0,"Cxn-Item ohne Target hat mehr als ein Shape. Item Origin Key: {0}", itemNext.OriginKey);
                            continue;
                        }
                        if (itemNext.GetShapes().Count() == 1)
                        {
                            IShape shape = itemNext.GetShapes().FirstOrDefault();
                            if (shape.GetTargetShapes().Count() > 1)
                            {
                                LoggingUtility.LogInformation(log,0,"Cxn-Shape hat mehr als ein Target Shape. Item Origin Key: {0}", itemNext.OriginKey);
                                continue;
                            }
                            if (shape.GetTargetShapes().Count() == 1)
                            {
                                IShape targetShape = shape.GetTargetShapes().FirstOrDefault();
                                LoggingUtility.LogInformation(log,0, "Connection Target ergänzt. Item Origin Key {0} ({1} in {2})", itemNext.OriginKey, StorageUtility.GetDebuggingName(itemNext,true),StorageUtility.GetDebuggingName(shape.Diagram,true));

                                itemNext.AddTargetItem(targetShape.Item);
                                addedTargetItems++;
                            }
                            else
                            {
                                LoggingUtility.LogInformation(log,0, "Shape hat kein Target. Item Origin Key {0} ({1} in {2})", itemNext.OriginKey, StorageUtility.GetDebuggingName(itemNext, true), StorageUtility.GetDebuggingName(shape.Diagram, true));
                                deleteItem = true;
                            }
                        }
                        else
                        {
                            LoggingUtility.LogInformation(log,0, "Item ohne Target hat kein Shape. Item Origin Key {0} ({1})", itemNext.OriginKey, StorageUtility.GetDebuggingName(itemNext,true));
                            deleteItem = true;
                        }
                    }

                    if (deleteItem)
                    {
                        LoggingUtility.LogInformation(log,0, "Item wird gelöscht. Item Origin Key {0} ({1})", itemNext.OriginKey, StorageUtility.GetDebuggingName(itemNext, true));
                        // The item is deleted by primary key through its own storage. It is also
                        // dropped from connectionItems so that later users of the list no longer
                        // see it.
                        itemNext.Storage.Delete(itemNext.PrimaryKey);
                        deletedItems++;
                        connectionItems.Remove(itemNext);
                    }
                }
            }

            // The summary is logged only when at least one change was made.
            if (deletedItems + addedSourceItems + addedTargetItems > 0)
            {
                LoggingUtility.LogInformation(log,0, "Added {0} Source-Items and {1} Target-Items.", addedSourceItems, addedTargetItems);
                LoggingUtility.LogInformation(log,0, "Deleted {0} Items.", deletedItems);
            }

            // Example: two source items added, no target items added and one item deleted gives 2
            // + 0 + 1 = 3 > 0, so true.
            return (deletedItems + addedSourceItems + addedTargetItems) > 0;
        }

        /// <summary>
        /// Shape-level counterpart of FixCxnItems. A CXN shape with no source or target shape gets
        /// one from its item's single source or target item, but only when that item has exactly
        /// one shape in the same diagram. Shapes are deleted inside the loop. Returns true if any
        /// shape was given a source or target or was deleted.
        /// </summary>
        private static bool FixShapes(IEventLog log, IEnumerable<IShape> connectionShapes)
        {
            int addedSourceShapes = 0;
            int addedTargetShapes = 0;
            int deletedShapes = 0;

            foreach (IShape shape in connectionShapes)
            {
                bool deleteShape = false;

                // Only shapes whose item is of kind CXN are examined.
                if (shape.Item.Kind == ItemKind.CXN)
                {
                    if (shape.GetSourceShapes().IsEmpty())
                    {
                        IItem item = shape.Item;
                        // The item must have exactly one source item. Unlike the item pass, zero
                        // or several source items mark the shape for deletion instead of skipping
                        // it.
                        if (item.GetSourceItems().Count() == 1)
                        {
                            IItem sitem = item.GetSourceItems().FirstOrDefault();
                            // The source item must have exactly one shape in this shape's diagram.
                            // With none, or with two (the same item drawn twice there), the shape
                            // is marked for deletion.
                            if (sitem.GetShapes().Where(s => s.Diagram.Equals(shape.Diagram)).Count() == 1)
                            {
                                IShape sShape = sitem.GetShapes().Where(s => s.Diagram.Equals(shape.Diagram)).FirstOrDefault();
                                LoggingUtility.LogInformation(log,0, "Connection Source ergänzt. Origin Key: {0} ({1} in {2})", shape.OriginKey, StorageUtility.GetDebuggingName(shape, true), StorageUtility.GetDebuggingName(shape.Diagram, true));

                                shape.AddSourceShape(sShape);
                                addedSourceShapes++;
                            }
                            else
                            {
                                LoggingUtility.LogInformation(log,0, "Cxn-Shape-Item hat nicht genau ein Source Item Shape. Shape Origin Key: {0}", shape.OriginKey);
                                deleteShape = true;
                            }
                        }
                        else
                        {
                            LoggingUtility.LogInformation(log,0, "Cxn Shape Item hat nicht genau eine Source. Shape Origin Key {0}", shape.OriginKey);
                            deleteShape = true;
                        }
                    }

                    // Mirrors the source step for targets, and is skipped when the shape is
                    // already marked for deletion.
                    if ((!deleteShape) && (shape.GetTargetShapes().IsEmpty()))
                    {
                        IItem item = shape.Item;
                        if (item.GetTargetItems().Count() == 1)
                        {
                            IItem sitem = item.GetTargetItems().FirstOrDefault();
                            if (sitem.GetShapes().Where(s => s.Diagram.Equals(shape.Diagram)).Count() == 1)
                            {
                                IShape sShape = sitem.GetShapes().Where(s => s.Diagram.Equals(shape.Diagram)).FirstOrDefault();
                                LoggingUtility.LogInformation(log,0, "Connection Target ergänzt. Origin Key: {0} ({1} in {2})", shape.OriginKey, StorageUtility.GetDebuggingName(shape, true), StorageUtility.GetDebuggingName(shape.Diagram, true));

                                shape.AddTargetShape(sShape);
                                addedTargetShapes++;
                            }
                            else
                            {
                                LoggingUtility.LogInformation(log,0, "Cxn-Shape-Item hat nicht genau ein Target Item Shape. Shape Origin Key: {0}", shape.OriginKey);
                                deleteShape = true;
                            }
                        }
                        else
                        {
                            LoggingUtility.LogInformation(log,0, "Cxn Shape Item hat nicht genau eine Target. Shape Origin Key {0}", shape.OriginKey);
                            deleteShape = true;
                        }
                    }

                    // A shape for which One() holds on both its sources and its targets is also
                    // deleted when that single source and single target are the same shape.
                    if (!deleteShape && shape.GetTargetShapes().One() && shape.GetSourceShapes().One())
                    {
                        IShape sourceShape = shape.GetSourceShapes().First();
                        IShape targetShape = shape.GetTargetShapes().First();

                        if (sourceShape.Equals(targetShape))
                        {
                            LoggingUtility.LogInformation(log, 0, "Cxn Shape hat als Vorgänger und Nachfolger ein und das selbe shape.");
                            deleteShape = true;
                        }
                    }

                    if (deleteShape)
                    {
                        LoggingUtility.LogInformation(log,0, "Lösche Shape. Origin Key: {0} ({1} in {2})", shape.OriginKey, StorageUtility.GetDebuggingName(shape, true), StorageUtility.GetDebuggingName(shape.Diagram, true));
                        // The shape is deleted by primary key through its own storage and counted.
                        shape.Storage.Delete(shape.PrimaryKey);
                        deletedShapes++;
                    }
                }
            }

            if (deletedShapes + addedSourceShapes + addedTargetShapes > 0)
            {
                LoggingUtility.LogInformation(log,0, "Added {0} Source-Shapes and {1} Target-Shapes.", addedSourceShapes, addedTargetShapes);
                LoggingUtility.LogInformation(log,0, "Deleted {0} Shapes.", deletedShapes);
            }
            return (deletedShapes + addedSourceShapes + addedTargetShapes) > 0;        }


        /// <summary>
        /// Behebt defekte Verbindungselemente bzw Cxn-Shapes
        /// </summary>
        /// <param name="storage"></param>
        /// <returns>true, wenn objekte korrigiert wurden, false, wenn keine Änderungen durchgeführt wurden </returns>
        public override bool Run(IStorage storage, ConverterOptions options)
        {
            // Without a configured type, all CXN items are loaded. With one, the type is passed to
            // the search and the results are filtered again by Type. The null-conditional
            // comparison also drops null entries, because their Type never equals a non-blank
            // name.
            List<IItem> connectionItems = string.IsNullOrWhiteSpace(_connectionItemType) ? StorageFindEntitiesUtility.FindEntities<IItem>(storage, new[] { ItemKind.CXN }, null, null, null, null).ToList() : StorageFindEntitiesUtility.FindEntities<IItem>(storage, new[] { ItemKind.CXN }, StorageUtility.YieldThis(_connectionItemType), null, null, null).Where(e => e?.Type == _connectionItemType).ToList();
            // The item pass runs first and may remove entries from connectionItems.
            var result = FixCxnItems(storage.GetEventLog(), connectionItems);

            // Shapes are collected after the item pass, so shapes of deleted items are left out.
            // ToList fixes the set before FixShapes starts deleting.
            var connectionShapes = connectionItems.SelectMany(i=> i.GetShapes()).ToList();
            // FixShapes sits on the left so it always runs. With result on the left, || would skip
            // it whenever the item pass had changed something.
            return FixShapes(storage.GetEventLog(), connectionShapes) || result;
        }

        /// <summary>
        /// Single-entity variant. Non-items, and items of another type when a type is configured,
        /// return false.
        /// </summary>
        public override bool Run(IEntity entity, ConverterOptions options)
        {
            if (!(entity is IItem item))
            {
                return false;
            }
            if (!string.IsNullOrWhiteSpace(_connectionItemType))
            {
                if(_connectionItemType != item.Type)
                    return false;
            }
            // The item is wrapped in a one-element list so the same item pass applies.
            var result = FixCxnItems(item.Storage.GetEventLog(), new List<IItem> { item });
            var connectionShapes = item.GetShapes();

            // Same ordering as the storage overload, so the shape pass runs regardless of the item
            // pass result.
            return FixShapes(item.Storage.GetEventLog(), connectionShapes) || result;
        }
    }
}
