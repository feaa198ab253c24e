using System.Xml.Serialization;

namespace Evvitor.Base.Serialization.Bpml.Bpmn20
{
    /// <summary>
    /// A data association out of an activity.
    /// </summary>
    [XmlType(Namespace = Namespaces.BPMN20)]
    public class DataOutputAssociation : DataAssociation
    {
    }
}
