/*
 * Reverses the direction of connection items by swapping their source and target items and then
 * doing the same for the source and target shapes of every shape that draws them. The entity-level
 * Run accepts either a connection item or one of its shapes and resolves it to the item. It checks
 * the optional source and target type filters and then flips the connection. The storage-level Run
 * first tries a stored procedure that takes the three settings as parameters. If that is not
 * supported or throws, it finds every connection of the configured type and calls the entity-level
 * Run on each match.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using Evvitor.Base.Framework.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.StorageConverter;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Storage;

namespace Evvitor.Base.Framework.FrameworkServices.Storage.ConverterOperations
{
    public class ChangeConnectionDirection : CustomOperationBase
    {
        /// <summary>
        /// Each filter is null when its setting is absent; CheckConnection treats a missing source
        /// or target type as matching anything, while the storage-level Run demands all three.
        /// </summary>
        private readonly string _connectionType;
        private readonly string _sourceType;
        private readonly string _targetType;

        public ChangeConnectionDirection(OperationSetting setting)
        {
            _connectionType = setting.TryGetValue("ConnectionType", out KeyValueSetting value ) ? value.Value : null;
            _sourceType = setting.TryGetValue("SourceType", out value) ? value.Value : null;
            _targetType = setting.TryGetValue("TargetType", out value) ? value.Value : null;
        }

        public override bool Run(IEntity entity, ConverterOptions options)
        {
            // A shape is accepted as well and replaced by its item below, so passing either a
            // connection or one of its drawn edges leads to the same flip.
            IItem item = entity as IItem;
            IShape shape = entity as IShape;

            if (item == null && shape == null)
            {
                return false;
            }

            if (item == null)
            {
                item = shape.Item;
            }

            if (item.Kind != ItemKind.CXN)
            {
                return false;
            }

            // The && keeps FlipConnection from running when the type filters do not match, so a
            // non-matching connection is left untouched and reports false.
            return CheckConnection(item) && FlipConnection(item);
        }

        public override bool Run(IStorage storage, ConverterOptions options)
        {
            if (string.IsNullOrEmpty(_connectionType) || string.IsNullOrEmpty(_targetType)
                    || string.IsNullOrEmpty(_sourceType))
            {
                throw new System.NotSupportedException(
                                        "The converter ChangeConnectionDirection can not be called on storage level, "
                                        + "if one of the settings (\"ConnectionType\", \"SourceType\", \"TargetType\") "
                                        + "is missing.");
            }

            try
            {
                EntityQuerySupport caps = new EntityQuerySupport();

                // The stored procedure is used only when the storage both answers the capability
                // query and lists IExecuteStoredProcedureCommand among its supported command
                // types; its result is returned as is.
                if (storage.Execute(caps) && caps.SupportedCommandTypes.Contains(typeof(IExecuteStoredProcedureCommand)))
                {
                    ExecuteStoredProcedureCommand sp
                                = new ExecuteStoredProcedureCommand("evvitor.[ChangeConnectionDirection]");

                    sp.Parameters.Add("@connectionType", _connectionType);
                    sp.Parameters.Add("@sourceType", _sourceType);
                    sp.Parameters.Add("@targetType", _targetType);

                    return storage.Execute(sp);
                }
            }
            catch (Exception ex)
            {
                // A failure in the stored procedure path is logged and not rethrown, so control
                // falls through to the item-by-item conversion below.
                LoggingUtility.LogException(ex);
            }

            bool result = false;

            // The fallback loads all connection items of the configured connection type and keeps
            // those with at least one source of the source type and one target of the target type.
            IEnumerable<IItem> cxns = storage.FindEntities<IItem>(ItemKind.CXN.YieldThis(), _connectionType.YieldThis());

            foreach (IItem cxn in cxns)
            {
                if (cxn.GetSourceItems(_sourceType).IsNotEmpty() && cxn.GetTargetItems(_targetType).IsNotEmpty())
                {
                    // The |= makes the overall result true as soon as one connection is flipped,
                    // and the loop still visits every remaining connection.
                    result |= Run(cxn, options);
                }
            }

            return result;
        }

        private bool CheckConnection(IItem cxn)
        {
            return (string.IsNullOrEmpty(_sourceType) || cxn.GetSourceItems(_sourceType).IsNotEmpty())
                        && (string.IsNullOrEmpty(_targetType) || cxn.GetTargetItems(_targetType).IsNotEmpty());
        }

        private bool FlipConnection(IItem cxn)
        {
            // Both sides are copied into lists before anything is removed, so the old source and
            // target sets stay intact while the links are rewritten.
            List<IItem> oldSource = cxn.GetSourceItems().ToList();
            List<IItem> oldTarget = cxn.GetTargetItems().ToList();

            List<IShape> edges = cxn.GetShapes().ToList();

            oldSource.ForEach(x => cxn.RemoveSourceItem(x));
            oldTarget.ForEach(x => cxn.RemoveTargetItem(x));

            oldSource.ForEach(cxn.AddTargetItem);
            oldTarget.ForEach(cxn.AddSourceItem);

            // Items are swapped before this check, so a connection with an empty side is still
            // rewired but returns false, and because of && its shapes are then not flipped.
            return oldTarget.Count > 0 && oldSource.Count > 0 && FlipEdges(edges);
        }

        private static bool FlipEdges(List<IShape> edges)
        {
            // Each shape gets the same snapshot, remove and re-add treatment as the item, turning
            // its source shapes into target shapes and the other way round.
            edges.ForEach((shp)
                        =>
                        {
                            List<IShape> oldSource = shp.GetSourceShapes().ToList();
                            List<IShape> oldTarget = shp.GetTargetShapes().ToList();

                            oldSource.ForEach(x => shp.RemoveSourceShape(x));
                            oldTarget.ForEach(x => shp.RemoveTargetShape(x));

                            oldSource.ForEach(shp.AddTargetShape);
                            oldTarget.ForEach(shp.AddSourceShape);
                        });

            // True only when the connection had at least one shape to flip.
            return edges.Count > 0;
        }
    }
}
