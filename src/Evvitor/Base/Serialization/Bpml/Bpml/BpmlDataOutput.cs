/*
 * Data output handover; both constructors only forward to BpmlDataHandover.
 */
using Evvitor.Base.Framework;

namespace Evvitor.Base.Serialization.Bpml.Bpml
{
	public class BpmlDataOutput : BpmlDataHandover
	{
		public BpmlDataOutput()
      : base()
		{
		}

		public BpmlDataOutput(BpmlDefinitions container, IShape shape)
			: base(container, shape)
		{
		}

	}
}
