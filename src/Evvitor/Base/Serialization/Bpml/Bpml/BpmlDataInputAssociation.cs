/*
 * Data input association running from a source data element to a handover, in the order passed to
 * BpmlDataAssociation.
 */
using Evvitor.Base.Framework;

namespace Evvitor.Base.Serialization.Bpml.Bpml
{
	public class BpmlDataInputAssociation : BpmlDataAssociation
	{
		public BpmlDataInputAssociation()
      : base()
		{
		}

		public BpmlDataInputAssociation(IItem edgeItem, string sourceDataElementRefId, string dataHandoverElementRefId, BpmlDefinitions container)
			: base(edgeItem, sourceDataElementRefId, dataHandoverElementRefId, container)
		{
		}
	}
}
