/*
 * Empty subclass of EventTypeDefinition for error events; it adds no data.
 */
namespace Evvitor.Base.Serialization.Bpml.Bpml.BpmlEvents
{
    public class BpmlErrorEvent : EventTypeDefinition
    {
        public BpmlErrorEvent()
        {
        }
    }
}
