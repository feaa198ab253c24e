/*
 * Deletes shapes selected by shape type, item type and diagram type, after first running nested
 * converter entries on each shape. Candidate shapes come from an item, a single shape, a diagram
 * or the whole storage. ApplyFilter narrows them, and PerformDrop runs OrderedEntries on each
 * remaining shape; Mode then decides from their results whether the shape is deleted. Both Run
 * overloads report true only if at least one shape was deleted.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Xml.Serialization;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Storage;
using Evvitor.Base.Framework.Utilities;
using ConversionMode = Evvitor.Base.Framework.Configuration.ConversionMode;


namespace Evvitor.Base.Framework.FrameworkServices.Configuration.StorageConverter
{
    public class DropShape :
      ConverterEntry,
      IConverterBox
    {
        /// <summary>
        /// Nested converters run against each filtered shape, in list order, before the delete
        /// decision; the XML element name selects the entry class.
        /// </summary>
        [XmlElement("ConversionGroup", typeof(ConversionGroup))]
        [XmlElement("ConvertDiagram", typeof(ConvertDiagram))]
        [XmlElement("ConvertItem", typeof(ConvertItem))]
        [XmlElement("SelectItem", typeof(SelectItem))]
        [XmlElement("SelectWithAttribute", typeof(SelectWithAttribute))]
        [XmlElement("SelectDiagram", typeof(SelectDiagram))]
        [XmlElement("SelectRelated", typeof(SelectRelated))]
        public SyncableLinkedList<ConverterEntry> OrderedEntries { get; } = new SyncableLinkedList<ConverterEntry>();
        #region Constructors (1) 

        public DropShape()
          : base()
        {
            // Matches the DefaultValue attribute on Mode, so XmlSerializer omits Mode when it
            // holds this value, and a deserialized instance still gets it.
            Mode = ConversionMode.RunAfterNestedOperations;
        }

        #endregion Constructors 
        #region Properties (4) 

        /// <summary>
        /// Required type of the shape's item; null disables the check, and a shape with no item
        /// passes.
        /// </summary>
        [XmlAttribute]
        public string For { get; set; }

        /// <summary>
        /// Required type of the containing diagram; null disables it, and a shape with no diagram
        /// passes.
        /// </summary>
        [XmlAttribute]
        public string In { get; set; }

        [XmlAttribute, DefaultValue(ConversionMode.RunAfterNestedOperations)]
        public ConversionMode Mode { get; set; }

        [XmlAttribute]
        public string Type { get; set; }

        #endregion Properties 

        #region Methods (5) 

        // Private Methods (2) 

        private List<IShape> ApplyFilter(IEnumerable<IShape> shapes)
        {
            // Example: Type "Task", For null, In "Process" keeps a "Task" shape in a "Process"
            // diagram, but excludes a shape whose type is null, since null compares as empty.
            List<IShape> result = new List<IShape>();

            foreach (var shape in shapes)
            {
                if (shape != null)
                {
                    if ((this.Type != null) && ((shape.Type ?? string.Empty) != this.Type))
                    {
                        continue;
                    }

                    if ((this.For != null) && (shape.Item != null) && ((shape.Item.Type ?? string.Empty) != this.For))
                    {
                        continue;
                    }

                    if ((this.In != null) && (shape.Diagram != null) && ((shape.Diagram.Type ?? string.Empty) != this.In))
                    {
                        continue;
                    }

                    result.Add(shape);
                }
            }

            return result;
        }

        // Bool indicating whether something was executed
        private bool PerformDrop(IShape shape, ConverterOptions options)
        {
            bool result = false;

            // Every entry runs, even after one has already succeeded; result is true if any of
            // them returned true.
            foreach (var entry in OrderedEntries)
            {
                if (entry.Run(shape, options))
                {
                    result = true;
                }
            }

            // && binds tighter than ||. RunAfter and RunBefore always delete; Require deletes only
            // when some entry returned true; None only when none did; any other mode keeps the
            // shape. Example: Require with entries returning false then true gives result true,
            // and the shape is deleted.
            if (Mode.In(ConversionMode.RunAfterNestedOperations, ConversionMode.RunBeforeNestedOperations) ||
                (Mode == ConversionMode.RequireNestedOperationResults) && result ||
                (Mode == ConversionMode.NoneNestedOperationResults) && !result)
            {
                shape.Storage.Delete(shape.PrimaryKey);
                return true;
            }
            else
            {
                // A kept shape counts as no work done for the caller.
                return false;
            }
        }
        // Public Methods (2) 

        public override bool Run(IEntity entity, ConverterOptions options)
        {
            // Entities other than items, shapes or diagrams give no shapes, and the method returns
            // false.
            IEnumerable<IShape> shapes = Enumerable.Empty<IShape>();

            if (entity is IItem item)
            {
                shapes = item.GetShapes();
            }
            else if (entity is IShape targetShape)
            {
                shapes = targetShape.YieldThis();
            }
            else if (entity is IDiagram diagram)
            {
                shapes = diagram.GetShapes();
            }

            var results = ApplyFilter(shapes);
            if (results.IsEmpty())
            {
                return false;
            }

            var done = false;

            foreach (var result in results)
            {
                if (this.PerformDrop(result, options))
                {
                    done = true;
                }
            }

            return done;
        }

        public override bool Run(IStorage storage, ConverterOptions options)
        {
            // Type narrows the storage search only when set; For and In are not passed to
            // FindEntities and are checked by ApplyFilter.
            var shapes = storage.FindEntities(new[] { typeof(IShape) }, null, Type?.YieldThis().ToArray()).OfType<IShape>();

            var results = ApplyFilter(shapes);
            if (results.IsEmpty())
            {
                return false;
            }

            var done = false;

            foreach (var result in results)
            {
                // Drop Shape
                if (this.PerformDrop(result, options))
                {
                    done = true;
                }
            }

            return done;
        }
        #endregion Methods 
    }
}
