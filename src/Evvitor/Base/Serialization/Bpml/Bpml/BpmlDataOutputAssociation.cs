/*
 * Data output association from a handover to a target data element, in the order passed to
 * BpmlDataAssociation.
 */
using Evvitor.Base.Framework;

namespace Evvitor.Base.Serialization.Bpml.Bpml
{
	public class BpmlDataOutputAssociation : BpmlDataAssociation
	{
		public BpmlDataOutputAssociation()
      : base()
		{
		}

		public BpmlDataOutputAssociation(IItem edgeItem, string dataHandoverElementRefId, string targetDataElementRefId, BpmlDefinitions container)
			: base(edgeItem, dataHandoverElementRefId, targetDataElementRefId, container)
		{
		}
	}
}
