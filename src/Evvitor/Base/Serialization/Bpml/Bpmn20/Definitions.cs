using System.Xml.Serialization;

namespace Evvitor.Base.Serialization.Bpml.Bpmn20
{
    /// <summary>
    /// The definitions element of a BPMN 2.0 file, holding its root elements in file order.
    /// </summary>
    [XmlRoot("definitions", Namespace = Namespaces.BPMN20)]
    [XmlType(Namespace = Namespaces.BPMN20)]
    public class Definitions
    {
        [XmlElement("process", typeof(Process))]
        [XmlElement("collaboration", typeof(Collaboration))]
        [XmlElement("dataStore", typeof(DataStore))]
        [XmlElement("globalTask", typeof(GlobalTask))]
        public RootElement[] Items { get; set; }
    }
}
