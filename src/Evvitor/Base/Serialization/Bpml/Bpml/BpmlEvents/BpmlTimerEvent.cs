/*
 * Empty subclass of EventTypeDefinition for timer events; it adds no data.
 */
namespace Evvitor.Base.Serialization.Bpml.Bpml.BpmlEvents
{
    public class BpmlTimerEvent : EventTypeDefinition
    {
        public BpmlTimerEvent()
        {
        }
    }
}
