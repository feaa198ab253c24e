/*
 * Ensures that a diagram of the configured `Type` exists and then runs nested converter steps on
 * it. With no item, or with an `OriginKey`, it reuses the global diagram stored under that key or
 * creates a new one. Otherwise it creates one only when the item has no linked diagram of that
 * type. A new or reused diagram gets its key and type, is linked to the item with inherited
 * attribute values, and is stored. Only then are the `OrderedEntries` run against it.
 */
using System;
using System.Linq;
using System.Xml.Serialization;
using Evvitor.Base.Framework.FrameworkServices.Storage.ApplicationLayer;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Method;
using Evvitor.Base.Framework.Utilities;

namespace Evvitor.Base.Framework.FrameworkServices.Configuration.StorageConverter
{
    public class EnsureDiagram : ConverterEntry, IConverterBox
    {
        #region Public Properties

        /// <summary>
        /// Attribute types read from the item (from its origin item when the item is an
        /// `ItemProxy`) and copied onto the ensured diagram, where the diagram allows them.
        /// </summary>
        [XmlElement("InheritAttribute", typeof(string))]
        public SyncableLinkedList<string> InheritAttributes { get; } = new SyncableLinkedList<string>();

        /// <summary>
        /// When not blank, forces the global-diagram path even if an item is given, and is written
        /// onto whichever diagram is ensured.
        /// </summary>
        [XmlAttribute]
        public string OriginKey { get; set; }

        /// <summary>
        /// Steps run in order on the ensured diagram after it has been stored; their return values
        /// are ignored.
        /// </summary>
        [XmlElement("AmlEntityOperation", typeof(AmlOperation))]
        [XmlElement("ConversionGroup", typeof(ConversionGroup))]
        [XmlElement("ConvertAttribute", typeof(ConvertAttribute))]
        [XmlElement("ConvertDiagram", typeof(ConvertDiagram))]
        [XmlElement("ConvertItem", typeof(ConvertItem))]
        [XmlElement("ConvertShape", typeof(ConvertShape))]
        [XmlElement("EnsureItem", typeof(EnsureItem))]
        [XmlElement("CustomEntityOperation", typeof(CustomOperation))]
        [XmlElement("DropAttribute", typeof(DropAttribute))]
        [XmlElement("DropItem", typeof(DropItem))]
        [XmlElement("SelectDiagram", typeof(SelectDiagram))]
        [XmlElement("SelectItem", typeof(SelectItem))]
        [XmlElement("SelectWithAttribute", typeof(SelectWithAttribute))]
        [XmlElement("SelectShape", typeof(SelectShape))]
        [XmlElement("SetAttributeValue", typeof(SetAttributeValue))]
        [XmlElement("SetAttributeValueInDefaultCulture", typeof(SetAttributeValueInDefaultCulture))]
        [XmlElement("SetAttributeByTextKey", typeof(SetAttributeByTextKey))]
        [XmlElement("EnsureShape", typeof(EnsureShape))]
        public SyncableLinkedList<ConverterEntry> OrderedEntries { get; } = new SyncableLinkedList<ConverterEntry>();

        /// <summary>
        /// A null `Type` is treated as an empty string, both when comparing with existing diagrams
        /// and when assigning.
        /// </summary>
        [XmlAttribute]
        public string Type { get; set; }

        #endregion Public Properties

        #region Public Methods

        /// <summary>
        /// Applies the ensure item changes for every step once using the given context
        /// </summary>
        /// <param name="context">the item which should be linked or ensured</param>
        public override bool Run(IEntity context, ConverterOptions options)
        {
            // Contexts that are not items return false and change nothing.
            return context is IItem item ? this.PerformEnsure(item, item.Storage, options) : false;
        }

        public override bool Run(IStorage context, ConverterOptions options)
        {
            // Without an item, the global path is always taken: it loads by `OriginKey` or creates
            // a diagram.
            return this.PerformEnsure(null, context, options);
        }

        #endregion Public Methods

        #region Private Methods

        private bool PerformEnsure(IItem item, IStorage storage, ConverterOptions options)
        {
            var type = this.Type ?? string.Empty;

            IDiagram diagram = null;

            // Global path; an item passed along with an `OriginKey` still gets the global diagram
            // linked to it below.
            if (item == null || !string.IsNullOrWhiteSpace(this.OriginKey))
            {
                // global diagram
                if (!string.IsNullOrEmpty(this.OriginKey))
                {
                    diagram = storage.LoadByOriginKey<IDiagram>(this.OriginKey);
                    if (diagram != null)
                    {
                        // Example: `Type` null and the found diagram's type "Process" gives "" !=
                        // "Process", so the step logs a warning and fails instead of retyping the
                        // diagram.
                        if ((diagram.Type ?? string.Empty) != type)
                        {
                            storage.GetEventLog(null).LogWarning(0, "Ensure global Diagram with OriginKey {OriginKey} had been found but has wrong type. Expected: {ExpectedType} Actual: {Type}", this.OriginKey, type, diagram.Type);
                            return false;
                        }
                    }
                }

                if (diagram == null)
                {
                    diagram = storage.CreateTransientDiagram();
                }
            }
            else if (!item.GetLinkedDiagrams().Any(x => (x.Type ?? string.Empty) == type))
            {
                // item is missing a diagram of that type
                diagram = storage.CreateTransientDiagram();
            }

            // Null here only when the item already has a diagram of this type, so nothing is
            // linked, stored or run.
            if (diagram != null)
            {
                diagram.OriginKey = OriginKey;

                // For a proxy whose type is not among the method's diagram types, the type is
                // written on the underlying origin diagram instead of through the proxy.
                if (diagram is DiagramProxy dp && !storage.GetFromApplicationLayerStorage(als => als.Context.Method).DiagramTypes.ContainsKey(type))
                {
                    dp.OriginDiagram.Type = type;
                }
                else
                {
                    diagram.Type = type;
                }

                if (item != null)
                {
                    item.AddLinkedDiagram(diagram);
                    // The item is swapped for its origin only after linking, so inherited
                    // attributes are read from the underlying item.
                    item = (item as ItemProxy)?.OriginItem ?? item;

                    foreach (IAttribute attribute in item.GetAttributes(this.InheritAttributes))
                    {
                        if (diagram.IsAttributePossible(attribute.Type, attribute.Culture))
                        {
                            // A value the diagram rejects is logged and skipped, so one bad
                            // attribute does not abort the ensure.
                            try
                            {
                                diagram.SetAttributeValue(attribute.Type, attribute.Culture, attribute.Value);
                            }
                            catch (Exception exception)
                            {
                                exception.LogException<Exception>();
                            }
                        }
                    }
                }

                // Stored before the nested steps run, so they work on a persisted diagram.
                diagram.Storage.StoreWithDependencies(diagram);

                foreach (ConverterEntry converter in this.OrderedEntries)
                {
                    converter.Run(diagram, options);
                }
                return true;
            }

            return false;
        }

        #endregion Private Methods
    }
}
