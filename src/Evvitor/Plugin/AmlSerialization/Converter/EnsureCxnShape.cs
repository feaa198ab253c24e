/*
 * Makes sure a diagram shows a configured connection type between a given shape and shapes of
 * connected items. For each item connected to the shape's item through that connection type, Run
 * takes the first shape on the same diagram whose type is listed in ConnectedShapeTypes. If no
 * connection shape links the pair in the configured direction, it creates one and connects it. The
 * return value tells whether at least one connection shape was added.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Evvitor.Base.Framework;
using Evvitor.Base.Framework.FrameworkServices.Configuration.StorageConverter;
using Evvitor.Base.Framework.FrameworkServices.Utilities;

namespace Evvitor.Plugin.AmlSerialization.Converter
{
    /// <summary>
    ///     Checks if a corresponding cxn shape is missing for the provided shape and introduces it if necessary.
    /// </summary>
    internal class EnsureCxnShape : CustomEntityOperationBase
    {
        public const string GROUP__Ensure_Cxn_Shape = "Convert shape extended";

        private readonly string _displayedCxnType;
        private readonly bool _isSource;
        private readonly HashSet<string> _connectedShapeTypes;

        #region Constructors

        public EnsureCxnShape(AmlOperationSetting operationSetting)
        {
            if (operationSetting != null)
            {
                _displayedCxnType = operationSetting.TryGetValue("DisplayedCxnType", out var setting) ? setting.Value : null;
                // Defaults to true, making the given shape the source of the connection; false
                // makes it the target.
                _isSource = SettingHelper.GetValueBool(operationSetting, "IsSourceShape", true);
                // An empty set matches no shape, so nothing is ever created.
                _connectedShapeTypes = operationSetting.TryGetValue("ConnectedShapeTypes", out setting) ? setting.SplitValueToHashSet() : new HashSet<string>();
            }
        }

        #endregion

        #region Methods

        /// <summary>
        ///     Runs the operation.
        /// </summary>
        /// <param name="entity">The entity.</param>
        /// <param name="options">The converter options. Allows conditional conversions.</param>
        /// <returns>
        ///     True if the operation did any changes, false if nothing did change.
        /// </returns>
        public override bool Run(IEntity entity, ConverterOptions options)
        {
            // Null settings leave _displayedCxnType null, so this guard returns before the unset
            // _connectedShapeTypes is used.
            if (entity == null || !(entity is IShape) || string.IsNullOrEmpty(_displayedCxnType))
                return false;

            var connectionShape = entity as IShape;
            var storage = entity.Storage;
            var method = storage.GetFromApplicationLayerStorage(als => als.Context.Method);
            var diagram = connectionShape.Diagram;
            var changed = false;

            // Asks the shape's item for connected items using only the configured connection type;
            // the first argument is passed as null.
            var relevantCxnItems = connectionShape.Item.GetConnectedItems(null, _displayedCxnType);
            
            foreach (var cxnItem in relevantCxnItems)
            {
                // Only shapes on the same diagram count, compared by the diagram's OriginKey.
                var connectedShapes = cxnItem.GetShapes()
                    .Where(s => s.Diagram.OriginKey.Equals(diagram.OriginKey));
                // Only the first shape with a listed type is connected; other matching shapes of
                // the same item on this diagram get no connection.
                var connectedShape = connectedShapes.FirstOrDefault(s => _connectedShapeTypes.Contains(s.Type));
                if (connectedShape == null) continue;

                if (_isSource)
                {
                    // Checking for an existing connection shape first keeps repeated runs from
                    // adding duplicates; the argument order sets the direction.
                    if (MethodHelper.FindConnectionShape(diagram, connectionShape, connectedShape) == null)
                    {
                        // Creates a connection shape of the item type resolved through the method,
                        // then attaches it from the given shape to the connected shape.
                        MethodHelper.ConnectShapes(MethodHelper.CreateNewConnectionShape(method, storage, MethodHelper.GetItemType(method, _displayedCxnType), diagram), connectionShape, connectedShape);
                        changed = true;
                    }
                }
                else
                {
                    // Same steps with the roles reversed: the connected shape is the source and
                    // the given shape the target.
                    if (MethodHelper.FindConnectionShape(diagram, connectedShape, connectionShape) == null)
                    {
                        MethodHelper.ConnectShapes(MethodHelper.CreateNewConnectionShape(method, storage, MethodHelper.GetItemType(method, _displayedCxnType), diagram), connectedShape, connectionShape);
                        changed = true;
                    }
                }
            }
            
            return changed;
        }
        #endregion
    }
}
