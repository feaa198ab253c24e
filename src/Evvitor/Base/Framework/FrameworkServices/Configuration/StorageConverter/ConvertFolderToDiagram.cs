/*
 * Turns folders into diagrams of type To. For each folder it builds a new diagram, copies over the
 * folder's attributes that the diagram can hold, adds one shape for each child diagram that has a
 * linked object item, and places the diagram under the folder's parent. Mode decides when the
 * diagram is built relative to the nested OrderedEntries: before them, after them, or only when
 * they did or did not report success. When the diagram is built first, the nested entries run on
 * it; otherwise they run on the folder.
 */
namespace Evvitor.Base.Framework.FrameworkServices.Configuration.StorageConverter
{
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Linq;
    using System.Xml.Serialization;

    using Evvitor.Base.Framework.Configuration;
    using Evvitor.Base.Framework.FrameworkServices.Storage.ApplicationLayer;
    using Evvitor.Base.Framework.FrameworkServices.Utilities;
    using Evvitor.Base.Framework.Method;
    using Evvitor.Base.Framework.Utilities;

    public class ConvertFolderToDiagram : ConverterEntry, IConverterBox
    {
        [XmlAttribute]
        [DefaultValue(ConversionMode.RunBeforeNestedOperations)]
        public ConversionMode Mode { get; set; }

        /// <summary>
        /// Diagram type given to every diagram this entry creates.
        /// </summary>
        [XmlAttribute]
        public string To { get; set; }

        /// <summary>
        /// Nested entries run in list order on the new diagram or on the folder; only these four
        /// element kinds are read from XML.
        /// </summary>
        [XmlElement("EnsureItem", typeof(EnsureItem)),
         XmlElement("EnsureShape", typeof(EnsureShape)),
         XmlElement("SetAttributeValue", typeof(SetAttributeValue)),
         XmlElement("SelectDiagram", typeof(SelectDiagram))]
        public SyncableLinkedList<ConverterEntry> OrderedEntries { get; } = new SyncableLinkedList<ConverterEntry>();

        /// <summary>
        /// Only folders are converted, using the folder's own storage for the new diagram; shapes,
        /// diagrams and any other entity give false.
        /// </summary>
        public override bool Run(IEntity context, ConverterOptions options)
        {
            var successful = false;

            if (context is IFolder)
            {
                var folder = (IFolder)context;
                successful = this.PerformConversion(folder, folder.Storage, options);
            }
            else if (context is IShape || context is IDiagram || context is IShape)
            {
                successful = false;
            }

            return successful;
        }

        /// <summary>
        /// Converts every folder in the storage; the value returned is that of the last folder
        /// processed, and false when the storage holds no folders.
        /// </summary>
        public override bool Run(IStorage context, ConverterOptions options)
        {
            var successful = false;

            foreach (IFolder folder in context.GetAllFolder().OfType<IFolder>())
            {
                successful = this.PerformConversion(folder, context, options);
            }

            return successful;
        }

        private IDiagram CreateDiagram(IFolder folder, IStorage storage)
        {
            IDiagram diagram = storage.CreateTransientDiagram();
            diagram.Storage.StoreWithDependencies(diagram);
            diagram.Type = this.To;

            foreach (IAttribute attr in folder.GetAttributes())
            {
                // Attributes the diagram cannot hold for that type and culture are skipped; an
                // exception while setting one is logged and the remaining attributes are still
                // copied.
                if (StorageUtility.IsAttributePossible(diagram, attr.Type, attr.Culture))
                {
                    try
                    {
                        StorageUtility.SetAttributeValue(diagram, attr.Type, attr.Culture, attr.Value);
                    }
                    catch (System.Exception ex)
                    {
                        LoggingUtility.LogException(ex);
                    }
                }
            }

            foreach (IDiagram childDiagram in folder.GetChildDiagrams())
            {
                // A child diagram with no linked object item, or whose item has no shape type for
                // this diagram, adds no shape.
                IItem linkedItem = childDiagram.GetLinkedObjectItem();

                if (linkedItem is not null)
                {
                    IShapeType shapeType = StorageUtility.GetFromApplicationLayerStorage<IMethod>(storage, (ApplicationLayerStorage als) => als.Context.Method).FindShapeType(linkedItem, diagram);

                    if (shapeType is not null)
                    {
                        IEnumerable<int> shapesZindex = diagram.GetShapes().Select(s => s.ZIndex);
                        // Puts the new shape on top: with existing z-indexes 1 and 3 it gets 4,
                        // and the first shape on an empty diagram gets 1.
                        int shapeZIndex = shapesZindex.IsEmpty() ? 1 : shapesZindex.Max() + 1;

                        IEnumerable<IStorable> depends = StorageUtility.GetFromApplicationLayerStorage<IMethod>(storage, (ApplicationLayerStorage als) => als.Context.Method).CreateTransientNewShape(storage, shapeType, diagram, shapeZIndex, linkedItem);

                        // The shape and whatever it depends on are stored through the diagram's
                        // storage.
                        diagram.Storage.StoreWithDependencies(depends);
                    }
                }
            }

            // The new diagram shares the folder's parent, so it sits at the folder's place in the
            // hierarchy.
            diagram.Parent = folder.Parent;

            return diagram;
        }

        private bool PerformConversion(IFolder folder, IStorage context, ConverterOptions options)
        {
            var successful = false;
            IDiagram diagram = null;
            // Only in RunBeforeNestedOperations does the diagram exist before the nested entries
            // run; in the other modes diagram stays null here.
            if (this.Mode == ConversionMode.RunBeforeNestedOperations)
            {
                diagram = this.CreateDiagram(folder, context);
                successful = true;
            }

            var performedNested = false;
            foreach (ConverterEntry convEntry in this.OrderedEntries)
            {
                // Nested entries get the new diagram when one was built above, and the folder
                // otherwise.
                if (convEntry.Run(diagram ?? (IEntity)folder, options))
                {
                    performedNested = true;
                }
            }

            // RunAfterNestedOperations always builds here; RequireNestedOperationResults builds
            // only if at least one nested entry returned true; NoneNestedOperationResults builds
            // only if none did. For example, with RequireNestedOperationResults and every entry
            // returning false, no diagram is made and false is returned. RunBeforeNestedOperations
            // matches none of these branches, so it never builds a second diagram.
            if (this.Mode == ConversionMode.RunAfterNestedOperations
                || this.Mode == ConversionMode.RequireNestedOperationResults & performedNested
                || this.Mode == ConversionMode.NoneNestedOperationResults && !performedNested)
            {
                diagram = this.CreateDiagram(folder, context);
                successful = true;
            }

            return successful;
        }
    }
}
