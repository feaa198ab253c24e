/*
 * Empty subclass of EventTypeDefinition for message events; it adds no data.
 */
namespace Evvitor.Base.Serialization.Bpml.Bpml.BpmlEvents
{
    public class BpmlMessageEvent : EventTypeDefinition
    {
        public BpmlMessageEvent()
        {
        }
    }
}
