/*
 * Marks BPMN elements as item-aware and adds nothing to BpmlBaseElement.
 */
namespace Evvitor.Base.Serialization.Bpml;

public abstract class BpmlItemAwareElement : Bpml.BpmlBaseElement
{
}
