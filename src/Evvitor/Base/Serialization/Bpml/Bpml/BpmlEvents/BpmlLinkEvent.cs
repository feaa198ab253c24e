/*
 * Empty subclass of EventTypeDefinition for link events; it adds no data.
 */
namespace Evvitor.Base.Serialization.Bpml.Bpml.BpmlEvents
{
    public class BpmlLinkEvent : EventTypeDefinition
    {
        public BpmlLinkEvent()
        {
        }
    }
}
