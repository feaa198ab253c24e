/*
 * Represents one sequence flow for XML output. The edge constructor derives a reference key and an
 * id from a shared counter and the item's origin key. It takes sourceRef and targetRef from the
 * two shapes' ElementRef and looks up a display name in the container's sequence-flow edge
 * information. Id, name, sourceRef and targetRef become attributes, and the condition becomes a
 * child element.
 */
using System.ComponentModel;
using System.Xml.Serialization;
using Evvitor.Base.Framework;

namespace Evvitor.Base.Serialization.Bpml.Bpml
{
    public class BpmlSequenceFlow : BpmlFlowElement
    {
        private const string _idPrefixDef = "SequenceFlow";
        /// <summary>
        /// Static across all instances. The parameterless and edge constructors both advance it
        /// after use, so successive flows get different numbers, while the copy constructor leaves
        /// it unchanged.
        /// </summary>
        private static int _count;

        public BpmlSequenceFlow()
        {
            Name = "";
            ConditionExpression = null;

            _count++;
        }

        public BpmlSequenceFlow(IItem edgeItem, BpmnShape sourceShape, BpmnShape targetShape, BpmlDefinitions container)
            : base(edgeItem.OriginKey, container)
        {
            Name = "";
            ConditionExpression = null;

            // With _count 7 and origin key "E1", ReferenceOriginKey is "S00007_E1" and Id is
            // "SequenceFlow_S00007_E1".
            ReferenceOriginKey = string.Format("S{0:00000}_{1}", _count, ItemOriginKey);
            Id = IdPrefix + "_" + ReferenceOriginKey;
            SourceRef = sourceShape.ElementRef;
            TargetRef = targetShape.ElementRef;

            // Without a struct shape for this edge, Name stays "", which DefaultValue("") keeps
            // out of the XML.
            IShape structShape = Container.SequenceFlowEdgeInformation.GetStructShapeFor(ItemOriginKey);
            if (structShape != null)
            {
                Name = container.GetDisplayName(structShape);
            }

            _count++;
        }

        /// <summary>
        /// Copies the origin key, refs, name and condition; Id and ReferenceOriginKey are not
        /// copied.
        /// </summary>
        public BpmlSequenceFlow(BpmlSequenceFlow source)
            : base(source.ItemOriginKey, source.Container)
        {
            ItemOriginKey = source.ItemOriginKey;
            SourceRef = source.SourceRef;
            TargetRef = source.TargetRef;
            Name = source.Name;
            ConditionExpression = source.ConditionExpression;
        }

        [XmlElement("conditionExpression", Order = 2)]
        [DefaultValue(null)]
        public BpmlConditionExpression ConditionExpression { get; set; }
        [XmlAttribute("id")]
        public string Id { get; set; }

        public override string IdPrefix
        {
            get { return _idPrefixDef; }
        }

        [XmlIgnore]
        public string ItemOriginKey
        {
            get { return _itemOriginKey; }
            private set { _itemOriginKey = value; }
        }

        [XmlAttribute("name")]
        [DefaultValue("")]
        public string Name { get; set; }

        [XmlIgnore]
        public string ReferenceOriginKey { get; private set; }
        [XmlAttribute("sourceRef")]
        public string SourceRef { get; set; }
        [XmlAttribute("targetRef")]
        public string TargetRef { get; set; }
    }
}
