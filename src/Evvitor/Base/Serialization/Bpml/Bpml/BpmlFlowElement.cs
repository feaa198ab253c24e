using System.Xml.Serialization;

namespace Evvitor.Base.Serialization.Bpml.Bpml
{
    /// <summary>
    /// Base class for the BPMN elements, which can be referenced by their ID.
    /// </summary>
    public abstract class BpmlFlowElement : BpmlBaseElement
    {
        #region FIELDS...

        /// <summary>
        /// The origin key of tjhe item which will be enclosed in a bpml element.
        /// </summary>
        protected string _itemOriginKey;

        #endregion

        #region CONSTRUCTORS...

        /// <summary>
        /// Hide C-TOR
        /// </summary>
        protected BpmlFlowElement()
        {
        }

        /// <summary>
        /// Paramterized C-TOR
        /// </summary>
        /// <param name="itemOriginKey">The origin key of the item which will be enclosed in this element.</param>
        /// <param name="container"></param>
        protected BpmlFlowElement(string itemOriginKey, BpmlDefinitions container)
        {
            // The prefix is registered in the constructor, so the IdPrefix override must not
            // depend on fields set by a derived constructor.
            this._itemOriginKey = itemOriginKey;
            this.Container = container;
            // initialize the id
            Container.RegisterIdPrefixForOriginKey(itemOriginKey, this.IdPrefix);
        }
        #endregion

        #region PROPERTIES...

        /// <summary>
        /// Gets the ID main prefix for this XmlElement.
        /// </summary>
        [XmlIgnore]
        public abstract string IdPrefix { get; }

        /// <summary>
        /// Gets a reference to the container of this <see cref="BpmlFlowElement" />.
        /// </summary>
        [XmlIgnore]
        public BpmlDefinitions Container { get; private set; }
        #endregion
    }
}
