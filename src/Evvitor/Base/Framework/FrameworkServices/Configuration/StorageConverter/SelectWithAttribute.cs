/*
 * Selects entities by whether they carry a value for AttributeType, optionally limited to entities
 * of type Type, and runs the nested OrderedEntries on each selected entity. IsInverse flips the
 * test to entities without a value. At entity level only the given entity is tested. At storage
 * level the filter goes into the storage query when the attribute type is known and
 * culture-invariant, and is otherwise applied in memory after loading all entities of Type. When
 * Id is set, the size of a non-empty selection is logged.
 */
namespace Evvitor.Base.Framework.FrameworkServices.Configuration.StorageConverter
{
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Linq;
    using System.Xml.Serialization;

    using Evvitor.Base.Framework.FrameworkServices.Storage.ApplicationLayer;
    using Evvitor.Base.Framework.FrameworkServices.Utilities;
    using Evvitor.Base.Framework.Method;
    using Evvitor.Base.Framework.Storage;
    using Evvitor.Base.Framework.Utilities;

    public class SelectWithAttribute : ConverterEntry, IConverterBox
    {
        [XmlAttribute]
        public string AttributeType { get; set; }

        /// <summary>
        /// When true, selects entities lacking a value instead of those having one.
        /// </summary>
        [XmlAttribute]
        [DefaultValue(false)]
        public bool IsInverse { get; set; }

        /// <summary>
        /// Entity type to match; null matches every type.
        /// </summary>
        [XmlAttribute]
        public string Type { get; set; }

        [XmlElement("AmlEntityOperation", typeof(AmlOperation)),
         XmlElement("ConversionGroup", typeof(ConversionGroup)),
         XmlElement("ConvertAttribute", typeof(ConvertAttribute)),
         XmlElement("ConvertDiagram", typeof(ConvertDiagram)),
         XmlElement("ConvertItem", typeof(ConvertItem)),
         XmlElement("ConvertShape", typeof(ConvertShape)),
         XmlElement("CustomEntityOperation", typeof(CustomOperation)),
         XmlElement("DropAttribute", typeof(DropAttribute)),
         XmlElement("DropDiagram", typeof(DropDiagram)),
         XmlElement("DropItem", typeof(DropItem)),
         XmlElement("DropShape", typeof(DropShape)),
         XmlElement("EnsureDiagram", typeof(EnsureDiagram)),
         XmlElement("SelectDiagram", typeof(SelectDiagram)),
         XmlElement("SelectItem", typeof(SelectItem)),
         XmlElement("SelectWithAttribute", typeof(SelectWithAttribute)),
         XmlElement("SelectRelated", typeof(SelectRelated)),
         XmlElement("SelectShape", typeof(SelectShape)),
         XmlElement("SetAttributeValue", typeof(SetAttributeValue)),
         XmlElement("EnsureShape", typeof(EnsureShape)),
         XmlElement("DropUser", typeof(DropUser))]
        public SyncableLinkedList<ConverterEntry> OrderedEntries { get; } = new SyncableLinkedList<ConverterEntry>();

        public override bool Run(IEntity entity, ConverterOptions options)
        {
            // The single entity is wrapped as a sequence so that the same filter and evaluation as
            // on the storage path apply.
            IEnumerable<IEntity> selection = StorageUtility.YieldThis(entity);
            selection = this.FilterSelection(selection);

            if (selection.IsEmpty())
            {
                return false;
            }

            if (!string.IsNullOrWhiteSpace(this.Id))
            {
                options?.EventLog?.LogInformation(0, "{Name} {Count}: {Id}", nameof(SelectWithAttribute), selection.Count(), this.Id);
            }

            return this.Evaluate(selection, options);
        }

        public override bool Run(IStorage storage, ConverterOptions options)
        {
            IEnumerable<IEntity> selection;
            IMethod method = StorageUtility.GetFromApplicationLayerStorage<IMethod>(storage, (ApplicationLayerStorage als) => als.Context.Method);
            // Filtering in the query is used only for an attribute type the method knows and that
            // is culture-invariant; an unknown or culture-dependent type, or a missing method,
            // falls back to loading and filtering in memory.
            if (method is not null && method.TryGetAttributeType(this.AttributeType, out IAttributeType attributeType) && attributeType.IsInvariantCulture)
            {
                // Equal to empty selects entities without a value, so IsInverse takes it; without
                // IsInverse IsNotNullOrWhitespace selects those with one.
                selection = storage.FindEntities(StorageUtility.YieldThis(new OrderByAttribute(this.AttributeType)),
                    typeStringFilter: this.Type is null ? null : StorageUtility.YieldThis(this.Type),
                    attributeFilter: new ViewAttributeFilter(this.AttributeType,
                        string.Empty,
                        this.IsInverse ? ViewAttributeFilter.ViewAttributeFilterOperator.Equals : ViewAttributeFilter.ViewAttributeFilterOperator.IsNotNullOrWhitespace));
            }
            else
            {
                // Results are ordered by the attribute; Type narrows the load when it is set.
                selection = storage.FindEntities(StorageUtility.YieldThis(new OrderByAttribute(this.AttributeType)), typeStringFilter: this.Type is null ? null : StorageUtility.YieldThis(this.Type));
                selection = this.FilterSelection(selection);
            }

            if (selection.IsEmpty())
            {
                return false;
            }

            if (!string.IsNullOrWhiteSpace(this.Id))
            {
                options?.EventLog?.LogInformation(0, "{Name} {Count}: {Id}", nameof(SelectWithAttribute), selection.Count(), this.Id);
            }

            return this.Evaluate(selection, options);
        }

        private bool Evaluate(IEnumerable<IEntity> selection, ConverterOptions options)
        {
            if (this.OrderedEntries.IsEmpty())
            {
                // With no nested entries, selecting is itself the result: true for a non-empty
                // selection.
                return selection.IsNotEmpty();
            }

            var result = false;
            // ToList enumerates the selection once before any entry runs; each entity then gets
            // every entry in list order, and the |= keeps later entries running after a success.
            foreach (IEntity entity in selection.ToList())
            {
                foreach (ConverterEntry convEntry in this.OrderedEntries)
                {
                    result |= convEntry.Run(entity, options);
                }
            }

            return result;
        }

        private IEnumerable<IEntity> FilterSelection(IEnumerable<IEntity> selection)
        {
            // Worked case: an entity whose AttributeType attributes hold null and "x" is dropped
            // under IsInverse, because not every value is null, and kept without IsInverse,
            // because attributes exist; without IsInverse an attribute counts even when its value
            // is null. A null entity type compares as the empty string.
            return from a in selection.Select(entity => new
            {
                entity,
                attributes = entity.GetAttributes(StorageUtility.YieldThis(this.AttributeType))
            })
                // Check entity type
            where (this.Type is null || this.Type.Equals(a.entity.Type ?? string.Empty)) && (this.IsInverse
                // The attribute should not have a value
                ? a.attributes.IsEmpty() || a.attributes.All(b => b.Value is null)
                // The attribute should have a value
                : a.attributes.IsNotEmpty())
            select a.entity;
        }
    }
}
