/*
 * Empty abstract base for condition expressions that only subclasses can create.
 */
namespace Evvitor.Base.Serialization.Bpml.Bpml
{
	public abstract class BpmlConditionExpression
	{
		protected BpmlConditionExpression()
		{
		}
	}
}
