using System.Xml.Serialization;

namespace Evvitor.Base.Serialization.Bpml.Bpmn20
{
    /// <summary>
    /// A data store declared at the top level.
    /// </summary>
    [XmlType(Namespace = Namespaces.BPMN20)]
    public class DataStore : RootElement
    {
        [XmlAttribute("name")]
        public string name { get; set; }
    }
}
