/*
 * Changes the type of shapes on a diagram from one configured type to another, but only for shapes
 * that lie fully within the bounds of some other shape on the same diagram. The constructor reads
 * From, To, CompletelyInsideAnotherShape, ReportSuccess, ProtocolPrefix and AttributeType from the
 * operation setting. Run then walks the diagram's shapes and asks IsCompletelyInside about each
 * candidate against every shape in the list. Sizes for that test come from each shape's Size
 * unless AttributeType names an attribute holding a size string. Each conversion can be written to
 * the report log, and Run returns whether any shape changed.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Globalization;
using System.Linq;
using Evvitor.Base.Framework;
using Evvitor.Base.Framework.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.StorageConverter;
using Evvitor.Base.Framework.FrameworkServices.Utilities;

namespace Evvitor.Plugin.AmlSerialization.Converter
{
    internal class ConvertShapeExtended : CustomEntityOperationBase
    {
        /// <summary>
        /// Used as the log group name, preceded by the protocol prefix when one is set.
        /// </summary>
        public const string GROUP__CONVERT_SHAPE_EXTENDED = "Convert shape extended";

        /// <summary>
        /// Placeholders: {0} source type, {1} target type, {2} diagram name, {3} diagram type.
        /// </summary>
        private const string MESSAGE__SHAPE_CONVERTED =
            "Converted shape with type '{0}' to type '{1}' within diagram '{2}' of type '{3}'.";

        private readonly string _attributeType;
        private readonly bool _completelyInsideAnotherShape;
        private readonly string _from;
        private readonly string _protocolPrefix;
        private readonly bool _reportSuccess;
        private readonly string _to;

        public ConvertShapeExtended(AmlOperationSetting operationSetting)
        {
            // With no settings every field keeps its default, so _from stays null and Run returns
            // false without touching the diagram.
            if(operationSetting == null)
            {
                return;
            }

            _from = operationSetting.TryGetValue("From", out var setting) ? setting.Value : null;
            _to = operationSetting.TryGetValue("To", out setting) ? setting.Value : null;
            // The containment check defaults to on and success reporting to off when the settings
            // omit them.
            _completelyInsideAnotherShape = operationSetting.GetValueBool("CompletelyInsideAnotherShape", true);
            _reportSuccess = operationSetting.GetValueBool("ReportSuccess", false);
            _protocolPrefix = operationSetting.TryGetValue("ProtocolPrefix", out setting)
                ? setting.GetValue<string>()
                : string.Empty;
            // Optional; when blank, IsCompletelyInside compares the shapes' own Size values.
            _attributeType = operationSetting.TryGetValue("AttributeType", out setting) ? setting.Value : null;
        }

        public override bool Run(IEntity entity, ConverterOptions options)
        {
            // Both types are required; a non-diagram entity or a missing From or To makes the
            // operation a no-op that reports no change.
            if(entity == null || !(entity is IDiagram) || string.IsNullOrEmpty(_from) || string.IsNullOrEmpty(_to))
            {
                return false;
            }

            var diagram = (IDiagram)entity;
            // Materialised once because the list is enumerated both by the outer loop and by the
            // inner containment search for every candidate.
            var shapes = diagram.GetShapes().ToList();

            if(shapes.IsEmpty())
            {
                return false;
            }

            var changed = false;
            foreach(var shape in shapes)
            {
                // A shape is converted only when its type matches From ignoring case and at least
                // one other shape in the list encloses it. Enclosing shapes are judged by position
                // and size alone, so a shape converted earlier in the loop still counts as a
                // container.
                if(!shape.Type.Equals(_from, StringComparison.OrdinalIgnoreCase) ||
                   !_completelyInsideAnotherShape || !shapes.Any(s => IsCompletelyInside(shape, s)))
                {
                    continue;
                }

                shape.Type = _to;

                changed = true;
                // The type change stays in place even when nothing is logged; reporting needs both
                // ReportSuccess and non-null options.
                if(!_reportSuccess || options == null)
                {
                    continue;
                }

                // Properties that depend on the shape's diagram or item are passed as null when
                // those are absent, while the entity type, path and item name fall back to
                // placeholder text.
                options.ReportLog?.Log(
                    ReportLogType.Information,
                    !string.IsNullOrWhiteSpace(_protocolPrefix)
                        ? string.Concat(_protocolPrefix, GROUP__CONVERT_SHAPE_EXTENDED)
                        : GROUP__CONVERT_SHAPE_EXTENDED,
                    string.Format(MESSAGE__SHAPE_CONVERTED, _from, _to, diagram.TryGetDebuggingName(true),
                        diagram.Type),
                    new ReportLogMessageProperty("Classification", "ShapeCompletelyInsideAnotherShape"),
                    new ReportLogMessageProperty("RunTimeType", "Diagram"),
                    new ReportLogMessageProperty("EntityType",
                        shape.Diagram != null ? shape.Diagram.Type : "[entity not present]"),
                    shape.Diagram != null
                        ? new ReportLogMessageProperty("OriginKey", shape.Diagram.OriginKey)
                        : null,
                    shape.Diagram != null ? new ReportLogMessageProperty("OriginApp", shape.Diagram.OriginApp) : null,
                    shape.Diagram != null
                        ? new ReportLogMessageProperty("Name", shape.Diagram.TryGetDebuggingName(true))
                        : null,
                    new ReportLogMessageProperty("Diagram path",
                        shape.Diagram != null ? MountUnallocatedProcess.Path(shape.Diagram) : "[missing]"),
                    new ReportLogMessageProperty("ShapeType", _from),
                    new ReportLogMessageProperty("ItemName",
                        shape.Item != null ? shape.Item?.TryGetDebuggingName(true) : "[missing]"),
                    shape.Item != null
                        ? new ReportLogMessageProperty("ItemOriginKey", shape.Item.OriginKey)
                        : null,
                    new ReportLogMessageProperty("Details", "New shape type: '" + _to + "'"));
            }

            // True when at least one shape's type was changed.
            return changed;
        }

        private bool IsCompletelyInside(IShape testShape, IShape surroundingShape)
        {
            // Shapes sharing an origin key are treated as the same shape, so a shape never counts
            // as enclosing itself.
            if(testShape.OriginKey == surroundingShape.OriginKey)
            {
                return false;
            }

            var testSize = testShape.Size;
            var surroundingSize = surroundingShape.Size;
            if(!string.IsNullOrWhiteSpace(_attributeType))
            {
                // The attribute value is parsed by the SizeF type converter with the invariant
                // culture, so a value such as "30, 40" yields width 30 and height 40; a blank
                // value keeps the shape's Size. Each shape is resolved separately, so one may use
                // its attribute and the other its Size.
                var value = testShape.GetAttributeValue<string>(_attributeType, CultureInfo.InvariantCulture);
                if(!string.IsNullOrWhiteSpace(value))
                {
                    testSize = (SizeF)TypeDescriptor.GetConverter(typeof(SizeF))
                        .ConvertFromString(null, CultureInfo.InvariantCulture, value);
                }

                value = surroundingShape.GetAttributeValue<string>(_attributeType, CultureInfo.InvariantCulture);
                if(!string.IsNullOrWhiteSpace(value))
                {
                    surroundingSize = (SizeF)TypeDescriptor.GetConverter(typeof(SizeF))
                        .ConvertFromString(null, CultureInfo.InvariantCulture, value);
                }
            }

            // Bounds are inclusive: a 20x20 shape at (10,10) is inside a 30x30 shape at (0,0)
            // because 10 >= 0 and 10 + 20 = 30 <= 30, so touching edges still count as inside.
            return testShape.Position.X >= surroundingShape.Position.X &&
                   testShape.Position.Y >= surroundingShape.Position.Y &&
                   testShape.Position.X + testSize.Width <= surroundingShape.Position.X + surroundingSize.Width &&
                   testShape.Position.Y + testSize.Height <= surroundingShape.Position.Y + surroundingSize.Height;
        }
    }
}
