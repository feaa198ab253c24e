/*
 * Holds XML namespace constants: four for the BPMN 2.0 model and diagram interchange schemas, and
 * SYMEXT for extension elements such as evvitorAttributes and evvitorSvg.
 */
namespace Evvitor.Base.Serialization.Bpml
{
	internal class Namespaces
	{
		internal const string BPMN20 = "http://www.omg.org/spec/BPMN/20100524/MODEL";
		internal const string BPMNDI = "http://www.omg.org/spec/BPMN/20100524/DI";
		internal const string OMGDC = "http://www.omg.org/spec/DD/20100524/DC";
		internal const string OMGDI = "http://www.omg.org/spec/DD/20100524/DI";
		internal const string SYMEXT = "http://schemas.modeling.example/plugins/bpmn/v2";
	}
}
