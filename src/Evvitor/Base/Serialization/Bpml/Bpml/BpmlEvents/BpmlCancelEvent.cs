/*
 * Empty subclass of EventTypeDefinition for cancel events; it adds no data.
 */
namespace Evvitor.Base.Serialization.Bpml.Bpml.BpmlEvents
{
    public class BpmlCancelEvent : EventTypeDefinition
    {
        public BpmlCancelEvent()
        {
        }
    }
}
