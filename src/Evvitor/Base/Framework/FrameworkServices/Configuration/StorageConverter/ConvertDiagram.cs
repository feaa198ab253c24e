using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;
using Evvitor.Base.Framework.FrameworkServices.Storage;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using System.ComponentModel;
using Evvitor.Base.Framework;
using Evvitor.Base.Framework.Configuration;
using Evvitor.Base.Framework.Storage;
using Evvitor.Base.Framework.Utilities;

namespace Evvitor.Base.Framework.FrameworkServices.Configuration.StorageConverter
{
    /// <summary>
    /// Changes a diagram's type from From to To and runs the nested entries on each matched
    /// diagram. Mode decides whether the type change happens before the nested entries, after them,
    /// or depending on their result.
    /// </summary>
    public class ConvertDiagram : ConverterEntry, IConverterBox
    {
        /// <summary>
        /// This list will contain all converter entries that need to be executed when this
        /// converter operation is being ran. Use clear to clear the entries.
        /// </summary>
        [XmlElement("AmlEntityOperation", typeof(AmlOperation))]
        [XmlElement("ConversionGroup", typeof(ConversionGroup))]
        [XmlElement("ConvertAttribute", typeof(ConvertAttribute))]
        [XmlElement("ConvertItem", typeof(ConvertItem))]
        [XmlElement("ConvertShape", typeof(ConvertShape))]
        [XmlElement("EnsureItem", typeof(EnsureItem))]
        [XmlElement("CustomEntityOperation", typeof(CustomOperation))]
        [XmlElement("DropAttribute", typeof(DropAttribute))]
        [XmlElement("DropItem", typeof(DropItem))]
        [XmlElement("DropLane", typeof(DropLane))]
        [XmlElement("DropShape", typeof(DropShape))]
        [XmlElement("SelectItem", typeof(SelectItem))]
        [XmlElement("SelectWithAttribute", typeof(SelectWithAttribute))]
        [XmlElement("SelectShape", typeof(SelectShape))]
        [XmlElement("SetAttributeValue", typeof(SetAttributeValue))]
        [XmlElement("EnsureShape", typeof(EnsureShape))]
        public SyncableLinkedList<ConverterEntry> OrderedEntries { get; } = new SyncableLinkedList<ConverterEntry>();

        /// <summary>
        /// The type name of the diagram to convert
        /// </summary>
        [XmlAttribute]
        public string From { get; set; }
        
        /// <summary>
        /// Conversion mode, as described by the ConversionMode enumeration.
        /// </summary>
        [XmlAttribute]
        [DefaultValue(ConversionMode.RunBeforeNestedOperations)]
        public ConversionMode Mode { get; set; }

        /// <summary>
        /// The new type name of the diagram
        /// </summary>
        [XmlAttribute]
        public string To { get; set; }


        /// <summary>
        /// Converts the type of the diagrams reachable from the given entity.
        /// 
        /// The method will return true if the operation completes entirely, and false
        /// if unable to execute or completed unsuccesfully (e.g. the target was not found).
        /// </summary>
        /// <param name="entity">The entity to select data from</param>
        /// <param name="options">Conversion progress options</param>
        /// <returns>True if succesful, false otherwise</returns>
        public override bool Run(IEntity entity, ConverterOptions options)
        {
            IEnumerable<IDiagram> diagrams = Enumerable.Empty<IDiagram>();
            // The diagrams come from the kind of entity given: the diagrams linked to an item, the
            // diagram holding a shape, the diagram itself, or a folder's child diagrams. Any other
            // entity yields none.
            if (entity is IItem item)
                diagrams = item.GetLinkedDiagrams();
            else if (entity is IShape shape)
                diagrams = shape.Diagram.YieldThis();
            else if (entity is IDiagram diagram)
                diagrams = diagram.YieldThis();
            else if (entity is IFolder folder)
                diagrams = folder.GetChildDiagrams();

            // A null diagram or a null type compares as an empty string. A null From therefore
            // matches nothing, even a diagram without a type.
            diagrams = diagrams.Where(x => (x?.Type ?? string.Empty) == this.From);

            if (diagrams.IsEmpty())
                return false;

            if (!string.IsNullOrWhiteSpace(this.Id) && options != null && options.EventLog != null)
                options.EventLog.LogInformation("{Name} {Count}: {Id}", nameof(ConvertDiagram), diagrams.Count(), this.Id);

            // The result is true as soon as any one diagram was converted, not only when all of
            // them were.
            var result = false;
            foreach (IDiagram d in diagrams)
            {
                if (this.PerformConversion(d, options))
                {
                    result = true;
                }
            }
            return result;
        }

        /// <summary>
        /// Converts the type of all diagrams of the configured type in the storage.
        /// 
        /// The method will return true if the operation completes entirely, and false
        /// if unable to execute or completed unsuccesfully (e.g. the target was not found).
        /// </summary>
        /// <param name="storage">The conversion target to run the operation on</param>
        /// <param name="options">Conversion progress options</param>
        /// <returns>True if succesful, false otherwise</returns>
        public override bool Run(IStorage storage, ConverterOptions options)
        {
            // When From is null, no type filter is passed to the search. Whether every diagram
            // then matches depends on FindEntities.
            IEnumerable<IEntity> entities = storage.FindEntities(typeof(IDiagram).YieldThis(), null, this.From?.YieldThis(), null, null, null);
            if (entities.IsEmpty())
                return false;

            if (!string.IsNullOrWhiteSpace(this.Id) && options != null && options.EventLog != null)
                options.EventLog.LogInformation("{Name} {Count}: {Id}", nameof(ConvertDiagram), entities.Count(), this.Id);

            var result = false;
            foreach (var entity in entities)
            {
                // A result that is not an IDiagram becomes null and is counted as not converted.
                if (this.PerformConversion(entity as IDiagram, options))
                {
                    result = true;
                }
            }
            return result;
        }

        private bool PerformConversion(IDiagram entity, ConverterOptions options)
        {
            if (entity == null)
                return false;

            bool result = false;
            // With RunBeforeNestedOperations the nested entries already see the new type, and the
            // change is kept whatever they return.
            if (this.Mode == ConversionMode.RunBeforeNestedOperations)
            {
                entity.Type = this.To;
                result = true;
            }

            var nestedResult = false;
            foreach (ConverterEntry entry in this.OrderedEntries)
            {
                if (entry.Run(entity, options))
                    nestedResult = true;
            }

            // RunAfterNestedOperations always applies the type. RequireNestedOperationResults
            // applies it only if at least one nested entry returned true, and
            // NoneNestedOperationResults only if none did. For example, with entry results false
            // and true, Require converts and None does not.
            if (this.Mode == ConversionMode.RunAfterNestedOperations 
                || (this.Mode == ConversionMode.RequireNestedOperationResults) && nestedResult
                || (this.Mode == ConversionMode.NoneNestedOperationResults) && !nestedResult)
            {
                entity.Type = this.To;
                result = true;
            }
            return result;
        }
    }
}
