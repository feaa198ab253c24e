/*
 * Splits an item linked to several child diagrams into one copy per diagram, so each diagram and
 * the shape that points to it get their own item. Run first maps each matching diagram to the
 * item's shape whose child-diagram filter names it. It then copies the item for each diagram and
 * moves the mapped shape, the diagram link and any association-diagram link and center shape onto
 * the copy. The original is deleted once no shape uses it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Evvitor.Base.Framework;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Configuration.StorageConverter;
using Evvitor.Base.Framework.FrameworkServices.Utilities;

namespace Evvitor.Base.Framework.FrameworkServices.Storage.ConverterOperations
{
    /// <summary>
    /// This converter will split an item if it's used in a shape with multiple filtered child-diagrams
    /// </summary>
    internal class SplitForShapeAndChildDiagram : CustomEntityOperationBase
    {
        /// <summary>
        /// A null diagram or shape type matches any type.
        /// </summary>
        private readonly string _diagramType;
        private readonly string _shapeType;

        public SplitForShapeAndChildDiagram(OperationSetting settings)
        {
            if (settings != null)
            {
                _shapeType = settings.TryGetValue("ShapeType", out var setting) ? setting.Value : null;
                _diagramType = settings.TryGetValue("DiagramType", out setting) ? setting.Value : null;
            }
        }

        public override bool Run(IEntity context, ConverterOptions options)
        {
            if (!(context is IItem item))
            {
                return false;
            }

            var diagrams = item.GetLinkedDiagrams().Where(d => _diagramType == null || _diagramType.Equals(d.Type)).ToList();
            // A shape matches a diagram when it has the configured type, sits on neither an
            // association nor a release-cycle diagram, and its child-diagram filter text contains
            // the diagram's OriginKey as a substring. Otherwise the diagram maps to null.
            var shapeMapping = diagrams.ToDictionary(d => d, d => item.GetShapes().FirstOrDefault(s =>
            {
                if ((_shapeType == null || _shapeType.Equals(s.Type)) && !s.Diagram.IsAssociationDiagram() && !s.Diagram.IsReleaseCycleDiagram())
                {
                    var itemQuery = StorageUtility.GetAttributeValue<string>(s, "application/x-attribute.child-diagram-filter", System.Globalization.CultureInfo.InvariantCulture);
                    return itemQuery?.Contains(d.OriginKey) ?? false;
                }

                return false;
            }));
            // With one or zero matching diagrams there is nothing to split.
            if (diagrams.Count() <= 1)
            {
                return false;
            }

            foreach (var diagram in diagrams)
            {
                // Every diagram, the first included, gets a fresh copy, so two diagrams yield two
                // copies.
                var newItem = item.Storage.CopyTo(item.Storage, item);
                var relatedShape = shapeMapping[diagram];
                if (relatedShape != null)
                {
                    relatedShape.Item = newItem;
                }

                if (diagram.TryGetAssociationDiagram(out var associationDiagram))
                {
                    // The center shape is looked up before the link swap, while the association
                    // diagram still refers to the original item.
                    var centerShape = associationDiagram.GetShapesOf(item).FirstOrDefault(x => x.IsStructureBuilding());
                    associationDiagram.RemoveLinkedItem(item);
                    associationDiagram.AddLinkedItem(newItem);

                    if (centerShape != null)
                    {
                        centerShape.Item = newItem;
                    }
                    else
                    {
                        LoggingUtility.LogWarning(StorageUtility.GetEventLog(context, null), 0, "The Association diagram (Origin key {OriginKey}) to diagram {Diagram} has no center shape", associationDiagram.OriginKey, StorageUtility.GetDebuggingName(diagram, true));
                    }
                }

                diagram.RemoveLinkedItem(item);
                diagram.AddLinkedItem(newItem);
            }

            // Shapes not mapped to any diagram stay on the original item, which then survives.
            if (item.GetShapes().IsEmpty())
            {
                item.Storage.Delete(item.PrimaryKey);
            }

            return true;
        }
    }
}
