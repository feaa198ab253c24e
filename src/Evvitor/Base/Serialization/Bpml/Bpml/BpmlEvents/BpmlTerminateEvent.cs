/*
 * Empty subclass of EventTypeDefinition for terminate events; it adds no data.
 */
namespace Evvitor.Base.Serialization.Bpml.Bpml.BpmlEvents
{
    public class BpmlTerminateEvent : EventTypeDefinition
    {
        public BpmlTerminateEvent()
        {
        }
    }
}
