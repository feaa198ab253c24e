/*
 * Makes sure an item of the configured type exists. It handles three cases: a global item found or
 * created by OriginKey at storage level, an item linked to a diagram that lacks one of that type,
 * and a replacement item for a shape whose item has another type. Each missing case is written to
 * the report log, then a transient item is created, typed, filled with inherited attributes and
 * stored. For diagrams and global items, the nested OrderedEntries then run against the item and
 * OnItemPerformed is called; the shape path does neither.
 */
using System;
using System.Linq;
using System.Xml.Serialization;
using Evvitor.Base.Framework.FrameworkServices.Storage;
using Evvitor.Base.Framework.FrameworkServices.Storage.ApplicationLayer;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Method;
using Evvitor.Base.Framework.Utilities;


namespace Evvitor.Base.Framework.FrameworkServices.Configuration.StorageConverter
{
    public class EnsureItem :
      ConverterEntry,
      IConverterBox
    {
        /// <summary>
        /// Group under which every report log entry of this converter is filed.
        /// </summary>
        public const string GROUP__ENSURE_ITEM = "Ensure item existence";
        /// <summary>
        /// Format arguments: diagram debugging name, diagram type, item type, InheritAttributes
        /// count.
        /// </summary>
        private const string MESSAGE__DIAGRAM_WITHOUT_SUPERORDINATED_ITEM = "Diagram '{0}' of type '{1}' without super-ordinated item. Create item of type '{2}' to fix missing super-ordination. Try to inherit {3} attributes.";
        /// <summary>
        /// Format arguments: item type and OriginKey.
        /// </summary>
        private const string MESSAGE__ITEM_MISSING = "Item of type '{0}' with OriginKey '{1}' missing. Create item to provide it.";
        /// <summary>
        /// Format arguments: shape type, diagram debugging name or "&lt;unknown&gt;", item type,
        /// InheritAttributes count.
        /// </summary>
        private const string MESSAGE__SHAPE_WITHOUT_CORRESPONDING_ITEM = "Shape of type '{0}' in diagram '{1}' without corresponding item. Create item of type '{2}' to fix missing fundamentals. Try to inherit {3} attributes.";
        #region Properties (4) 

        /// <summary>
        /// Serialized view of KindN; reading it while KindN is null throws
        /// InvalidOperationException.
        /// </summary>
        [XmlAttribute]
        public ItemKind Kind
        {
            get { return KindN.Value; }
            set { KindN = value; }
        }

        /// <summary>
        /// Kind of item to create. When unset, it is resolved on first use and stored here, so the
        /// same kind is used for every later run of this instance.
        /// </summary>
        [XmlIgnore]
        public ItemKind? KindN { get; set; }

        /// <summary>
        /// XmlSerializer writes Kind only when this returns true.
        /// </summary>
        public bool KindSpecified
        {
            get { return KindN.HasValue; }
        }

        /// <summary>
        /// Key used to find an existing item and written onto the ensured item on the diagram and
        /// storage paths; may be empty.
        /// </summary>
        [XmlAttribute]
        public string OriginKey { get; set; }

        /// <summary>
        /// Item type to ensure; null is treated as the empty string throughout.
        /// </summary>
        [XmlAttribute]
        public string Type { get; set; }

        #endregion Properties 

        #region Methods (7) 

        // Public Methods (5) 

        public override bool Run(IEntity context, ConverterOptions options)
        {
            // Diagrams and shapes take different paths; every other entity is ignored with false.
            if (context is IDiagram diagram)
            {
                return this.PerformEnsure(diagram, diagram.Storage, options);
            }
            else if (context is IShape shape)
            {
                return this.PerformEnsure(shape, context.Storage, options);
            }

            return false;
        }

        public override bool Run(IStorage context, ConverterOptions options)
        {
            // A null diagram selects the global-item path; the cast picks the diagram overload
            // over the shape one.
            return this.PerformEnsure((IDiagram)null, context, options);
        }

        /// <summary>
        /// Hook for subclasses, called after the nested entries ran on an item ensured by the
        /// diagram or storage path.
        /// </summary>
        protected virtual void OnItemPerformed(IItem item, ConverterOptions options)
        {
        }

        // Private Methods (2) 
        private void EnsureKindN(string type, IStorage storage)
        {
            // Resolves KindN once: an empty type gives OBJ, a type known to the method gives its
            // DefaultKind, and an unknown type or a missing method gives default(ItemKind).
            if (!KindN.HasValue)
            {
                if (string.IsNullOrEmpty(type))
                {
                    KindN = ItemKind.OBJ;
                    return;
                }

                IItemType itemType = null;
                // Comparing with true folds a null method and a failed lookup into the same
                // fallback. Example: a type "Risk" absent from ItemTypes gives default(ItemKind).
                KindN = storage.GetFromApplicationLayerStorage(als => als.Context.Method)?.ItemTypes.TryGetValue(type, out itemType) == true ?
                                                                                itemType.DefaultKind :
                                                                                default(ItemKind);
            }
        }

        /// <summary>
        /// With diagram null, it ensures a global item identified by OriginKey; otherwise it
        /// ensures the diagram has a linked item of the type. Returns false for a type mismatch on
        /// an OriginKey hit and when the diagram already has such an item.
        /// </summary>
        private bool PerformEnsure(IDiagram diagram, IStorage storage, ConverterOptions options)
        {
            // Type
            var type = this.Type ?? string.Empty;

            // Must come before the report and creation steps, which read KindN.Value.
            EnsureKindN(type, storage);

            IItem item = null;

            if (diagram == null)
            {
                // Item

                // Search
                if (!string.IsNullOrEmpty(OriginKey))
                {
                    // An existing item with the right type is reused, and still goes through
                    // typing, storing and the nested entries below.
                    item = storage.LoadByOriginKey<IItem>(OriginKey);
                    // An OriginKey item of the wrong type is only logged; it is neither changed
                    // nor replaced.
                    if (item != null && (item.Type ?? string.Empty) != type)
                    {
                        storage.GetEventLog().LogWarning(0, "Ensure global Item with OriginKey {OriginKey} had been found but has wrong type. Expected: {ExpectedType} Actual: {Type}", OriginKey, type, item.Type);
                        return false;
                    }
                }

                // Reached with no OriginKey or no item under it. Null entries in the property
                // array stand for omitted properties.
                if (item == null)
                {
                    // Report
                    options?.ReportLog?.Log(ReportLogType.Information, GROUP__ENSURE_ITEM, string.Format(EnsureItem.MESSAGE__ITEM_MISSING, type, OriginKey), new[]
                    {
                        new ReportLogMessageProperty("Classification", "ItemMissing"),
                        !string.IsNullOrEmpty(OriginKey) ? new ReportLogMessageProperty("OriginKey", OriginKey) : null,
                        new ReportLogMessageProperty("ItemType", type),
                        new ReportLogMessageProperty("ItemKind", KindN.Value.ToString())
                    });

                    // Create item
                    item = storage.CreateTransientItem(KindN.Value);
                }
            }
            else if (!diagram.GetLinkedItems().Any(x => (x.Type ?? string.Empty) == type))
            {
                // Report
                options?.ReportLog?.Log(ReportLogType.Warning, GROUP__ENSURE_ITEM, string.Format(EnsureItem.MESSAGE__DIAGRAM_WITHOUT_SUPERORDINATED_ITEM, diagram.TryGetDebuggingName(true), diagram.Type, type, InheritAttributes.Count), new[]
                {
                    new ReportLogMessageProperty("Classification", "DiagramWithoutSuperordinatedItem"),
                    new ReportLogMessageProperty("RunTimeType", diagram.GetEntityTypeDebuggingName()),
                    new ReportLogMessageProperty("EntityType", diagram.Type),
                    !string.IsNullOrEmpty(OriginKey) ? new ReportLogMessageProperty("OriginKey", OriginKey) : null,
                    new ReportLogMessageProperty("ItemType", type),
                    new ReportLogMessageProperty("ItemKind", KindN.Value.ToString())
                });

                // Reached only when no linked item already has the type. An item found under
                // OriginKey is taken whatever its current type, since its type is overwritten
                // below; otherwise a new transient item is created.
                item = storage.LoadByOriginKey<IItem>(OriginKey) ?? storage.CreateTransientItem(KindN.Value);
            }

            // item stays null when the diagram already has a linked item of the type; nothing is
            // changed then.
            if (item != null)
            {
                // For a proxy whose target type is not a registered item type, the type is set
                // directly on the origin item; registered types and non-proxies use the ordinary
                // Type setter.
                if (item is FrameworkServices.Storage.ApplicationLayer.ItemProxy itemProxy && !storage.GetFromApplicationLayerStorage(als => als.Context.Method)
                                                                                                                                .ItemTypes.ContainsKey(type))
                {
                    // The item type can be effectively changed
                    itemProxy.OriginItem.Type = type;
                }
                else
                {
                    // Fall back to ApplicationLayerStorage.ChangeType
                    item.Type = type;
                }

                // Overwrites any key a reused item had, also when OriginKey is null or empty.
                item.OriginKey = this.OriginKey;
                item.EnsureOriginKey();
                item.Storage.StoreWithDependencies(item);

                if (diagram != null)
                {
                    diagram.AddLinkedItem(item);

                    // Inherit relevant attributes, if any
                    diagram = (diagram as FrameworkServices.Storage.ApplicationLayer.DiagramProxy)?.OriginDiagram ?? diagram;

                    // Attributes are read from the origin diagram behind a DiagramProxy. The test
                    // yields null when storage is not an ApplicationLayerStorage, and null counts
                    // as allowed, so only an explicit false skips an attribute.
                    foreach (var attribute in diagram.GetAttributes(InheritAttributes))
                    {
                        // If one attribute causes a problem: Do not care.
                        if ((storage as ApplicationLayerStorage)?.TryTestAttributeTypeForEntity(item, attribute.Type, attribute.Culture, false, out _, false) != false)
                        {
                            // Each attribute is copied on its own; a failure is logged and the
                            // loop goes on with the next one.
                            try
                            {
                                // Fall back to ApplicationLayerStorage.ChangeType does not transfer the attributes, so we have to do that manually for now
                                item.SetAttributeValue(attribute.Type, attribute.Culture, attribute.Value);
                            }
                            catch (Exception exc)
                            {
                                LoggingUtility.LogException(exc);
                            }
                        }
                    }
                }

                // RunBeforeNestedOperations: Run configured elements related to the element EnsureItem
                foreach (var entry in OrderedEntries)
                {
                    // Return values are ignored; the nested entries run only for their effect on
                    // the item.
                    entry.Run(item, options);
                }

                this.OnItemPerformed(item, options);

                // True whenever an item was ensured, whether it was found, reused or newly
                // created.
                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Replaces a shape's item with a new one of the configured type unless the current item
        /// already has that type. Unlike the diagram path, OriginKey is neither used to look up an
        /// item nor set on the new one.
        /// </summary>
        private bool PerformEnsure(IShape shape, IStorage storage, ConverterOptions options)
        {
            // Type
            var type = this.Type ?? string.Empty;

            if (shape == null)
            {
                return false;
            }

            // Here the kind defaults to that of the shape's current item. With shape.Item null
            // it falls back as in EnsureKindN.
            if (!this.KindN.HasValue)
            {
                if (string.IsNullOrEmpty(type))
                {
                    KindN = shape.Item?.Kind ?? ItemKind.OBJ;
                }
                else
                {
                    IItemType itemType = null;
                    // A type registered in the method wins; otherwise the current item's kind is
                    // used, and default(ItemKind) only when the shape has no item. The result
                    // stays in KindN, so later runs on other shapes reuse it.
                    this.KindN = (storage.GetFromApplicationLayerStorage(als => als.Context.Method)?.ItemTypes.TryGetValue(type, out itemType) == true ?
                                                                                                                                  itemType.DefaultKind :
                                                                                                                                  shape.Item?.Kind ?? default(ItemKind));
                }
            }

            var oldItem = shape.Item;
            // A shape whose item already has the type needs nothing; false signals no change.
            if (oldItem != null && oldItem.Type == type)
            {
                return false;
            }

            // Logged as a warning also when the shape has an item that is merely of another type.
            options?.ReportLog?.Log(ReportLogType.Warning, GROUP__ENSURE_ITEM, string.Format(EnsureItem.MESSAGE__SHAPE_WITHOUT_CORRESPONDING_ITEM, shape.Type, shape.Diagram != null ? shape.Diagram.TryGetDebuggingName(true) : "<unknown>", type, InheritAttributes.Count), new[]
            {
                new ReportLogMessageProperty("Classification", "ShapeWithoutCorrespondingItem"),
                new ReportLogMessageProperty("RunTimeType", shape.GetEntityTypeDebuggingName()),
                new ReportLogMessageProperty("EntityType", shape.Type),
                new ReportLogMessageProperty("ItemType", type),
                new ReportLogMessageProperty("ItemKind", KindN.Value.ToString())
            });

            // Create item
            var newItem = storage.CreateTransientItem(KindN.Value);

            // Same typing rule as in the diagram path.
            if (newItem is FrameworkServices.Storage.ApplicationLayer.ItemProxy itemProxy && !storage.GetFromApplicationLayerStorage(als => als.Context.Method)
                                                                                                                                .ItemTypes.ContainsKey(type))
            {
                // The item type can be effectively changed
                itemProxy.OriginItem.Type = type;
            }
            else
            {
                // Fall back to ApplicationLayerStorage.ChangeType
                newItem.Type = type;
            }

            // Assign item to shape
            shape.Item = newItem;

            // Outgoing connections move from the old item to the new one: for each target shape,
            // the old item's link to that shape's item is removed and the new item gets it.
            foreach (var target in shape.GetTargetShapes())
            {
                if (oldItem != null)
                {
                    oldItem.RemoveTargetItem(target.Item);
                }

                newItem.AddTargetItem(target.Item);
            }

            // Same rewiring for incoming connections, through the source shapes.
            foreach (var source in shape.GetSourceShapes())
            {
                if (oldItem != null)
                {
                    oldItem.RemoveSourceItem(source.Item);
                }

                newItem.AddSourceItem(source.Item);
            }

            // Saturation
            var childDiagram = shape.GetChildDiagram();

            if (childDiagram != null)
            {
                // Inherited attributes of the shape's child diagram are copied first, with the
                // same permission test and per-attribute error logging as in the diagram path.
                foreach (var attribute in childDiagram.GetAttributes(InheritAttributes))
                {
                    // If one attribute causes a problem: Do not care.
                    if ((storage as ApplicationLayerStorage)?.TryTestAttributeTypeForEntity(newItem, attribute.Type, attribute.Culture, false, out _, false) != false)
                    {
                        try
                        {
                            // Fall back to ApplicationLayerStorage.ChangeType does not transfer the attributes, so we have to do that manually for now
                            newItem.SetAttributeValue(attribute.Type, attribute.Culture, attribute.Value);
                        }
                        catch (Exception exc)
                        {
                            LoggingUtility.LogException(exc);
                        }
                    }
                }
            }

            if (oldItem != null)
            {
                // Copied after the child diagram's values, so an attribute type and culture
                // present in both ends up with the old item's value.
                foreach (var attribute in oldItem.GetAttributes(InheritAttributes))
                {
                    // Uses the new item's own IsAttributePossible check instead of the storage
                    // test used for the child diagram.
                    if (newItem.IsAttributePossible(attribute.Type, attribute.Culture))
                    {
                        try
                        {
                            // Fall back to ApplicationLayerStorage.ChangeType does not transfer the attributes, so we have to do that manually for now
                            newItem.SetAttributeValue(attribute.Type, attribute.Culture, attribute.Value);
                        }
                        catch (Exception exc)
                        {
                            LoggingUtility.LogException(exc);
                        }
                    }
                }
            }

            // Stored only after typing, rewiring and attribute copying are done.
            storage.StoreWithDependencies(newItem);

            return true;
        }
        #endregion Methods 
        #region Properties (2)

        /// <summary>
        /// Attribute type names to copy into ensured items; their count also appears in the report
        /// messages.
        /// </summary>
        [XmlElement("InheritAttribute", typeof(string))]
        public SyncableLinkedList<string> InheritAttributes { get; } = new SyncableLinkedList<string>();

        /// <summary>
        /// Nested converters run on each item ensured by the diagram or storage path; the XML
        /// element name selects the entry class.
        /// </summary>
        [XmlElement("AmlEntityOperation", typeof(AmlOperation))]
        [XmlElement("ConversionGroup", typeof(ConversionGroup))]
        [XmlElement("ConvertAttribute", typeof(ConvertAttribute))]
        [XmlElement("ConvertDiagram", typeof(ConvertDiagram))]
        [XmlElement("ConvertItem", typeof(ConvertItem))]
        [XmlElement("EnsureDiagram", typeof(EnsureDiagram))]
        [XmlElement("CustomEntityOperation", typeof(CustomOperation))]
        [XmlElement("DropAttribute", typeof(DropAttribute))]
        [XmlElement("DropDiagram", typeof(DropDiagram))]
        [XmlElement("SelectDiagram", typeof(SelectDiagram))]
        [XmlElement("SelectItem", typeof(SelectItem))]
        [XmlElement("SelectWithAttribute", typeof(SelectWithAttribute))]
        [XmlElement("SetAttributeValue", typeof(SetAttributeValue))]
        [XmlElement("SetAttributeValueInDefaultCulture", typeof(SetAttributeValueInDefaultCulture))]
        [XmlElement("SetAttributeByTextKey", typeof(SetAttributeByTextKey))]
        [XmlElement("SetAttributeByWebConfig", typeof(SetAttributeValueByWebConfig))]
        [XmlElement("EnsureShape", typeof(EnsureShape))]
        public SyncableLinkedList<ConverterEntry> OrderedEntries { get; } = new SyncableLinkedList<ConverterEntry>();
        #endregion Properties 
    }
}
