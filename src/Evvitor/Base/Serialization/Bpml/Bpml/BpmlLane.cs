/*
 * Models a lane as a flow element with an id, a name and a list of flow node references.
 * References are either appended one at a time with AddFlowNodeRef or replaced all at once through
 * FlowNodeRefs, which XmlSerializer writes as flowNodeRef child elements.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Drawing;
using System.Xml;
using System.Xml.Serialization;
using Evvitor.Base.Framework;

namespace Evvitor.Base.Serialization.Bpml.Bpml
{
    public class BpmlLane : BpmlFlowElement
    {
        #region FIELDS

        public const string IdPrefixDef = "Lane";

        #endregion //FIELDS

        #region CONSTRUCTORS

        private readonly List<BpmlFlowNodeRef> _flowNodeRefs = new List<BpmlFlowNodeRef>();

        public BpmlLane()
        {
        }

        /// <summary>
        /// The id is built from the origin key, so key "7" gives "Lane_7". The same key is also
        /// kept in ItemOriginKey, which is not serialized.
        /// </summary>
        public BpmlLane(BpmlDefinitions container, string originKey, string name) : base(originKey, container)
        {
            ItemOriginKey = originKey;
            Id = "Lane_" + originKey;
            Name = name;
        }

        #endregion //CONSTRUCTORS

        #region BPML SERIALIZED PROPERTIES

        [XmlAttribute("id")]
        public string Id { get; set; }

        [XmlAttribute("name")]
        public string Name { get; set; }
        [XmlIgnore]
        public override string IdPrefix
        {
            get { return IdPrefixDef; }
        }
        #endregion //BPML SERIALIZED PROPERTIES

        #region NON-BPML SERIALIZED PROPERTIES
        [XmlIgnore]
        internal string ItemOriginKey { get; private set; }


        [XmlIgnore]
        public RectangleF BoundingBox { get; set; }

        [XmlElement("flowNodeRef", Order = 2, Type = typeof(BpmlFlowNodeRef))]
        public BpmlFlowNodeRef[] FlowNodeRefs
        {
            // Returns a new array each time, so adding to the returned array does not change the
            // lane; use AddFlowNodeRef instead.
            get
            {
               return _flowNodeRefs.ToArray();
            }
            set
            {
                // Clearing first makes the setter replace the list rather than append to it. A
                // null value makes AddRange throw, which leaves the list empty.
                _flowNodeRefs.Clear();
                _flowNodeRefs.AddRange(value);
            }
        }

        #endregion //NON-BPML SERIALIZED PROPERTIES
        public void AddFlowNodeRef(BpmlFlowNodeRef flowNodeRef )
        {
            _flowNodeRefs.Add(flowNodeRef);
        }
    }
}
