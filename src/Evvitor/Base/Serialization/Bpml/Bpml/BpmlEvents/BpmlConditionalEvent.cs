/*
 * Empty subclass of EventTypeDefinition for conditional events; it adds no data.
 */
namespace Evvitor.Base.Serialization.Bpml.Bpml.BpmlEvents
{
    public class BpmlConditionalEvent : EventTypeDefinition
    {
        public BpmlConditionalEvent()
        {
        }
    }
}
