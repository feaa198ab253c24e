/*
 * Writes one Information entry to the options' report log for each shape of a diagram or an item.
 * Run dispatches by entity type to PerformReport. PerformReport builds one summary message with
 * the shape count and repeats it in every entry, adding that shape's details as properties. The
 * operation returns false in every case, so it never reports a change. When options or its
 * ReportLog is null, the shapes are still enumerated, but nothing is logged.
 */
using Evvitor.Base.Framework;
using Evvitor.Base.Framework.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.StorageConverter;
using Evvitor.Base.Framework.FrameworkServices.Utilities;

namespace Evvitor.Plugin.AmlSerialization.Converter
{
    /// <summary>
    /// Prints all shape assignments to the report log.
    /// </summary>
    internal class ReportShapes : CustomEntityOperationBase
    {
        #region constants

        /// <summary>
        /// Group name under which every entry of this operation is logged.
        /// </summary>
        private const string GROUP__REPORT_SHAPES = "Report shapes";

        /// <summary>
        /// Placeholders: {0} is the diagram's debugging name, {1} is its type and {2} is its shape
        /// count.
        /// </summary>
        private const string MESSAGE__REPORT_SHAPES_FOR_DIAGRAM = "Report shapes for diagram '{0}' of type '{1}' with {2} shape(s).";
        /// <summary>
        /// Placeholders: {0} is the item's debugging name, {1} is its type, {2} is its kind and {3}
        /// is its shape count.
        /// </summary>
        private const string MESSAGE__REPORT_SHAPES_FOR_ITEM = "Report shapes for item '{0}' of type '{1}' and kind '{2}' with {3} shape(s).";

        #endregion

        #region constructors

        /// <summary>
        /// Initializes a new instance of the <see cref="ReportShapes"/> class.
        /// </summary>
        /// <param name="settings">
        /// (Optional) The operation settings.
        /// </param>
        public ReportShapes(AmlOperationSetting settings)
        {
        }

        #endregion

        #region operations

        public override bool Run(IEntity context, ConverterOptions options)
        {
            if(context is IDiagram)
            {
                // PerformReport checks the type again, so the cast here only selects the entity to
                // pass on.
                return PerformReport(context as IDiagram, options);
            }
            if(context is IItem)
            {
                return PerformReport(context as IItem, options);
            }

            // Other entity kinds, including shapes themselves, produce no log output.
            return false;
        }

        private bool PerformReport(IEntity entity, ConverterOptions options)
        {
            if(entity is IDiagram diagram)
            {
                var shapes = diagram.GetShapes();
                // The shapes are materialized once to count them, and then the loop below
                // enumerates them again.
                var shapeCount = shapes.ToArrayList().Count;
                // The message is built once and shared. For example, a diagram "Main" with 3
                // shapes yields 3 entries, each reading "... with 3 shape(s).".
                var message = string.Format(MESSAGE__REPORT_SHAPES_FOR_DIAGRAM, diagram.TryGetDebuggingName(true), diagram.Type, shapeCount);

                // A diagram without shapes logs nothing at all, not even the summary.
                foreach (var shape in shapes)
                {
                    if (null != options)
                    {
                        // A shape without an item gives null values for all the Item* properties.
                        options.ReportLog?.Log(Base.Framework.ReportLogType.Information, GROUP__REPORT_SHAPES, message,
                            new Base.Framework.ReportLogMessageProperty("Classification", "ShapesForDiagram"),
                            new Base.Framework.ReportLogMessageProperty("RunTimeType", diagram.GetEntityTypeDebuggingName()),
                            new Base.Framework.ReportLogMessageProperty("EntityType", diagram.Type),
                            new Base.Framework.ReportLogMessageProperty("OriginKey", diagram.OriginKey),
                            new Base.Framework.ReportLogMessageProperty("OriginApp", diagram.OriginApp),
                            new Base.Framework.ReportLogMessageProperty("Name", diagram.TryGetDebuggingName(true)),
                            new Base.Framework.ReportLogMessageProperty("Diagram path", MountUnallocatedProcess.Path(diagram)),
                            new Base.Framework.ReportLogMessageProperty("ShapeType", shape.Type),
                            new Base.Framework.ReportLogMessageProperty("ItemType", shape.Item?.Type),
                            new Base.Framework.ReportLogMessageProperty("ItemKind", shape.Item?.Kind.ToString()),
                            new Base.Framework.ReportLogMessageProperty("ItemOriginKey", shape.Item?.OriginKey),
                            new Base.Framework.ReportLogMessageProperty("ItemName", shape.Item?.TryGetDebuggingName(true)));
                    }
                }

                // Reporting only reads the entities, so it signals no change.
                return false;
            }

            if(entity is IItem item)
            {
                var shapes = item.GetShapes();
                var shapeCount = shapes.ToArrayList().Count;
                var message = string.Format(MESSAGE__REPORT_SHAPES_FOR_ITEM, item.TryGetDebuggingName(true), item.Type, item.Kind, shapeCount);

                foreach (var shape in shapes)
                {
                    if (null != options)
                    {
                        // Item entries leave out the diagram properties, and their RunTimeType
                        // comes from the shape rather than the item.
                        options.ReportLog?.Log(Base.Framework.ReportLogType.Information, GROUP__REPORT_SHAPES, message,
                            new Base.Framework.ReportLogMessageProperty("Classification", "ShapesForItem"),
                            new Base.Framework.ReportLogMessageProperty("RunTimeType", shape.GetEntityTypeDebuggingName()),
                            new Base.Framework.ReportLogMessageProperty("ShapeType", shape.Type),
                            new Base.Framework.ReportLogMessageProperty("ItemType", shape.Item?.Type),
                            new Base.Framework.ReportLogMessageProperty("ItemKind", shape.Item?.Kind.ToString()),
                            new Base.Framework.ReportLogMessageProperty("ItemOriginKey", shape.Item?.OriginKey),
                            new Base.Framework.ReportLogMessageProperty("ItemName", shape.Item?.TryGetDebuggingName(true)));
                    }
                }

                return false;
            }

            // Reached only for entities that are neither diagrams nor items.
            return false;
        }

        #endregion
    }
}
