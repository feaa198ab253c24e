/*
 * Empty subclass of EventTypeDefinition for escalation events; it adds no data.
 */
namespace Evvitor.Base.Serialization.Bpml.Bpml.BpmlEvents
{
    public class BpmlEscalationEvent : EventTypeDefinition
    {
        public BpmlEscalationEvent()
        {
        }
    }
}
