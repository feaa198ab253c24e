using System.Xml.Serialization;

namespace Evvitor.Base.Serialization.Bpml.Bpml
{
    /// <summary>
    /// Serializes as an element whose text content is the id of the referenced flow node.
    /// </summary>
    public class BpmlFlowNodeRef : BpmlBaseElement
    {
        #region CONSTRUCTORS...

        /// <summary>
        /// Default constructor.
        /// </summary>
        public BpmlFlowNodeRef()
        {
        }

        /// <summary>
        /// Paramerterized constructor.
        /// </summary>
        public BpmlFlowNodeRef(string bpmlProcessStepId)
        {
            // The id is written as element text, not as an attribute.
            this.Id = bpmlProcessStepId;
        }

        #endregion

        #region PROPERTIES...

        /// <summary> 
        /// Gets or Sets the id of the referenced flow node.
        /// </summary>
        [XmlText(typeof(string))]
        public string Id { get; set; }

        #endregion
    }
}
