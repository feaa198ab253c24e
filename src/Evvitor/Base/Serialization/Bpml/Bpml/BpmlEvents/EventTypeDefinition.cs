/*
 * Abstract base with no members, from which the event classes here derive.
 */
namespace Evvitor.Base.Serialization.Bpml.Bpml.BpmlEvents
{
    public abstract class EventTypeDefinition
    {
        protected EventTypeDefinition()
        {
        }
    }
}
