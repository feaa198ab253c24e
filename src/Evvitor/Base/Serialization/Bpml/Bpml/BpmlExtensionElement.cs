using Evvitor.Base.Serialization.Bpml.Evvitor;
using System;
using System.Collections.ObjectModel;
using System.Xml.Serialization;

namespace Evvitor.Base.Serialization.Bpml.Bpml
{
    /// <summary>
    /// Base class for extension elements.
    /// </summary>
    public abstract class BpmlExtensionElement
    {
        #region CONSTRUCTORS...

        /// <summary>
        /// Avoid instantiation of this base class.
        /// </summary>
        protected BpmlExtensionElement()
        {
        }

        #endregion
    }

    /// <summary>
    /// Class to hold extension elements to be provided as child element.
    /// </summary>
    public sealed class BpmlExtensionElements
    {
        /// <summary>
        /// Gets a list of extension elements to be serialized.
        /// </summary>
        /// <remarks>
        /// The list holds the extension element which are serialized as one of the child elements of thios element.
        /// </remarks>
        [XmlElement("element", Type = typeof(BpmlExtensionElement))]
        [XmlElement("evvitorAttributes", Type = typeof(EvvitorAttributeList), Namespace = "http://schemas.modeling.example/plugins/bpmn/v2")]
        [XmlElement("evvitorSvg", Type = typeof(EvvitorSvg), Namespace = "http://schemas.modeling.example/plugins/bpmn/v2")]
        public ObservableCollection<BpmlExtensionElement> Elements { get; } = new ObservableCollection<BpmlExtensionElement>();
    }
}
