using System;
using System.Collections.Generic;
using System.Xml;
using System.Xml.Serialization;

using Evvitor.Base.Framework;
using System.Drawing;

namespace Evvitor.Base.Serialization.Bpml.Bpml
{
    /// <summary>
    /// Identifies the interacting <see cref="BpmlPartcipant"/> entities.
    /// </summary>
    public class BpmlCollaboration : BpmlBaseElement
    {
        #region FIELDS

        public const string IdPrefixDef = "Collaboration";

        /// <summary>
        /// Participants are written in the order they were added.
        /// </summary>
        private readonly List<BpmlPartcipant> _participants = new List<BpmlPartcipant>();

        #endregion //FIELDS

        #region CONSTRUCTORS

        public BpmlCollaboration()
        {
        }

        /// <summary>
        /// The id comes from the diagram, so exporting the same diagram again gives the same id.
        /// For example, key "d1" gives "Collaboration_d1".
        /// </summary>
        public BpmlCollaboration(BpmlDefinitions container, IDiagram diagram)
        {
            Id = IdPrefix + "_" + diagram.OriginKey;
            // The displayed name is taken from the container, not from the diagram itself.
            Name = container.GetDisplayName(diagram);
        }

        #endregion //CONSTRUCTORS

        #region BPML SERIALIZED PROPERTIES

        /// <summary>
        /// Gets or sets the ID of the <see cref="BpmlCollaboration"/> instance that serves as unique identifier.
        /// </summary>
        [XmlAttribute("id")]
        public string Id { get; set; }

        [XmlIgnore]
        public string IdPrefix
        {
            get { return IdPrefixDef; }
        }

        /// <summary>
        /// Gets or sets the collaboration's name.
        /// </summary>
        [XmlAttribute("name")]
        public string Name { get; set; }

        /// <summary>
        /// Gets or sets the bounding box.
        /// </summary>
        [XmlIgnore]
        public RectangleF BoundingBox { get; set; }

        /// <summary>
        /// Returns a copy of the list. Setting this property replaces all participants.
        /// </summary>
        [XmlElement("participant", Order = 1, Type = typeof(BpmlPartcipant))]
        public BpmlPartcipant[] Participants
        {
            get
            {
                return this._participants.ToArray();
            }
            set
            {
                this._participants.Clear();
                this._participants.AddRange(value);
            }
        }

        #endregion //BPML SERIALIZED PROPERTIES

        /// <summary>
        /// Null or duplicate participants are not rejected; they are added as given.
        /// </summary>
        public void AddParticipant(BpmlPartcipant participant)
        {
            this._participants.Add(participant);
        }
    }
}
