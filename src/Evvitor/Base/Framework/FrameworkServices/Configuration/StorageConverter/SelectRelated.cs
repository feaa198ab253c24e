using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Xml.Serialization;
using Evvitor.Base.Framework;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Utilities;

namespace Evvitor.Base.Framework.FrameworkServices.Configuration.StorageConverter
{
    /// <summary>
    /// Walks two hops from the context entity, to a relation and then to the entity on its far
    /// side. It collects the matches and runs the nested entries on each of them. It works only at
    /// entity level.
    /// </summary>
    public class SelectRelated : ConverterEntry, IConverterBox
    {
        #region Attributes

        /// <summary>
        /// This list will contain all converter entries that need to be executed when this
        /// converter operation is being ran. Use clear to clear the entries.
        /// </summary>
        [XmlElement("AmlEntityOperation", typeof(AmlOperation))]
        [XmlElement("ConversionGroup", typeof(ConversionGroup))]
        [XmlElement("ConvertAttribute", typeof(ConvertAttribute))]
        [XmlElement("ConvertDiagram", typeof(ConvertDiagram))]
        [XmlElement("ConvertItem", typeof(ConvertItem))]
        [XmlElement("ConvertShape", typeof(ConvertShape))]
        [XmlElement("CustomEntityOperation", typeof(CustomOperation))]
        [XmlElement("DropAttribute", typeof(DropAttribute))]
        [XmlElement("DropDiagram", typeof(DropDiagram))]
        [XmlElement("DropItem", typeof(DropItem))]
        [XmlElement("DropShape", typeof(DropShape))]
        [XmlElement("EnsureItem", typeof(EnsureItem))]
        [XmlElement("SelectDiagram", typeof(SelectDiagram))]
        [XmlElement("SelectItem", typeof(SelectItem))]
        [XmlElement("SelectWithAttribute", typeof(SelectWithAttribute))]
        [XmlElement("SelectShape", typeof(SelectShape))]
        [XmlElement("SetAttributeValue", typeof(SetAttributeValue))]
        [XmlElement("ConvertDisplayedAttribute", typeof(ConvertDisplayedAttribute))]
        [XmlElement("DropAttributeDisplay", typeof(DropAttributeDisplay))]
        [XmlElement("EnsureDiagram", typeof(EnsureDiagram))]
        public SyncableLinkedList<ConverterEntry> OrderedEntries { get; } = new SyncableLinkedList<ConverterEntry>();

        /// <summary>
        /// Tells if predecessors should be included in selection
        /// </summary>
        [XmlAttribute]
        [DefaultValue(false)]
        public bool IncludePredecessors { get; set; }

        /// <summary>
        /// The type of the related entities (item or shape) to select
        /// </summary>
        [XmlAttribute]
        public string RelatedType { get; set; }

        /// <summary>
        /// The name of the relationship type to select
        /// </summary>
        [XmlAttribute]
        public string RelationType { get; set; }

        /// <summary>
        /// Tells if successors should be included in selection
        /// </summary>
        [XmlAttribute]
        [DefaultValue(false)]
        public bool IncludeSuccessors { get; set; }

        [XmlAttribute]
        public bool StructureBuilding
        {
            // This getter throws when StructureBuildingN is null. The serializer reads it only
            // when StructureBuildingSpecified is true.
            get => this.StructureBuildingN.Value;
            set => this.StructureBuildingN = value;
        }

        [XmlIgnore]
        public bool? StructureBuildingN { get; set; }

        public bool StructureBuildingSpecified => this.StructureBuildingN.HasValue;

        #endregion

        #region Public Methods
        /// <summary>
        /// This converter will add related entities to the selection list, based on the provided
        /// context information.
        /// </summary>
        /// <param name="context">The entity to select data from</param>
        /// <param name="options">Conversion options</param>
        /// <returns>True if succesful, false otherwise</returns>
        public override bool Run(IEntity context, ConverterOptions options)
        {
            var selectedEntities = new List<IEntity>();
            if (this.IncludePredecessors)
            {
                // The first hop reaches relation entities, filtered by RelationType. The second
                // hop, from each relation in the same direction, reaches the related entity,
                // filtered by RelatedType and StructureBuilding.
                IEnumerable<IEntity> resultEntities = StorageUtility.GetRelatedEntities(context, RelationTypes.Predecessor, 1);
                foreach (IEntity result in resultEntities)
                {
                    // A null filter accepts everything. An empty string accepts only entities
                    // whose type is null or empty.
                    if (this.RelationType != null && !this.RelationType.Equals(result.Type ?? string.Empty))
                        continue;

                    foreach (IEntity item in StorageUtility.GetRelatedEntities(result, RelationTypes.Predecessor, 1))
                    {
                        if (this.RelatedType != null && !this.RelatedType.Equals(item.Type ?? string.Empty))
                            continue;

                        // The structure-building filter applies only to shapes. Entities that are
                        // not shapes pass it whatever value is set.
                        if (this.StructureBuildingN.HasValue && item is IShape s && s.IsStructureBuilding() != this.StructureBuildingN.Value)
                            continue;

                        // An entity reached over both directions, or over several relations, is
                        // added once per path. The nested entries then run on it that many times.
                        selectedEntities.Add(item);
                    }
                }
            }
            if (this.IncludeSuccessors)
            {
                IEnumerable<IEntity> resultEntities = StorageUtility.GetRelatedEntities(context, RelationTypes.Successor, 1);
                foreach (IEntity result in resultEntities)
                {
                    if (this.RelationType != null && !this.RelationType.Equals(result.Type ?? string.Empty))
                        continue;

                    foreach (IEntity item in StorageUtility.GetRelatedEntities(result, RelationTypes.Successor, 1))
                    {
                        if (this.RelatedType != null && !this.RelatedType.Equals(item.Type ?? string.Empty))
                            continue;

                        if (this.StructureBuildingN.HasValue && item is IShape s && s.IsStructureBuilding() != this.StructureBuildingN.Value)
                            continue;

                        selectedEntities.Add(item);
                    }
                }
            }

            // Without nested entries, the step reports only whether anything was found.
            if (this.OrderedEntries.Count == 0)
                return (selectedEntities.Count > 0);

            var success = false;
            // Every nested entry runs on every selected entity. The step succeeds if any single
            // run returned true.
            foreach (IEntity selectedEntity in selectedEntities)
            {
                foreach (ConverterEntry entry in this.OrderedEntries)
                {
                    if (entry.Run(selectedEntity, options))
                        success = true;
                }
            }
            return success;
        }

        /// <summary>  
        /// This converter is not able to run on storage level, use only on entity level
        /// and let the parent take care of its nested operations. This method will
        /// throw a NotSupportedException.
        /// </summary>
        /// <param name="context">The conversion target to run the operation on</param>
        /// <param name="options">Conversion options</param>
        /// <returns>Never returns</returns>
        public override bool Run(IStorage context, ConverterOptions options)
        {
            throw new NotSupportedException("This call is not allowed on root level.");
        }
        #endregion
    }
}
