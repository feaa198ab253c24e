/*
 * Empty subclass of EventTypeDefinition for compensation events; it adds no data.
 */
namespace Evvitor.Base.Serialization.Bpml.Bpml.BpmlEvents
{
    public class BpmlCompensationEvent : EventTypeDefinition
    {
        public BpmlCompensationEvent()
        {
        }
    }
}
