using System.Xml;
using System.Xml.Serialization;

using Evvitor.Base.Framework;

namespace Evvitor.Base.Serialization.Bpml.Bpml
{
    /// <summary>
    /// Defines the unique role of an interacting entity.
    /// </summary>
    public class BpmlPartcipant : BpmlBaseElement
    {
        #region FIELDS

        public const string IdPrefixDef = "Partcipant";

        #endregion //FIELDS

        #region CONSTRUCTORS

        public BpmlPartcipant()
        {
        }

        /// <summary>
        /// The id uses the diagram key, not the process id. For example, diagram "d1" gives
        /// "Partcipant_d1".
        /// </summary>
        public BpmlPartcipant(BpmlDefinitions container, BpmlProcess process, IDiagram diagram)
        {
            Id = "Partcipant_" + diagram.OriginKey;
            // The process's id is read here, so that id must already be set when this constructor
            // runs.
            ProcessRef = process.Id;
            OriginKey = diagram.OriginKey;
            Name = container.GetDisplayName(diagram);
        }

        #endregion //CONSTRUCTORS

        #region BPML SERIALIZED PROPERTIES

        /// <summary>
        /// Gets or sets the ID of this <see cref="BpmlPartcipant"/> instance that serves as unique identifier.
        /// </summary>
        [XmlAttribute("id")]
        public string Id { get; set; }

        [XmlIgnore]
        public string IdPrefix
        {
            get { return IdPrefixDef; }
        }

        /// <summary>
        /// Gets or sets the participants name.
        /// </summary>
        [XmlAttribute("name")]
        public string Name { get; set; }

        /// <summary>
        /// Gets or sets the ID of the referenced process.
        /// </summary>
        [XmlAttribute("processRef")]
        public string ProcessRef { get; set; }

        #endregion //BPML SERIALIZED PROPERTIES

        #region NONBPML SERIALIZED PROPERTIES

        /// <summary>
        /// The diagram key, kept only in memory to find this participant again; it is not written
        /// to the XML.
        /// </summary>
        [XmlIgnore]
        public string OriginKey { get; set; }

        #endregion
    }
}
