/*
 * For a diagram that the release behaviour treats as a version entity, connects the item linked to
 * that diagram with each element-container item shown by a shape of the configured shape types.
 * Run checks the release behaviour captured in the constructor, resolves the linked object item,
 * then tries Connect for each qualifying shape item and logs a warning whenever Connect returns
 * false.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Evvitor.Base.Framework.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.StorageConverter;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Method;
using Evvitor.Base.Framework.Services;
using Evvitor.Base.Framework.Services.ContextService;

namespace Evvitor.Base.Framework.FrameworkServices.Storage.ConverterOperations
{
    public class CreateItemRelationForDisplayedContainersInVersionDiagram : CustomEntityOperationBase
    {
        private readonly string _connectionType;
        private readonly ReleaseCycleBehaviourBase _releaseBehaviour;
        private readonly HashSet<string> _shapeTypes;

        public CreateItemRelationForDisplayedContainersInVersionDiagram(IContext context, OperationSetting settings)
        {
            // ShapeTypes is a separated list turned into a set; it stays null when the key is
            // missing.
            _shapeTypes = settings.TryGetValue("ShapeTypes", out var tempValue) ? tempValue.SplitValueToHashSet() : null;
            _connectionType = settings.TryGetValue("ConnectionType", out tempValue) ? tempValue.Value : null;
            _releaseBehaviour = context.Behaviours.ReleaseBehaviour;
        }

        public override bool Run(IEntity context, ConverterOptions options)
        {
            if (!(context is IDiagram diagram))
            {
                return false;
            }

            if (_releaseBehaviour == null || !_releaseBehaviour.IsVersionEntity(diagram))
            {
                return false;
            }

            IItem containingItem = null;
            // A failure while resolving the linked item is logged as an error, and Run returns
            // false instead of letting the exception propagate.
            try
            {
                containingItem = DiagramHelper.GetLinkedObjectItem(diagram);
            }
            catch (System.Exception ex)
            {
                LoggingUtility.LogException(ex, exceptionInfo: $"CreateItemRelationForDisplayedContainersInVersionDiagram: Exception while GetElementContainer of diagram {diagram.GetDebuggingName(true)}...", eventType: TraceEventType.Error);
                return false;
            }

            if (containingItem == null)
            {
                return false;
            }

            var shapes = diagram.GetShapes(_shapeTypes.CheckNull().ToArray());
            foreach (var shape in shapes)
            {
                var containedItem = shape.Item;
                // The type filter accepts any item type when no ConnectionType is configured,
                // otherwise only a type whose Name equals it.
                if (containedItem != null && _releaseBehaviour.IsElementContainer(containedItem) && !containingItem.Connect(containedItem, out _, out _, out _, out IItemType itemType, x => string.IsNullOrEmpty(_connectionType) || x.Name == _connectionType, Direction.Both, false))
                {
                    LoggingUtility.LogWarning(context.GetEventLog(), messageTemplate: "Connection between {ObjectItem} and {Item} with type {ConnectionType} is not possible!", propertyValues: new object[] { containingItem.GetDebuggingName(true), containedItem.GetDebuggingName(true), _connectionType });
                }
            }

            // True is returned once a linked item exists, even if no shape qualified or every
            // connection failed.
            return true;
        }
    }
}
