/*
 * Empty subclass of EventTypeDefinition for signal events; it adds no data.
 */
namespace Evvitor.Base.Serialization.Bpml.Bpml.BpmlEvents
{
    public class BpmlSignalEvent : EventTypeDefinition
    {
        public BpmlSignalEvent()
        {
        }
    }
}
