/*
 * Models a lane set as a flow element that owns an id and a list of BpmlLane objects. Lanes are
 * added with AddLane or replaced all at once through Lanes, and XmlSerializer writes them as lane
 * child elements.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.Xml.Serialization;
using Evvitor.Base.Framework;

namespace Evvitor.Base.Serialization.Bpml.Bpml
{
    public class BpmlLaneSet : BpmlFlowElement
    {
        #region FIELDS

        public const string IdPrefixDef = "LaneSet";

        readonly List<BpmlLane> _lanes;
        #endregion //FIELDS

        #region CONSTRUCTORS

        /// <summary>
        /// Without an origin key the id gets a fresh GUID, so two sets built this way never share
        /// an id. XmlSerializer also uses this constructor and then replaces Id with the id
        /// attribute it reads.
        /// </summary>
        public BpmlLaneSet()
        {
            Id = IdPrefixDef + "_" + Guid.NewGuid().ToString();
            _lanes = new List<BpmlLane>();
        }
        /// <summary>
        /// The id comes from the origin key, so key "A1" gives "LaneSet_A1".
        /// </summary>
        public BpmlLaneSet(string originKey, BpmlDefinitions container) : base(originKey, container)
        {
            Id = IdPrefixDef + "_" + originKey;
            _lanes = new List<BpmlLane>();
        }
        #endregion //CONSTRUCTORS
        #region BPML SERIALIZED PROPERTIES
        [XmlAttribute("id")]

        public string Id { get; set; }
        [XmlElement("lane", Order = 2, Type = typeof(BpmlLane))]
        public BpmlLane[] Lanes
        {
            get
            {
                // Returns a copy, so changes made to the array do not reach the set.
                return _lanes.ToArray();
            }
            set
            {
                _lanes.Clear();
                _lanes.AddRange(value);
            }
        }

        [XmlIgnore]
        public override string IdPrefix
        {
            get
            {
                return IdPrefixDef;
            }
        }
        #endregion //BPML SERIALIZED PROPERTIES
        public void AddLane(BpmlLane lane)
        {
            _lanes.Add(lane);
        }
    }
}
