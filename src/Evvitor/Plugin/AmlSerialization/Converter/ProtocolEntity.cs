/*
 * Writes a report-log entry about a diagram or item, based on that entity's linked items or shapes
 * and on criteria read from the operation settings. The constructor reads the log severity, group,
 * classification, prefix, mode, evaluation type and optional item and shape type filters once. Run
 * picks the entity kind, filters the linked items or shapes, and passes the result to one of three
 * evaluate methods. Each evaluate method applies the mode rules to decide whether to log, then
 * builds a details string from the collection and logs one message. Run never reports the entity
 * as evaluated, since it always returns false.
 */
namespace Evvitor.Plugin.AmlSerialization.Converter
{
    using System.Collections.Generic;
    using System.Linq;
    using System.Text;
    using Evvitor.Base.Framework;
    using Evvitor.Base.Framework.Configuration;
    using Evvitor.Base.Framework.FrameworkServices.Configuration.StorageConverter;
    using Evvitor.Base.Framework.FrameworkServices.Utilities;
    /// <summary>
    /// This class implements the <see cref="CustomEntityOperationBase"/> class.
    /// </summary>
    /// <seealso cref="CustomEntityOperationBase"/>
    internal class ProtocolEntity : CustomEntityOperationBase
    {
        #region Fields

        /// <summary>
        /// Initializes a readonly instance of the 'evaluation type'.
        /// </summary>
        private readonly string _evaluationType;

        /// <summary>
        /// Initializes a readonly instance of <see cref="T:HashSet`string"/>.
        /// </summary>
        private readonly HashSet<string> _itemTypes;

        /// <summary>
        /// Initializes a readonly instance of the <see cref="ConversionMode"/>.
        /// </summary>
        private readonly ConversionMode _mode;

        /// <summary>
        /// Initializes a readonly instance of the 'protocol classification'.
        /// </summary>
        private readonly string _protocolClassification;

        /// <summary>
        /// Initializes a readonly instance of the 'protocol group'.
        /// </summary>
        private readonly string _protocolGroup;

        /// <summary>
        /// Initializes a readonly instance of the 'protocol prefix'.
        /// </summary>
        private readonly string _protocolPrefix;

        /// <summary>
        /// Initializes a readonly instance of the <see cref="ReportLogType"/>.
        /// </summary>
        private readonly ReportLogType _protocolType;

        /// <summary>
        /// Initializes a readonly instance of <see cref="T:HashSet`string"/>.
        /// </summary>
        private readonly HashSet<string> _shapeTypes;

        #endregion

        #region Constructors

        /// <summary>
        /// Initializes a new instance of the <see cref="ProtocolEntity"/> class.
        /// </summary>
        /// <param name="operationSetting">The operation setting settings.</param>
        public ProtocolEntity(AmlOperationSetting operationSetting)
        {
            // With null settings every field keeps its default: the strings and type sets are null
            // and the enums are their zero values. Because _evaluationType is then null, Run
            // rejects both diagrams and items.
            if (operationSetting != null)
            {
                // Each setting that is missing falls back to a fixed default, so a settings object
                // with no entries still gives a working configuration that logs at Information
                // level.
                this._protocolType = operationSetting.TryGetValue("ProtocolType", out var value) ? value.ValueToEnum<ReportLogType>() : ReportLogType.Information;
                this._protocolGroup = operationSetting.TryGetValue("ProtocolGroup", out value) ? value.GetValue<string>() : "Check validity";
                this._protocolClassification = operationSetting.TryGetValue("ProtocolClassification", out value) ? value.GetValue<string>() : "ProtocolEntity";
                // The prefix is joined directly to the group when the log entry is written, with
                // no separator: prefix "A: " and group "Check validity" give "A: Check validity".
                this._protocolPrefix = operationSetting.TryGetValue("ProtocolPrefix", out value) ? value.GetValue<string>() : string.Empty;
                // The mode decides in the evaluate methods whether an empty or a non-empty
                // collection suppresses the log entry.
                this._mode = operationSetting.TryGetValue("Mode", out value) ? value.ValueToEnum<ConversionMode>() : ConversionMode.RunBeforeNestedOperations;
                this._evaluationType = operationSetting.TryGetValue("EvaluationType", out value) ? value.GetValue<string>() : "LinkedShapes";
                // A null or empty item type set means linked items are not filtered by type.
                this._itemTypes = operationSetting.TryGetValue("ItemTypes", out value) ? value.SplitValueToHashSet() : null;
                // The shape type set also turns on the exclusion of shapes with no diagram or with
                // an association diagram; with no shape types, every shape is kept.
                this._shapeTypes = operationSetting.TryGetValue("ShapeTypes", out value) ? value.SplitValueToHashSet() : null;
            }
        }

        #endregion

        #region Methods - Runtime

        /// <summary>
        /// Custom evaluation method.
        /// </summary>
        /// <param name="entity">
        /// The currently evaluated entity object in the AML Hierarchy.
        /// </param>
        /// <param name="options">
        /// The current converter options.
        /// </param>
        /// <returns>
        /// Indicates whether this entity was evaluated
        /// </returns>
        public override bool Run(IEntity entity, ConverterOptions options)
        {
            // An entity that is both a diagram and an item passes through both branches unless the
            // diagram branch returns early.
            if (entity is IDiagram diagram)
            {
                // For diagrams, only the two evaluation types "LinkedItems" and "LinkedShapes" are
                // accepted; any other value, including null, ends the run without logging.
                if (this._evaluationType != "LinkedItems" && this._evaluationType != "LinkedShapes")
                {
                    return false;
                }

                var items = diagram.GetLinkedItems();
                // The Where filter is deferred, so the type check runs only when the evaluate
                // method enumerates the collection.
                var relevantItems = this._itemTypes != null && !this._itemTypes.IsEmpty()
                    ? items.Where(i => this._itemTypes.Contains(i.Type))
                    : items;
                if (this._evaluationType == "LinkedItems")
                {
                    this.EvalueateItemsOnDiagram(diagram, relevantItems, options);
                }
                else
                {
                    // For "LinkedShapes", every shape of every relevant item is gathered, so one
                    // item drawn on several diagrams adds several shapes.
                    var shapes = relevantItems.SelectMany(i => i.GetShapes());
                    // The diagram checks are part of the same filter, so they apply only when
                    // shape types are configured.
                    var relevantShapes = this._shapeTypes != null && !this._shapeTypes.IsEmpty()
                        ? shapes.Where(s => this._shapeTypes.Contains(s.Type) && s.Diagram != null && !s.Diagram.IsAssociationDiagram())
                        : shapes;
                    this.EvalueateShapesOnDiagram(diagram, relevantShapes, options);
                }
            }

            // Items are handled only for "LinkedShapes"; an item under "LinkedItems" ends the run
            // without logging.
            if (entity is IItem item)
            {
                if (this._evaluationType != "LinkedShapes")
                {
                    return false;
                }

                var shapes = item.GetShapes();
                var relevantShapes = this._shapeTypes != null && !this._shapeTypes.IsEmpty()
                    ? shapes.Where(s => this._shapeTypes.Contains(s.Type) && s.Diagram != null && !s.Diagram.IsAssociationDiagram())
                    : shapes;
                this.EvalueateShapesOnItem(item, relevantShapes, options);
            }

            // Every path returns false, whether or not a log entry was written.
            return false;
        }

        /// <summary>
        /// Evalueates the items on the diagram.
        /// </summary>
        /// <param name="diagram">The diagram.</param>
        /// <param name="collection">The collection.</param>
        /// <param name="options">The converter options.</param>
        private void EvalueateItemsOnDiagram(IDiagram diagram, IEnumerable<IItem> collection, ConverterOptions options)
        {
            // Under RequireNestedOperationResults, a non-empty collection suppresses the entry, so
            // only diagrams without matching items are logged.
            if (this._mode == ConversionMode.RequireNestedOperationResults && collection != null && !collection.IsEmpty())
            {
                return;
            }

            // Under NoneNestedOperationResults, the opposite holds: only a non-empty collection is
            // logged. Any other mode, including the default, always logs.
            if (this._mode == ConversionMode.NoneNestedOperationResults)
            {
                if (collection == null || collection.IsEmpty())
                {
                    return;
                }
            }

            // The details string lists each entry as "name[type]" joined by "|". For example,
            // items A of type X and B of type Y give "A[X]|B[Y]". It stays empty for a null or
            // empty collection.
            var details = new StringBuilder();
            if (collection != null)
            {
                foreach (var item in collection)
                {
                    // A separator is added only before the second and later entries, so the string
                    // never starts with "|".
                    if (details.Length != 0)
                    {
                        details.Append("|");
                    }

                    details.Append(item.TryGetDebuggingName(true) + "[" + item.Type + "]");
                }
            }

            // If options or its ReportLog is null, the null-conditional chain skips the whole
            // call, including building the message and its properties.
            options?
                .ReportLog?
                .Log(this._protocolType, (!string.IsNullOrWhiteSpace(this._protocolPrefix) ? this._protocolPrefix + this._protocolGroup : this._protocolGroup), "Diagram '" + diagram.TryGetDebuggingName(true) + "' of type '" + diagram.Type + "' with origin key '" + diagram.OriginKey + "' from origin app '" + diagram.OriginApp + "' matches protocol criterion.",
                    new ReportLogMessageProperty("Classification", this._protocolClassification),
                    new ReportLogMessageProperty("RunTimeType", diagram.GetEntityTypeDebuggingName()),
                    new ReportLogMessageProperty("EntityType", diagram.Type),
                    new ReportLogMessageProperty("Kind", "[missing]"),
                    !string.IsNullOrEmpty(diagram.OriginKey) ? new ReportLogMessageProperty("OriginKey", diagram.OriginKey) : null,
                    !string.IsNullOrEmpty(diagram.OriginApp) ? new ReportLogMessageProperty("OriginApp", diagram.OriginApp) : null,
                    new ReportLogMessageProperty("Name", diagram.GetDebuggingName(true)),
                    new ReportLogMessageProperty("Diagram path", MountUnallocatedProcess.Path(diagram)),
                    new ReportLogMessageProperty("Details", details.ToString()));
        }

        /// <summary>
        /// Evalueates the shapes on the diagram.
        /// </summary>
        /// <param name="diagram">The diagram.</param>
        /// <param name="collection">The collection.</param>
        /// <param name="options">The converter options.</param>
        private void EvalueateShapesOnDiagram(IDiagram diagram, IEnumerable<IShape> collection, ConverterOptions options)
        {
            // Applies the same mode rules as the item evaluation: a non-empty collection
            // suppresses logging under RequireNestedOperationResults, and an empty one suppresses
            // it under NoneNestedOperationResults.
            if (this._mode == ConversionMode.RequireNestedOperationResults && collection != null && !collection.IsEmpty())
            {
                return;
            }

            if (this._mode == ConversionMode.NoneNestedOperationResults)
            {
                if (collection == null || collection.IsEmpty())
                {
                    return;
                }
            }

            var details = new StringBuilder();
            if (collection != null)
            {
                foreach (var shape in collection)
                {
                    if (details.Length != 0)
                    {
                        details.Append("|");
                    }

                    // Each shape is named after the item it belongs to, paired with the shape's
                    // own type rather than the item's type.
                    details.Append(shape.Item.TryGetDebuggingName(true) + "[" + shape.Type + "]");
                }
            }

            // Builds the same diagram message and properties as the item evaluation. Only the
            // details string differs, because here it lists shapes.
            options?
                .ReportLog?
                .Log(this._protocolType, (!string.IsNullOrWhiteSpace(this._protocolPrefix) ? this._protocolPrefix + this._protocolGroup : this._protocolGroup), "Diagram '" + diagram.TryGetDebuggingName(true) + "' of type '" + diagram.Type + "' with origin key '" + diagram.OriginKey + "' from origin app '" + diagram.OriginApp + "' matches protocol criterion.",
                    new ReportLogMessageProperty("Classification", this._protocolClassification),
                    new ReportLogMessageProperty("RunTimeType", diagram.GetEntityTypeDebuggingName()),
                    new ReportLogMessageProperty("EntityType", diagram.Type),
                    new ReportLogMessageProperty("Kind", "[missing]"),
                    !string.IsNullOrEmpty(diagram.OriginKey) ? new ReportLogMessageProperty("OriginKey", diagram.OriginKey) : null,
                    !string.IsNullOrEmpty(diagram.OriginApp) ? new ReportLogMessageProperty("OriginApp", diagram.OriginApp) : null,
                    new ReportLogMessageProperty("Name", diagram.GetDebuggingName(true)),
                    new ReportLogMessageProperty("Diagram path", MountUnallocatedProcess.Path(diagram)),
                    new ReportLogMessageProperty("Details", details.ToString()));
        }

        /// <summary>
        /// Evalueates the shapes on the items.
        /// </summary>
        /// <param name="item">The item.</param>
        /// <param name="collection">The collection.</param>
        /// <param name="options">The converter options.</param>
        private void EvalueateShapesOnItem(IItem item, IEnumerable<IShape> collection, ConverterOptions options)
        {
            // Applies the same mode rules to the shapes of a single item.
            if (this._mode == ConversionMode.RequireNestedOperationResults && collection != null && !collection.IsEmpty())
            {
                return;
            }

            if (this._mode == ConversionMode.NoneNestedOperationResults)
            {
                if (collection == null || collection.IsEmpty())
                {
                    return;
                }
            }

            var details = new StringBuilder();
            if (collection != null)
            {
                foreach (var shape in collection)
                {
                    if (details.Length != 0)
                    {
                        details.Append("|");
                    }

                    // Every shape here belongs to the evaluated item, so each details entry
                    // repeats that item's name with a different shape type.
                    details.Append(shape.Item.TryGetDebuggingName(true) + "[" + shape.Type + "]");
                }
            }

            // Unlike the diagram entries, this one reports the item's actual Kind and leaves out
            // the diagram path.
            options?
                .ReportLog?
                .Log(this._protocolType, (!string.IsNullOrWhiteSpace(this._protocolPrefix) ? this._protocolPrefix + this._protocolGroup : this._protocolGroup), "Item '" + item.TryGetDebuggingName(true) + "' of type '" + item.Type + "' with origin key '" + item.OriginKey + "' from origin app '" + item.OriginApp + "' matches protocol criterion.",
                    new ReportLogMessageProperty("Classification", this._protocolClassification),
                    new ReportLogMessageProperty("RunTimeType", item.GetEntityTypeDebuggingName()),
                    new ReportLogMessageProperty("EntityType", item.Type),
                    new ReportLogMessageProperty("Kind", item.Kind.ToString()),
                    !string.IsNullOrEmpty(item.OriginKey) ? new ReportLogMessageProperty("OriginKey", item.OriginKey) : null,
                    !string.IsNullOrEmpty(item.OriginApp) ? new ReportLogMessageProperty("OriginApp", item.OriginApp) : null,
                    new ReportLogMessageProperty("Name", item.GetDebuggingName(true)),
                    new ReportLogMessageProperty("Details", details.ToString()));
        }

        #endregion
    }
}
