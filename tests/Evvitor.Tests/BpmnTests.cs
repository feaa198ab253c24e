using System.IO;
using System.Linq;
using System.Xml.Serialization;
using Evvitor.Base.Serialization.Bpml.Bpmn20;
using Evvitor.Base.Serialization.Bpml.Reader;
using Xunit;

namespace Evvitor.Tests
{
    public class BpmnTests
    {
        private const string OrderProcess = @"<?xml version=""1.0"" encoding=""utf-8""?>
<definitions xmlns=""http://www.omg.org/spec/BPMN/20100524/MODEL"" xmlns:bpmndi=""http://www.omg.org/spec/BPMN/20100524/DI"" targetNamespace="""">
  <collaboration id=""Collaboration_1"" name=""Orders""><participant id=""Partcipant_1"" name=""Shop"" processRef=""Process_1"" /></collaboration>
  <process id=""Process_1"" name=""Order"">
    <laneSet id=""LaneSet_1""><lane id=""Lane_1"" name=""Clerk""><flowNodeRef>StartEvent_1</flowNodeRef><flowNodeRef>UserTask_1</flowNodeRef></lane></laneSet>
    <startEvent id=""StartEvent_1"" name=""Order received""><outgoing>SequenceFlow_1</outgoing><messageEventDefinition /></startEvent>
    <userTask id=""UserTask_1"" name=""Check order""><multiInstanceLoopCharacteristics isSequential=""true"" /></userTask>
    <exclusiveGateway id=""ExclusiveGateway_1"" name=""Complete?"" />
    <parallelGateway id=""ParallelGateway_1"" />
    <boundaryEvent id=""BoundaryEvent_1"" attachedToRef=""UserTask_1"" cancelActivity=""false""><timerEventDefinition /></boundaryEvent>
    <endEvent id=""EndEvent_1"" name=""Order done"" />
    <sequenceFlow id=""SequenceFlow_1"" sourceRef=""StartEvent_1"" targetRef=""UserTask_1"" />
    <sequenceFlow id=""SequenceFlow_2"" sourceRef=""UserTask_1"" targetRef=""ExclusiveGateway_1"" />
    <sequenceFlow id=""SequenceFlow_3"" name=""yes"" sourceRef=""ExclusiveGateway_1"" targetRef=""EndEvent_1"" />
  </process>
  <bpmndi:BPMNDiagram id=""Diagram_1"" />
</definitions>";

        private static Definitions Read(string bpmn)
        {
            // The same deserialization that BpmnConverter.ConvertBPMN runs on its stream.
            return (Definitions)new XmlSerializer(typeof(Definitions)).Deserialize(new StringReader(bpmn));
        }

        // A BPMN file gives its pool, lanes, tasks, events, gateways and flows, and the reader's type codes for them.
        [Fact]
        public void BpmnFile_GivesItsTasksEventsGatewaysAndFlows()
        {
            var definitions = Read(OrderProcess);
            var process = definitions.Items.OfType<Process>().Single();
            var items = process.Items;

            Assert.Equal("Process_1", definitions.Items.OfType<Collaboration>().Single().participant.Single().processRef.Name);
            Assert.Equal(new[] { "StartEvent_1", "UserTask_1" }, process.laneSet.Single().lane.Single().flowNodeRef);
            Assert.Equal("AVTX_FUNC_TYPE_USER", items.OfType<UserTask>().Single().ToFuncType());
            Assert.Equal("AVTX_FUNC_MARKER_SEQ_MI", items.OfType<UserTask>().Single().ToFuncMarker());
            Assert.Equal("AVTX_EV_TYPE_MESSAGE", items.OfType<StartEvent>().Single().ToEventType());
            Assert.Equal("AVTX_EV_TRIGGER_STD", items.OfType<StartEvent>().Single().ToStartEventTrigger(false));
            Assert.Equal("AVTX_EV_TYPE_NONE", items.OfType<EndEvent>().Single().ToEventType());
            Assert.Equal("AVTX_EV_TRIGGER_NON_INT_BOUNDARY", items.OfType<BoundaryEvent>().Single().ToIntermediateEventTrigger());
            Assert.Equal("UserTask_1", items.OfType<BoundaryEvent>().Single().attachedToRef.Name);
            Assert.Equal("AVTX_RULE_TYPE_XOR", items.OfType<ExclusiveGateway>().Single().ToRuleType());
            Assert.Equal("AVTX_RULE_TYPE_AND", items.OfType<ParallelGateway>().Single().ToRuleType());
            Assert.Equal(new[] { "StartEvent_1>UserTask_1", "UserTask_1>ExclusiveGateway_1", "ExclusiveGateway_1>EndEvent_1" },
                items.OfType<SequenceFlow>().Select(f => f.sourceRef + ">" + f.targetRef));
        }

        // BPMN defaults left out of a file: a start event interrupts, a boundary event cancels its activity.
        [Fact]
        public void BpmnFile_OmittedFlagsTakeTheBpmnDefaults()
        {
            var items = Read(OrderProcess.Replace(@" cancelActivity=""false""", "")).Items.OfType<Process>().Single().Items;

            Assert.Equal("AVTX_EV_TRIGGER_INT_SUB", items.OfType<StartEvent>().Single().ToStartEventTrigger(true));
            Assert.Equal("AVTX_EV_TRIGGER_INT_BOUNDARY", items.OfType<BoundaryEvent>().Single().ToIntermediateEventTrigger());
        }
    }
}
